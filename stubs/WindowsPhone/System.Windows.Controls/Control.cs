// Stand-in for Silverlight's templated controls (Windows Phone runtime stand-in).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Media;

namespace System.Windows
{
    /// <summary>
    /// Templates are built by a factory that the XAML loader sets. A Control builds its template
    /// when it is loaded, first copying theme style setters onto properties that have no local
    /// value, and adopts the template's root as its only child. A ContentControl keeps its content
    /// directly under it until a template exists, and after that it hands the content to each
    /// template ContentPresenter that follows it. A presenter shows an element as it is, a
    /// data-templated copy, or a TextBlock of the content's text.
    /// </summary>
    public class FrameworkTemplate : DependencyObject
    {
        /// <summary>Builds a new copy of the template's tree (set by the XAML loader).</summary>
        internal Func<FrameworkElement, FrameworkElement> Factory;

        /// <summary>A new copy of the tree; a control template's TemplateBindings read the templated parent.</summary>
        internal FrameworkElement Build(FrameworkElement templatedParent = null) { return Factory?.Invoke(templatedParent); }
    }

    public class DataTemplate : FrameworkTemplate
    {
    }

    public class Setter
    {
        public DependencyProperty Property { get; set; }
        public object Value { get; set; }
        internal string PropertyName { get; set; }
    }

