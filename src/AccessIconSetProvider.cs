/*
 * Chooses the 24, 32 and 48 pixel icons for a device type id. GetAsync answers the "AMC" family
 * name directly. For any other id it loads the device type from the cache and passes it to
 * GetImagesByDeviceType. That method tries the upper-cased type id in the static table, then the
 * device family string, then falls back to the "DEVICE" entry. The table is static, shared by all
 * instances and only ever read.
 */
namespace Ixdalin.MapViewer.Access
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Ixdalin.MapView.Core.Desktop;
    using Ixdalin.MapView.Core.Desktop.SceneNodes;
    using Ixdalin.MapViewer.Access.Caching;
    using Ixdalin.MapViewer.Access.Properties;
    using Serilog;

    public class AccessIconSetProvider : ISceneNodeIconSetProvider
    {
        private static readonly ILogger _logger = Log.ForContext<AccessIconSetProvider>();

        /// <summary>
        /// Type-id keys are upper-case because the id is upper-cased before lookup. The family keys
        /// keep their mixed case and are matched exactly against DeviceFamily. Several keys
        /// deliberately share one resource triple.
        /// </summary>
        private static readonly IDictionary<string, IconSet> _iconSets = new Dictionary<string, IconSet>
        {
            { "AMC", new IconSet(Resources.AMC_24, Resources.AMC_32, Resources.AMC_48) },

            { "AMC_4R4", new IconSet(Resources.AMC_R_24, Resources.AMC_R_32, Resources.AMC_R_48) },
            { "AMC_2W", new IconSet(Resources.AMC_2W_24, Resources.AMC_2W_32, Resources.AMC_2W_48) },
            { "AMC_4W", new IconSet(Resources.AMC_W_24, Resources.AMC_W_32, Resources.AMC_W_48) },
            { "AMC_IO08", new IconSet(Resources.AMC_Expansion_24, Resources.AMC_Expansion_32, Resources.AMC_Expansion_48) },
            { "AMC_IO084W", new IconSet(Resources.AMC_Expansion_24, Resources.AMC_Expansion_32, Resources.AMC_Expansion_48) },
            { "AMC_IO16", new IconSet(Resources.AMC_Expansion_24, Resources.AMC_Expansion_32, Resources.AMC_Expansion_48) },

            { "BARRIER", new IconSet(Resources.Barrier_24, Resources.Barrier_32, Resources.Barrier_48) },

            { "BUTTON", new IconSet(Resources.Pushbutton_24, Resources.Pushbutton_32, Resources.Pushbutton_48) },
            { "DIP", new IconSet(Resources.DIP_Off_24, Resources.DIP_Off_32, Resources.DIP_Off_48) },
            { "DIPDOP", new IconSet(Resources.DIPDOP_24, Resources.DIPDOP_32, Resources.DIPDOP_48) },
            { "DOP", new IconSet(Resources.DOP_Off_24, Resources.DOP_Off_32, Resources.DOP_Off_48) },
            { "ELEVATOR", new IconSet(Resources.Elevator_24, Resources.Elevator_32, Resources.Elevator_48) },

            { "KEYCABINET", new IconSet(Resources.KeyCabinet_24, Resources.KeyCabinet_32, Resources.KeyCabinet_48) },

            { "PARKING", new IconSet(Resources.Parking_24, Resources.Parking_32, Resources.Parking_48) },

            { "REVDOOR", new IconSet(Resources.Turnstile_24, Resources.Turnstile_32, Resources.Turnstile_48) },
            { "REDUNDANT_MAC", new IconSet(Resources.MAC_24, Resources.MAC_32, Resources.MAC_48) },

            { "01R", new IconSet(Resources.Assembly_Point_24, Resources.Assembly_Point_32, Resources.Assembly_Point_48) },
            { "05C", new IconSet(Resources.Parking_24, Resources.Parking_32, Resources.Parking_48) },
            { "09C", new IconSet(Resources.Parking_24, Resources.Parking_32, Resources.Parking_48) },
            { "06A", new IconSet(Resources.Reader_Time_24, Resources.Reader_Time_32, Resources.Reader_Time_48) },
            { "06C", new IconSet(Resources.Reader_Time_24, Resources.Reader_Time_32, Resources.Reader_Time_48) },
            { "07A", new IconSet(Resources.Elevator_24, Resources.Elevator_32, Resources.Elevator_48) },
            { "15", new IconSet(Resources.DIPDOP_24, Resources.DIPDOP_32, Resources.DIPDOP_48) },
            { "DeviceFamilies.AccessServer", new IconSet(Resources.DMS_24, Resources.DMS_32, Resources.DMS_48) },
            { "DeviceFamilies.MainAccessController", new IconSet(Resources.MAC_24, Resources.MAC_32, Resources.MAC_48) },
            { "DeviceFamilies.AccessController", new IconSet(Resources.AMC_24, Resources.AMC_32, Resources.AMC_48) },
            { "DeviceFamilies.Reader", new IconSet(Resources.Reader_24, Resources.Reader_32, Resources.Reader_48) },
            { "DeviceFamilies.Entrance", new IconSet(Resources.DoorModel_24, Resources.DoorModel_32, Resources.DoorModel_48) },
            { "DeviceFamilies.Door", new IconSet(Resources.Door_24, Resources.Door_32, Resources.Door_48) },
            { "DEVICE", new IconSet(Resources.Device_24, Resources.Device_32, Resources.Device_48) },
        };

        private readonly AccessModuleContext _context;
        /// <summary>
        /// Supplies device types for ids that the static table cannot answer on its own.
        /// </summary>
        private readonly AccessCache _cache;

        public AccessIconSetProvider(AccessModuleContext context, AccessCache cache)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        }

        public async Task<IconSet> GetAsync(string deviceTypeId)
        {
            // A null id and an empty id both throw ArgumentNullException.
            if (string.IsNullOrEmpty(deviceTypeId))
            {
                throw new ArgumentNullException(nameof(deviceTypeId));
            }

            // The comparison ignores case, so any spelling of "AMC" reaches the entry.
            if (string.Equals(deviceTypeId, "AMC", StringComparison.InvariantCultureIgnoreCase))
            {
                // this is a device family name which is valid to be known as reported by OffLoadedState
                return _iconSets["AMC"];
            }

            // A null result means the cache could not resolve the id; the generic "DEVICE" icons
            // are used instead of failing.
            var deviceType = await _cache.GetDeviceTypeAsync(deviceTypeId);
            if (null == deviceType)
            {
                _logger.Warning($"Failed to retrieve device type {deviceTypeId}, using default...");
                return _iconSets["DEVICE"];
            }

            // For example, type "amc_2w" resolves by id, while an unlisted type whose family is
            // "DeviceFamilies.Reader" gets the reader icons.
            return GetImagesByDeviceType(deviceType);
        }

        private static IconSet GetImagesByDeviceType(Ixdalin.MapView.Client.Models.DeviceType deviceType)
        {
            // ToUpper makes the id match case-insensitively, so "dip" finds "DIP". An id like
            // "06a" becomes "06A" and finds the reader-time icons.
            if (_iconSets.TryGetValue(deviceType.Id.ToUpper(), out var iconSet))
            {
                return iconSet;
            }

            _logger.Verbose($"No specific icon for device type '{deviceType.Id}' / '{deviceType.Name}', using family icon of '{deviceType.DeviceFamily}'");

            // The family lookup is case-sensitive, because the dictionary uses the default
            // comparer. DeviceFamily must also be non-null, since Dictionary throws on a null key.
            if (_iconSets.TryGetValue(deviceType.DeviceFamily, out iconSet))
            {
                return iconSet;
            }

            _logger.Warning($"Device family name '{deviceType.DeviceFamily}' is unknown");

            // This is the last fallback, so every resolved device type gets some icon set.
            return _iconSets["DEVICE"];
        }
    }
}
