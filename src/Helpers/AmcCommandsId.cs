/*
 * Command identifier strings for cold and warm start.
 */
namespace Ixdalin.MapViewer.Access.Helpers
{
    public static class AmcCommandsId
    {
        public const string ColdStart = "AmcColdStart";
        public const string WarmStart = "AmcWarmStart";
    }
}
