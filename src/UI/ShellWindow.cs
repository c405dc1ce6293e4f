/*
 * Provides a borderless, themed window base that the dialogs derive from. The constructor builds a
 * three-row grid: a 36-pixel title bar with the caption and a close button, the caller's content
 * in the stretching middle row, and a 44-pixel footer under a top rule. Subclasses add footer
 * buttons through AddButton once the base constructor has run, and look up theme resources through
 * Res.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;

namespace InspectProcess.UI;

public class ShellWindow : Window {
    /// <summary>
    /// Looks the key up in the application resources and casts it; FindResource throws when the key
    /// is missing, and the cast throws when the resource is of another type.
    /// </summary>
    protected static T Res<T>(string key) => (T)Application.Current.FindResource(key);

    protected readonly StackPanel Footer = new() {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(0, 0, 10, 0)
    };

    public ShellWindow(string title, UIElement content, double width, double height, Window owner) {
        Title = title;
        Width = width; Height = height;
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResize;
        Background = Res<Brush>("Bg0"); Foreground = Res<Brush>("Fg");
        FontFamily = Res<FontFamily>("UiFont"); FontSize = 12.5;
        UseLayoutRounding = true;
        // With WindowStyle None the system frame is gone, so the chrome supplies 6-pixel resize
        // edges and makes the top 36 pixels, matching the first grid row, a draggable caption.
        WindowChrome.SetWindowChrome(this, new WindowChrome {
            CaptionHeight = 36, ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0), UseAeroCaptionButtons = false
        });

        Grid root = new();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });

        Grid titleBar = new();
        titleBar.Children.Add(new TextBlock {
            Text = title, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            FontFamily = Res<FontFamily>("UiLight"), FontSize = 14, Foreground = Res<Brush>("Silver")
        });
        var close = new Button { Style = Res<Style>("CloseButton"), HorizontalAlignment = HorizontalAlignment.Right, Content =
            new Path { Data = Geometry.Parse("M0,0 L10,10 M10,0 L0,10"), StrokeThickness = 1, Stroke = Res<Brush>("Fg") } };
        // Clicks inside the caption area would start a window drag, so the close button must be
        // marked hit-testable to receive them.
        WindowChrome.SetIsHitTestVisibleInChrome(close, true);
        close.Click += (_, _) => Close();
        titleBar.Children.Add(close);
        root.Children.Add(titleBar);

        Grid.SetRow(content, 1);
        root.Children.Add(content);

        var footerBorder = new Border { BorderBrush = Res<Brush>("Line"), BorderThickness = new Thickness(0, 1, 0, 0), Child = Footer };
        Footer.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(footerBorder, 2);
        root.Children.Add(footerBorder);

        Content = new Border { BorderBrush = Res<Brush>("Line2"), BorderThickness = new Thickness(1), Child = root };
    }

    protected Button AddButton(string text, Action click) {
        Button b = new() { Style = Res<Style>("GhostButton"), Content = text };
        b.Click += (_, _) => click();
        Footer.Children.Add(b);
        return b;
    }
}
