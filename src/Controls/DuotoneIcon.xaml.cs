using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Wamdah.Controls
{
    /// <summary>
    /// Phosphor icons rendered duotone: recolourable, true-duotone silhouettes.
    /// Two theme-tinted paths -- the backdrop at reduced opacity, the foreground
    /// at full -- sized by the hosting Viewbox. `Icon` is a name from Assets/
    /// PhosphorIcons.xaml. `Tint` is an optional foreground override.
    /// </summary>
    public sealed partial class DuotoneIcon : UserControl
    {
        public DuotoneIcon()
        {
            // The Icon and Tint defaults raise no change callback, so without these two calls the
            // paths would have no fill until a property is set.
            InitializeComponent();
            UpdateIcon();
            UpdateTint();
            RegisterPropertyChangedCallback(ForegroundProperty, (_, _) => UpdateTint());
        }

        public string Icon
        {
            get => (string)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public Brush Tint
        {
            get => (Brush)GetValue(TintProperty);
            set => SetValue(TintProperty, value);
        }
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(string), typeof(DuotoneIcon),
                new PropertyMetadata("", (d, _) => ((DuotoneIcon)d).UpdateIcon()));

        public static readonly DependencyProperty TintProperty =
            DependencyProperty.Register(nameof(Tint), typeof(Brush), typeof(DuotoneIcon),
                new PropertyMetadata(null, (d, _) => ((DuotoneIcon)d).UpdateTint()));
        void UpdateIcon()
        {
            // Callbacks can run before InitializeComponent has bound the named paths, so they do
            // nothing until then.
            if (LayerBg is null || LayerFg is null) return;
            if (!string.IsNullOrEmpty(Icon) && PhosphorData.Icons.TryGetValue(Icon, out var layers))
            {
                LayerBg.Data = Geo(layers.Backdrop);
                LayerFg.Data = Geo(layers.Foreground);
            }
            else
            {
                // Unknown name: collapse to nothing rather than show a broken glyph.
                LayerBg.Data = null;
                LayerFg.Data = null;
            }
        }

        void UpdateTint()
        {
            if (LayerBg is null || LayerFg is null) return;
            // Without a Tint, both layers take Foreground, which the markup sets to the theme's
            // primary text brush. That resource is re-resolved for this element's own theme, and the
            // Foreground callback registered in the constructor reapplies it, so the icon follows
            // light and dark themes. A later Tint change reapplies through the property callback.
            var brush = Tint ?? Foreground;
            LayerBg.Fill = brush;
            LayerFg.Fill = brush;
        }

        /// <summary>Parses a path-data string into a Geometry via XamlReader.</summary>
        static Geometry Geo(string data)
        {
            // An empty or blank path string gives no geometry for that layer.
            if (string.IsNullOrWhiteSpace(data)) return null;
            var path = (Microsoft.UI.Xaml.Shapes.Path)Microsoft.UI.Xaml.Markup.XamlReader.Load(
                "<Path xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Data=\"" + data + "\"/>");
            var g = path.Data;
            // Clearing the host's Data releases the parsed Geometry so it can be assigned to
            // LayerBg or LayerFg, since one Geometry can't be shared by two elements.
            path.Data = null; // detach the Geometry from its scratch host
            return g;
        }
    }
}
