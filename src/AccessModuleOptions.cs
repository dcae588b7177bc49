namespace Ixdalin.MapViewer.Access
{
    using Ixdalin.MapView.Core.Desktop;

    public class AccessModuleOptions
    {
        public string Authority { get; set; }

        public string UserName { get; set; }

        /// <summary>
        /// Both values must be non-empty; whitespace-only strings still count as complete.
        /// </summary>
        public bool IsComplete()
        {
            return !string.IsNullOrEmpty(Authority) &&
                   !string.IsNullOrEmpty(UserName);
        }

        /// <summary>
        /// These display names differ from the keys read in AccessModuleContext, so changing one
        /// side does not change the other.
        /// </summary>
        public static OptionDefinition[] GetOptionDefinitions()
        {
            return new[]
            {
                new OptionDefinition
                {
                    Name = "Authority address",
                    Description = "The address to the Ixdalin Identity Server (e.g. https://localhost:44333/)",
                    IsRequired = true, OptionType = OptionType.String
                },
                new OptionDefinition
                {
                    Name = "User name", Description = "Operator name.", IsRequired = true, OptionType = OptionType.String
                },
            };
        }
    }
}
