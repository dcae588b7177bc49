/*
 * Maps a state, given as a key and value pair, to how it is drawn on a map node: which icon set,
 * whether it is a badge, an overlay or a replacement, and where it is anchored. The static table
 * is built once from fixed entries plus generated threat levels. On the first request, the
 * provider loads state types from the cache and copies their names into the table's entries. Each
 * request waits for that one-time step and then looks the state up in the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core.Desktop.SceneNodes;
using Ixdalin.MapView.Core.Desktop.States;
using Ixdalin.MapViewer.Access.Caching;
using Ixdalin.MapViewer.Access.Properties;
using Serilog;

namespace Ixdalin.MapViewer.Access.States
{
	public class StateVisualMetadataProvider : IStateVisualMetadataProvider
	{
		private readonly AccessCache _cache;
		/// <summary>
		/// This is null until the first successful load, and EnsureInitializedAsync uses that as
		/// its only "already loaded" flag. Once set, it is keyed by (state type id, value id) and
		/// is not reloaded.
		/// </summary>
		private Dictionary<StateDescriptor, StateValueType> _stateValueTypes;

		public StateVisualMetadataProvider(AccessCache cache)
		{
			_cache = cache ?? throw new ArgumentNullException(nameof(cache));
		}

		/// <summary>
		/// Returns null when the table has no entry for the descriptor. In that case it logs a
		/// warning instead of throwing, so callers must handle a missing specification. If loading
		/// state types from the cache fails, that exception reaches the caller.
		/// </summary>
		public async Task<StateVisualSpecification> GetSpecificationAsync(StateDescriptor stateDescriptor)
		{
			if (stateDescriptor is null)
			{
				throw new ArgumentNullException(nameof(stateDescriptor));
			}

			await EnsureInitializedAsync();

			// The lookup uses StateDescriptor's equality. A newly built descriptor finds an entry
			// only if that equality compares the key and value strings, as the table's own keys
			// are separate instances.
			if (!Map.TryGetValue(stateDescriptor, out StateVisualSpecification ret))
			{
				_logger.Warning($"No mapping for state [{stateDescriptor.StateKey}, {stateDescriptor.StateValue}]");
			}

			return ret;
		}

		/// <summary>
		/// Every top-level descriptor must be unique, because the ToDictionary call at the end
		/// throws on a duplicate key. Variants such as BARRIER, REVDOOR and DOP sit inside their
		/// parent entry's tuple array and reuse the parent's descriptor without becoming keys.
		/// </summary>
		private static IDictionary<StateDescriptor, StateVisualSpecification> BuildMap()
		{
			// ASM and READER_IDS both sit at TopRight, pass null where other entries pass a
			// variant array, and add a trailing number (2 and 1).
			var descriptors = new List<StateVisualSpecification>
			{
				new StateVisualSpecification(
					new StateDescriptor("ASM", "ON"),
					new IconSet(Resources.State_Sequence_16),
					OverlayStyle.Badge,
					OverlayAnchorStyle.TopRight,
					null,
					2),
				new StateVisualSpecification(
					new StateDescriptor("LCK_BATTERY", "LOW"),
					new IconSet(Resources.State_Power_16),
					OverlayStyle.Badge,
					OverlayAnchorStyle.BottomRight),
				new StateVisualSpecification(
					new StateDescriptor("LCK_BATTERY", "ALARM"),
					new IconSet(Resources.State_Power_16),
					OverlayStyle.Badge,
					OverlayAnchorStyle.BottomRight),
				new StateVisualSpecification(
					new StateDescriptor("LCK_BATTERY", "CRITICAL"),
					new IconSet(Resources.State_Power_16),
					OverlayStyle.Badge,
					OverlayAnchorStyle.BottomRight),
				new StateVisualSpecification(
					new StateDescriptor("CMOS_BAT", "ALERT"),
					new IconSet(Resources.State_Power_16),
					OverlayStyle.Badge,
					OverlayAnchorStyle.BottomRight),
				new StateVisualSpecification(
					new StateDescriptor("CONNECTION", "OFFLINE"),
					new IconSet(Resources.State_Connection_16),
					OverlayStyle.Badge,
					OverlayAnchorStyle.Left),
				new StateVisualSpecification(
					new StateDescriptor("CONNECTION", "PARENT_OFFLINE"),
					new IconSet(Resources.State_Connection_16),
					OverlayStyle.Badge,
					OverlayAnchorStyle.Left),
				new StateVisualSpecification(
					new StateDescriptor("DEVICE_MODE", "BLOCK"),
					new IconSet(Resources.State_Blocked_24),
					OverlayStyle.Overlay,
					OverlayAnchorStyle.Center),
				new StateVisualSpecification(
					new StateDescriptor("DEVICE_MODE", "MANUAL"),
					new IconSet(Resources.State_Manual_24),
					OverlayStyle.Overlay,
					OverlayAnchorStyle.Center),
				new StateVisualSpecification(
					new StateDescriptor("DEVICE_MODE", "PERM_OPEN"),
					new IconSet(Resources.State_Unlocked_24),
					OverlayStyle.Overlay,
					OverlayAnchorStyle.Center),
				new StateVisualSpecification(
					new StateDescriptor("TAMPER", "ALERT"),
					new IconSet(Resources.State_TamperAlarm_16),
					OverlayStyle.Badge,
					OverlayAnchorStyle.TopLeft),
				new StateVisualSpecification(
					new StateDescriptor("DOOR_BOLT", "LOCKED"),
					new IconSet(Resources.State_Blocked_24),
					OverlayStyle.Overlay,
					OverlayAnchorStyle.Center),
				new StateVisualSpecification(
					new StateDescriptor("DOOR", "OPEN"),
					new IconSet(
						Resources.Door_State_Open_24,
						Resources.Door_State_Open_32,
						Resources.Door_State_Open_48),
					OverlayStyle.Replace,
					OverlayAnchorStyle.Center,
					new Tuple<string, StateVisualSpecification>[]
					{
						new Tuple<string, StateVisualSpecification>(
							"BARRIER",
							new StateVisualSpecification(
								new StateDescriptor("DOOR", "OPEN"),
								new IconSet(
									Resources.Barrier_State_Open_24,
									Resources.Barrier_State_Open_32,
									Resources.Barrier_State_Open_48),
								OverlayStyle.Replace,
								OverlayAnchorStyle.Center)),
						new Tuple<string, StateVisualSpecification>(
							"REVDOOR",
							new StateVisualSpecification(
								new StateDescriptor("DOOR", "OPEN"),
								new IconSet(
									Resources.Turnstile_State_Open_24,
									Resources.Turnstile_State_Open_32,
									Resources.Turnstile_State_Open_48),
								OverlayStyle.Replace,
								OverlayAnchorStyle.Center))
					}),
				new StateVisualSpecification(
					new StateDescriptor("POWER_AC", "ALERT"),
					new IconSet(Resources.State_Battery_16),
					OverlayStyle.Badge,
					OverlayAnchorStyle.BottomRight),
				new StateVisualSpecification(
					new StateDescriptor("POWER_BAT", "ALERT"),
					new IconSet(Resources.State_Power_16),
					OverlayStyle.Badge,
					OverlayAnchorStyle.BottomRight),
				new StateVisualSpecification(
					new StateDescriptor("POWER_DC", "ALERT"),
					new IconSet(Resources.State_Power_16),
					OverlayStyle.Badge,
					OverlayAnchorStyle.BottomRight),
				new StateVisualSpecification(
					new StateDescriptor("MAC_MODE", "MASTER"),
					new IconSet(Resources.State_Master_16),
					OverlayStyle.Badge,
					OverlayAnchorStyle.TopLeft),
				new StateVisualSpecification(
					new StateDescriptor("MAC_MODE", "SLAVE"),
					new IconSet(Resources.State_Slave_16),
					OverlayStyle.Badge,
					OverlayAnchorStyle.TopLeft),
				new StateVisualSpecification(
					new StateDescriptor("READER_IDS", "ARMED"),
					new IconSet(Resources.State_Armed_16),
					OverlayStyle.Badge,
					OverlayAnchorStyle.TopRight,
					null,
					1),
				new StateVisualSpecification(
					new StateDescriptor("LAC_SIGNAL", "SIGNAL_NOT_SET"),
					new IconSet(
						Resources.DIP_Off_24,
						Resources.DIP_Off_32,
						Resources.DIP_Off_48),
					OverlayStyle.Replace,
					OverlayAnchorStyle.Center,
					new Tuple<string, StateVisualSpecification>[]
					{
						new Tuple<string, StateVisualSpecification>(
							"DOP",
							new StateVisualSpecification(
								new StateDescriptor("LAC_SIGNAL", "SIGNAL_NOT_SET"),
								new IconSet(
									Resources.DOP_Off_24,
									Resources.DOP_Off_32,
									Resources.DOP_Off_48),
								OverlayStyle.Replace,
								OverlayAnchorStyle.Center))
					}),
				new StateVisualSpecification(
					new StateDescriptor("LAC_SIGNAL", "SIGNAL_SET"),
					new IconSet(
						Resources.DIP_On_24,
						Resources.DIP_On_32,
						Resources.DIP_On_48),
					OverlayStyle.Replace,
					OverlayAnchorStyle.Center,
					new Tuple<string, StateVisualSpecification>[]
					{
						new Tuple<string, StateVisualSpecification>(
							"DOP",
							new StateVisualSpecification(
								new StateDescriptor("LAC_SIGNAL", "SIGNAL_SET"),
								new IconSet(
									Resources.DOP_On_24,
									Resources.DOP_On_32,
									Resources.DOP_On_48),
								OverlayStyle.Replace,
								OverlayAnchorStyle.Center))
					})
			};

			// Fill 1 - 15
			for (uint threatLevel = 1; threatLevel <= 15; threatLevel++)
			{
				// This adds 15 badges with the keys "1" through "15". A level of 0, or one above
				// 15, has no entry and gets the warning path in GetSpecificationAsync.
				descriptors.Add(new StateVisualSpecification(
					new StateDescriptor("MAC_THREAT_LEVEL", threatLevel.ToString()),
					new IconSet(Resources.State_Threat_16),
					OverlayStyle.Badge,
					OverlayAnchorStyle.BottomRight));
			}

			return descriptors.ToDictionary(e => e.Descriptor);
		}

		/// <summary>
		/// Runs on every request, but it does the work only while _stateValueTypes is null. If the
		/// cache call or ToDictionary throws (for example, two value types with the same type id
		/// and id), the field stays null, so the next request tries again.
		/// </summary>
		private async Task EnsureInitializedAsync()
		{
			if (_stateValueTypes != null)
			{
				return;
			}

			List<StateType> stateTypes = (await _cache.GetStateTypesAsync()).ToList();

			// This flattens every state type's value types into one dictionary keyed the same way
			// as the table. The dictionary is assigned before the name loop, so a failure inside
			// the loop cannot cause a retry.
			_stateValueTypes = stateTypes.SelectMany(e => e.StateValueTypes).ToDictionary(
				e => new StateDescriptor(e.StateTypeId, e.Id));

			// fill localized state names
			foreach (KeyValuePair<StateDescriptor, StateVisualSpecification> pair in Map)
			{
				StateDescriptor key = pair.Key;
				StateVisualSpecification value = pair.Value;
				// A table entry with no matching value type keeps whatever LocalizedName it
				// already had, and the loop moves on to the next entry.
				if (!_stateValueTypes.TryGetValue(key, out StateValueType svt))
				{
					_logger.Warning($"No state value type for state [{key.StateKey}, {key.StateValue}]");
					continue;
				}

				// This changes the specification object inside the static table. Every provider
				// instance and every returned specification therefore sees the names from
				// whichever instance loaded first.
				value.LocalizedName = svt.Name;
			}
		}

		private static readonly ILogger _logger = Log.ForContext<StateVisualMetadataProvider>();

		/// <summary>
		/// Built once per process by the static initializer and shared by all instances. Its
		/// entries are changed only by EnsureInitializedAsync.
		/// </summary>
		private static IDictionary<StateDescriptor, StateVisualSpecification> Map { get; } = BuildMap();
	}
}
