/*
 * Caches Access domain data fetched through the current session's MapView client: command types,
 * device types, devices, areas and state types. Each getter loads its collection on first use and
 * returns the stored copy afterwards. Device types, devices and areas are kept in dictionaries
 * keyed by Id, so the single-item lookups can read them without another query. One semaphore
 * serializes every load and the clearing in RefreshCacheAsync, so a load of one collection waits
 * behind any other load in progress.
 */
using Ixdalin.MapView.Client;
using Ixdalin.MapView.Client.Extensions;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core.Annotations;
using Ixdalin.MapViewer.Access.Extensions;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.MapViewer.Access.Caching
{
    public class AccessCache
    {
        private static readonly ILogger _logger = Log.ForContext<AccessCache>();

        /// <summary>
        /// Supplies the session provider that every load goes through; the constructor rejects
        /// null.
        /// </summary>
        private readonly AccessModuleContext _context;

        /// <summary>
        /// Devices keyed by Id; null means not loaded yet, and RefreshCacheAsync sets it back to
        /// null to force a reload on the next call.
        /// </summary>
        private Dictionary<string, Device> _devices;

        /// <summary>
        /// DeviceTypes by Id
        /// </summary>
        private Dictionary<string, DeviceType> _deviceTypes;

        private Dictionary<string, Area> _areas;

        /// <summary>
        /// Initial and maximum count of one makes it an async mutex shared by all loads and by
        /// RefreshCacheAsync; unlike a lock statement, it can be held across an await.
        /// </summary>
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        private List<CommandType> _commandTypes;
        
        private List<StateType> _stateTypes;

        public AccessCache(AccessModuleContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public async Task RefreshCacheAsync()
        {
            // Waiting on the lock makes the clearing run only after any load in progress has
            // stored its result. Only devices, areas and command types are reset here; their
            // getters query again on the next call.
            await _lock.WaitAsync();
            try
            {
                _logger.Verbose("Clearing Access cache...");
                _devices = null;
                _areas = null;
                _commandTypes = null;
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task<IEnumerable<CommandType>> GetCommandTypesAsync()
        {
            // Fast path without the lock once the list has been loaded.
            if (_commandTypes != null)
            {
                return _commandTypes;
            }
            try
            {
                await _lock.WaitAsync();
                // Checked again under the lock: callers that queued on the semaphore while another
                // caller was loading find the list filled and skip a second query.
                if (_commandTypes != null)
                {
                    return _commandTypes;
                }
                var commandtypes = await _context.SessionProvider.GetCurrentSession().MapViewClient.CommandTypes
                    .QueryAllAsync(AccessConstants.DomainId, null, null, null);
                // ToList copies the query result into a list that later calls return as is.
                _commandTypes = commandtypes.ToList();
                return _commandTypes;
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task<IEnumerable<DeviceType>> GetDeviceTypesAsync()
        {
            try
            {
                // Unlike the other getters there is no check before the lock, so every call waits
                // on the semaphore even when the device types are already loaded.
                await _lock.WaitAsync();
                if (_deviceTypes != null)
                {
                    return _deviceTypes.Values;
                }

                // Uses QueryAsync and keeps only its Results, where the other collections use
                // QueryAllAsync or GetAllAsync.
                var deviceTypes = await _context.SessionProvider.GetCurrentSession().MapViewClient.DeviceTypes
                    .QueryAsync(AccessConstants.DomainId, null, null, null, null);
                // ToDictionary throws ArgumentException if two device types share an Id, and
                // _deviceTypes then stays null.
                _deviceTypes = deviceTypes.Results.ToDictionary(e => e.Id);
            }
            finally
            {
                _lock.Release();
            }

            return _deviceTypes.Values;
        }

        public async Task<DeviceType> GetDeviceTypeAsync(string id)
        {
            // Loads all device types on first use; after that, lookups read the dictionary
            // directly without taking the lock.
            if (_deviceTypes == null)
            {
                await GetDeviceTypesAsync();
            }
            return _deviceTypes.TryGetValue(id, out var deviceType) ? deviceType : null;
        }
        
        public async Task<IEnumerable<Device>> GetDevicesAsync()
        {
            if (_devices != null)
            {
                return _devices.Values;
            }
            try
            {
                await _lock.WaitAsync();
                if (_devices != null)
                {
                    return _devices.Values;
                }
                
                var devices = await _context.SessionProvider.GetCurrentSession().MapViewClient.Devices
                    .QueryAllAsync(AccessConstants.DomainId, null, null);
                _devices = devices.ToDictionary(e => e.Id);
                return _devices.Values;
            }
            finally
            {
                _lock.Release();
            }
        }

        [ItemCanBeNull]
        public async Task<Device> GetDeviceAsync(string id)
        {
            // Null and empty ids are both rejected with ArgumentNullException.
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException(nameof(id));
            }

            if (_devices == null)
            {
                await GetDevicesAsync();
            }

            // _devices is checked again because RefreshCacheAsync may have cleared it after
            // GetDevicesAsync returned; in that case the result is null rather than an exception.
            if (_devices != null && _devices.TryGetValue(id, out var device))
            {
                return device;
            }

            return null;
        }

        public async Task<IEnumerable<Area>> GetAreasAsync()
        {
            if (_areas != null)
            {
                return _areas.Values;
            }
            try
            {
                await _lock.WaitAsync();
                if (_areas != null)
                {
                    return _areas.Values;
                }
                
                var areas = await _context.SessionProvider.GetCurrentSession().MapViewClient.Areas
                    .QueryAllAsync(AccessConstants.DomainId, null);
                // Keyed by Id like devices; duplicate Ids make ToDictionary throw, and _areas
                // stays null.
                _areas = areas.ToDictionary(e => e.Id);
                return _areas.Values;
            }
            finally
            {
                _lock.Release();
            }
        }
        
        public async Task<IEnumerable<StateType>> GetStateTypesAsync()
        {
            if (_stateTypes != null)
            {
                return _stateTypes;
            }

            try
            {
                await _lock.WaitAsync();
                if (_stateTypes != null)
                {
                    return _stateTypes;
                }
                // Unlike the other queries, this one is not scoped by AccessConstants.DomainId.
                var stateTypes = await _context.SessionProvider.GetCurrentSession().MapViewClient.StateTypes
                    .GetAllAsync(null);
                _stateTypes = stateTypes.ToList();
            }
            finally
            {
                _lock.Release();
            }
            return _stateTypes;
        }
    }
}
