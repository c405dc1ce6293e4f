/*
 * Edits the five AppOptions. OK stores them and saves the file only when the update interval is a
 * number from 0.5 to 10 seconds; CANCEL leaves them as they were.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using InspectProcess.Core;

namespace InspectProcess.UI;

public sealed class OptionsWindow : ShellWindow {
    /// <summary>
    /// The panel is built before the base constructor runs, so the base window receives it as
    /// content and the private constructor can still fill it.
    /// </summary>
    public OptionsWindow(Window owner) : this(owner, new StackPanel { Margin = new Thickness(16, 12, 16, 12) }) { }

    OptionsWindow(Window owner, StackPanel panel) : base("Options", panel, 460, 380, owner) {
        AppOptions options = AppOptions.Current;
        // Check and Field append to the panel as they are called, so the order of the calls below
        // sets the on-screen order.
        CheckBox Check(string text, bool value) {
            CheckBox cb = new() { Style = Res<Style>("DarkCheck"), Content = text, IsChecked = value, Margin = new Thickness(0, 6, 0, 0) };
            panel.Children.Add(cb);
            return cb;
        }
        TextBox Field(string label, string value) {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 12, 0, 4) });
            TextBox box = new() { Text = value, Background = Res<System.Windows.Media.Brush>("Line"), Foreground = Foreground, Padding = new Thickness(4, 2, 4, 2) };
            panel.Children.Add(box);
            return box;
        }
        CheckBox top = Check("Always on top", options.AlwaysOnTop);
        CheckBox confirm = Check("Confirm before terminating", options.ConfirmTerminate);
        CheckBox tree = Check("Show processes as a tree", options.ShowTree);
        // The value is shown in invariant culture so that the OK handler parses it back the same
        // way; 2.5 appears as "2.5" even under a comma-decimal culture.
        TextBox interval = Field("Update interval in seconds (0.5 to 10)", options.UpdateSeconds.ToString(CultureInfo.InvariantCulture));
        TextBox search = Field("Search engine (%s stands for the process name)", options.SearchEngine);
        AddButton("OK", () => {
            // NumberStyles.Float has no thousands separator, so "0,5" fails. A rejected value
            // focuses the box and keeps the window open.
            if (!double.TryParse(interval.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) || seconds < 0.5 || seconds > 10) {
                interval.Focus();
                return;
            }
            // Options are written only after the interval passes, so a rejected interval changes
            // nothing.
            options.AlwaysOnTop = top.IsChecked == true;
            options.ConfirmTerminate = confirm.IsChecked == true;
            options.ShowTree = tree.IsChecked == true;
            options.UpdateSeconds = seconds;
            options.SearchEngine = search.Text;
            options.Save();
            // In WPF, setting DialogResult also closes a window shown with ShowDialog.
            DialogResult = true;
        });
        // Closing without a DialogResult makes ShowDialog return false.
        AddButton("CANCEL", Close);
    }
}
