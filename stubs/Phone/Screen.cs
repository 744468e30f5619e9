// Stand-in for the phone's screen: the current page, its popups and what the OS shows, as text, with a
// number on each thing the user can tap or type into.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Phone
{
    internal class Screen
    {
        readonly StringBuilder text = new StringBuilder();
        internal readonly Dictionary<int, Action> Taps = new Dictionary<int, Action>();
        internal readonly Dictionary<int, TextBox> Boxes = new Dictionary<int, TextBox>();

        int Next(Action tap)
        {
            int id = Taps.Count + Boxes.Count + 1;
            Taps[id] = tap;
            return id;
        }

        /// <summary>The line each number stands on, so an action can name it by its text.</summary>
        internal readonly Dictionary<int, string> Labels = new Dictionary<int, string>();

        void Line(int depth, string line)
        {
            if (line.StartsWith("[") && int.TryParse(line.Substring(1, line.IndexOf(']') - 1), out int id)) Labels[id] = line;
            text.Append(' ', depth * 2).AppendLine(line);
        }

        /// <summary>A number, or the first number whose line holds the text.</summary>
        internal int Find(string what)
        {
            if (int.TryParse(what, out int id)) return id;
            foreach (var label in Labels.OrderBy(l => l.Key))
            {
                if (label.Value.Contains(what)) return label.Key;
            }
            throw new ArgumentException("Nothing shown as " + what);
        }

        /// <summary>Draws the frame's page, open popups and the OS's screens (called on the UI thread).</summary>
        internal string Draw(PhoneApplicationFrame frame)
        {
            var page = frame?.Content as PhoneApplicationPage;
            Line(0, "=== " + (page != null ? page.GetType().Name : "(no page)") + " ===");
            if (page != null)
            {
                Element(page, 0);
                if (page.ApplicationBar is IApplicationBar bar && bar.IsVisible)
                {
                    foreach (ApplicationBarMenuItem button in bar.Buttons)
                        Line(0, "[" + Next(button.PerformClick) + "] app bar: " + button.Text + (button.IsEnabled ? "" : " (disabled)"));
                    if (bar.IsMenuEnabled)
                        foreach (ApplicationBarMenuItem item in bar.MenuItems)
                            Line(0, "[" + Next(item.PerformClick) + "] menu: " + item.Text + (item.IsEnabled ? "" : " (disabled)"));
                }
            }
            List<Popup> popups;
            lock (Popup.Open) popups = Popup.Open.ToList();
            foreach (var popup in popups)
            {
                Line(0, "--- popup ---");
                Element(popup, 1);
            }
            return text.ToString();
        }

        void Element(FrameworkElement element, int depth)
        {
            if (element.Visibility == Visibility.Collapsed) return;
            switch (element)
            {
                case TextBlock block:
                    if (!string.IsNullOrWhiteSpace(block.ShownText)) Line(depth, block.ShownText.Replace("\n", "\n" + new string(' ', depth * 2)));
                    return;
                case TextBox box:
                    int id = Taps.Count + Boxes.Count + 1;
                    Boxes[id] = box;
                    Line(depth, "[" + id + "] text box" + (string.IsNullOrEmpty(box.Name) ? "" : " " + box.Name) + ": " + box.Text);
                    return;
                case ToggleButton toggle:
                    Line(depth, "[" + Next(toggle.PerformClick) + "] " + (toggle.IsChecked == true ? "[x] " : "[ ] ") + Inline(toggle) + (toggle.IsEnabled ? "" : " (disabled)"));
                    return;
                case ButtonBase button:
                    Line(depth, "[" + Next(button.PerformClick) + "] button: " + Inline(button) + (button.IsEnabled ? "" : " (disabled)"));
                    return;
                case Image image:
                    if (image.Source is BitmapSource bitmap && bitmap.Bytes != null && bitmap.Bytes.Length > 100)
                        Line(depth, "(picture, " + bitmap.Bytes.Length + " bytes)");
                    return;
                case MediaElement media:
                    Line(depth, "(movie player: " + media.CurrentState + ")");
                    return;
                case ProgressBar _:
                    return;
                case Border border when border.BorderBrush is System.Windows.Media.SolidColorBrush brush && brush.Color.Equals(System.Windows.Media.Colors.Red):
                    Line(depth, "(red)");
                    break;
                case PivotItem section:
                    Line(depth, "## " + section.Header);
                    break;
                case Selector selector:
                    var headers = (selector as LongListSelector)?.Headers;
                    foreach (var container in selector.Containers)
                    {
                        if (headers != null && headers.ContainsKey(container))
                        {
                            Line(depth, "-- " + Inline(container) + " --");
                            continue;
                        }
                        var item = container is ContentPresenter presenter ? presenter.Content : container;
                        var selected = Equals(selector.SelectedItem, item) ? " (selected)" : "";
                        Line(depth, "[" + Next(() => selector.SelectedItem = item) + "] item" + selected + ":");
                        Element(container, depth + 1);
                    }
                    return;
            }
            foreach (var child in element.ChildElements.ToList()) Element(child, depth);
        }

        /// <summary>The texts inside an element, on one line.</summary>
        static string Inline(FrameworkElement element)
        {
            if (element is ContentControl control && control.Content is string s && control.TemplateRoot == null) return s;
            var texts = new List<string>();
            Collect(element, texts);
            return string.Join(" ", texts);
        }

        static void Collect(FrameworkElement element, List<string> texts)
        {
            if (element.Visibility == Visibility.Collapsed) return;
            if (element is TextBlock block && !string.IsNullOrWhiteSpace(block.ShownText)) texts.Add(block.ShownText);
            if (element is ContentControl control && control.Content is string s && control.TemplateRoot == null) texts.Add(s);
            foreach (var child in element.ChildElements) Collect(child, texts);
        }
    }
}
