// Stand-in for Silverlight's panels, text, buttons, image, media and popup (Windows Phone runtime stand-in).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public class UIElementCollection : Collection<UIElement>
    {
        readonly FrameworkElement owner;
        internal UIElementCollection(FrameworkElement owner) { this.owner = owner; }
        protected override void InsertItem(int index, UIElement item) { base.InsertItem(index, item); owner.Adopt(null, item); }
        protected override void RemoveItem(int index) { var item = this[index]; base.RemoveItem(index); owner.Adopt(item, null); }
        protected override void SetItem(int index, UIElement item) { var old = this[index]; base.SetItem(index, item); owner.Adopt(old, item); }
        protected override void ClearItems() { var old = this.ToList(); base.ClearItems(); foreach (var item in old) owner.Adopt(item, null); }
    }

    public class Panel : FrameworkElement
    {
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register("Background", typeof(Brush), typeof(Panel), new PropertyMetadata(null));
        public Panel() { Children = new UIElementCollection(this); }
        public UIElementCollection Children { get; private set; }
        public Brush Background { get { return (Brush)GetValue(BackgroundProperty); } set { SetValue(BackgroundProperty, value); } }
        internal override IEnumerable<FrameworkElement> ChildElements { get { return Children.OfType<FrameworkElement>(); } }
    }

    public class RowDefinition { public GridLength Height { get; set; } }

    public struct GridLength
    {
        public GridLength(double value) { Value = value; }
        public double Value { get; private set; }
    }

    public class Grid : Panel
    {
        public Collection<RowDefinition> RowDefinitions { get; } = new Collection<RowDefinition>();
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }


    public class Border : FrameworkElement
    {
        UIElement child;
        public UIElement Child { get { return child; } set { Adopt(child, value); child = value; } }
        public Brush Background { get; set; }
        public static readonly DependencyProperty BorderBrushProperty = DependencyProperty.Register("BorderBrush", typeof(Brush), typeof(Border), new PropertyMetadata(null));
        public static readonly DependencyProperty BorderThicknessProperty = DependencyProperty.Register("BorderThickness", typeof(Thickness), typeof(Border), new PropertyMetadata(new Thickness(0)));
        public Brush BorderBrush { get { return (Brush)GetValue(BorderBrushProperty); } set { SetValue(BorderBrushProperty, value); } }
        public Thickness BorderThickness { get { return (Thickness)GetValue(BorderThicknessProperty); } set { SetValue(BorderThicknessProperty, value); } }
        public CornerRadius CornerRadius { get; set; }
        public Thickness Padding { get; set; }
        internal override IEnumerable<FrameworkElement> ChildElements { get { return child is FrameworkElement fe ? new[] { fe } : Enumerable.Empty<FrameworkElement>(); } }
    }

    public sealed class TextBlock : FrameworkElement
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(TextBlock), new PropertyMetadata("", (d, e) => ((TextBlock)d).Inlines.Clear()));
        public static readonly DependencyProperty TextWrappingProperty = DependencyProperty.Register("TextWrapping", typeof(TextWrapping), typeof(TextBlock), new PropertyMetadata(TextWrapping.NoWrap));
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(TextBlock), new PropertyMetadata(null));

        public TextBlock() { Inlines = new InlineCollection(); }
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public TextWrapping TextWrapping { get { return (TextWrapping)GetValue(TextWrappingProperty); } set { SetValue(TextWrappingProperty, value); } }
        public Brush Foreground { get { return (Brush)GetValue(ForegroundProperty); } set { SetValue(ForegroundProperty, value); } }
        public InlineCollection Inlines { get; private set; }
        public double FontSize { get; set; }
        public FontFamily FontFamily { get; set; }
        public FontWeight FontWeight { get; set; }
        public FontStyle FontStyle { get; set; }
        public TextAlignment TextAlignment { get; set; }

        /// <summary>The text as shown: the inlines when there are some, else Text.</summary>
        internal string ShownText
        {
            get
            {
                if (Inlines.Count == 0) return Text;
                return string.Concat(Inlines.Select(i => i is LineBreak ? "\n" : ((Run)i).Text));
            }
        }
    }

    public class TextBox : Control
    {
        /// <summary>A null Text, from a binding or the setter, is held as "" (a TextBox never holds null).</summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(TextBox), new PropertyMetadata("", (d, e) => { if (e.NewValue == null) d.SetValue(TextProperty, ""); }));
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
    }

    public enum ClickMode { Release, Press, Hover }

    public class ButtonBase : ContentControl
    {
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register("Command", typeof(ICommand), typeof(ButtonBase), new PropertyMetadata(null));
        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register("CommandParameter", typeof(object), typeof(ButtonBase), new PropertyMetadata(null));
        public ICommand Command { get { return (ICommand)GetValue(CommandProperty); } set { SetValue(CommandProperty, value); } }
        public object CommandParameter { get { return GetValue(CommandParameterProperty); } set { SetValue(CommandParameterProperty, value); } }
        /// <summary>
        /// ClickMode is only stored: PerformClick fires Click whatever its value, while
        /// Silverlight's buttons use it to choose press, release or hover.
        /// </summary>
        public ClickMode ClickMode { get; set; }
        public event RoutedEventHandler Click;

        protected virtual void OnClick()
        {
            Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            if (Command != null && Command.CanExecute(CommandParameter)) Command.Execute(CommandParameter);
        }

        /// <summary>A tap of the user.</summary>
        internal void PerformClick() { if (IsEnabled) OnClick(); }
    }

    public class Button : ButtonBase { }

    public class ToggleButton : ButtonBase
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool?), typeof(ToggleButton), new PropertyMetadata(false, (d, e) => ((ToggleButton)d).CheckedChanged((bool?)e.NewValue)));
        public bool? IsChecked { get { return (bool?)GetValue(IsCheckedProperty); } set { SetValue(IsCheckedProperty, value); } }
        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;

        /// <summary>
        /// A null IsChecked raises Unchecked here; Silverlight's ToggleButton raises its
        /// Indeterminate event for null, and this stub does not declare that event.
        /// </summary>
        void CheckedChanged(bool? value)
        {
            if (value == true) Checked?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            else Unchecked?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }

        protected override void OnClick()
        {
            IsChecked = IsChecked != true;
            base.OnClick();
        }
    }

    public class CheckBox : ToggleButton { }

    public sealed class Image : FrameworkElement
    {
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register("Source", typeof(ImageSource), typeof(Image), new PropertyMetadata(null));
        public ImageSource Source { get { return (ImageSource)GetValue(SourceProperty); } set { SetValue(SourceProperty, value); } }
        public Stretch Stretch { get; set; }
        /// <summary>
        /// ImageOpened and ImageFailed are never raised in this stub, unlike Silverlight, which
        /// raises one of them once the source loads or fails.
        /// </summary>
        public event EventHandler<RoutedEventArgs> ImageOpened;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;
    }

    public class ProgressBar : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(ProgressBar), new PropertyMetadata(0.0));
        public double Value { get { return (double)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
        public double Maximum { get; set; } = 100;
        public bool IsIndeterminate { get; set; }
    }

    public class ScrollViewer : ContentControl
    {
        /// <summary>
        /// Always 0 here, and ScrollToVerticalOffset does nothing, whereas Silverlight's
        /// ScrollViewer reports and changes its real scroll extent.
        /// </summary>
        public double ScrollableHeight { get { return 0; } }
        public void ScrollToVerticalOffset(double offset) { }
    }
}

