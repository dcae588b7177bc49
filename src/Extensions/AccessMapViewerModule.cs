using Ixdalin.MapView.Core;
using Ixdalin.MapView.Core.Areas;
using Ixdalin.MapView.Core.Authorization;
using Ixdalin.MapView.Core.Commands;
using Ixdalin.MapView.Core.Desktop;
using Ixdalin.MapView.Core.Desktop.States;
using Ixdalin.MapView.Core.Desktop.ViewModels;
using Ixdalin.MapView.Core.Events;
using Ixdalin.MapView.Core.Notifications;
using Ixdalin.MapView.Core.Policies;
using Ixdalin.MapView.Core.SceneNodes;
using Ixdalin.MapViewer.Access.Caching;
using Ixdalin.MapViewer.Access.States;
using System.Collections.Generic;
using System.Threading.Tasks;
using Serilog;

namespace Ixdalin.MapViewer.Access.Extensions
{
    /// <summary>
    /// The access control module.
    /// </summary>
    /// <seealso cref="IMapViewerModule" />
    public class AccessMapViewerModule : IMapViewerModule
    {
        #region Fields
        private readonly AccessModuleContext _context;
        private readonly AccessCache _accessCache;
        private readonly StatesRepository _statesRepository;
        private readonly AccessVisualProvider _sceneNodeVisualProvider;
        private readonly AccessEventsProvider _eventsProvider;

        private AccessAreasProvider _accessAreasProvider;

        private IModuleOptionsProvider _optionsProvider;
        private IMapViewPolicy _policy;
        private IVersionRepository _versionRepository;
        private ISessionProvider _sessionProvider;
        private IDialogService _dialogService;
        private INotificationProxy _notificationProxy;
        #endregion

        #region IMapViewerModule properties

        /// <summary>
        /// Gets the the module identifier.
        /// </summary>
        /// <value>
        /// The module identifier.
        /// </value>
        public System.Guid ModuleId { get; } = AccessConstants.ModuleGuid;

        /// <summary>
        /// Gets the name of the module.
        /// </summary>
        /// <value>
        /// The name of the module.
        /// </value>
        public string ModuleName { get; } = AccessConstants.ModuleName;

        /// <summary>
        /// Gets the module options provider.
        /// </summary>
        /// <value>
        /// The module options provider.
        /// </value>
        public IEnumerable<OptionDefinition> ModuleOptions {get;} = AccessModuleOptions.GetOptionDefinitions();

        /// <summary>
        /// Gets the scene node provider.
        /// </summary>
        /// <value>
        /// The scene node provider.
        /// </value>
        public ISceneNodeProvider SceneNodeProvider { get; }

        /// <summary>
        /// Gets the scene node visual provider.
        /// </summary>
        /// <value>
        /// The scene node visual provider.
        /// </value>
        public ISceneNodeVisualProvider SceneNodeVisualProvider => _sceneNodeVisualProvider;

        /// <summary>
        /// Gets the scene node view model factory.
        /// </summary>
        /// <value>
        /// The scene node view model factory.
        /// </value>
        public IModuleViewModelFactory SceneNodeViewModelFactory { get; }

        /// <summary>
        /// Gets the command provider.
        /// </summary>
        /// <value>
        /// The command provider.
        /// </value>
        public ICommandProvider CommandProvider { get; private set; }

        /// <summary>
        /// Gets the command broker.
        /// </summary>
        /// <value>
        /// The command broker.
        /// </value>
        public ICommandBroker CommandBroker { get; }

        /// <summary>
        /// Gets the events provider.
        /// </summary>
        /// <value>
        /// The events provider.
        /// </value>
        public IEventsProvider EventsProvider => _eventsProvider;

        /// <summary>
        /// Gets the access areas provider.
        /// </summary>
        /// <value>
        /// The access areas provider.
        /// </value>
        public IAccessAreasProvider AccessAreasProvider => _accessAreasProvider;

        /// <summary>
        /// Gets the intrusion areas provider.
        /// </summary>
        /// <value>
        /// The intrusion areas provider.
        /// </value>
        public IIntrusionAreasProvider IntrusionAreasProvider => null;

