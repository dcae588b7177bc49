/*
 * The single command identifier for requesting a device's status.
 */
namespace Ixdalin.MapViewer.Access.Helpers
{
    public static class DeviceCommandsId
    {
        public const string GetDeviceStatus = "GetDeviceStatus";
    }
}
