/*
 * Holds one property key and the string values that identify a device's family, so code can read
 * the value stored under Key and match it against these constants.
 */
namespace Ixdalin.MapViewer.Access.Constants
{
    public static class DeviceFamilyConstants
    {
        public const string Key = "DeviceFamily";

        /// <summary>
        /// Each family value shares the "DeviceFamilies." prefix, which Key itself does not.
        /// </summary>
        public const string AccessServer = "DeviceFamilies.AccessServer";
        public const string MainAccessController = "DeviceFamilies.MainAccessController";
        public const string AccessController = "DeviceFamilies.AccessController";
        public const string Entrance = "DeviceFamilies.Entrance";
        public const string Reader = "DeviceFamilies.Reader";
        public const string Door = "DeviceFamilies.Door";
        public const string DigitalInput = "DeviceFamilies.DigitalInput";
        public const string DigitalOutput = "DeviceFamilies.DigitalOutput";
    }
}