        #endregion // IMapViewerModule
        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="AccessMapViewerModule" /> class.
        /// </summary>
        /// <param name="logger">Logging instance to use</param>
        public AccessMapViewerModule(ILogger logger)
        {
            // A single context and cache are shared by every provider built below, so they all see
            // the same downloaded data.
            _context = new AccessModuleContext(logger, new AccessModuleOptions());

            _accessCache = new AccessCache(_context);

            SceneNodeProvider = new AccessElementProvider(_context, _accessCache);
            var stateVisualMetadataProvider = new StateVisualMetadataProvider(_accessCache);
            // The same states repository instance feeds the visual processor, the visual provider
            // and the view model factory, so state changes reach every consumer.
            _statesRepository = new StatesRepository(_context, stateVisualMetadataProvider, _accessCache);

            ISceneNodeVisualProcessor[] visualProcessors = {
                    new StateVisualProcessor(_statesRepository)
            };

            var accessIconSetProvider = new AccessIconSetProvider(_context, _accessCache);
            _sceneNodeVisualProvider = new AccessVisualProvider( _accessCache, _statesRepository, accessIconSetProvider, visualProcessors);

            // Each DipDop view model created through this factory receives this repository for its
            // signal lookups.
            SceneNodeViewModelFactory = new AccessModuleViewModelFactory(_statesRepository);
            CommandBroker = new AccessCommandBroker(_context);
            _eventsProvider = new AccessEventsProvider(_context);
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Initializes the specified data provider.
        /// </summary>
        /// <param name="optionsProvider">The options provider.</param>
        /// <param name="policy">The policy repository</param>
        /// <param name="versionRepository">The version repository</param>
        /// <param name="sessionProvider">the session provider</param>
        /// <param name="dialogService">The dialog service</param>
        /// <param name="notificationProxy">The notification proxy</param>
        /// <returns>true on sucessfull connection</returns>
        public async Task<bool> InitializeAsync(IModuleOptionsProvider optionsProvider, IMapViewPolicy policy, IVersionRepository versionRepository, ISessionProvider sessionProvider, IDialogService dialogService, INotificationProxy notificationProxy)
        {
            // The arguments are kept so RefreshAsync can re-initialize the context with the same
            // services.
            _optionsProvider = optionsProvider;
            _policy = policy;
            _versionRepository = versionRepository;
            _sessionProvider = sessionProvider;
            _dialogService = dialogService;
            _notificationProxy = notificationProxy;

            // The command provider is created before connecting and is replaced on every call.
            CommandProvider = new AccessCommandProvider(sessionProvider, _accessCache);

            // The context result is returned, but the steps after it still run even when it is
            // false.
            bool result = await _context.InitializeAsync(optionsProvider, policy, versionRepository, sessionProvider, dialogService, notificationProxy);
            await _statesRepository.InitializeAsync();
            await _sceneNodeVisualProvider.InitializeAsync();
            // The areas provider is created only on the first call; later calls reuse it together
            // with the notification states it was given.
            _accessAreasProvider ??= new AccessAreasProvider(_context, _accessCache, notificationProxy.States);
            await _accessAreasProvider.InitializeAsync();
            return result;
        }

        /// <summary>
        /// Reloads all downloaded data from access
        /// </summary>
        /// <remarks>
        /// Replaces the current loaded data with the new downloaded data.
        /// </remarks>
        /// <returns>Async task.</returns>
        public async Task RefreshAsync()
        {
            // The cache is refreshed before the context and states so they rebuild from the new
            // data.
            await _accessCache.RefreshCacheAsync();
            await _context.InitializeAsync(_optionsProvider, _policy, _versionRepository, _sessionProvider, _dialogService, _notificationProxy);
            await _statesRepository.RefreshAsync();
        }

        /// <summary>
        /// Terminates the specified data provider.
        /// </summary>
        /// <returns>Async task.</returns>
        public async Task TerminateAsync()
        {
            // The areas provider exists only after InitializeAsync has run, so terminating without
            // initializing skips it.
            if (_accessAreasProvider is not null)
            {
                await _accessAreasProvider.TerminateAsync();
            }
            // Visuals are shut down before the states repository, which they read from.
            await _sceneNodeVisualProvider.TerminateAsync();
            await _statesRepository.TerminateAsync();
        }

        #endregion
    }
}
