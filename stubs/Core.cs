// Stand-in for the map-viewer host's core library (Ixdalin.MapView.Core*): the types and services
// that the Access Control module builds, implements or is handed. Only the members that the module calls.
namespace Ixdalin.MapView.Core
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// A service of a module that the module starts and stops.
    /// </summary>
    public interface IModuleService
    {
        Task InitializeAsync();

        Task TerminateAsync();
    }

    /// <summary>
    /// Kept by the host and handed to the module, which only stores it.
    /// </summary>
    public interface IVersionRepository
    {
    }

    /// <summary>
    /// Runs the given action when disposed.
    /// </summary>
    public class AsyncDisposable : IAsyncDisposable
    {
        private readonly Func<Task> _dispose;

        public AsyncDisposable(Func<Task> dispose)
        {
            _dispose = dispose ?? throw new ArgumentNullException(nameof(dispose));
        }

        public ValueTask DisposeAsync()
        {
            return new ValueTask(_dispose());
        }
    }

    /// <summary>
    /// A callback registered under its own unique id.
    /// </summary>
    public class AsyncSubscription<T>
    {
        public AsyncSubscription(Func<T, Task> callback)
        {
            Callback = callback ?? throw new ArgumentNullException(nameof(callback));
        }

        public string Id { get; } = Guid.NewGuid().ToString();

        public Func<T, Task> Callback { get; }
    }
}

namespace Ixdalin.MapView.Core.Annotations
{
    using System;

    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ItemCanBeNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}

namespace Ixdalin.MapView.Core.Policies
{
    /// <summary>
    /// The host's policy; the module only stores it.
    /// </summary>
    public interface IMapViewPolicy
    {
    }
}

namespace Ixdalin.MapView.Core.Authorization
{
    using Ixdalin.MapView.Client;

    public interface ISession
    {
        IMapViewClient MapViewClient { get; }
    }

    public interface ISessionProvider
    {
        ISession GetCurrentSession();
    }

    /// <summary>
    /// A signed-in session that holds the client of the server.
    /// </summary>
    public class Session : ISession
    {
        public Session(IMapViewClient mapViewClient)
        {
            MapViewClient = mapViewClient;
        }

        public IMapViewClient MapViewClient { get; }
    }

    /// <summary>
    /// Hands out the one current session, or null while none is active.
    /// </summary>
    public class SessionProvider : ISessionProvider
    {
        private readonly ISession _session;

        public SessionProvider(ISession session)
        {
            _session = session;
        }

        public ISession GetCurrentSession()
        {
            return _session;
        }
    }
}

