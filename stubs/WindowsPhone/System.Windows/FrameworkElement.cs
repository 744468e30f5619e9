// Stand-in for Silverlight's element tree (Windows Phone runtime stand-in).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum TextWrapping { NoWrap, Wrap }
    public enum TextAlignment { Center, Left, Right, Justify }

    public struct Thickness
    {
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedPropertyChangedEventArgs<T> : RoutedEventArgs
    {
        public RoutedPropertyChangedEventArgs(T oldValue, T newValue) { OldValue = oldValue; NewValue = newValue; }
        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
    }


    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        public Exception ErrorException { get; set; }
    }

    public abstract class UIElement : DependencyObject
    {
        public static readonly DependencyProperty VisibilityProperty = DependencyProperty.Register("Visibility", typeof(Visibility), typeof(UIElement), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty OpacityProperty = DependencyProperty.Register("Opacity", typeof(double), typeof(UIElement), new PropertyMetadata(1.0));
        public static readonly DependencyProperty IsHitTestVisibleProperty = DependencyProperty.Register("IsHitTestVisible", typeof(bool), typeof(UIElement), new PropertyMetadata(true));

        public Visibility Visibility { get { return (Visibility)GetValue(VisibilityProperty); } set { SetValue(VisibilityProperty, value); } }
        public double Opacity { get { return (double)GetValue(OpacityProperty); } set { SetValue(OpacityProperty, value); } }
        public bool IsHitTestVisible { get { return (bool)GetValue(IsHitTestVisibleProperty); } set { SetValue(IsHitTestVisibleProperty, value); } }

        /// <summary>
        /// Does nothing in this stub, unlike Silverlight, which measures and arranges the element's
        /// tree before returning.
        /// </summary>
        public void UpdateLayout() { }
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty DataContextProperty = DependencyProperty.Register("DataContext", typeof(object), typeof(FrameworkElement), new PropertyMetadata(null));
        public static readonly DependencyProperty NameProperty = DependencyProperty.Register("Name", typeof(string), typeof(FrameworkElement), new PropertyMetadata(""));
        public static readonly DependencyProperty TagProperty = DependencyProperty.Register("Tag", typeof(object), typeof(FrameworkElement), new PropertyMetadata(null));
        public static readonly DependencyProperty WidthProperty = DependencyProperty.Register("Width", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty HeightProperty = DependencyProperty.Register("Height", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty MarginProperty = DependencyProperty.Register("Margin", typeof(Thickness), typeof(FrameworkElement), new PropertyMetadata(new Thickness()));
        public static readonly DependencyProperty HorizontalAlignmentProperty = DependencyProperty.Register("HorizontalAlignment", typeof(HorizontalAlignment), typeof(FrameworkElement), new PropertyMetadata(HorizontalAlignment.Stretch));
        public static readonly DependencyProperty VerticalAlignmentProperty = DependencyProperty.Register("VerticalAlignment", typeof(VerticalAlignment), typeof(FrameworkElement), new PropertyMetadata(VerticalAlignment.Stretch));
        public static readonly DependencyProperty StyleProperty = DependencyProperty.Register("Style", typeof(Style), typeof(FrameworkElement), new PropertyMetadata(null));

        static FrameworkElement() { DataContextProperty.Inherits = true; }

        ResourceDictionary resources;
        internal bool IsLoaded;
        /// <summary>While set, new children wait for their Loaded.</summary>
        internal bool Holding;

        public object DataContext { get { return GetValue(DataContextProperty); } set { SetValue(DataContextProperty, value); } }
        public string Name { get { return (string)GetValue(NameProperty); } set { SetValue(NameProperty, value); } }
        public object Tag { get { return GetValue(TagProperty); } set { SetValue(TagProperty, value); } }
        public double Width { get { return (double)GetValue(WidthProperty); } set { SetValue(WidthProperty, value); } }
        public double Height { get { return (double)GetValue(HeightProperty); } set { SetValue(HeightProperty, value); } }
        public Thickness Margin { get { return (Thickness)GetValue(MarginProperty); } set { SetValue(MarginProperty, value); } }
        public HorizontalAlignment HorizontalAlignment { get { return (HorizontalAlignment)GetValue(HorizontalAlignmentProperty); } set { SetValue(HorizontalAlignmentProperty, value); } }
        public VerticalAlignment VerticalAlignment { get { return (VerticalAlignment)GetValue(VerticalAlignmentProperty); } set { SetValue(VerticalAlignmentProperty, value); } }
        public Style Style { get { return (Style)GetValue(StyleProperty); } set { SetValue(StyleProperty, value); } }
        public DependencyObject Parent { get; internal set; }

        public ResourceDictionary Resources
        {
            get { return resources ?? (resources = new ResourceDictionary()); }
            set { resources = value; }
        }

        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;

        internal override DependencyObject InheritanceParent { get { return Parent; } }

        /// <summary>Set on the root of a control's template: the control it was built for.</summary>
        internal FrameworkElement TemplatedParent { get; set; }

        /// <summary>The control whose template holds this element.</summary>
        internal FrameworkElement TemplatedParentControl
        {
            get
            {
                for (var element = this; element != null; element = element.Parent as FrameworkElement)
                {
                    if (element.TemplatedParent != null) return element.TemplatedParent;
                }
                return null;
            }
        }

        /// <summary>This element and all below it.</summary>
        internal IEnumerable<FrameworkElement> Descendants()
        {
            yield return this;
            foreach (var child in ChildElements.ToList())
            {
                foreach (var element in child.Descendants()) yield return element;
            }
        }

        /// <summary>Lets another element take a child of this one.</summary>
        internal void Release(FrameworkElement child)
        {
            if (child.Parent == this) child.Parent = null;
        }

        /// <summary>The elements directly below this one in the tree.</summary>
        internal virtual IEnumerable<FrameworkElement> ChildElements { get { return Enumerable.Empty<FrameworkElement>(); } }

        /// <summary>Makes this element the parent of a child, or releases one.</summary>
        internal void Adopt(object oldChild, object newChild)
        {
            if (oldChild is FrameworkElement oldElement && oldElement.Parent == this)
            {
                oldElement.Parent = null;
                oldElement.ParentChanged(this);
            }
            if (newChild is FrameworkElement newElement)
            {
                if (newElement.Parent != null && newElement.Parent != this) throw new ArgumentException("Element is already the child of another element.");
                newElement.Parent = this;
                newElement.ParentChanged(null);
            }
        }

        void ParentChanged(DependencyObject oldParent)
        {
            InheritedChanged(DataContextProperty, oldParent is FrameworkElement fe ? fe.DataContext : null);
            if (Parent is FrameworkElement parent && parent.IsLoaded && !parent.Holding) RaiseLoaded();
            else if (Parent == null) RaiseUnloaded();
        }

        internal override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == DataContextProperty)
            {
                foreach (var binding in bindings.Values.ToList()) binding.Refresh();
                foreach (var child in ChildElements.ToList()) child.InheritedChanged(DataContextProperty, e.OldValue);
            }
        }

        /// <summary>
        /// Runs during the call that attaches an element to a loaded parent, unlike Silverlight,
        /// which raises Loaded later, after the element has been through layout. Handlers here
        /// therefore see Loaded before the attaching code returns.
        /// </summary>
        internal void RaiseLoaded()
        {
            if (IsLoaded) return;
            IsLoaded = true;
            OnLoaded();
            Loaded?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            foreach (var child in ChildElements.ToList()) child.RaiseLoaded();
        }

        internal void RaiseUnloaded()
        {
            if (!IsLoaded) return;
            IsLoaded = false;
            foreach (var child in ChildElements.ToList()) child.RaiseUnloaded();
            Unloaded?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }

        internal virtual void OnLoaded() { }

        /// <summary>
        /// Compares each element's Name while walking the child tree, unlike Silverlight, which
        /// looks the name up in the XAML namescope the element belongs to. Results can differ
        /// across template and namescope boundaries.
        /// </summary>
        public object FindName(string name)
        {
            if (Name == name) return this;
            foreach (var child in ChildElements)
            {
                var found = child.FindName(name);
                if (found != null) return found;
            }
            return null;
        }

        public object FindResource(object key)
        {
            for (DependencyObject element = this; element != null; element = (element as FrameworkElement)?.Parent)
            {
                if (element is FrameworkElement fe && fe.resources != null && fe.resources.Contains(key)) return fe.resources[key];
            }
            var app = Application.Current;
            return app != null && app.Resources.Contains(key) ? app.Resources[key] : null;
        }

        public BindingExpressionBase SetBinding(DependencyProperty dp, Binding binding)
        {
            var expression = new BindingExpression(this, dp, binding);
            bindings[dp] = expression;
            expression.Refresh();
            return expression;
        }

        public BindingExpression GetBindingExpression(DependencyProperty dp)
        {
            return bindings.TryGetValue(dp, out var expression) ? expression : null;
        }
    }

}
