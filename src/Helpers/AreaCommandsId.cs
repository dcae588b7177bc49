/*
 * Command identifier strings for setting and reading person areas and for reading area counters.
 */
namespace Ixdalin.MapViewer.Access.Helpers
{
    public static class AreaCommandsId
    {
        public const string SetPersonArea = "SetPersonArea";
        public const string SetAllPersonsArea = "SetAllPersonsArea";
        public const string GetAreaCounter = "GetAreaCounter";
        public const string GetPersonArea = "GetPersonArea";
    }
}
