// Stand-in for the map-viewer host's WPF view-model bases and resources (Ixdalin.MapView.Core.Desktop.*)
// and for the Xceed property grid (Xceed.Wpf.Toolkit.PropertyGrid*): only what the module's DIP/DOP map
// item and icon selector call. WPF does not run under Mono; BaseEditorViewModel alone is loaded there.
namespace Ixdalin.MapView.Core.Desktop.ViewModels
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using System.Windows.Media;
    using Ixdalin.MapView.Core.Desktop.Common;
    using Ixdalin.MapView.Core.Desktop.Properties;
    using Ixdalin.MapView.Core.Desktop.SceneNodes;
    using Ixdalin.MapView.Core.Policies;
    using Ixdalin.MapView.Core.SceneNodes;
    using Xceed.Wpf.Toolkit.PropertyGrid;

    public interface IModuleViewModelFactory
    {
        Task<BaseEditorViewModel> CreateMapViewModel(ISceneNodeVisualRepository sceneNodeVisualRepository, ISceneNode sceneNode, MapRenderContext renderContext, IMapViewPolicy policy);
    }

    /// <summary>
    /// A view model that the map editor shows and edits.
    /// </summary>
    public class BaseEditorViewModel : INotifyPropertyChanged
    {
        private bool _inEditMode;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool InEditMode
        {
            get => _inEditMode;
            set => SetProperty(ref _inEditMode, value);
        }

        protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// An item on the map: icon, background and tooltip, with properties saved per element type.
    /// </summary>
    public class MapItemViewModel : BaseEditorViewModel
    {
        private Color _backgroundColor;

        protected MapItemViewModel(MapElement mapElement)
        {
            MapElement = mapElement;
            _backgroundColor = DefaultPropertiesManager.GetProperty<Color?>(mapElement?.TypeId, nameof(BackgroundColor)) ?? BackgroundDefault;
        }

        public static Color BackgroundDefault => Colors.DimGray;

        public MapElement MapElement { get; }

        public IconSize IconSize { get; set; } = IconSize.Medium;

        public int IconWidth => IconSize == IconSize.Small ? 24 : IconSize == IconSize.Medium ? 32 : 48;

        public bool IsDarkBackground => BackgroundColor.IsDark();

        /// <summary>
        /// The text colour that stands out on the background.
        /// </summary>
        public Color ForegroundColor => IsDarkBackground ? Colors.White : Colors.Black;

        /// <summary>
        /// The host draws the node's own icon; an item shows nothing of its own here.
        /// </summary>
        public virtual ImageSource ImageSource => null;

        public virtual Color BackgroundColor
        {
            get => _backgroundColor;
            set => SetProperty(ref _backgroundColor, value);
        }

        public virtual string ToolTipMapItem => MapElement?.Id;

        public virtual void SavePropertiesAsDefault()
        {
            DefaultPropertiesManager.SetDefault(MapElement.TypeId, nameof(BackgroundColor), BackgroundColor);
        }

        public virtual IDictionary<string, string> GetProperties()
        {
            return new Dictionary<string, string> { { nameof(BackgroundColor), BackgroundColor.ToString() } };
        }

        public virtual void SetProperties(IDictionary<string, string> properties)
        {
            BackgroundColor = PropertiesHelper.GetColor(properties, nameof(BackgroundColor), BackgroundColor);
        }

        protected virtual PropertyDefinitionCollection CreatePropertyDefinitions()
        {
            return new PropertyDefinitionCollection
            {
                new PropertyDefinition { TargetProperties = new List<string> { nameof(BackgroundColor) }, DisplayName = nameof(BackgroundColor), DisplayOrder = 1 }
            };
        }

        protected virtual void UpdateVisual()
        {
            OnPropertyChanged(nameof(ImageSource));
        }
    }

    /// <summary>
    /// A map item that stands for a device.
    /// </summary>
    public class DeviceMapItemViewModel : MapItemViewModel
    {
        public DeviceMapItemViewModel(ISceneNodeVisualRepository sceneNodeVisualRepository, IMapViewPolicy policy, MapRenderContext renderContext, MapElement mapElement)
            : base(mapElement)
        {
        }

        /// <summary>
        /// The rows of the property grid.
        /// </summary>
        public PropertyDefinitionCollection PropertyDefinitions => CreatePropertyDefinitions();
    }
}

