/*
 * A property grid editor that lets the user pick one of a fixed set of state icons for the
 * IconNameNotSet or IconNameSet property of a DipDopMapItemViewModel. ResolveEditor binds the
 * editor's Value to the grid item and subscribes to the view model's changes. Picking an icon in
 * the popup writes the icon name into Value and copies the icon's default state name to the
 * matching state name property. ImageSource rebuilds the preview from Value and from the matching
 * background color, and is re-raised whenever either of them changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Ixdalin.MapView.Core.Annotations;
using Ixdalin.MapView.Core.Desktop.Common;
using Ixdalin.MapView.Core.Desktop.SceneNodes;
using Ixdalin.MapView.Core.Desktop.ViewModels;
using Ixdalin.MapView.Core.Util;
using Ixdalin.MapViewer.Access.ViewModels;
using Serilog;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

namespace Ixdalin.MapViewer.Access.Editors
{
    /// <summary>
    /// Interaction logic for IconSelectorEditor.xaml
    /// </summary>
    public partial class IconSelectorEditor : ITypeEditor, INotifyPropertyChanged
    {
        private static readonly ILogger _logger = Log.ForContext<IconSelectorEditor>();
        /// <summary>
        /// Registered to bind two way by default, with a null default; ResolveEditor replaces that
        /// with a binding whose mode follows the property item's read-only flag.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(string), typeof(IconSelectorEditor),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Set by ResolveEditor and null before that; IconBackgroundColor handles the null case by
        /// returning the default background.
        /// </summary>
        private DipDopMapItemViewModel _viewModel;
        /// <summary>
        /// True when this editor edits IconNameNotSet and false for IconNameSet; it decides which
        /// state name and which background color of the view model this editor reads and writes.
        /// </summary>
        private bool _isIconNameNotSet;
        private readonly List<IconItem> _imageList;
        IconItem _selectedItem;

        public class IconItem
        {
            public string Name { get; set; }
            public ImageSource ImageSource { get; set; }
            public Uri Uri { get; set; }

            public string DefaultStateName { get; set; }
        }

        public IEnumerable<IconItem> IconList => _imageList;

        public IconItem SelectedIcon
        {
            get => _selectedItem;
            set
            {
                _selectedItem = value;
                // Value gets only the text after the last slash of the icon name. Clearing the
                // selection, as NoIcon_Click does, stores an empty string, which ValueUriPath
                // turns into the InvisibleIcon path.
                Value = _selectedItem != null ? RemovePath(_selectedItem.Name) : string.Empty;

                // Set default state name of other property
                if (_selectedItem != null)
                {
                    // The chosen icon's default state name goes to the state property of the same
                    // pair this editor edits; clearing the selection leaves both state names
                    // unchanged.
                    if (_isIconNameNotSet)
                    {
                        _viewModel.StateNameNotSet = _selectedItem.DefaultStateName;
                    }
                    else
                    {
                        _viewModel.StateNameSet = _selectedItem.DefaultStateName;
                    }
                }
                OnPropertyChanged(nameof(SelectedIcon));
                // ImageSource is derived from Value, so its bindings must be told to read it
                // again.
                OnPropertyChanged(nameof(ImageSource));
            }
        }

        public string Value
        {
            get => (string)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public IconSelectorEditor()
        {
            InitializeComponent();
            // Twelve icons in all. Each pairs a resource name, which becomes the item's Name, with
            // a resource string that is used as its default state name.
            _imageList = new List<IconItem>
            {
                LoadImage("DIPDOP_LightOff", Properties.Resources.DIPDOP_State_Light_Off),
                LoadImage("DIPDOP_LightOn", Properties.Resources.DIPDOP_State_Light_On),
                LoadImage("DIPDOP_PIRIdle", Properties.Resources.DIPDOP_State_PIR_NoAlarm),
                LoadImage("DIPDOP_PIRAlarm", Properties.Resources.DIPDOP_State_PIR_Alarm),
                LoadImage("DIPDOP_PanicSwitchIdle",
                    Properties.Resources.DIPDOP_State_PanicSwitch_Idle),
                LoadImage("DIPDOP_PanicSwitchActivated",
                    Properties.Resources.DIPDOP_State_PanicSwitch_Activated),
                LoadImage("DIPDOP_SwitchOpen", Properties.Resources.DIPDOP_State_Switch_Open),
                LoadImage("DIPDOP_SwitchClosed", Properties.Resources.DIPDOP_State_Switch_Closed),
                LoadImage("DIPDOP_SmokeDetectorIdle",
                    Properties.Resources.DIPDOP_State_SmokeDetector_NoAlarm),
                LoadImage("DIPDOP_SmokeDetectorAlarm",
                    Properties.Resources.DIPDOP_State_SmokeDetector_Alarm),
                LoadImage("DIPDOP_PushButtonIdle",
                    Properties.Resources.DIPDOP_State_PushButton_Idle),
                LoadImage("DIPDOP_PushButtonPressed",
                    Properties.Resources.DIPDOP_State_PushButton_Pressed)
            };
            // Bindings inside the popup resolve against this editor's own properties.
            IconSelectorPopup.DataContext = this;
        }


        FrameworkElement ITypeEditor.ResolveEditor(PropertyItem propertyItem)
        {
            // Create the binding from the bound property item to the editor's Value property
            // Take the Mode from the property item itself
            var binding = new Binding("Value")
            {
                Source = propertyItem,
                Mode = propertyItem.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay
            };
            BindingOperations.SetBinding(this, ValueProperty, binding);
            // Only DipDopMapItemViewModel instances and its two icon name properties are accepted;
            // any other combination throws InvalidOperationException.
            _viewModel = propertyItem.Instance as DipDopMapItemViewModel;

            if (_viewModel == null)
            {
                throw new InvalidOperationException("Editor may only be used on DipDopMapItemViewModel");
            }

            var propertyName = propertyItem.PropertyName;
            if (propertyName != "IconNameNotSet" &&
                propertyName != "IconNameSet")
            {
                throw new InvalidOperationException("Property not supported: " + propertyName);
            }
            _isIconNameNotSet = propertyName == "IconNameNotSet";

            // Needed so that background color changes refresh the preview; the handler removes
            // itself once the view model leaves edit mode.
            _viewModel.PropertyChanged += _viewModel_PropertyChanged;

            return this;
        }

        private void _viewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change to either background color can flip the IsDark test in ImageSource, so both
            // the color and the image are re-raised.
            if (e.PropertyName == nameof(DipDopMapItemViewModel.BackgroundColorNotSet) ||
                e.PropertyName == nameof(DipDopMapItemViewModel.BackgroundColorSet))
            {
                OnPropertyChanged(nameof(IconBackgroundColor));
                OnPropertyChanged(nameof(ImageSource));
            }

            // Before _viewModel can be garbage collected we must detach from view property changes (e.g. edit mode)
            if (_viewModel != null && e.PropertyName == nameof(BaseEditorViewModel.InEditMode) &&
                !_viewModel.InEditMode)
            {
                _viewModel.PropertyChanged -= _viewModel_PropertyChanged;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private static IconItem LoadImage(string resourceName, string defaultStateName)
        {
            // Each icon is loaded at 32x32 from the URI the view model builds for its name.
            var uri = DipDopMapItemViewModel.GetUriByIconNameAndSize(resourceName, IconSize.IconSize_32x32);
            ImageSource imageSource;
            try
            {
                imageSource = System.Windows.Media.Imaging.BitmapFrame.Create(uri);
            }
            catch (Exception)
            {
                // A failed load does not abort construction: the item keeps its Name and default
                // state name, but shows the Unknown_32 bitmap and points its Uri at the Unknown
                // icon.
                _logger.Warning($@"Could not load image {uri}, using icon 'State_Unknown' instead");
                imageSource = MapView.Core.Desktop.SceneNodes.IconSet.BitmapToImageSource(MapView.Core.Desktop.Properties.Resources.Unknown_32);
                uri = DipDopMapItemViewModel.GetUriByIconNameAndSize("Unknown", IconSize.IconSize_32x32);
            }
            return new IconItem { Name = resourceName, ImageSource = imageSource, Uri = uri, DefaultStateName = defaultStateName };
        }

        private static string RemovePath(string uri)
        {
            // Example: "icons/DIPDOP_LightOn" has its last slash at index 5 and yields
            // "DIPDOP_LightOn". A name without a slash, such as every name in the icon list, comes
            // back unchanged, and so does null or empty input.
            var index = string.IsNullOrEmpty(uri) ? -1 : uri.LastIndexOf("/", StringComparison.Ordinal);
            if (index >= 0)
            {
                return uri.Substring(index + 1);
            }
            return uri;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the popup, so a second click on the button closes it when it is open.
            IconSelectorPopup.IsOpen = !IconSelectorPopup.IsOpen;
        }

        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any selection change in the list closes the popup.
            IconSelectorPopup.IsOpen = false;
        }

        private void NoIcon_Click(object sender, RoutedEventArgs e)
        {
            SelectedIcon = null;
            IconSelectorPopup.IsOpen = false;
        }

        public string ValueUriPath
        {
            get
            {
                // Example: Value "DIPDOP_LightOn" gives AssetsUriPrefix followed by
                // "DIPDOP_LightOn_32.png", while a null or empty Value gives the InvisibleIcon
                // file instead.
                var value = string.IsNullOrEmpty(Value) ? "InvisibleIcon" : Value;
                return $"{DipDopMapItemViewModel.AssetsUriPrefix}{value}_32.png";
            }
        }

        public ImageSource ImageSource
        {
            get
            {
                //Converting a string, e.g. resource path to an imagesource is realy simple
                var converter = new ImageSourceConverter();
                ImageSource imageSource = null;
                // get the icon by iconName; if no iconName is set, then show "InvisibleIcon" image
                try
                {
                    imageSource = (ImageSource)converter.ConvertFromString(ValueUriPath);
                }
                catch (Exception e)
                {
                    // The error is logged together with the full URI before the getter gives up.
                    _logger.Error(e, @"Could not load image from " + ValueUriPath);
                    return null; // just show nothing as the image is broken
                }
                // When IsDark rejects the background color, the bitmap is inverted; on a dark
                // background it is returned as loaded. The cast to BitmapSource is needed because
                // Invert is called on that type.
                if (!IconBackgroundColor.IsDark())
                {
                    imageSource = ((System.Windows.Media.Imaging.BitmapSource)imageSource).Invert();
                }
                return imageSource;
            }
        }

        public System.Windows.Media.Color IconBackgroundColor
        {
            get
            {
                // Before ResolveEditor runs there is no view model, so the default map item
                // background is used.
                if (_viewModel == null)
                {
                    return MapItemViewModel.BackgroundDefault;
                }
                return _isIconNameNotSet ? _viewModel.BackgroundColorNotSet : _viewModel.BackgroundColorSet;
            }
        }
    }
}
