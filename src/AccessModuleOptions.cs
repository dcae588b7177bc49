namespace Ixdalin.MapViewer.Access
{
    using Ixdalin.MapView.Core.Desktop;

    public class AccessModuleOptions
    {
        /// <summary>
        /// The option names under which the host keeps the values that AccessModuleContext reads.
        /// </summary>
        public const string AuthorityOptionName = "Authority address";
        public const string UserNameOptionName = "User name";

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
        /// The host keeps each value under its option's name.
        /// </summary>
        public static OptionDefinition[] GetOptionDefinitions()
        {
            return new[]
            {
                new OptionDefinition
                {
                    Name = AuthorityOptionName,
                    Description = "The address to the Ixdalin Identity Server (e.g. https://localhost:44333/)",
                    IsRequired = true, OptionType = OptionType.String
                },
                new OptionDefinition
                {
                    Name = UserNameOptionName, Description = "Operator name.", IsRequired = true, OptionType = OptionType.String
                },
            };
        }
    }
}
