/*
 * Holds the module's options and the host services it is given. The constructor requires a logger
 * and options. InitializeAsync then copies any non-empty user name and authority from the host's
 * option provider over the current option values. It also stores the policy, version repository,
 * session, dialog and notification services, which are null until that call. The task it returns
 * is always already completed with true.
 */
namespace Ixdalin.MapViewer.Access
{
    using System;
    using System.Threading.Tasks;
    using Ixdalin.MapView.Core;
    using Ixdalin.MapView.Core.Authorization;
    using Ixdalin.MapView.Core.Desktop;
    using Ixdalin.MapView.Core.Notifications;
    using Ixdalin.MapView.Core.Policies;
    using Serilog;

    public class AccessModuleContext
    {
        private readonly ILogger _logger;

        public AccessModuleContext(ILogger logger, AccessModuleOptions options)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            Options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public AccessModuleOptions Options { get; }

        public IMapViewPolicy Policy { get; private set; }

        public IVersionRepository VersionRepository { get; set; }

        public ISessionProvider SessionProvider { get; private set; }

        public IDialogService DialogService { get; private set; }

        public INotificationProxy NotificationProxy { get; set; }

        public Task<bool> InitializeAsync(IModuleOptionsProvider provider, IMapViewPolicy policy, IVersionRepository versionRepository, ISessionProvider sessionProvider, IDialogService dialogService, INotificationProxy notificationProxy)
        {
            // The option names come from the AccessModuleOptions constants. A null or empty value
            // keeps whatever the options object already held.
            var username = provider.GetOptionValue(AccessModuleOptions.UserNameOptionName);
            if (!string.IsNullOrEmpty(username))
            {
                Options.UserName = username;
            }

            var authority = provider.GetOptionValue(AccessModuleOptions.AuthorityOptionName);
            if (!string.IsNullOrEmpty(authority))
            {
                Options.Authority = authority;
            }

            // These assignments are not null-checked, so a null argument simply leaves the
            // property null.
            Policy = policy;
            VersionRepository = versionRepository;
            SessionProvider = sessionProvider;
            DialogService = dialogService;
            NotificationProxy = notificationProxy;
            return Task.FromResult(true);
        }
    }
}