namespace Ixdalin.MapView.Core.Desktop.Properties
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Media;
    using Color = System.Windows.Media.Color;

    /// <summary>
    /// The host's own texts and images.
    /// </summary>
    public static class Resources
    {
        public static string MapItemToolTip_ChangedAt => "Changed at";

        /// <summary>
        /// A blank placeholder for the host's missing art.
        /// </summary>
        public static Bitmap Unknown_32 => new Bitmap(32, 32);
    }

    /// <summary>
    /// Property values kept per element type, over fallbacks registered per property name.
    /// </summary>
    public static class DefaultPropertiesManager
    {
        private static readonly Dictionary<string, object> _fallbacks = new Dictionary<string, object>();
        private static readonly Dictionary<(string, string), object> _defaults = new Dictionary<(string, string), object>();

        public static void SetDefault(string propertyName, object value)
        {
            _fallbacks[propertyName] = value;
        }

        public static void SetDefault(string typeId, string propertyName, object value)
        {
            _defaults[(typeId, propertyName)] = value;
        }

        public static T GetProperty<T>(string typeId, string propertyName)
        {
            if (_defaults.TryGetValue((typeId, propertyName), out var value) || _fallbacks.TryGetValue(propertyName, out value))
            {
                return (T)value;
            }

            return default;
        }
    }

    public static class PropertiesHelper
    {
        /// <summary>
        /// Reads a colour written as #AARRGGBB; a missing or unreadable one gives the default.
        /// </summary>
        public static Color GetColor(IDictionary<string, string> properties, string key, Color defaultColor)
        {
            try
            {
                return properties.TryGetValue(key, out var text) ? (Color)System.Windows.Media.ColorConverter.ConvertFromString(text) : defaultColor;
            }
            catch (System.FormatException)
            {
                return defaultColor;
            }
        }
    }
}

namespace Ixdalin.MapView.Core.Desktop.Common
{
    using System.Windows.Media;

    public static class ColorExtensions
    {
        /// <summary>
        /// True when the colour's perceived brightness is below the middle.
        /// </summary>
        public static bool IsDark(this Color color)
        {
            return 0.299 * color.R + 0.587 * color.G + 0.114 * color.B < 128;
        }
    }
}

namespace Ixdalin.MapView.Core.Util
{
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    public static class BitmapSourceExtensions
    {
        /// <summary>
        /// The same image with its colours inverted and its transparency kept.
        /// </summary>
        public static BitmapSource Invert(this BitmapSource source)
        {
            var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            var stride = bgra.PixelWidth * 4;
            var pixels = new byte[stride * bgra.PixelHeight];
            bgra.CopyPixels(pixels, stride, 0);
            for (var i = 0; i < pixels.Length; i++)
            {
                if (i % 4 != 3)
                {
                    pixels[i] = (byte)(255 - pixels[i]);
                }
            }

            return BitmapSource.Create(bgra.PixelWidth, bgra.PixelHeight, bgra.DpiX, bgra.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        }
    }
}

namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    using System.Collections;
    using System.Collections.ObjectModel;

    public class PropertyDefinition
    {
        public IList TargetProperties { get; set; }

        public string Category { get; set; }

        public string DisplayName { get; set; }

        public int DisplayOrder { get; set; }
    }

    public class PropertyDefinitionCollection : Collection<PropertyDefinition>
    {
    }

    /// <summary>
    /// One row of the grid: the edited object, the property's name and its value.
    /// </summary>
    public class PropertyItem
    {
        public object Instance { get; set; }

        public string PropertyName { get; set; }

        public bool IsReadOnly { get; set; }

        public object Value { get; set; }
    }
}

namespace Xceed.Wpf.Toolkit.PropertyGrid.Editors
{
    using System.Windows;

    public interface ITypeEditor
    {
        FrameworkElement ResolveEditor(PropertyItem propertyItem);
    }
}
