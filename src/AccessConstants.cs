/*
 * Fixed module identity shared by the providers: a GUID and its string form, which tags scene
 * nodes, plus a display name and the event domain id.
 */
using System;

namespace Ixdalin.MapViewer.Access
{
    public static class AccessConstants
    {
        public static Guid ModuleGuid { get; } = new Guid(0x7999AFFD, 0xE03F, 0x46A9, 0x9F, 0x7E, 0xAF, 0x74, 0x3E, 0xD7, 0xAB, 0x9C);
        public static string ModuleId { get; } = ModuleGuid.ToString();
        public const string ModuleName = "Access Control";
        public const string DomainId = "ACE";
    }
}
