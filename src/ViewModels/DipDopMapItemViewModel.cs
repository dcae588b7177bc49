using Ixdalin.MapView.Core.Desktop;
using Ixdalin.MapView.Core.Desktop.Properties;
using Ixdalin.MapView.Core.Desktop.SceneNodes;
using Ixdalin.MapView.Core.Desktop.States;
using Ixdalin.MapView.Core.Desktop.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ixdalin.MapViewer.Access.Editors;
using Serilog;
using Ixdalin.MapView.Core.Policies;
using AccessResources = Ixdalin.MapViewer.Access.Properties.Resources;
using CoreResources = Ixdalin.MapView.Core.Desktop.Properties.Resources;

namespace Ixdalin.MapViewer.Access.ViewModels
{
    #region Class DipDopMapItemViewModel

    /// <summary>
    /// Represents a DipDop (digital input/output) device <see cref="DeviceMapItemViewModel"/> on the map.
    /// </summary>
    /// <seealso cref="IPropertyItem" />
    public class DipDopMapItemViewModel : DeviceMapItemViewModel
    {
        #region Fields

        private static readonly ILogger _logger = Log.ForContext<DipDopMapItemViewModel>();

        private string _iconNameNotSet;
        private string _iconNameSet;

        private Color _backgroundColorNotSet;
        private Color _backgroundColorSet;

        private string _stateNameSet;
        private string _stateNameNotSet;

        private IconSet _iconSetValueSet;
        private IconSet _iconSetValueNotSet;

        private Color? _backgroundColorOverride;
        private readonly IStatesRepository _statesRepository;

        private bool _valueIsSet = false;
        private DateTimeOffset? _dateLastChange;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the assets URI prefix.
        /// </summary>
        /// <value>
        /// The assets URI prefix.
        /// </value>
        public static string AssetsUriPrefix => "pack://application:,,,/Ixdalin.MapViewer.Access;component//Assets/";

        /// <summary>
        /// Gets or sets the name of the icon.
        /// </summary>
        /// <value>
        /// The name of the icon.
        /// </value>
        /// <remarks>
        /// This is a direct access to the model properties and used to select the desired icon.
        /// </remarks>
        [Editor(typeof(IconSelectorEditor), typeof(IconSelectorEditor))]
        public String IconNameNotSet
        {
            get { return _iconNameNotSet; }
            set
            {
                // The cached icon set is cleared so that UpdateVisual reloads it from the new
                // name.
                SetProperty(ref _iconNameNotSet, value);
                _iconSetValueNotSet = null;
                UpdateVisual();
            }
        }
        /// <summary>
        /// Gets or sets the name of the icon.
        /// </summary>
        /// <value>
        /// The name of the icon.
        /// </value>
        /// <remarks>
        /// This is a direct access to the model properties and used to select the desired icon.
        /// </remarks>
        [Editor(typeof(IconSelectorEditor), typeof(IconSelectorEditor))]
        public String IconNameSet
        {
            get { return _iconNameSet; }
            set
            {
                // The cached icon set is cleared so that UpdateVisual reloads it from the new
                // name.
                SetProperty(ref _iconNameSet, value);
                _iconSetValueSet = null;
                UpdateVisual();
            }
        }

        /// <summary>
        /// Gets or sets the background color of the icon.
        /// </summary>
        /// <value>
        /// The color of the update background.
        /// </value>
        public Color BackgroundColorNotSet
        {
            get => _backgroundColorNotSet;
            set
            {
                SetProperty(ref _backgroundColorNotSet, value);
                UpdateVisual();
                // The foreground depends on the effective background, so it is re-raised after the
                // colour changes.
                OnPropertyChanged(nameof(ForegroundColor));
            }
        }
        /// <summary>
        /// Gets or sets the background color of the icon.
        /// </summary>
        /// <value>
        /// The color of the update background.
        /// </value>
        public Color BackgroundColorSet
        {
            get => _backgroundColorSet;
            set
            {
                SetProperty(ref _backgroundColorSet, value);
                UpdateVisual();
                OnPropertyChanged(nameof(ForegroundColor));
            }
        }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        public string StateNameNotSet
        {
            get { return _stateNameNotSet; }
            set
            {
                SetProperty(ref _stateNameNotSet, value);
                UpdateVisual();
                OnPropertyChanged(nameof(ForegroundColor));
            }
        }
        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        public string StateNameSet
        {
            get { return _stateNameSet; }
            set
            {
                SetProperty(ref _stateNameSet, value);
                UpdateVisual();
                OnPropertyChanged(nameof(ForegroundColor));
            }
        }

