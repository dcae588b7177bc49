/*
 * Command identifier strings for door actions: granting access in either direction, permanent
 * open, blocking and manual mode.
 */
namespace Ixdalin.MapViewer.Access.Helpers
{
    public static class DoorCommandsId
    {
        public const string GrantAccessInboundNormal = "DoorGrantAccessInboundNormal";
        /// <summary>
        /// The extended values insert "Door" before "Extended", unlike the reader's extended grant.
        /// The value therefore cannot be built from the constant's name.
        /// </summary>
        public const string GrantAccessInboundExtended = "DoorGrantAccessInboundDoorExtended";
        public const string GrantAccessOutboundNormal = "DoorGrantAccessOutboundNormal";
        public const string GrantAccessOutboundExtended = "DoorGrantAccessOutboundDoorExtended";
        public const string EnablePermanentOpen = "EnablePermanentOpen";
        public const string DisablePermanentOpen = "DisablePermanentOpen";
        public const string Block = "DoorBlock";
        public const string Unblock = "DoorUnblock";
        public const string EnableManualMode = "EnableManualModeDoor";
        public const string DisableManualMode = "DisableManualModeDoor";
    }
}
