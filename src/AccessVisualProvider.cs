/*
 * Builds scene node visuals for the access module and pushes state-driven updates to subscribers.
 * GetAsync returns a stateless baseline visual built from the node's icon set. After
 * InitializeAsync, each repository state change goes to OnStateChange. That method turns it into a
 * visual through the cache and icon provider, runs every processor in order, then hands it to a
 * snapshot of the subscribers. The subscription dictionary is guarded by locking on itself.
 * TerminateAsync empties the dictionary and disposes the repository subscription.
 */
namespace Ixdalin.MapViewer.Access
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Ixdalin.MapView.Core;
    using Ixdalin.MapView.Core.Desktop;
    using Ixdalin.MapView.Core.Desktop.SceneNodes;
    using Ixdalin.MapView.Core.Desktop.States;
    using Ixdalin.MapView.Core.SceneNodes;
    using Ixdalin.MapViewer.Access.Caching;
    using Serilog;

    public class AccessVisualProvider : ISceneNodeVisualProvider, IModuleService
    {
        /// <summary>
        /// State type ids beginning with this prefix are dropped in TransformAsync and never
        /// produce a visual.
        /// </summary>
        private const string AREA_STATE_TYPEID = "AREA_";

        private static readonly ILogger _logger = Log.ForContext<AccessVisualProvider>();

        private readonly AccessCache _cache;
        private readonly IStatesRepository _statesRepository;
        private readonly ISceneNodeIconSetProvider _iconSetProvider;
        private readonly IReadOnlyList<ISceneNodeVisualProcessor> _processors;
        /// <summary>
        /// Subscriptions are keyed by their Id. Every access goes through a lock, because
        /// subscribing, disposing and notifying can happen on different threads.
        /// </summary>
        private readonly Dictionary<string, AsyncSubscription<SceneNodeVisual>> _subscriptions;
        private IAsyncDisposable _repoSubscription;

        public AccessVisualProvider(AccessCache cache, IStatesRepository statesRepository, ISceneNodeIconSetProvider iconSetProvider, ISceneNodeVisualProcessor[] processors)
        {
            if (processors == null)
            {
                throw new ArgumentNullException(nameof(processors));
            }

            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _statesRepository = statesRepository ?? throw new ArgumentNullException(nameof(statesRepository));
            _iconSetProvider = iconSetProvider ?? throw new ArgumentNullException(nameof(iconSetProvider));
            // ToList copies the array, so later changes to the caller's array do not alter
            // processing.
            _processors = processors.ToList();
            _subscriptions = new Dictionary<string, AsyncSubscription<SceneNodeVisual>>();
        }

        public async Task InitializeAsync()
        {
            // A repeated InitializeAsync releases the earlier subscription first, so OnStateChange
            // is never registered twice.
            if (null != _repoSubscription)
            {
                await _repoSubscription.DisposeAsync();
            }

            _repoSubscription = await _statesRepository.SubscribeAsync(OnStateChange);
        }

        public async Task TerminateAsync()
        {
            try
            {
                lock (_subscriptions)
                {
                    // Leftover entries mean subscribers never disposed. They are dropped here, and
                    // disposing them later only logs a warning.
                    if (_subscriptions.Count > 0)
                    {
                        _logger.Warning($"Visual Provider subscriptions not empty on terminate: {_subscriptions.Count}");
                    }

                    _subscriptions.Clear();
                }

                if (null != _repoSubscription)
                {
                    await _repoSubscription.DisposeAsync();
                    _repoSubscription = null;
                }
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Error while terminating");
            }
        }

        public async Task<SceneNodeVisual> GetAsync(ISceneNode sceneNode)
        {
            if (sceneNode is null)
            {
                throw new ArgumentNullException(nameof(sceneNode));
            }

            // Nodes of other modules get null, which leaves them for their own providers.
            if (AccessConstants.ModuleId != sceneNode.ModuleId)
            {
                return null;
            }

            var iconSet = await _iconSetProvider.GetAsync(sceneNode.TypeId);

            // Note: state remains null because we just want to fetch the baseline icon set, no state and no overlay yet
            var visual = new SceneNodeVisual(sceneNode.Id, sceneNode.TypeId, sceneNode.ModuleId, iconSet);
            await ProcessAsync(visual);

            return visual;
        }

        public Task<IAsyncDisposable> SubscribeAsync(Func<SceneNodeVisual, Task> sceneNodeVisualCallback)
        {
            if (sceneNodeVisualCallback == null)
            {
                throw new ArgumentNullException(nameof(sceneNodeVisualCallback));
            }

            var subscription = new AsyncSubscription<SceneNodeVisual>(sceneNodeVisualCallback);
            lock (_subscriptions)
            {
                // Dictionary.Add throws if a subscription with the same Id is already present.
                _subscriptions.Add(subscription.Id, subscription);
            }

            // The returned disposer removes the entry by Id. Disposing twice logs a warning
            // instead of throwing.
            return Task.FromResult<IAsyncDisposable>(new AsyncDisposable(() =>
            {
                lock (_subscriptions)
                {
                    if (!_subscriptions.Remove(subscription.Id))
                    {
                        _logger.Warning("Failed to remove subscription, it may already been removed.");
                    }
                }

                return Task.CompletedTask;
            }));
        }

        private async Task OnStateChange(StateModel state)
        {
            _logger.Debug($"OnStateChange: {state.SourceId}-{state.StateTypeId}");
            // A null visual means an area state or an unresolved device; in that case no processor
            // or subscriber is called.
            var visual = await TransformAsync(state);

            if (visual == null)
            {
                _logger.Debug($"OnStateChange: no visual for {state.SourceId}-{state.StateTypeId}");
                return;
            }

            _logger.Debug($"OnStateChange: Visual={visual}");
            await ProcessAsync(visual);
            await NotifyAsync(visual);
        }

        private async Task<SceneNodeVisual> TransformAsync(StateModel state)
        {
            if (state.StateTypeId.StartsWith(AREA_STATE_TYPEID))
            {
                return null;
            }

            // SourceId is treated as the device id. The visual takes its type id from the cached
            // device, not from the state.
            var device = await _cache.GetDeviceAsync(state.SourceId);
            if (null == device)
            {
                _logger.Warning($"Failed to resolve the device for state {state.SourceId}");
                return null;
            }

            var iconSet = await _iconSetProvider.GetAsync(device.DeviceTypeId);
            return new SceneNodeVisual(state.SourceId, device.DeviceTypeId, AccessConstants.ModuleId, iconSet, state: state);
        }

        private async Task ProcessAsync(SceneNodeVisual visual)
        {
            // Processors run one after another on the same visual object, so each one sees the
            // changes made by the earlier ones. A failing processor is logged and the rest still
            // run.
            foreach (var processor in _processors)
            {
                try
                {
                    await processor.ProcessAsync(visual);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error while processing scene node.");
                }
            }
        }

        private async Task NotifyAsync(SceneNodeVisual visual)
        {
            var subscriptions = new List<AsyncSubscription<SceneNodeVisual>>();

            // The subscribers are copied under the lock and called outside it. A callback can
            // therefore subscribe or dispose without deadlocking or changing the collection being
            // iterated.
            lock (_subscriptions)
            {
                subscriptions.AddRange(_subscriptions.Values);
            }

            foreach (var subscription in subscriptions)
            {
                try
                {
                    // Callbacks are awaited in sequence, so a slow subscriber delays the later
                    // ones. An exception is logged and does not stop delivery to the others.
                    await subscription.Callback.Invoke(visual);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error on invoking action");
                }
            }
        }
    }
}
