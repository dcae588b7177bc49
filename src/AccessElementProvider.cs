/*
 * Builds the access scene nodes from the cached device list. Devices are ordered by parent id and
 * name, and each redundant MAC is moved under its main MAC. Each device is then filtered by its
 * cached type information and by grouping rules before becoming a SceneNode with a category from
 * GetDeviceCategory. Filtered devices produce no node, but they remain in the id-to-type map used
 * for the NORMDOOR parent check. Nodes are returned in the order of the reordered list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core;
using Ixdalin.MapView.Core.Commands;
using Ixdalin.MapView.Core.Desktop.SceneNodes;
using Ixdalin.MapView.Core.SceneNodes;
using Ixdalin.MapViewer.Access.Caching;
using Serilog;
using Device = Ixdalin.MapView.Client.Models.Device;

namespace Ixdalin.MapViewer.Access
{
    public class AccessElementProvider : ISceneNodeProvider
    {
        private static readonly ILogger _logger = Log.ForContext<AccessElementProvider>();

        /// <summary>
        /// Device type ids that never become scene nodes; the cached type id is upper-cased before
        /// the lookup.
        /// </summary>
        private static readonly HashSet<string> _ignoredDeviceTypes = new HashSet<string>
        {
            "WS_NT", "GUARDTOUR", "BSGUARDTOUR", "AMC_IO084W", "AMC_IO08", "AMC_IO16"
        };

        /// <summary>
        /// Two-character prefixes of a device type id; devices with these prefixes are skipped when
        /// they carry a grpid property longer than one character.
        /// </summary>
        private static readonly HashSet<string> _deviceGroupsWithZones = new HashSet<string>
        {
            "05", "07", "09", "14"
        };

        /// <summary>
        /// Parent type ids, compared lower-cased, under which NORMDOOR devices are skipped.
        /// </summary>
        private static readonly HashSet<string> _deviceGroupsWithoutNormDoors = new HashSet<string>
        {
            "07a", "07c"
        };

        private readonly AccessModuleContext _context;

        private readonly AccessCache _cache;

        public AccessElementProvider(AccessModuleContext context, AccessCache cache)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        }

        public async Task<IEnumerable<ISceneNode>> GetAllAsync()
        {
            _logger.Verbose("Loading Access elements...");
            var sceneNodes = new List<SceneNode>();
            // Sorting by parent id groups siblings together, which the redundant MAC placement
            // below depends on.
            List<Device> devices = (await _cache.GetDevicesAsync()).OrderBy(d => d.ParentDeviceId).ThenBy(d => d.Name).ToList();
            if (devices.Count > 0)
            {
                // Each pair is (main MAC, redundant MAC). The redundant one is moved under its
                // main MAC and placed before that MAC's first existing child, or right after the
                // main MAC when it has no children yet.
                foreach (var (mainMac, redundantMac) in GetRedundantMacs(devices))
                {
                    redundantMac.ParentDeviceId = mainMac.Id;
                    devices.Remove(redundantMac);
                    // Example: [M1, C1 with parent M1, R1] becomes [M1, R1, C1], since R1 is
                    // removed, given parent M1 and inserted before C1.
                    var child = devices.FirstOrDefault(d => d.ParentDeviceId == mainMac.Id);
                    if (child != null)
                    {
                        devices.Insert(devices.IndexOf(child), redundantMac);
                    }
                    else
                    {
                        devices.Insert(devices.IndexOf(mainMac) + 1, redundantMac);
                    }
                }

                // Built after reordering from all devices, including ones filtered out later.
                // ToDictionary throws if two devices share an id.
                var dictDevTypePerId = devices.ToDictionary(x => x.Id, x => x.DeviceTypeId);

                foreach (var device in devices)
                {
                    // Type information is fetched from the cache per device; a device whose type
                    // is unknown is logged and produces no node.
                    var deviceTypeInformation = await _cache.GetDeviceTypeAsync(device.DeviceTypeId);
                    if (deviceTypeInformation == null)
                    {
                        _logger.Error("Failed to get device type {deviceType} for device {deviceId}", device.DeviceTypeId, device.Id);
                        continue;
                    }

                    if (_ignoredDeviceTypes.Contains(deviceTypeInformation.Id.ToUpper()))
                    {
                        continue;
                    }

                    // Example: type id "07ab" has prefix "07", so the device is skipped when grpid
                    // is "12" and kept when grpid is "1".
                    if (_deviceGroupsWithZones.Contains(device.DeviceTypeId.Substring(0, 2)))
                    {
                        if (device.Properties.Any(x => x.Key == "grpid" && x.Value.Length > 1))
                        {
                            continue;
                        }
                    }

                    if (deviceTypeInformation.Id == "NORMDOOR")
                    {
                        // A NORMDOOR whose parent is not in the device list is kept.
                        if (dictDevTypePerId.TryGetValue(device.ParentDeviceId, out var masterTypeId))
                        {
                            if (_deviceGroupsWithoutNormDoors.Contains(masterTypeId.ToLower()))
                            {
                                continue;
                            }
                        }
                    }

                    // Nodes are created with an empty command list.
                    var sceneNode = new SceneNode(
                        device.Id,
                        device.ParentDeviceId,
                        AccessConstants.ModuleId,
                        device.Name,
                        deviceTypeInformation.Id,
                        deviceTypeInformation.Name,
                        deviceTypeInformation.DeviceFamily,
                        device.Description,
                        GetDeviceCategory(device),
                        new CommandDescriptor[0]);


                    sceneNodes.Add(sceneNode);
                }
            }

            _logger.Verbose($"{sceneNodes.Count} Access elements loaded");
            return sceneNodes;
        }

        private const string DeviceTypeMac = "MAC";
        private const string DeviceTypeRMac = "REDUNDANT_MAC";

        /// <summary>
        /// Pairs each REDUNDANT_MAC with the MAC that shares its parentmac property value. Devices
        /// without that property are ignored. Sorting by value and then by type places a MAC just
        /// before its redundant partner, because "MAC" sorts before "REDUNDANT_MAC".
        /// </summary>
        private static IEnumerable<Tuple<Device, Device>> GetRedundantMacs(List<Device> devices)
        {
            var redundantMacs = new List<Tuple<Device, Device>>();
            var paramKey = "ParentMac".ToLowerInvariant();
            var macs = devices
                       .Where(x => (x.DeviceTypeId == DeviceTypeMac || x.DeviceTypeId == DeviceTypeRMac)
                                   && x.Properties.Any(p => p.Key == paramKey))
                       .Select(x => new Tuple<Device, string, string>(x, x.DeviceTypeId, x.Properties.First(p => p.Key == paramKey).Value))
                       .OrderBy(t => t.Item3)
                       .ThenBy(t => t.Item2);
            Tuple<Device, string, string> previous = null;
            foreach (var t in macs)
            {
                if (t.Item2 == DeviceTypeRMac)
                {
                    // Example: MAC A and REDUNDANT_MAC B with value "x" give the pair (A, B),
                    // while a REDUNDANT_MAC C with value "y" and no MAC "y" is left unpaired. If
                    // two REDUNDANT_MAC devices share a value, the second is paired with the
                    // first.
                    if (previous?.Item3 == t.Item3)
                    {
                        redundantMacs.Add(new Tuple<Device, Device>(previous.Item1, t.Item1));
                    }
                }

                previous = t;
            }

            return redundantMacs;
        }

        /// <summary>
        /// The checks run in order: DMS is a location, MAC or REDUNDANT_MAC is a controller, an
        /// AMC_ prefix or SVSICTRL is a panel, and everything else is a sensor.
        /// </summary>
        private static SceneNodeCategory GetDeviceCategory(Device device)
        {
            if (device.DeviceTypeId == "DMS")
            {
                return SceneNodeCategory.Location;
            }

            if (device.DeviceTypeId is DeviceTypeMac or DeviceTypeRMac)
            {
                return SceneNodeCategory.Controller;
            }

            if (device.DeviceTypeId.StartsWith("AMC_") || device.DeviceTypeId == "SVSICTRL")
            {
                return SceneNodeCategory.Panel;
            }

            return SceneNodeCategory.Sensor;
        }
    }
}
