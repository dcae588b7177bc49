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
        /// The host keeps each value under its option's name, and AccessModuleContext reads it by
        /// that name, so a name changed here must change there too.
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
