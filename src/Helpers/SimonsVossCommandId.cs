/*
 * Command identifier strings for activating, deactivating, deleting and synchronizing a whitelist,
 * plus one for reader configuration.
 */
namespace Ixdalin.MapViewer.Access.Helpers
{
    public static class SimonsVossCommandId
    {
        public const string ActivateWhitelist = "ActivateWhitelist";
        public const string DeactivateWhitelist = "DeactivateWhitelist";
        public const string DeleteWhitelist = "DeleteWhitelist";
        public const string SynchronizeWhitelist = "SynchronizeWhitelist";
        public const string ConfigureSimonsVossReader = "ConfigureSimonsVossReader";
    }
}
