// Stand-in for the host's client library (Ixdalin.MapView.Client*) and the server behind it: an in-memory
// client over one data set. Each query filters by what its arguments name and pages with a cursor where
// the caller follows one; commands are answered from the data set and command nothing.
namespace Ixdalin.MapView.Client.Models
{
    using System;
    using System.Collections.Generic;

    public class DeviceType
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string DeviceFamily { get; set; }

        public string DomainId { get; set; }
    }

    public class Device
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string ParentDeviceId { get; set; }

        public string DeviceTypeId { get; set; }

        public string DomainId { get; set; }

        public IDictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }

    public class Area
    {
        public string Id { get; set; }

        public string ParentAreaId { get; set; }

        public string Name { get; set; }

        public string AreaTypeId { get; set; }

        public string Description { get; set; }

        public string DomainId { get; set; }

        public IList<string> DeviceIds { get; set; } = new List<string>();

        public IDictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }

    public class State
    {
        public State(DateTimeOffset lastUpdated, string sourceId, string sourceDivisionId, string typeId, string value)
        {
            LastUpdated = lastUpdated;
            SourceId = sourceId;
            SourceDivisionId = sourceDivisionId;
            TypeId = typeId;
            Value = value;
        }

        public DateTimeOffset LastUpdated { get; }

        public string SourceId { get; }

        public string SourceDivisionId { get; }

        public string TypeId { get; }

        public string Value { get; }
    }

    public class StateValueType
    {
        public string StateTypeId { get; set; }

        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class StateType
    {
        public string Id { get; set; }

        public IList<StateValueType> StateValueTypes { get; set; } = new List<StateValueType>();
    }

    public class StateQuery
    {
        public StateQuery(IList<string> sourceIds = null, IList<string> stateTypeIds = null, string cursor = null)
        {
            SourceIds = sourceIds;
            StateTypeIds = stateTypeIds;
            Cursor = cursor;
        }

        public IList<string> SourceIds { get; }

        public IList<string> StateTypeIds { get; }

        public string Cursor { get; }
    }

    public class StateQueryResponse
    {
        public IList<State> States { get; set; }

        public string NextCursor { get; set; }
    }

    public class StateTypeQueryResponse
    {
        public IList<StateType> StateTypes { get; set; }

        public string NextCursor { get; set; }
    }

    /// <summary>
    /// One page of a query's results; NextCursor is null on the last page.
    /// </summary>
    public class QueryResponse<T>
    {
        public IList<T> Results { get; set; }

        public string NextCursor { get; set; }
    }

    public class CommandType
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string DomainId { get; set; }
    }

    public enum ReasonType
    {
        None,
        NotRequested,
        Blocked,
        NotAuthorized
    }

    /// <summary>
    /// Whether a command can run on a device now, and why not.
    /// </summary>
    public class CommandStatus
    {
        public string CommandTypeId { get; set; }

        public bool CanExecute { get; set; }

        public ReasonType ReasonType { get; set; }

        public string ReasonText { get; set; }
    }

    public class CommandContext
    {
        public IDictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
    }

    public class Error
    {
        public int Code { get; set; }

        public string Message { get; set; }
    }

    public class CommandResult
    {
        public bool Success { get; set; }

        public Error Error { get; set; }
    }

    public class ThreatLevel
    {
        public int Number { get; set; }

        public string Name { get; set; }

        public bool IsActive { get; set; }
    }

    public class EventType
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string DomainId { get; set; }
    }

    /// <summary>
    /// What the server holds: the data set that the in-memory client answers from.
    /// </summary>
    public class ClientDataSet
    {
        public List<DeviceType> DeviceTypes { get; set; } = new List<DeviceType>();

        public List<Device> Devices { get; set; } = new List<Device>();

        public List<Area> Areas { get; set; } = new List<Area>();

        public List<State> States { get; set; } = new List<State>();

        public List<StateType> StateTypes { get; set; } = new List<StateType>();

        public List<CommandType> CommandTypes { get; set; } = new List<CommandType>();

        /// <summary>
        /// The command statuses of each device, by device id.
        /// </summary>
        public Dictionary<string, List<CommandStatus>> CommandStatuses { get; set; } = new Dictionary<string, List<CommandStatus>>();

        public List<ThreatLevel> ThreatLevels { get; set; } = new List<ThreatLevel>();

        public List<EventType> EventTypes { get; set; } = new List<EventType>();
    }
}

