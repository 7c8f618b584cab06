/*
 * A minimap control that shows where a scrolled image area is and lets the user scroll it by
 * clicking or dragging on the map. Attached dependency properties bring in channel lists, content
 * size and scroll offsets. Their change callbacks copy the values into fields and notifying
 * properties, then either recompute the marker position or recompute the per-channel active flags.
 * Those properties raise PropertyChanged so the control's markup can bind to them. The mouse
 * handlers walk up the visual tree to a ScrollViewer named "ImagesScrollViewer" and turn a minimap
 * point into content offsets. A press on a channel row sets a flag that lets mouse moves keep
 * scrolling horizontally until the button is released or the pointer leaves the map.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BranoTro.Theme.Resources.Controls {
    public partial class ScrollMap : UserControl, INotifyPropertyChanged {
        /// <summary>
        /// Registered with type object, but the change callback casts a non-null value to
        /// List&lt;int&gt;, so the bound value must be a List&lt;int&gt; or null; null is ignored
        /// and keeps the previous channels.
        /// </summary>
        public static readonly DependencyProperty ChannelsProperty =
            DependencyProperty.RegisterAttached("Channels", typeof(object), typeof(ScrollMap),
                new UIPropertyMetadata(null, ChannelsPropertyChanged));
        public static readonly DependencyProperty ActiveChannelsProperty =
            DependencyProperty.RegisterAttached(nameof(ActiveChannels), typeof(object), typeof(ScrollMap),
                new UIPropertyMetadata(null, ActiveChannelsPropertyChanged));
        public static readonly DependencyProperty ImageDataChannelsProperty =
            DependencyProperty.RegisterAttached(nameof(ImageDataChannels), typeof(object), typeof(ScrollMap),
                new UIPropertyMetadata(null, ImageDataChannelsPropertyChanged));
        /// <summary>
        /// The default is a boxed int 0, and the callback acts only when the new value is a double,
        /// so any other type leaves the stored width unchanged.
        /// </summary>
        public static readonly DependencyProperty ContentWidthProperty =
            DependencyProperty.RegisterAttached("ContentWidth", typeof(object), typeof(ScrollMap),
                new UIPropertyMetadata(0, ContentWidthPropertyChanged));
        public static readonly DependencyProperty ContentHeightProperty =
            DependencyProperty.RegisterAttached("ContentHeight", typeof(object), typeof(ScrollMap),
                new UIPropertyMetadata(0, ContentHeightPropertyChanged));
        public static readonly DependencyProperty VerticalOffsetProperty =
            DependencyProperty.RegisterAttached("VerticalOffset", typeof(object), typeof(ScrollMap),
                new UIPropertyMetadata(0, VerticalOffsetPropertyChanged));
        public static readonly DependencyProperty HorizontalOffsetProperty =
            DependencyProperty.RegisterAttached("HorizontalOffset", typeof(object), typeof(ScrollMap),
                new UIPropertyMetadata(0, HorizontalOffsetPropertyChanged));

        /// <summary>
        /// Marker position inside the minimap, in minimap pixels; computed by
        /// UpdateHorizontalOffset and UpdateVerticalOffset, not set from outside.
        /// </summary>
        private double _miniMapHorizontalOffset;
        private double _miniMapVerticalOffset;
        /// <summary>
        /// Raw scroll offsets in content units, as received from the VerticalOffset and
        /// HorizontalOffset properties.
        /// </summary>
        private double _scrollVerticalOffset;
        private double _scrollHorizontalOffset;
        private bool _channel1Active;
        private bool _channel2Active;
        private bool _channel3Active;
        private bool _channel4Active;
        private bool _channel1Shown;
        private bool _channel2Shown;
        private bool _channel3Shown;
        private bool _channel4Shown;
        /// <summary>
        /// Content and minimap sizes start at 1920x1080 and 160x86, so the offset math works before
        /// any size is bound.
        /// </summary>
        private double _contentHeight = 1080;
        private double _contentWidth = 1920;
        private double _miniMapHeight = 86;
        private double _miniMapWidth = 160;
        /// <summary>
        /// The marker width is not stored; it is derived as 1.5 times this height.
        /// </summary>
        private double _miniMapMarkerHeight = 19;
        /// <summary>
        /// These lists hold copies made with ToList in the callbacks, so later edits to a bound
        /// list are not seen until a new list is assigned.
        /// </summary>
        private List<int> _shownChannels = new List<int>();
        private List<int> _activeChannels = new List<int>();
        private List<int> _imageDataChannels = new List<int>();
        /// <summary>
        /// Set by each channel row's MouseDown and cleared by MouseUp or MouseLeave on the grid;
        /// while true, MouseMove keeps scrolling horizontally.
        /// </summary>
        private bool _mouseCaptured=false;

        public ScrollMap() {
            InitializeComponent();
        }

        public static object GetChannels(DependencyObject obj) {
            return (List<int>)obj.GetValue(ChannelsProperty);
        }

        public static void SetChannels(DependencyObject obj, object value) {
            obj.SetValue(ChannelsProperty, value);
        }

        /// <summary>
        /// Copies the list, sets one Shown flag for each of channels 1 to 4, and splits the minimap
        /// height evenly among the shown channels. For example, two channels give a marker height
        /// of 86 / 2 = 43 and a width of 64.5. Numbers other than 1 to 4 set no flag but still
        /// count toward the divisor.
        /// </summary>
        public static void ChannelsPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            var d = o as ScrollMap;
            if (e.NewValue != null) {
                var m = (List<int>)e.NewValue;
                d.ShownChannels = m.ToList();
                d.Channel1Shown = m.Contains(1);
                d.Channel2Shown = m.Contains(2);
                d.Channel3Shown = m.Contains(3);
                d.Channel4Shown = m.Contains(4);

                d.MiniMapMarkerHeight = d.MiniMapHeight / d._shownChannels.Count;
            }
        }

        public static object GetActiveChannels(DependencyObject obj) {
            return (List<int>)obj.GetValue(ActiveChannelsProperty);
        }

        public static void SetActiveChannels(DependencyObject obj, object value) {
            obj.SetValue(ActiveChannelsProperty, value);
        }

        /// <summary>
        /// Each of the two channel lists feeds UpdateActiveChannels, so a change to either one
        /// recomputes all four active flags.
        /// </summary>
        public static void ActiveChannelsPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            var d = o as ScrollMap;
            if (e.NewValue != null) {
                var m = (List<int>)e.NewValue;
                d.ActiveChannels = m.ToList();
                d.UpdateActiveChannels();
            }
        }
        
        public static object GetImageDataChannels(DependencyObject obj) {
            return (List<int>)obj.GetValue(ImageDataChannelsProperty);
        }

        public static void SetImageDataChannels(DependencyObject obj, object value) {
            obj.SetValue(ImageDataChannelsProperty, value);
        }

        public static void ImageDataChannelsPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            var d = o as ScrollMap;
            if (e.NewValue != null) {
                var m = (List<int>)e.NewValue;
                d.ImageDataChannels = m.ToList();
                d.UpdateActiveChannels();
            }
        }

        public static object GetContentWidth(DependencyObject obj) {
            return (double)obj.GetValue(ContentWidthProperty);
        }

        public static void SetContentWidth(DependencyObject obj, object value) {
            obj.SetValue(ContentWidthProperty, value);
        }

        /// <summary>
        /// The marker position depends on the content width, so a new width recomputes the
        /// horizontal marker offset at once.
        /// </summary>
        public static void ContentWidthPropertyChanged(DependencyObject o,
            DependencyPropertyChangedEventArgs e) {
            var d = o as ScrollMap;
            if (e.NewValue is double) {
                d._contentWidth = (double)e.NewValue;
                d.UpdateHorizontalOffset();
            }
        }

        public static object GetContentHeight(DependencyObject obj) {
            return (double)obj.GetValue(ContentHeightProperty);
        }

        public static void SetContentHeight(DependencyObject obj, object value) {
            obj.SetValue(ContentHeightProperty, value);
        }

        /// <summary>
        /// The same as the width callback, for the content height and the vertical marker.
        /// </summary>
        public static void ContentHeightPropertyChanged(DependencyObject o,
            DependencyPropertyChangedEventArgs e) {
            var d = o as ScrollMap;
            if (e.NewValue is double) {
                d._contentHeight = (double)e.NewValue;
                d.UpdateVerticalOffset();
            }
        }

        public static object GetVerticalOffset(DependencyObject obj) {
            return (double)obj.GetValue(VerticalOffsetProperty);
        }

        public static void SetVerticalOffset(DependencyObject obj, object value) {
            obj.SetValue(VerticalOffsetProperty, value);
        }

        /// <summary>
        /// Stores the raw offset first, because UpdateVerticalOffset reads it through
        /// ScrollVerticalOffset.
        /// </summary>
        public static void VerticalOffsetPropertyChanged(DependencyObject o,
            DependencyPropertyChangedEventArgs e) {
            var d = o as ScrollMap;
            if (e.NewValue is double) {
                d.ScrollVerticalOffset = (double)e.NewValue;
                d.UpdateVerticalOffset();
            }
        }

        /// <summary>
        /// Maps the scroll fraction onto the minimap minus one marker height, so at fraction 1 the
        /// marker's bottom meets the minimap's bottom. For example, an offset of 540 in content
        /// 1080 gives p = 0.5, so 0.5*86 - 0.5*19 = 33.5. A negative offset or a non-positive
        /// content height leaves the marker where it was. The fraction is not clamped, so an offset
        /// above the content height places the marker beyond the end.
        /// </summary>
        private void UpdateVerticalOffset() {
            var ch = _contentHeight;
            var mmh = _miniMapHeight;
            if (ScrollVerticalOffset >= 0 && ch > 0) {
                var p = ScrollVerticalOffset / ch;
                var dy = p * mmh;
                var mmmh = p * MiniMapMarkerHeight;
                MiniMapVerticalOffset = dy - mmmh;
            }
        }

        public static object GetHorizontalOffset(DependencyObject obj) {
            return (double)obj.GetValue(HorizontalOffsetProperty);
        }

        public static void SetHorizontalOffset(DependencyObject obj, object value) {
            obj.SetValue(HorizontalOffsetProperty, value);
        }

        public static void HorizontalOffsetPropertyChanged(DependencyObject o,
            DependencyPropertyChangedEventArgs e) {
            var d = o as ScrollMap;
            if (e.NewValue is double) {
                d.ScrollHorizontalOffset = (double)e.NewValue;
                d.UpdateHorizontalOffset();
            }
        }

        /// <summary>
        /// The horizontal counterpart uses the derived marker width. For example, 960 of 1920 gives
        /// p = 0.5, so 0.5*160 - 0.5*28.5 = 65.75.
        /// </summary>
        private void UpdateHorizontalOffset() {
            var cw = _contentWidth;
            var mmw = _miniMapWidth;
            if (ScrollHorizontalOffset >= 0 && cw > 0) {
                var p = ScrollHorizontalOffset / cw;
                var dx = p * mmw;
                var mmmw = p * MiniMapMarkerWidth;
                MiniMapHorizontalOffset = dx - mmmw;
            }
        }

        // determine if there is data and we have enabled in Display -> Images Channel Colors for these channel
        public void UpdateActiveChannels() {
            // A channel is active when it is in the active list and either the image-data list is
            // empty (meaning no restriction) or the channel is in it. For example, active {1,2}
            // with image data {2} makes only channel 2 active.
            Channel1Active = _activeChannels.Contains(1) && (_imageDataChannels.Count == 0 || _imageDataChannels.Contains(1));
            Channel2Active = _activeChannels.Contains(2) && (_imageDataChannels.Count == 0 || _imageDataChannels.Contains(2));
            Channel3Active = _activeChannels.Contains(3) && (_imageDataChannels.Count == 0 || _imageDataChannels.Contains(3));
            Channel4Active = _activeChannels.Contains(4) && (_imageDataChannels.Count == 0 || _imageDataChannels.Contains(4));
        }

        /// <summary>
        /// Like the other simple properties, its setter raises PropertyChanged on every assignment,
        /// even when the value is unchanged.
        /// </summary>
        public bool Channel1Active {
            get { return _channel1Active; }
            set {
                _channel1Active = value;
                OnPropertyChanged();
            }
        }

        public bool Channel2Active {
            get { return _channel2Active; }
            set {
                _channel2Active = value;
                OnPropertyChanged();
            }
        }

        public bool Channel3Active {
            get { return _channel3Active; }
            set {
                _channel3Active = value;
                OnPropertyChanged();
            }
        }

        public bool Channel4Active {
            get { return _channel4Active; }
            set {
                _channel4Active = value;
                OnPropertyChanged();
            }
        }

        public bool Channel1Shown {
            get { return _channel1Shown; }
            set {
                _channel1Shown = value;
                OnPropertyChanged();
            }
        }

        public bool Channel2Shown {
            get { return _channel2Shown; }
            set {
                _channel2Shown = value;
                OnPropertyChanged();
            }
        }

        public bool Channel3Shown {
            get { return _channel3Shown; }
            set {
                _channel3Shown = value;
                OnPropertyChanged();
            }
        }

        public bool Channel4Shown {
            get { return _channel4Shown; }
            set {
                _channel4Shown = value;
                OnPropertyChanged();
            }
        }

        public double ScrollVerticalOffset {
            get { return _scrollVerticalOffset; }
            set {
                _scrollVerticalOffset = value;
                OnPropertyChanged();
            }
        }

        public double ScrollHorizontalOffset {
            get { return _scrollHorizontalOffset; }
            set {
                _scrollHorizontalOffset = value;
                OnPropertyChanged();
            }
        }

        public double MiniMapVerticalOffset {
            get { return _miniMapVerticalOffset; }
            set {
                _miniMapVerticalOffset = value;
                OnPropertyChanged();
            }
        }

        public double MiniMapHorizontalOffset {
            get { return _miniMapHorizontalOffset; }
            set {
                _miniMapHorizontalOffset = value;
                OnPropertyChanged();
            }
        }

        public double MiniMapWidth {
            get { return _miniMapWidth; }
            set {
                _miniMapWidth = value;
                OnPropertyChanged();
            }
        }

        public double MiniMapHeight {
            get { return _miniMapHeight; }
            set {
                _miniMapHeight = value;
                OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// Read-only and derived from the marker height, so the marker-height setter raises its
        /// change notification too.
        /// </summary>
        public double MiniMapMarkerWidth {
            get { return _miniMapMarkerHeight*1.5; }
        }
        
        /// <summary>
        /// Changing the height changes the derived width, so both names are raised.
        /// </summary>
        public double MiniMapMarkerHeight {
            get { return _miniMapMarkerHeight; }
            set {
                _miniMapMarkerHeight = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(MiniMapMarkerWidth));
            }
        }

        public List<int> ImageDataChannels {
            get { return _imageDataChannels; }
            set {
                _imageDataChannels = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// ActiveChannelsCount is computed from this list, so the setter also raises its
        /// notification.
        /// </summary>
        public List<int> ActiveChannels {
            get { return _activeChannels; }
            set {
                _activeChannels = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ActiveChannelsCount));
            }
        }

        /// <summary>
        /// Has no field of its own; bindings refresh it only through the notification raised by the
        /// ActiveChannels setter.
        /// </summary>
        public int ActiveChannelsCount {
            get {
                return ActiveChannels.Count;
            }
        }

        /// <summary>
        /// Also raises ShownChannelsCount, which is derived from this list.
        /// </summary>
        public List<int> ShownChannels {
            get { return _shownChannels; }
            set {
                _shownChannels = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShownChannelsCount));
            }
        }

        public int ShownChannelsCount {
            get {
                return ShownChannels.Count;
            }
        }
        
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this without
        /// arguments.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        
        /// <summary>
        /// Searches ancestors only, starting at the parent of el. It returns the first ListView
        /// with the given name, or null at the tree root or when el is null.
        /// </summary>
        private ListView GetImageChannelListView(DependencyObject el, string name) {
            while (el != null) {
                el = VisualTreeHelper.GetParent(el);
                if (el is ListView && ((ListView)el).Name == name) {
                    return (ListView)el;
                }
            }

            return null;
        }
        
        /// <summary>
        /// The same ancestor walk, matching a ScrollViewer by name; a null start returns null at
        /// once.
        /// </summary>
        private ScrollViewer GetParentScrollViewer(DependencyObject el, string name) {
            while (el != null) {
                el = VisualTreeHelper.GetParent(el);
                if (el is ScrollViewer && ((ScrollViewer)el).Name == name) {
                    return (ScrollViewer)el;
                }
            }

            return null;
        }

        /// <summary>
        /// Sets the drag flag before scrolling, so later mouse moves continue the horizontal
        /// scroll. The other three row handlers differ only in the channel number.
        /// </summary>
        private void Channel1MapRow_MouseDown(object sender, MouseButtonEventArgs e) {
            _mouseCaptured = true;
            ScrollToChannel(sender as Border, e, 1);
        }

        private void Channel2MapRow_MouseDown(object sender, MouseButtonEventArgs e) {
            _mouseCaptured = true;
            ScrollToChannel(sender as Border, e, 2);
        }
        
        private void Channel3MapRow_MouseDown(object sender, MouseButtonEventArgs e) {
            _mouseCaptured = true;
            ScrollToChannel(sender as Border, e, 3);
        }
        
        private void Channel4MapRow_MouseDown(object sender, MouseButtonEventArgs e) {
            _mouseCaptured = true;
            ScrollToChannel(sender as Border, e, 4);
        }

        /// <summary>
        /// If sender is not a Border, the search starts from null and finds no ScrollViewer, so
        /// nothing scrolls.
        /// </summary>
        private void ScrollToChannel(Border sender, MouseEventArgs e, int channel) {
            var parentScrollViewer= GetParentScrollViewer(sender, "ImagesScrollViewer");
            if (parentScrollViewer == null) {
                return;
            }

            // The point is taken relative to MinimapGrid, the space in which _miniMapWidth and
            // _miniMapHeight apply.
            var o = e.GetPosition(MinimapGrid);
            
            // Scales the minimap x to content x. For example, X = 80 on a 160-wide map of
            // 1920-wide content gives 960.
            var cx = (o.X / _miniMapWidth) * _contentWidth;
            // Horizontal scrolling happens first, so it still applies when a later step returns
            // early.
            parentScrollViewer.ScrollToHorizontalOffset(cx);
            
            
            // exclude channels that are not displayed, leave horizontal offset only
            if (!ShownChannels.Contains(channel)) {
                return;
            }
            
            // When the list view is found and holds the channel, selecting it and scrolling it
            // into view replaces the vertical scroll below.
            ListView listView = GetImageChannelListView(sender, "ChannelImagesListView");
            // if we switch active channel, we need to scroll to channel and leave horizontal offset as is
            if (listView != null) {
                foreach (var item in listView.Items) {
                    // Items are matched by their string form against the channel number, so an
                    // item must print as "1", "2" and so on.
                    if (item.ToString() == channel.ToString()) {
                        listView.SelectedItem = item;
                        listView.ScrollIntoView(item);
                        return;
                    }
                }
            }
            
            // Reached only when the channel is shown but no matching list item was found. The
            // minimap y is scaled the same way as x, so Y = 43 of 86 over 1080 gives 540.
            var cy = (o.Y / _miniMapHeight) * _contentHeight;
            parentScrollViewer.ScrollToVerticalOffset(cy);
        }


        /// <summary>
        /// Dragging updates only the horizontal offset; vertical position and channel selection
        /// change only on MouseDown.
        /// </summary>
        private void MinimapGrid_MouseMove(object sender, MouseEventArgs e) {
            if (_mouseCaptured) {
                var parentScrollViewer = GetParentScrollViewer(sender as Grid, "ImagesScrollViewer");
                if (parentScrollViewer == null) {
                    return;
                }

                var o = e.GetPosition(MinimapGrid);
            
                var cx = (o.X / _miniMapWidth) * _contentWidth;
                parentScrollViewer.ScrollToHorizontalOffset(cx);
            }
        }

        /// <summary>
        /// Leaving the grid ends the drag, so moving back in with the button still held does not
        /// resume scrolling.
        /// </summary>
        private void MinimapGrid_MouseLeave(object sender, MouseEventArgs e) {
            _mouseCaptured = false;
        }

        private void MinimapGrid_MouseUp(object sender, MouseButtonEventArgs e) {
            _mouseCaptured = false;
        }
    }
}
