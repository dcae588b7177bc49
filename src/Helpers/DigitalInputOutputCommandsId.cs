/*
 * Command identifier strings for reading digital inputs and outputs, and for setting or clearing
 * outputs.
 */
namespace Ixdalin.MapViewer.Access.Helpers
{
    public static class DigitalInputOutputCommandsId
    {
        public const string GetDigitalInput = "GetDigitalInput";
        public const string GetDigitalOutput = "GetDigitalOutput";
        public const string SetDigitalOutput = "SetDigitalOutput";
        public const string ClearDigitalOutput = "ClearDigitalOutput";
    }
}