    public class Style
    {
        public Style() { Setters = new List<Setter>(); }
        public Style(Type targetType) : this() { TargetType = targetType; }
        public Type TargetType { get; set; }
        public List<Setter> Setters { get; private set; }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
        public bool Contains(object key) { return ContainsKey(key); }
        public new object this[object key]
        {
            get { return TryGetValue(key, out var value) ? value : null; }
            set { base[key] = value; }
        }
        public Uri Source { get; set; }
    }
}

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }
    public enum SelectionMode { Single, Multiple, Extended }

    public class ControlTemplate : FrameworkTemplate
    {
        public Type TargetType { get; set; }
    }


    public class Control : FrameworkElement
    {
        public static readonly DependencyProperty TemplateProperty = DependencyProperty.Register("Template", typeof(ControlTemplate), typeof(Control), new PropertyMetadata(null, (d, e) => ((Control)d).templateRoot = null));
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register("IsEnabled", typeof(bool), typeof(Control), new PropertyMetadata(true, (d, e) => ((Control)d).IsEnabledChanged?.Invoke(d, e)));
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(Control), new PropertyMetadata(null));
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register("Background", typeof(Brush), typeof(Control), new PropertyMetadata(null));
        public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register("FontSize", typeof(double), typeof(Control), new PropertyMetadata(20.0));

        FrameworkElement templateRoot;

        public ControlTemplate Template { get { return (ControlTemplate)GetValue(TemplateProperty); } set { SetValue(TemplateProperty, value); } }
        public bool IsEnabled { get { return (bool)GetValue(IsEnabledProperty); } set { SetValue(IsEnabledProperty, value); } }
        public Brush Foreground { get { return (Brush)GetValue(ForegroundProperty); } set { SetValue(ForegroundProperty, value); } }
        public Brush Background { get { return (Brush)GetValue(BackgroundProperty); } set { SetValue(BackgroundProperty, value); } }
        public double FontSize { get { return (double)GetValue(FontSizeProperty); } set { SetValue(FontSizeProperty, value); } }
        public FontFamily FontFamily { get; set; }
        public FontWeight FontWeight { get; set; }
        public Thickness Padding { get; set; }
        public Thickness BorderThickness { get; set; }
        public Brush BorderBrush { get; set; }
        protected object DefaultStyleKey { get; set; }

        public event DependencyPropertyChangedEventHandler IsEnabledChanged;

        internal FrameworkElement TemplateRoot { get { return templateRoot; } }

        internal override IEnumerable<FrameworkElement> ChildElements
        {
            get { return templateRoot != null ? new[] { templateRoot } : Enumerable.Empty<FrameworkElement>(); }
        }

        public bool ApplyTemplate()
        {
            if (templateRoot != null) return false;
            if (Template == null && DefaultStyleKey is Type key)
            {
                var style = Markup.XamlLoader.ThemeStyle(key);
                if (style != null)
                {
                    foreach (var setter in style.Setters.Where(s => s.Property != null && ReadLocalValue(s.Property) == DependencyProperty.UnsetValue))
                    {
                        SetValue(setter.Property, setter.Value);
                    }
                }
            }
            var template = Template;
            if (template == null) return false;
            templateRoot = template.Build(this);
            if (templateRoot == null) return false;
            templateRoot.TemplatedParent = this;
            Adopt(null, templateRoot);
            OnApplyTemplate();
            return true;
        }

        public virtual void OnApplyTemplate() { }

        protected DependencyObject GetTemplateChild(string childName)
        {
            return templateRoot?.FindName(childName) as DependencyObject;
        }

        internal override void OnLoaded()
        {
            ApplyTemplate();
        }

        /// <summary>
        /// Focus moves nothing here and always reports success, whereas Silverlight returns false
        /// when the control cannot take focus.
        /// </summary>
        public bool Focus() { return true; }
    }

    public class ContentControl : Control
    {
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(object), typeof(ContentControl), new PropertyMetadata(null, (d, e) => ((ContentControl)d).OnContentChanged(e.OldValue, e.NewValue)));
        public static readonly DependencyProperty ContentTemplateProperty = DependencyProperty.Register("ContentTemplate", typeof(DataTemplate), typeof(ContentControl), new PropertyMetadata(null));

        public object Content { get { return GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }
        public DataTemplate ContentTemplate { get { return (DataTemplate)GetValue(ContentTemplateProperty); } set { SetValue(ContentTemplateProperty, value); } }

        protected virtual void OnContentChanged(object oldContent, object newContent)
        {
            // Content shown through a template's ContentPresenter belongs to the presenter.
            if (TemplateRoot == null) Adopt(oldContent, newContent);
            else foreach (var presenter in TemplateRoot.Descendants().OfType<ContentPresenter>().Where(p => p.FollowsOwner && p.TemplatedParentControl == this).ToList())
            {
                presenter.ContentTemplate = ContentTemplate;
                presenter.Content = newContent;
            }
        }

        internal override IEnumerable<FrameworkElement> ChildElements
        {
            get
            {
                if (TemplateRoot != null) return base.ChildElements;
                return Content is FrameworkElement fe && fe.Parent == this ? new[] { fe } : Enumerable.Empty<FrameworkElement>();
            }
        }
    }

    /// <summary>Shows its templated parent's Content (or its own Content with the ContentTemplate).</summary>
    public class ContentPresenter : FrameworkElement
    {
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(object), typeof(ContentPresenter), new PropertyMetadata(null, (d, e) => ((ContentPresenter)d).Present()));
        public static readonly DependencyProperty ContentTemplateProperty = DependencyProperty.Register("ContentTemplate", typeof(DataTemplate), typeof(ContentPresenter), new PropertyMetadata(null, (d, e) => ((ContentPresenter)d).Present()));

        FrameworkElement shown;
        internal bool FollowsOwner;

        public object Content { get { return GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }
        public DataTemplate ContentTemplate { get { return (DataTemplate)GetValue(ContentTemplateProperty); } set { SetValue(ContentTemplateProperty, value); } }

        internal override IEnumerable<FrameworkElement> ChildElements { get { return shown != null ? new[] { shown } : Enumerable.Empty<FrameworkElement>(); } }

        internal override void OnLoaded()
        {
            if (ReadLocalValue(ContentProperty) == DependencyProperty.UnsetValue && TemplatedParentControl is ContentControl owner)
            {
                FollowsOwner = true;
                ContentTemplate = owner.ContentTemplate;
                Content = owner.Content;
            }
        }

        void Present()
        {
            var old = shown;
            shown = null;
            Adopt(old, null);
            var content = Content;
            if (content is FrameworkElement element)
            {
                if (element.Parent is FrameworkElement previous && previous != this) previous.Release(element);
                shown = element;
            }
            else if (content != null && ContentTemplate != null)
            {
                shown = ContentTemplate.Build();
                if (shown != null) shown.DataContext = content;
            }
            else if (content != null)
            {
                shown = new TextBlock { Text = content.ToString() };
            }
            if (shown != null) Adopt(null, shown);
        }
    }
}
