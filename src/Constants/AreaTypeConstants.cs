/*
 * String names for area types, so code can pass and compare areas without repeating literals.
 */
namespace Ixdalin.MapViewer.Access.Constants
{
    public static class AreaTypeConstants
    {
        public const string Default = "Default";
        public const string MusterPoint = "MusterPoint";
        public const string Parking = "Parking";
        public const string Arming = "Arming";
    }
}