namespace Ixdalin.MapView.Client
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Ixdalin.MapView.Client.Models;

    public interface IDeviceTypes
    {
        Task<QueryResponse<DeviceType>> QueryAsync(string domainId, IEnumerable<string> ids, string searchText, string cursor, string apiVersion);
    }

    public interface IDevices
    {
        Task<QueryResponse<Device>> QueryAsync(string domainId, IEnumerable<string> ids, string cursor, string apiVersion);
    }

    public interface IAreas
    {
        Task<QueryResponse<Area>> QueryAsync(string domainId, string cursor, string apiVersion);
    }

    public interface ICommandTypes
    {
        Task<QueryResponse<CommandType>> QueryAsync(string domainId, IEnumerable<string> ids, string searchText, string cursor, string apiVersion);
    }

    public interface IEventTypes
    {
        Task<QueryResponse<EventType>> QueryAsync(string domainId, string cursor, string apiVersion);
    }

    public interface IStates
    {
        Task<StateQueryResponse> QueryAsync(string apiVersion, StateQuery query, CancellationToken cancellationToken);
    }

    public interface IStateTypes
    {
        Task<StateTypeQueryResponse> QueryAsync(string cursor = null, string apiVersion = null, CancellationToken cancellationToken = default);
    }

    public interface IThreatLevels
    {
        Task<QueryResponse<ThreatLevel>> QueryAsync(bool includeInactive);
    }

    public interface IDeviceCommands
    {
        Task<QueryResponse<CommandStatus>> QueryContextAsync(string domainId, string deviceId);
    }

    public interface ICommands
    {
        Task<CommandResult> ExecuteAsync(string commandTypeId, string deviceId, string apiVersion, CommandContext context);
    }

    public interface IMapViewClient
    {
        IDeviceTypes DeviceTypes { get; }

        IDevices Devices { get; }

        IAreas Areas { get; }

        IStates States { get; }

        IStateTypes StateTypes { get; }

        ICommandTypes CommandTypes { get; }

        IDeviceCommands DeviceCommands { get; }

        ICommands Commands { get; }

        IThreatLevels ThreatLevels { get; }

        IEventTypes EventTypes { get; }
    }

    /// <summary>
    /// The server's answers, computed from one data set held in memory. The apiVersion arguments are
    /// accepted and not read: there is one version.
    /// </summary>
    public class InMemoryMapViewClient : IMapViewClient, IDeviceTypes, IDevices, IAreas, IStates, IStateTypes, ICommandTypes, IDeviceCommands, ICommands, IThreatLevels, IEventTypes
    {
        public InMemoryMapViewClient(ClientDataSet data)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
        }

        public ClientDataSet Data { get; }

        /// <summary>
        /// How many items a page holds at the most.
        /// </summary>
        public int PageSize { get; set; } = 100;

        /// <summary>
        /// Every command the client was asked to execute, with its device and parameters, in order.
        /// </summary>
        public IList<(string CommandTypeId, string DeviceId, IDictionary<string, string> Parameters)> ExecutedCommands { get; } = new List<(string, string, IDictionary<string, string>)>();

        public IDeviceTypes DeviceTypes => this;

        public IDevices Devices => this;

        public IAreas Areas => this;

        public IStates States => this;

        public IStateTypes StateTypes => this;

        public ICommandTypes CommandTypes => this;

        public IDeviceCommands DeviceCommands => this;

        public ICommands Commands => this;

        public IThreatLevels ThreatLevels => this;

        public IEventTypes EventTypes => this;

        Task<QueryResponse<DeviceType>> IDeviceTypes.QueryAsync(string domainId, IEnumerable<string> ids, string searchText, string cursor, string apiVersion)
        {
            return Page(Data.DeviceTypes.Where(t => InDomain(t.DomainId, domainId) && Matches(t.Id, ids) && Found(t.Name, searchText)), cursor);
        }

        Task<QueryResponse<Device>> IDevices.QueryAsync(string domainId, IEnumerable<string> ids, string cursor, string apiVersion)
        {
            return Page(Data.Devices.Where(d => InDomain(d.DomainId, domainId) && Matches(d.Id, ids)), cursor);
        }

        Task<QueryResponse<Area>> IAreas.QueryAsync(string domainId, string cursor, string apiVersion)
        {
            return Page(Data.Areas.Where(a => InDomain(a.DomainId, domainId)), cursor);
        }

        Task<QueryResponse<CommandType>> ICommandTypes.QueryAsync(string domainId, IEnumerable<string> ids, string searchText, string cursor, string apiVersion)
        {
            return Page(Data.CommandTypes.Where(t => InDomain(t.DomainId, domainId) && Matches(t.Id, ids) && Found(t.Name, searchText)), cursor);
        }

        Task<QueryResponse<EventType>> IEventTypes.QueryAsync(string domainId, string cursor, string apiVersion)
        {
            return Page(Data.EventTypes.Where(e => InDomain(e.DomainId, domainId)), cursor);
        }

        async Task<StateQueryResponse> IStates.QueryAsync(string apiVersion, StateQuery query, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var page = await Page(Data.States.Where(s => Matches(s.SourceId, query.SourceIds) && Matches(s.TypeId, query.StateTypeIds)), query.Cursor);
            return new StateQueryResponse { States = page.Results, NextCursor = page.NextCursor };
        }

        async Task<StateTypeQueryResponse> IStateTypes.QueryAsync(string cursor, string apiVersion, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var page = await Page(Data.StateTypes, cursor);
            return new StateTypeQueryResponse { StateTypes = page.Results, NextCursor = page.NextCursor };
        }

        Task<QueryResponse<ThreatLevel>> IThreatLevels.QueryAsync(bool includeInactive)
        {
            return All(Data.ThreatLevels.Where(t => includeInactive || t.IsActive));
        }

        Task<QueryResponse<CommandStatus>> IDeviceCommands.QueryContextAsync(string domainId, string deviceId)
        {
            var inDomain = Data.Devices.Any(d => d.Id == deviceId && InDomain(d.DomainId, domainId));
            return All(inDomain && Data.CommandStatuses.TryGetValue(deviceId, out var statuses) ? statuses : Enumerable.Empty<CommandStatus>());
        }

        Task<CommandResult> ICommands.ExecuteAsync(string commandTypeId, string deviceId, string apiVersion, CommandContext context)
        {
            ExecutedCommands.Add((commandTypeId, deviceId, context?.Parameters));
            var status = Data.CommandStatuses.TryGetValue(deviceId ?? string.Empty, out var statuses) ? statuses.FirstOrDefault(s => s.CommandTypeId == commandTypeId) : null;
            var error = Data.Devices.All(d => d.Id != deviceId) ? new Error { Code = 404, Message = $"Unknown device {deviceId}." }
                : status == null ? new Error { Code = 404, Message = $"Unknown command {commandTypeId} for device {deviceId}." }
                : !status.CanExecute ? new Error { Code = 409, Message = status.ReasonText }
                : null;
            return Task.FromResult(new CommandResult { Success = error == null, Error = error });
        }

        private static bool InDomain(string itemDomainId, string domainId)
        {
            return domainId == null || itemDomainId == domainId;
        }

        private static bool Matches(string value, IEnumerable<string> filter)
        {
            return filter == null || filter.Contains(value);
        }

        private static bool Found(string text, string searchText)
        {
            return string.IsNullOrEmpty(searchText) || (text ?? string.Empty).IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static Task<QueryResponse<T>> All<T>(IEnumerable<T> items)
        {
            return Task.FromResult(new QueryResponse<T> { Results = items.ToList() });
        }

        /// <summary>
        /// The cursor is the index of the page's first item.
        /// </summary>
        private Task<QueryResponse<T>> Page<T>(IEnumerable<T> items, string cursor)
        {
            var start = cursor == null ? 0 : int.Parse(cursor);
            var all = items.ToList();
            var next = start + PageSize;
            return Task.FromResult(new QueryResponse<T>
            {
                Results = all.Skip(start).Take(PageSize).ToList(),
                NextCursor = next < all.Count ? next.ToString() : null
            });
        }
    }
}

