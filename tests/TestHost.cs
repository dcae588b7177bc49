using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Ixdalin.MapView.Client;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core.Authorization;
using Ixdalin.MapView.Core.Desktop;
using Ixdalin.MapView.Core.Notifications;
using Ixdalin.MapView.Core.SceneNodes;
using Ixdalin.MapViewer.Access.Extensions;
using Serilog;

// The module's state specifications are static and take their localized names from the module that
// initializes last, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Ixdalin.MapViewer.Access.Tests
{
    /// <summary>
    /// Plays the host: creates the module and joins it with the stand-in services, as the host does.
    /// </summary>
    internal sealed class TestHost
    {
        public TestHost()
        {
            Client = new InMemoryMapViewClient(Data);
            Session = new Session(Client);
            Module = new AccessMapViewerModule(Log.Logger);
        }

        /// <summary>
        /// The session that the host hands out; null while none is active.
        /// </summary>
        public Session Session { get; set; }

        public ClientDataSet Data { get; } = new ClientDataSet();

        public Dictionary<string, string> Options { get; } = new Dictionary<string, string>();

        public NotificationProxy Proxy { get; } = new NotificationProxy();

        public InMemoryMapViewClient Client { get; }

        public AccessMapViewerModule Module { get; }

        /// <summary>
        /// Initializes the module as the host does, with the notification proxy connected first unless told otherwise.
        /// </summary>
        public async Task<bool> StartAsync(bool connect = true)
        {
            if (connect)
            {
                await Proxy.ConnectAsync();
            }

            return await Module.InitializeAsync(new ModuleOptionsProvider(Options), null, null, new SessionProvider(Session), null, Proxy);
        }

        /// <summary>
        /// The options that reached the module's context.
        /// </summary>
        public AccessModuleOptions ModuleOptions =>
            ((AccessModuleContext)typeof(AccessMapViewerModule).GetField("_context", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Module)).Options;

        public Task PublishAsync(string sourceId, string typeId, string value, int minute = 0)
        {
            return Proxy.PublishAsync(At(minute, sourceId, typeId, value));
        }

        public TestHost Type(string id, string family = null)
        {
            Data.DeviceTypes.Add(new DeviceType { Id = id, Name = id + " type", DeviceFamily = family ?? "DeviceFamilies.Door", DomainId = AccessConstants.DomainId });
            return this;
        }

        public TestHost Device(string id, string typeId, string parentId = null, params (string Key, string Value)[] properties)
        {
            Data.Devices.Add(new Device
            {
                Id = id, Name = id, DeviceTypeId = typeId, ParentDeviceId = parentId, DomainId = AccessConstants.DomainId,
                Properties = properties.ToDictionary(p => p.Key, p => p.Value)
            });
            return this;
        }

        public TestHost State(string sourceId, string typeId, string value, int minute = 0)
        {
            Data.States.Add(At(minute, sourceId, typeId, value));
            return this;
        }

        public static State At(int minute, string sourceId, string typeId, string value)
        {
            return new State(new DateTimeOffset(2026, 1, 1, 12, minute, 0, TimeSpan.Zero), sourceId, null, typeId, value);
        }

        public async Task<IEnumerable<SceneNode>> SceneNodesAsync()
        {
            return (await Module.SceneNodeProvider.GetAllAsync()).Cast<SceneNode>();
        }

        public async Task<Dictionary<string, SceneNode>> NodesAsync()
        {
            return (await SceneNodesAsync()).ToDictionary(n => n.Id);
        }

        public async Task<Ixdalin.MapView.Core.Desktop.SceneNodes.SceneNodeVisual> VisualAsync(string typeId, string id = "node", string moduleId = null)
        {
            return await Module.SceneNodeVisualProvider.GetAsync(new SceneNode(id, null, moduleId ?? AccessConstants.ModuleId, id, typeId, null, null, null, SceneNodeCategory.Sensor, null));
        }
    }
}