namespace Ixdalin.MapView.Core.Notifications
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Ixdalin.MapView.Client.Models;

    public interface IStatesNotification
    {
        Task<IAsyncDisposable> SubscribeAsync(Func<State, Task> onState, Func<Task> onConnected = null);
    }

    public interface INotificationProxy
    {
        IStatesNotification States { get; }
    }

    /// <summary>
    /// The host's connection to the server's notifications: it calls onConnected when connected
    /// and delivers each state it is given to every subscriber.
    /// </summary>
    public class NotificationProxy : INotificationProxy, IStatesNotification
    {
        private readonly List<(Func<State, Task> OnState, Func<Task> OnConnected)> _subscribers = new List<(Func<State, Task>, Func<Task>)>();

        private bool _connected;

        public IStatesNotification States => this;

        public async Task<IAsyncDisposable> SubscribeAsync(Func<State, Task> onState, Func<Task> onConnected = null)
        {
            var subscriber = (onState ?? throw new ArgumentNullException(nameof(onState)), onConnected);
            lock (_subscribers)
            {
                _subscribers.Add(subscriber);
            }

            if (_connected && onConnected != null)
            {
                await onConnected();
            }

            return new AsyncDisposable(() =>
            {
                lock (_subscribers)
                {
                    _subscribers.Remove(subscriber);
                }

                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// Marks the connection as made and calls every subscriber's onConnected.
        /// </summary>
        public async Task ConnectAsync()
        {
            _connected = true;
            foreach (var subscriber in Snapshot().Where(s => s.OnConnected != null))
            {
                await subscriber.OnConnected();
            }
        }

        /// <summary>
        /// Delivers the state to every subscriber.
        /// </summary>
        public async Task PublishAsync(State state)
        {
            foreach (var subscriber in Snapshot())
            {
                await subscriber.OnState(state);
            }
        }

        private List<(Func<State, Task> OnState, Func<Task> OnConnected)> Snapshot()
        {
            lock (_subscribers)
            {
                return _subscribers.ToList();
            }
        }
    }
}

namespace Ixdalin.MapView.Core.Commands
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public class CommandDescriptor
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Group { get; set; }

        public bool CanExecute { get; set; }

        public string ReasonText { get; set; }
    }

    public class CommandContext
    {
        public IDictionary<string, string> Parameters { get; set; }
    }

    public class Error
    {
        public Error(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public int Code { get; }

        public string Message { get; }
    }

    public class CommandResult
    {
        public bool Success { get; set; }

        public Error Error { get; set; }
    }

    public interface ICommandProvider
    {
        Task<IEnumerable<CommandDescriptor>> GetCommandsByDeviceId(string deviceId);
    }

    public interface ICommandBroker
    {
        Task<CommandResult> ExecuteAsync(string commandId, string elementId);

        Task<CommandResult> ExecuteAsync(string commandId, string elementId, CommandContext context);

        Task<CommandResult> ExecuteBulkAsync(string commandId, string[] elementIds, CommandContext context);
    }
}

namespace Ixdalin.MapView.Core.Events
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public class EventTypeDescriptor
    {
        public EventTypeDescriptor(string id, string name, string domainId)
        {
            Id = id;
            Name = name;
            DomainId = domainId;
        }

        public string Id { get; }

        public string Name { get; }

        public string DomainId { get; }
    }

    public interface IEventsProvider
    {
        Task<IEnumerable<EventTypeDescriptor>> GetEventTypes();
    }
}

namespace Ixdalin.MapView.Core.Areas
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface IAccessArea
    {
        string Id { get; }

        int MaxNo { get; }

        int Counter { get; }

        bool IsArmed { get; }
    }

    public interface IAccessAreasProvider
    {
        Task<IEnumerable<IAccessArea>> GetAllAsync();

        Task<IAsyncDisposable> SubscribeAsync(Func<string, int, Task> onCounterChanged, Func<string, bool, Task> onAreaArmed);
    }

    /// <summary>
    /// The access module has no intrusion areas; the host only reads this provider.
    /// </summary>
    public interface IIntrusionAreasProvider
    {
    }
}

namespace Ixdalin.MapView.Core.SceneNodes
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Ixdalin.MapView.Core.Commands;

    public enum SceneNodeCategory
    {
        Location,
        Controller,
        Panel,
        Sensor
    }

    public interface ISceneNode
    {
        string Id { get; }

        string ModuleId { get; }

        string TypeId { get; }
    }

    /// <summary>
    /// One element of a module's device tree.
    /// </summary>
    public class SceneNode : ISceneNode
    {
        public SceneNode(string id, string parentId, string moduleId, string name, string typeId, string typeName, string family, string description, SceneNodeCategory category, CommandDescriptor[] commands)
        {
            Id = id;
            ParentId = parentId;
            ModuleId = moduleId;
            Name = name;
            TypeId = typeId;
            TypeName = typeName;
            Family = family;
            Description = description;
            Category = category;
            Commands = commands;
        }

        public string Id { get; }

        public string ParentId { get; }

        public string ModuleId { get; }

        public string Name { get; }

        public string TypeId { get; }

        public string TypeName { get; }

        public string Family { get; }

        public string Description { get; }

        public SceneNodeCategory Category { get; }

        public CommandDescriptor[] Commands { get; }
    }

    public interface ISceneNodeProvider
    {
        Task<IEnumerable<ISceneNode>> GetAllAsync();
    }
}