namespace System.Windows.Controls.Primitives
{
    /// <summary>Open popups are shown over the page.</summary>
    public class Popup : FrameworkElement
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register("IsOpen", typeof(bool), typeof(Popup), new PropertyMetadata(false, (d, e) => ((Popup)d).OpenChanged((bool)e.NewValue)));
        internal static readonly List<Popup> Open = new List<Popup>();

        UIElement child;

        public UIElement Child { get { return child; } set { Adopt(child, value); child = value; } }
        public bool IsOpen { get { return (bool)GetValue(IsOpenProperty); } set { SetValue(IsOpenProperty, value); } }
        public event EventHandler Opened;
        public event EventHandler Closed;

        internal override IEnumerable<FrameworkElement> ChildElements { get { return child is FrameworkElement fe ? new[] { fe } : Enumerable.Empty<FrameworkElement>(); } }

        void OpenChanged(bool open)
        {
            lock (Open)
            {
                Open.Remove(this);
                if (open) Open.Add(this);
            }
            if (open)
            {
                RaiseLoaded();
                Opened?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                RaiseUnloaded();
                Closed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}

namespace System.Windows.Documents
{
    public abstract class Inline : DependencyObject
    {
        public FontWeight FontWeight { get; set; }
        public FontStyle FontStyle { get; set; }
        public double FontSize { get; set; }
        public Brush Foreground { get; set; }
    }

    public sealed class Run : Inline { public string Text { get; set; } }
    public sealed class LineBreak : Inline { }
    public sealed class InlineCollection : Collection<Inline> { }
}

namespace System.Windows
{
    public struct CornerRadius
    {
        /// <summary>
        /// Only TopLeft is set in this stub; Silverlight's uniform constructor sets all four
        /// corners to the radius.
        /// </summary>
        public CornerRadius(double uniformRadius) { TopLeft = uniformRadius; }
        public double TopLeft { get; set; }
    }
}