        /// <summary>
        /// Gets the ImageSource.
        /// </summary>
        /// <value>
        /// The ImageSource.
        /// </value>
        public override ImageSource ImageSource
        {
            get
            {
                // With no icon name configured for the current state, the base image is used.
                if (_valueIsSet)
                {
                    if (_iconSetValueSet!=null)
                    {
                        // The second argument is the inverse of IsDarkBackground, which selects
                        // the image variant that contrasts with the background.
                        return _iconSetValueSet.GetImageSource(IconWidth, !IsDarkBackground);
                    }
                    return base.ImageSource;
                }
                else
                {
                    if (_iconSetValueNotSet != null)
                    {
                        return _iconSetValueNotSet.GetImageSource(IconWidth, !IsDarkBackground);
                    }
                    return base.ImageSource;
                }
            }
        }

        /// <summary>
        /// Gets or sets the color of the background.
        /// </summary>
        /// <value>
        /// The color of the background.
        /// </value>
        public override Color BackgroundColor
        {
            // The state colour chosen in UpdateVisual takes precedence over the base colour
            // whenever it has been set.
            get { return _backgroundColorOverride ?? base.BackgroundColor; }
            set
            {
                base.BackgroundColor = value;
                OnPropertyChanged(nameof(ForegroundColor));
                OnPropertyChanged(nameof(ImageSource));
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Registers fallback values once per type, so GetProperty in the constructor has a value
        /// for each key even before any defaults are saved.
        /// </summary>
        static DipDopMapItemViewModel()
        {
            //Register properties
            DefaultPropertiesManager.SetDefault(nameof(BackgroundColorNotSet), MapItemViewModel.BackgroundDefault);
            DefaultPropertiesManager.SetDefault(nameof(BackgroundColorSet), MapItemViewModel.BackgroundDefault);
            DefaultPropertiesManager.SetDefault(nameof(IconNameNotSet), string.Empty);
            DefaultPropertiesManager.SetDefault(nameof(IconNameSet), string.Empty);
            DefaultPropertiesManager.SetDefault(nameof(StateNameNotSet), string.Empty);
            DefaultPropertiesManager.SetDefault(nameof(StateNameSet), string.Empty);

        }
        /// <summary>
        /// Initializes a new instance of the <see cref="DipDopMapItemViewModel"/> class.
        /// </summary>
        /// <param name="sceneNodeVisualRepository">The repository for scene node images.</param>
        /// <param name="statesRepository">The repository for DipDop states.</param>
        /// <param name="policy">The policy.</param>
        /// <param name="renderContext">The render context.</param>
        /// <param name="mapElement">The map element.</param>
        /// <exception cref="ArgumentNullException"><paramref name="statesRepository"/> is <see langword="null" />.</exception>
        public DipDopMapItemViewModel(ISceneNodeVisualRepository sceneNodeVisualRepository, IStatesRepository statesRepository, IMapViewPolicy policy, MapRenderContext renderContext, Ixdalin.MapView.Core.SceneNodes.ISceneNode mapElement)
            : base(sceneNodeVisualRepository, policy, renderContext, mapElement as Ixdalin.MapView.Core.Desktop.SceneNodes.MapElement)
        {
            // The repository is assigned first because the setters below call UpdateVisual, which
            // reads it.
            _statesRepository = statesRepository ?? throw new ArgumentNullException(nameof(statesRepository));

            //Restore properties with defaults
            BackgroundColorNotSet = DefaultPropertiesManager.GetProperty<Color>(mapElement.TypeId, nameof(BackgroundColorNotSet));
            // Each setter here triggers its own UpdateVisual, so construction starts several
            // overlapping state lookups.
            BackgroundColorSet = DefaultPropertiesManager.GetProperty<Color>(mapElement.TypeId, nameof(BackgroundColorSet));
            IconNameNotSet = DefaultPropertiesManager.GetProperty<string>(mapElement.TypeId, nameof(IconNameNotSet));
            IconNameSet = DefaultPropertiesManager.GetProperty<string>(mapElement.TypeId, nameof(IconNameSet));
            StateNameNotSet = DefaultPropertiesManager.GetProperty<string>(mapElement.TypeId, nameof(StateNameNotSet));
            StateNameSet = DefaultPropertiesManager.GetProperty<string>(mapElement.TypeId, nameof(StateNameSet));
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Saves as default the properties.
        /// </summary>
        public override void SavePropertiesAsDefault()
        {
            // Defaults are stored per TypeId, so they apply to new items of the same element type
            // through the constructor.
            base.SavePropertiesAsDefault();

            DefaultPropertiesManager.SetDefault(MapElement.TypeId, nameof(BackgroundColorNotSet), BackgroundColorNotSet);
            DefaultPropertiesManager.SetDefault(MapElement.TypeId, nameof(BackgroundColorSet), BackgroundColorSet);
            DefaultPropertiesManager.SetDefault(MapElement.TypeId, nameof(IconNameNotSet), IconNameNotSet);
            DefaultPropertiesManager.SetDefault(MapElement.TypeId, nameof(IconNameSet), IconNameSet);
            DefaultPropertiesManager.SetDefault(MapElement.TypeId, nameof(StateNameNotSet), StateNameNotSet);
            DefaultPropertiesManager.SetDefault(MapElement.TypeId, nameof(StateNameSet), StateNameSet);
        }

        /// <summary>
        /// Gets the tool tip map item.
        /// </summary>
        /// <value>
        /// The tool tip map item.
        /// </value>
        public override string ToolTipMapItem
        {
            get
            {
                string toolTip;
                if (_valueIsSet)
                {
                    // An empty configured name falls back to the localized contact text.
                    toolTip = string.IsNullOrEmpty(StateNameSet) ? AccessResources.ContactIsSet : StateNameSet;
                }
                else
                {
                    toolTip = string.IsNullOrEmpty(StateNameNotSet) ? AccessResources.ContactIsNotSet : StateNameNotSet;
                }

                if (_dateLastChange.HasValue)
                {
                    // The change time is shown in local time in the short "g" format, for example
                    // "3/4/2024 2:05 PM" on an en-US system.
                    toolTip += $"\n{CoreResources.MapItemToolTip_ChangedAt} {_dateLastChange.Value.ToLocalTime():g}";
                }
                return toolTip;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Create the <see cref="P:Ixdalin.MapView.Core.Desktop.ViewModels.DeviceMapItemViewModel.PropertyDefinitions" />.
        /// </summary>
        /// <returns>
        /// The list of Property Definitions used to the property grid.
        /// </returns>
        protected override Xceed.Wpf.Toolkit.PropertyGrid.PropertyDefinitionCollection CreatePropertyDefinitions()
        {
            var properties = base.CreatePropertyDefinitions();

            foreach (var propertyDefinition in properties)
            {
                // Only the first target property of each definition is compared, and the loop
                // breaks straight after Remove because the collection must not be enumerated after
                // it is modified.
                if(propertyDefinition.TargetProperties[0].ToString()==nameof(BackgroundColor))
                {
                    //we are using different properties
                    properties.Remove(propertyDefinition);
                    break;
                }
            }

            // Display orders continue after the remaining base entries. With 5 base entries left,
            // the six new rows take orders 6 to 11.
            int baseDisplayOrder = properties.Count + 1;

            properties.Add(new Xceed.Wpf.Toolkit.PropertyGrid.PropertyDefinition
            {
                TargetProperties = new List<string>
                {
                    nameof(IconNameNotSet)
                },
                Category = AccessResources.PropertiesCategory_StateNotSet,
                DisplayName = AccessResources.PropertyTitle_IconState,
                //This attribute is used to setup the sort order
                DisplayOrder = baseDisplayOrder++,
            });
            properties.Add(new Xceed.Wpf.Toolkit.PropertyGrid.PropertyDefinition
            {
                TargetProperties = new List<string>
                {
                    nameof(BackgroundColorNotSet)
                },
                Category = AccessResources.PropertiesCategory_StateNotSet,
                DisplayName = AccessResources.PropertyTitle_BackgroundState,
                //This attribute is used to setup the sort order
                DisplayOrder = baseDisplayOrder++,
            });
            properties.Add(new Xceed.Wpf.Toolkit.PropertyGrid.PropertyDefinition
            {
                TargetProperties = new List<string>
                {
                    nameof(StateNameNotSet)
                },
                Category = AccessResources.PropertiesCategory_StateNotSet,
                DisplayName = AccessResources.PropertyTitle_StateName,
                //This attribute is used to setup the sort order
                DisplayOrder = baseDisplayOrder++,
            });
            properties.Add(new Xceed.Wpf.Toolkit.PropertyGrid.PropertyDefinition
            {
                TargetProperties = new List<string>
                {
                    nameof(IconNameSet)
                },
                Category = AccessResources.PropertiesCategory_StateSet,
                DisplayName = AccessResources.PropertyTitle_IconState,
                //This attribute is used to setup the sort order
                DisplayOrder = baseDisplayOrder++,
            });
            properties.Add(new Xceed.Wpf.Toolkit.PropertyGrid.PropertyDefinition
            {
                TargetProperties = new List<string>
                {
                    nameof(BackgroundColorSet)
                },
                Category = AccessResources.PropertiesCategory_StateSet,
                DisplayName = AccessResources.PropertyTitle_BackgroundState,
                //This attribute is used to setup the sort order
                DisplayOrder = baseDisplayOrder++,
            });
            properties.Add(new Xceed.Wpf.Toolkit.PropertyGrid.PropertyDefinition
            {
                TargetProperties = new List<string>
                {
                    nameof(StateNameSet)
                },
                Category = AccessResources.PropertiesCategory_StateSet,
                DisplayName = AccessResources.PropertyTitle_StateName,
                //This attribute is used to setup the sort order
                DisplayOrder = baseDisplayOrder++,
            });
            return properties;
        }

        /// <summary>
        /// Gets all properties.
        /// </summary>
        /// <returns>
        /// A dictionary of key-value per property.
        /// </returns>
        public override IDictionary<string, string> GetProperties()
        {
            IDictionary<string, string> properties = base.GetProperties();

            // Dictionary.Add throws if the base class already returned one of these keys.
            properties.Add(nameof(IconNameNotSet), IconNameNotSet);
            properties.Add(nameof(IconNameSet), IconNameSet);
            // Colors are written with Color.ToString, as #AARRGGBB, which
            // PropertiesHelper.GetColor reads back in SetProperties.
            properties.Add(nameof(BackgroundColorSet), BackgroundColorSet.ToString());
            properties.Add(nameof(BackgroundColorNotSet), BackgroundColorNotSet.ToString());
            properties.Add(nameof(StateNameNotSet), StateNameNotSet);
            properties.Add(nameof(StateNameSet), StateNameSet);
            return properties;
        }
        
        /// <summary>
        /// Sets the specified key-value properties.
        /// </summary>
        /// <param name="properties">The properties.</param>
        public override void SetProperties(IDictionary<string, string> properties)
        {
            // Keys that are missing leave the current values unchanged, so partial dictionaries
            // are accepted.
            base.SetProperties(properties);
            if (properties.ContainsKey(nameof(IconNameNotSet)))
            {
                IconNameNotSet = properties[nameof(IconNameNotSet)];
            }
            if (properties.ContainsKey(nameof(IconNameSet)))
            {
                IconNameSet = properties[nameof(IconNameSet)];
            }
            if (properties.ContainsKey(nameof(BackgroundColorSet)))
            {
                // BackgroundDefault is the value used when the stored colour cannot be read.
                BackgroundColorSet = PropertiesHelper.GetColor(properties, nameof(BackgroundColorSet), BackgroundDefault);
            }
            if (properties.ContainsKey(nameof(BackgroundColorNotSet)))
            {
                BackgroundColorNotSet = PropertiesHelper.GetColor(properties, nameof(BackgroundColorNotSet), BackgroundDefault);
            }
            if (properties.ContainsKey(nameof(StateNameNotSet)))
            {
                StateNameNotSet = properties[nameof(StateNameNotSet)];
            }
            if (properties.ContainsKey(nameof(StateNameSet)))
            {
                StateNameSet = properties[nameof(StateNameSet)];
            }
        }

        /// <summary>
        /// Update the map item view model to reflect changes in the model.
        /// </summary>
        protected override async void UpdateVisual()
        {

            // Clearing the override first means the base background shows until the awaited state
            // lookup below completes.
            _backgroundColorOverride = null;
            _dateLastChange = null;

            // UpdateVisual is async void, so setters that call it return before this lookup
            // finishes and nothing awaits it; exceptions thrown after this await are not returned
            // to any caller.
            var state = await _statesRepository.GetAsync(MapElement.Id);
            // Only the first visual whose state key is "LAC_SIGNAL" decides the set/not-set state;
            // a missing state or no matching visual counts as not set.
            StateVisual ?signalVisual = state?.StateVisuals.FirstOrDefault(v => v.Specification.Descriptor.StateKey == "LAC_SIGNAL");

            if (signalVisual!=null)
            {
                //We have state data
                _dateLastChange = signalVisual.LastChanged;
            }
            // Any value other than "SIGNAL_SET", including a missing signal, is shown as not set.
            _valueIsSet = signalVisual!=null && signalVisual.Specification.Descriptor.StateValue==@"SIGNAL_SET";

            // The icon set is rebuilt only after its name setter has cleared the cached instance
            // to null, so changing the name forces a reload here.
            if(_iconSetValueSet == null && !string.IsNullOrEmpty(IconNameSet))
            {
                //Build the set icon set at first use
                _iconSetValueSet = new IconSet(LoadImage(GetUriByIconNameAndSize(IconNameSet, IconSize)));
            }
            if (_iconSetValueNotSet == null && !string.IsNullOrEmpty(IconNameNotSet))
            {
                //Build the not set icon set at first use
                _iconSetValueNotSet = new IconSet(LoadImage(GetUriByIconNameAndSize(IconNameNotSet, IconSize)));
            }
            // The override makes BackgroundColor follow the signal state, so the plain
            // BackgroundColor property no longer shows on its own.
            _backgroundColorOverride = _valueIsSet?BackgroundColorSet:BackgroundColorNotSet;

            // These notifications let bindings read ImageSource, BackgroundColor and
            // ToolTipMapItem again after the state and icons change.
            OnPropertyChanged(nameof(ImageSource));
            OnPropertyChanged(nameof(BackgroundColor));
            OnPropertyChanged(nameof(ToolTipMapItem));

        }

        private BitmapImage LoadImage(Uri uri)
        {
            try
            {
                return new BitmapImage(uri);
            }
            catch
            {
                // Any load failure falls back to the medium "Unknown" asset, whatever size was
                // requested.
                _logger.Warning($"Loading image from uri {uri} failed, using 'State_Unknown'");
                return new BitmapImage(GetUriByIconNameAndSize("Unknown", IconSize.Medium));
            }
        }

        internal static Uri GetUriByIconNameAndSize(string iconName, IconSize iconSize)
        {
            if (string.IsNullOrEmpty(iconName))
            {
                // An empty name also throws ArgumentNullException, which is why the callers in
                // UpdateVisual check for empty names first.
                throw new ArgumentNullException(nameof(iconName));
            }
            switch (iconSize)
            {
                case IconSize.Small:
                    // For example, "icons/door" at Small becomes AssetsUriPrefix + "door_24.png".
                    return new Uri( AssetsUriPrefix + RemovePath(iconName) + "_24.png");

                case IconSize.Medium:
                    return new Uri(AssetsUriPrefix + RemovePath(iconName) + "_32.png");

                case IconSize.Big:
                // Big and any size without its own case map to the 48-pixel asset.
                default:
                    return new Uri(AssetsUriPrefix + RemovePath(iconName) + "_48.png");
            }
        }
        private static string RemovePath(string uri)
        {
            var lastSlashIndex = string.IsNullOrEmpty(uri) ? -1 : uri.LastIndexOf("/", StringComparison.Ordinal);
            // For example, "a/b/lamp" becomes "lamp", and a name with no slash is returned
            // unchanged.
            return lastSlashIndex < 0 ? uri : uri.Substring(lastSlashIndex + 1);
        }
        #endregion
    }
    #endregion
}
