/*
 * Shows a checkbox for each CPU in the system mask, ticked where the process mask has that bit,
 * and on OK exposes the ticked CPUs as Mask with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;

namespace InspectProcess.UI;

public sealed class AffinityWindow : ShellWindow {
    public ulong Mask { get; private set; }
    readonly List<CheckBox> _boxes = [];

    public AffinityWindow(Window owner, string name, ulong processMask, ulong systemMask)
        : base("Affinity: " + name,
            new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new WrapPanel { Margin = new Thickness(16, 12, 16, 12) } },
            460, 360, owner) {
        // Reaches the WrapPanel through the layout ShellWindow built: outer Border, root Grid,
        // then child 1, the content added after the title bar.
        WrapPanel panel = (WrapPanel)((ScrollViewer)((Grid)((Border)Content).Child).Children[1]).Content;
        for (int i = 0; i < 64; i++) {
            // For a system mask of 0b1011, boxes appear for CPU 0, 1 and 3.
            if ((systemMask & (1UL << i)) == 0) continue;
            CheckBox cb = new() { Style = Res<Style>("DarkCheck"), Content = $"CPU {i}", Tag = i,
                IsChecked = (processMask & (1UL << i)) != 0, Width = 100, Margin = new Thickness(0, 6, 0, 0) };
            _boxes.Add(cb);
            panel.Children.Add(cb);
        }
        AddButton("SELECT ALL", () => _boxes.ForEach(cb => cb.IsChecked = true));
        AddButton("OK", () => {
            ulong mask = 0;
            foreach (CheckBox cb in _boxes.Where(cb => cb.IsChecked == true)) mask |= 1UL << (int)cb.Tag;
            // With nothing ticked the click is ignored and the dialog stays open.
            if (mask == 0) return;
            Mask = mask;
            DialogResult = true;
        });
        AddButton("CANCEL", Close);
    }
}
