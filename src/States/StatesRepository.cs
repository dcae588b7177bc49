/*
 * Keeps an in-memory model of the latest state per source id and tells subscribers whenever one is
 * processed. States arrive either as live notifications or from a bulk load that runs on each
 * connect and on RefreshAsync, and both paths go through OnStateAsync. OnStateAsync runs one state
 * at a time: it resolves a visual specification, merges the state into the stored model and then
 * calls every subscriber. InitializeAsync must run first, because it registers the notification
 * handlers that drive everything else. Each dictionary is guarded by a lock on itself, while the
 * semaphore orders whole update-and-notify passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.MapView.Client;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core;
using Ixdalin.MapView.Core.Desktop.States;
using Ixdalin.MapViewer.Access.Caching;
using Ixdalin.MapViewer.Access.Extensions;
using Serilog;

namespace Ixdalin.MapViewer.Access.States
{
    public class StatesRepository : IStatesRepository, IModuleService
    {
        private static readonly ILogger _logger = Log.ForContext<StatesRepository>();

        private readonly AccessModuleContext _context;
        private readonly IStateVisualMetadataProvider _metadataProvider;
        /// <summary>
        /// Keyed by subscription Id and guarded by locking the dictionary itself; Add throws if the
        /// same Id is ever added twice.
        /// </summary>
        private readonly Dictionary<string, AsyncSubscription<StateModel>> _subscriptions;
        /// <summary>
        /// One permit, so only one state is merged and broadcast at a time.
        /// </summary>
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Latest model per SourceId, guarded by locking the dictionary itself; GetAsync reads it
        /// directly without waiting for the semaphore.
        /// </summary>
        private readonly Dictionary<string, StateModel> _stateModels;

        private IAsyncDisposable _statesSubscription;
        private readonly AccessCache _cache;

        public StatesRepository(AccessModuleContext context, IStateVisualMetadataProvider metadataProvider, AccessCache accessCache)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _metadataProvider = metadataProvider ?? throw new ArgumentNullException(nameof(metadataProvider));
            _subscriptions = new Dictionary<string, AsyncSubscription<StateModel>>();
            _stateModels = new Dictionary<string, StateModel>();
            _cache = accessCache ?? throw new ArgumentNullException(nameof(accessCache));
        }

        public async Task InitializeAsync()
        {
            // A repeated InitializeAsync disposes the previous notification subscription first, so
            // only one set of handlers stays registered.
            if (_statesSubscription != null)
                await _statesSubscription.DisposeAsync();

            // OnConnectedAsync is passed as the connect callback, so every connect triggers a full
            // LoadInitialStatesAsync.
            _statesSubscription = await _context.NotificationProxy.States.SubscribeAsync(OnStateAsync, OnConnectedAsync);
        }

        public Task RefreshAsync()
        {
            return LoadInitialStatesAsync();
        }

        public async Task TerminateAsync()
        {
            // Clearing does not dispose the handles that were handed out; a handle disposed later
            // finds nothing to remove and only logs the warning below.
            lock (_subscriptions)
            {
                if (_subscriptions.Count > 0)
                    _logger.Warning($"State subscriptions not empty on terminate: {_subscriptions.Count}");

                _subscriptions.Clear();
            }

            if (_statesSubscription != null)
                await _statesSubscription.DisposeAsync();
        }

        /// <summary>
        /// Returns null both for ids shaped like "ROOT-…-ID" (no lookup is made) and for sources
        /// that have no stored model yet.
        /// </summary>
        public Task<StateModel> GetAsync(string sourceId)
        {
            // Eliminate ID roots;
            if (sourceId.StartsWith("ROOT-") && sourceId.EndsWith("-ID"))
            {
                return Task.FromResult(null as StateModel);
            }

            lock (_stateModels)
            {
                _stateModels.TryGetValue(sourceId, out var result);
                return Task.FromResult(result);
            }
        }

        public Task<IAsyncDisposable> SubscribeAsync(Func<StateModel, Task> stateCallback)
        {
            if (stateCallback == null)
                throw new ArgumentNullException(nameof(stateCallback));

            var subscription = new AsyncSubscription<StateModel>(stateCallback);
            lock (_subscriptions)
            {
                _subscriptions.Add(subscription.Id, subscription);
            }

            // Disposing removes only this subscriber; disposing a second time just logs a warning
            // instead of throwing.
            var disposable = new AsyncDisposable(() =>
            {
                lock (_subscriptions)
                {
                    if (!_subscriptions.Remove(subscription.Id))
                        _logger.Warning("Failed to remove subscription, it may already been removed.");
                }

                return Task.CompletedTask;
            });

            return Task.FromResult<IAsyncDisposable>(disposable);
        }

        /* private */

        private Task OnConnectedAsync()
        {
            return LoadInitialStatesAsync();
        }

        private async Task LoadInitialStatesAsync()
        {
            var mapViewClient = _context.SessionProvider.GetCurrentSession()?.MapViewClient;

            // With no session or no client in it there is nothing to query; the load waits for
            // the next connect.
            if (mapViewClient == null)
                return;

            // The ids of all cached devices and areas are combined into a single states query.
            var devices = await _cache.GetDevicesAsync();
            var deviceIds = devices.Select(x => x.Id).ToList();

            var areas = await _cache.GetAreasAsync();
            var areaIds = areas.Select(x => x.Id).ToList();

            var allIds = areaIds.Concat(deviceIds);

            _logger.Verbose("Retrieved {0} areas {1} devices", areaIds.Count, deviceIds.Count);
            var result = await mapViewClient.States.GetAllAsync(allIds.ToList(), null);
            _logger.Verbose($"Retrieved {result.Count} states");

            // Each fetched state is rebuilt as a State and sent through OnStateAsync one after
            // another, so bulk results are filtered, ordered and broadcast exactly like live
            // notifications.
            foreach (var state in result)
            {
                await OnStateAsync(new State(state.LastUpdated, state.SourceId, state.SourceDivisionId, state.TypeId, state.Value));
            }
        }

        private async Task OnStateAsync(State state)
        {
            // A state with an empty source, type or value is dropped, so an empty value can never
            // reach the stored model.
            if (state == null || string.IsNullOrEmpty(state.SourceId) || string.IsNullOrEmpty(state.TypeId) || string.IsNullOrEmpty(state.Value))
            {
                _logger.Warning("Received empty state change notification, ignoring...");
                return;
            }

            try
            {
                // Subscriber callbacks in NotifyAsync run while the permit is held, so the next
                // state waits for all of them to finish.
                await _lock.WaitAsync();

                _logger.Verbose($"Received state change for {state.SourceId} [{state.TypeId}: {state.Value}]");
                var stateModel = await UpdateStateAsync(state);
                // This also runs when UpdateStateAsync dropped an older state, and subscribers
                // then receive the unchanged model.
                await NotifyAsync(stateModel);
            }
            finally
            {
                _lock.Release();
            }
        }

        private async Task<StateModel> UpdateStateAsync(State state)
        {
            var descriptor = state.GetDescriptor();
            // A null specification still stores the state; the model simply gets no visual for
            // this key.
            var specification = await _metadataProvider.GetSpecificationAsync(descriptor);

            if (specification == null)
            {
                _logger.Verbose($"No state visual specification for [{state.TypeId}: {state.Value}]");
            }
            else
            {
                _logger.Debug($"State visual specification for {state.TypeId} found: " +
                              $"descriptor={specification.Descriptor}], style={specification.Style}, " +
                              $"anchor={specification.Anchor}");
            }

            //adding threat level localisation
            if (specification?.Descriptor.StateKey == "MAC_THREAT_LEVEL")
            {
                if (int.TryParse(specification.Descriptor.StateValue, out var threatLevelNumber))
                {
                    var threatLevels = await _context.SessionProvider.GetCurrentSession().MapViewClient.ThreatLevels.QueryAsync(true);
                    var threatLevelName = threatLevels.Results.FirstOrDefault(x => x.Number == threatLevelNumber)?.Name;
                    specification.LocalizedName = threatLevelName ?? specification.Descriptor.StateValue;
                }
            }

            var stateVisual = specification != null ? new StateVisual(state.LastUpdated, specification) : null;

            StateModel stateModel;
            StateVisual oldVisual;

            lock (_stateModels)
            {
                // The first state seen for a source creates its model from that state.
                if (!_stateModels.TryGetValue(state.SourceId, out stateModel))
                {
                    stateModel = new StateModel(state);
                    _stateModels.Add(state.SourceId, stateModel);
                }

                // Visuals are matched per state key. For example, if a model holds visuals for
                // keys A and B and a newer A arrives, only the A visual is replaced and B is kept.
                oldVisual = stateModel.StateVisuals.FirstOrDefault(e => e.Specification.Descriptor.StateKey.Equals(descriptor.StateKey));

                if (oldVisual != null)
                {
                    // A stored visual strictly newer than the incoming state wins and the update
                    // is dropped, and the model keeps its State; equal timestamps still replace, so
                    // a reload after reconnect can overwrite with the same data.
                    if (oldVisual.LastChanged > state.LastUpdated)
                    {
                        _logger.Verbose($"Received state is older: {oldVisual.LastChanged} >= {state.LastUpdated}]");
                        return stateModel;
                    }

                    // The old visual is removed even when the new state has no specification, so
                    // that key then has no visual at all.
                    stateModel.StateVisuals.Remove(oldVisual);
                }

                stateModel.State = state;

                if (stateVisual != null)
                {
                    stateModel.StateVisuals.Add(stateVisual);
                }

                return stateModel;
            }
        }

        private async Task NotifyAsync(StateModel stateModel)
        {
            // Subscribers are copied under the lock so that callbacks can subscribe or dispose
            // while a notification is running without changing the collection being enumerated.
            List<AsyncSubscription<StateModel>> subscriptionsCopy = new List<AsyncSubscription<StateModel>>();

            lock (_subscriptions)
            {
                subscriptionsCopy.AddRange(_subscriptions.Values);
            }

            foreach (var subscription in subscriptionsCopy)
            {
                try
                {
                    await subscription.Callback(stateModel);
                }
                catch (Exception exception)
                {
                    // A failing subscriber is logged and the remaining subscribers are still
                    // called.
                    _logger.Error(exception, "Error on invoking action");
                }
            }
        }
    }
}