namespace Ixdalin.MapView.Client.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Ixdalin.MapView.Client.Models;

    /// <summary>
    /// Queries that follow the cursor across every page.
    /// </summary>
    public static class QueryAllExtensions
    {
        public static Task<IEnumerable<CommandType>> QueryAllAsync(this ICommandTypes operations, string domainId, IEnumerable<string> ids, string searchText, string apiVersion)
        {
            return AllPagesAsync(cursor => operations.QueryAsync(domainId, ids, searchText, cursor, apiVersion));
        }

        public static Task<IEnumerable<Device>> QueryAllAsync(this IDevices operations, string domainId, IEnumerable<string> ids, string apiVersion)
        {
            return AllPagesAsync(cursor => operations.QueryAsync(domainId, ids, cursor, apiVersion));
        }

        public static Task<IEnumerable<Area>> QueryAllAsync(this IAreas operations, string domainId, string apiVersion)
        {
            return AllPagesAsync(cursor => operations.QueryAsync(domainId, cursor, apiVersion));
        }

        public static Task<IEnumerable<EventType>> QueryAllAsync(this IEventTypes operations, string domainId, string apiVersion = null)
        {
            return AllPagesAsync(cursor => operations.QueryAsync(domainId, cursor, apiVersion));
        }

        private static async Task<IEnumerable<T>> AllPagesAsync<T>(Func<string, Task<QueryResponse<T>>> query)
        {
            var results = new List<T>();
            string cursor = null;
            do
            {
                var page = await query(cursor).ConfigureAwait(false);
                results.AddRange(page.Results);
                cursor = page.NextCursor;
            }
            while (cursor != null);

            return results;
        }
    }
}
