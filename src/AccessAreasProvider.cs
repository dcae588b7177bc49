/*
 * Supplies access areas with their live counter and armed flag, and passes changes to those two
 * values on to registered callbacks. GetAllAsync reads areas from the shared cache and one batch
 * of states from the current session's client, then joins them by area id. InitializeAsync
 * subscribes OnDeviceState to the states feed, so each incoming state of the two area types flows
 * through NotifyAsync to every callback pair registered with SubscribeAsync. The callback registry
 * is a single dictionary guarded by a lock on itself and keyed by a per-subscription GUID.
 * TerminateAsync clears the registry and disposes the feed subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core;
using Ixdalin.MapView.Core.Annotations;
using Ixdalin.MapView.Core.Areas;
using Ixdalin.MapView.Core.Desktop.Areas;
using Ixdalin.MapView.Core.Notifications;
using Ixdalin.MapViewer.Access.Caching;
using Ixdalin.MapViewer.Access.Extensions;
using Serilog;

namespace Ixdalin.MapViewer.Access
{
    public class AccessAreasProvider : IAccessAreasProvider, IModuleService
    {
        private static readonly ILogger _logger = Log.ForContext<AccessAreasProvider>();

        #region constants

        /// <summary>
        /// State type ids handled here: RANGE states carry an area's counter as text, and IDS
        /// states carry its armed state. GetAllAsync queries only these two types, and NotifyAsync
        /// ignores every other type.
        /// </summary>
        private const string AREA_STATE_TYPEID_RANGE = "AREA_RANGE";
        private const string AREA_STATE_TYPEID_IDS = "AREA_IDS";

        /// <summary>
        /// The only value that means armed; the comparison is exact and case-sensitive, so any
        /// other value, null included, means not armed.
        /// </summary>
        private const string AREA_STATE_VALUE_ARMED = "ARMED";

        #endregion constants

        private readonly AccessModuleContext _context;

        private readonly AccessCache _cache;

        private readonly IStatesNotification _statesNotification;
        /// <summary>
        /// Registered callback pairs keyed by subscription id. Every read and write locks this
        /// dictionary because subscribe, unsubscribe, terminate and state notifications all touch
        /// it.
        /// </summary>
        private readonly Dictionary<string, AccessAreaSubscription> _subscriptions;

        /// <summary>
        /// Handle from the states feed; InitializeAsync disposes any previous handle before
        /// replacing it, so a repeated call does not leave two feeds delivering to OnDeviceState.
        /// </summary>
        private IAsyncDisposable _statesSubscription;

        /// <summary>
        /// The provider to get Access Areas.
        /// </summary>
        public AccessAreasProvider(AccessModuleContext context, AccessCache cache, IStatesNotification statesNotification)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _statesNotification = statesNotification ?? throw new ArgumentNullException(nameof(statesNotification));
            _subscriptions = new Dictionary<string, AccessAreaSubscription>();
        }

        /// <summary>
        /// A method to get the list of AccessAreas.
        /// </summary>
        public async Task<IEnumerable<IAccessArea>> GetAllAsync()
        {
            var client = _context.SessionProvider.GetCurrentSession()?.MapViewClient;
            if (client == null)
            {
                // A missing session or client yields null rather than an empty list, so callers
                // must check for null.
                return null;
            }

            // Areas whose id begins with "FF" are dropped here, so they are neither returned nor
            // given counter or armed entries.
            var listAreas = (await _cache.GetAreasAsync())
                            .Where(a => a.Id.Substring(0, 2) != "FF")
                            .ToList();

            var stateTypeIds = new[] { AREA_STATE_TYPEID_RANGE, AREA_STATE_TYPEID_IDS };
            // One query fetches the states of both area types for all sources, filtered only by
            // type id.
            var states = await client.States.GetAllAsync(null, stateTypeIds);

            // Every listed area starts at counter 0 and not armed, and an area with no matching
            // state keeps these defaults. ToDictionary throws if the cache holds two areas with
            // the same id.
            var dictAreaCount = listAreas.ToDictionary(x => x.Id, _ => 0);
            var dictAreasArmed = listAreas.ToDictionary(x => x.Id, _ => false);
            foreach (var state in states)
            {
                switch (state.TypeId)
                {
                    case AREA_STATE_TYPEID_RANGE:
                        // This assignment adds a key for a state source that is not a listed area,
                        // but that key is never read. An empty or non-numeric value counts as 0, as
                        // for live updates.
                        dictAreaCount[state.SourceId] = int.TryParse(state.Value, out var count) ? count : 0;
                        break;
                    case AREA_STATE_TYPEID_IDS:
                        // When several states of one type share a source id, the last one in the
                        // result wins. Example: an IDS state for A1 with value ARMED gives true,
                        // and any other value gives false.
                        dictAreasArmed[state.SourceId] = state.Value == AREA_STATE_VALUE_ARMED;
                        break;
                }
            }


            // ToList evaluates the projection here, so the dictionaries are read now and not on a
            // later enumeration.
            return listAreas.Select(area =>
            {
                // MaxNo comes from the area's property bag and is 0 when the key is absent.
                var maxNo = area.Properties.TryGetValue("MaxNo", out var sMax) ? int.Parse(sMax) : 0;

                return new AccessArea(
                    area.Id,
                    area.ParentAreaId,
                    area.Name,
                    area.AreaTypeId,
                    area.Description,
                    area.DeviceIds,
                    maxNo,
                    dictAreaCount[area.Id],
                    dictAreasArmed[area.Id]);
            }).ToList();
        }

        /// <summary>
        /// A method to subscribe the area events.
        /// </summary>
        public Task<IAsyncDisposable> SubscribeAsync(
            [NotNull] Func<string, int, Task> onCounterChanged,
            [NotNull] Func<string, bool, Task> onAreaArmed)
        {
            if (onCounterChanged == null)
            {
                throw new ArgumentNullException(nameof(onCounterChanged));
            }

            if (onAreaArmed == null)
            {
                throw new ArgumentNullException(nameof(onAreaArmed));
            }

            // Each subscription gets a fresh GUID id, so registering the same callbacks twice
            // creates two independent entries, and both are notified.
            var subscription = new AccessAreaSubscription(onCounterChanged, onAreaArmed);
            lock (_subscriptions)
            {
                _subscriptions.Add(subscription.Id, subscription);
            }

            // No asynchronous work is needed, so the task is already completed. The returned
            // handle removes this entry by id, and disposing it a second time only logs a warning.
            return Task.FromResult<IAsyncDisposable>(new AsyncDisposable(() =>
            {
                lock (_subscriptions)
                {
                    if (!_subscriptions.Remove(subscription.Id))
                    {
                        _logger.Warning("Failed to remove area subscription, it may already been removed.");
                    }

                    return Task.CompletedTask;
                }
            }));
        }

        /// <summary>
        /// A method to initialize the Access Area provider.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (_statesSubscription != null)
            {
                await _statesSubscription.DisposeAsync();
            }

            _statesSubscription = await _statesNotification.SubscribeAsync(OnDeviceState);
        }

        /// <summary>
        /// A method to terminate the Access Area provider.
        /// </summary>
        public async Task TerminateAsync()
        {
            // A nonzero count means some handles from SubscribeAsync were not disposed. The count
            // is logged and the entries are removed anyway.
            lock (_subscriptions)
            {
                if (_subscriptions.Count > 0)
                {
                    _logger.Warning($"Area subscriptions not empty on terminate: {_subscriptions.Count}");
                }

                _subscriptions.Clear();
            }

            if (_statesSubscription != null)
            {
                await _statesSubscription.DisposeAsync();
            }
        }

        /// <summary>
        /// Handler given to the states feed in InitializeAsync; it forwards each state to
        /// NotifyAsync.
        /// </summary>
        private Task OnDeviceState(State state)
        {
            return NotifyAsync(state);
        }

        /// <summary>
        /// A subscription to area events.
        /// </summary>
        public class AccessAreaSubscription
        {
            public AccessAreaSubscription([NotNull] Func<string, int, Task> onCounterChanged,
                [NotNull] Func<string, bool, Task> onAreaArmed)
            {
                // A new GUID string per instance, used as this subscription's key in the
                // provider's dictionary and for removal on dispose.
                Id = Guid.NewGuid().ToString();
                OnCounterChanged = onCounterChanged;
                OnAreaArmed = onAreaArmed;
            }

            [NotNull] public string Id { get; }

            /// <summary>
            /// Callback invoked with the area id and the new counter value.
            /// </summary>
            [NotNull]
            public Func<string, int, Task> OnCounterChanged { get; }

            /// <summary>
            /// Callback invoked with the area id and its armed state.
            /// </summary>
            [NotNull]
            public Func<string, bool, Task> OnAreaArmed { get; }
        }

        private async Task NotifyAsync(State state)
        {
            // The feed also delivers states of other types, and these are ignored.
            if (state.TypeId != AREA_STATE_TYPEID_RANGE &&
                state.TypeId != AREA_STATE_TYPEID_IDS)
            {
                return;
            }

            // Callbacks are copied under the lock and invoked outside it, so the lock is never
            // held across an await, and a callback that subscribes or unsubscribes does not change
            // the list being iterated.
            var subscriptions = new List<AccessAreaSubscription>();
            lock (_subscriptions)
            {
                subscriptions.AddRange(_subscriptions.Values);
            }

            var areaId = state.SourceId;
            if (state.TypeId == AREA_STATE_TYPEID_RANGE)
            {
                // Example: value "7" gives 7, while null, blank or "x" gives 0 and a warning,
                // matching how GetAllAsync treats counters that do not parse.
                if (string.IsNullOrWhiteSpace(state.Value) || !int.TryParse(state.Value, out int counterValue))
                {
                    _logger.Warning("Failed to parse area counter, defaulting to 0: " + (state.Value ?? "<null>"));
                    counterValue = 0;
                }

                // Callbacks run one after another, each awaited before the next; an exception from
                // one is logged and the remaining callbacks still run.
                foreach (var subscription in subscriptions)
                {
                    try
                    {
                        await subscription.OnCounterChanged(areaId, counterValue);
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Error on invoking action");
                    }
                }
            }
            else if (state.TypeId == AREA_STATE_TYPEID_IDS)
            {
                // Same exact ARMED comparison as in GetAllAsync.
                var isArmed = state.Value == AREA_STATE_VALUE_ARMED;
                foreach (var subscription in subscriptions)
                {
                    try
                    {
                        await subscription.OnAreaArmed(areaId, isArmed);
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Error on invoking action");
                    }
                }
            }
        }
    }
}
