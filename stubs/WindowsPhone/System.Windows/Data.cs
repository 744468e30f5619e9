// Stand-in for Silverlight's data binding (Windows Phone runtime stand-in).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace System.Windows.Data
{
    /// <summary>
    /// A BindingExpression finds its source from Source, then ElementName, then DataContext, taking
    /// the parent's DataContext when DataContext itself is bound. It walks the dotted path,
    /// listening for changes at each step, and sets the target through ValueConversion. TwoWay
    /// bindings write the target value back along the same path.
    /// </summary>
    public enum BindingMode { OneWay, OneTime, TwoWay }
    public enum UpdateSourceTrigger { Default, PropertyChanged, Explicit }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public abstract class BindingBase
    {
        public object FallbackValue { get; set; }
        public string StringFormat { get; set; }
    }

    public class Binding : BindingBase
    {
        public Binding() { }
        public Binding(string path) { Path = new PropertyPath(path); }
        public PropertyPath Path { get; set; }
        public BindingMode Mode { get; set; }
        public object Source { get; set; }
        public string ElementName { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public UpdateSourceTrigger UpdateSourceTrigger { get; set; }
    }

    public abstract class BindingExpressionBase { }

    /// <summary>Keeps a target property in step with a source path; TwoWay pushes back.</summary>
    public class BindingExpression : BindingExpressionBase
    {
        readonly FrameworkElement target;
        readonly DependencyProperty property;
        readonly List<(INotifyPropertyChanged Source, PropertyChangedEventHandler Handler)> listeners = new List<(INotifyPropertyChanged, PropertyChangedEventHandler)>();
        readonly List<(DependencyObject Source, Action<DependencyProperty> Handler)> elementListeners = new List<(DependencyObject, Action<DependencyProperty>)>();
        bool updating;

        internal BindingExpression(FrameworkElement target, DependencyProperty property, Binding binding)
        {
            this.target = target;
            this.property = property;
            ParentBinding = binding;
        }

        public Binding ParentBinding { get; private set; }

        object Source
        {
            get
            {
                if (ParentBinding.Source != null) return ParentBinding.Source;
                if (ParentBinding.ElementName != null)
                {
                    DependencyObject root = target;
                    while (root is FrameworkElement fe && fe.Parent != null) root = fe.Parent;
                    return (root as FrameworkElement)?.FindName(ParentBinding.ElementName);
                }
                // A binding of DataContext itself reads the parent's.
                if (property == FrameworkElement.DataContextProperty) return (target.Parent as FrameworkElement)?.DataContext;
                return target.DataContext;
            }
        }

        /// <summary>
        /// Paths are split only on dots, so indexers such as Items[0] are not followed, unlike in
        /// Silverlight.
        /// </summary>
        string[] Steps { get { var path = ParentBinding.Path?.Path; return string.IsNullOrEmpty(path) || path == "." ? new string[0] : path.Split('.'); } }

        /// <summary>Reads the source again and sets the target.</summary>
        internal void Refresh()
        {
            foreach (var listener in listeners) listener.Source.PropertyChanged -= listener.Handler;
            listeners.Clear();
            foreach (var listener in elementListeners) listener.Source.ValueChanged -= listener.Handler;
            elementListeners.Clear();
            object value = Source;
            // Mode is not checked here, so OneTime bindings still subscribe and refresh on every
            // change, while Silverlight reads them only once.
            foreach (var step in Steps)
            {
                if (value == null) break;
                if (value is DependencyObject element && DependencyProperty.Find(element.GetType(), step) is DependencyProperty dp)
                {
                    Action<DependencyProperty> changed = p => { if (p == dp) target.Dispatcher.BeginInvoke(Refresh); };
                    element.ValueChanged += changed;
                    elementListeners.Add((element, changed));
                }
                else if (value is INotifyPropertyChanged notifying)
                {
                    PropertyChangedEventHandler handler = (s, e) =>
                    {
                        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == step)
                            target.Dispatcher.BeginInvoke(Refresh);
                    };
                    notifying.PropertyChanged += handler;
                    listeners.Add((notifying, handler));
                }
                value = Read(value, step);
            }
            if (ParentBinding.Converter != null)
            {
                value = ParentBinding.Converter.Convert(value, property.PropertyType, ParentBinding.ConverterParameter, CultureInfo.CurrentCulture);
            }
            // StringFormat is never applied, and FallbackValue replaces any null result.
            // Silverlight formats with StringFormat and uses FallbackValue only when the value
            // cannot be obtained, with TargetNullValue covering null.
            if (value == null && ParentBinding.FallbackValue != null) value = ParentBinding.FallbackValue;
            updating = true;
            try
            {
                target.SetValue(property, ValueConversion.To(value, property.PropertyType));
                target.bindings[property] = this;
            }
            finally
            {
                updating = false;
            }
        }

        static object Read(object source, string name)
        {
            var info = source.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            return info?.GetValue(source);
        }

        /// <summary>Called when the target property changed; TwoWay bindings push it unless Explicit.</summary>
        internal void TargetChanged()
        {
            // With Default, the source is updated on every change here. In Silverlight, a
            // TextBox's Text with Default updates the source only when the TextBox loses focus.
            if (updating || ParentBinding.Mode != BindingMode.TwoWay || ParentBinding.UpdateSourceTrigger == UpdateSourceTrigger.Explicit) return;
            UpdateSource();
        }

        public void UpdateSource()
        {
            if (ParentBinding.Mode != BindingMode.TwoWay) return;
            var steps = Steps;
            if (steps.Length == 0) return;
            object owner = Source;
            for (int i = 0; i < steps.Length - 1 && owner != null; i++) owner = Read(owner, steps[i]);
            var info = owner?.GetType().GetProperty(steps[steps.Length - 1], BindingFlags.Public | BindingFlags.Instance);
            if (info == null || !info.CanWrite) return;
            object value = target.GetValue(property);
            if (ParentBinding.Converter != null)
            {
                value = ParentBinding.Converter.ConvertBack(value, info.PropertyType, ParentBinding.ConverterParameter, CultureInfo.CurrentCulture);
            }
            info.SetValue(owner, ValueConversion.To(value, info.PropertyType));
        }
    }

    /// <summary>Turns values and XAML strings into the type a property wants.</summary>
    internal static class ValueConversion
    {
        internal static object To(object value, Type type)
        {
            if (value == null || type == typeof(object) || type.IsInstanceOfType(value))
            {
                return value == null && type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : value;
            }
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            if (underlying == typeof(string)) return System.Convert.ToString(value, CultureInfo.CurrentCulture);
            if (value is string text) return FromString(text, underlying);
            if (underlying.IsEnum) return Enum.ToObject(underlying, value);
            if (value is IConvertible) return System.Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
            return value;
        }

        internal static object FromString(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(double))
            {
                return text == "Auto" ? double.NaN : double.Parse(text, CultureInfo.InvariantCulture);
            }
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(TimeSpan)) return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(Uri)) return new Uri(text, UriKind.RelativeOrAbsolute);
            if (type == typeof(Thickness))
            {
                var parts = Array.ConvertAll(text.Split(','), p => double.Parse(p, CultureInfo.InvariantCulture));
                return parts.Length == 4 ? new Thickness(parts[0], parts[1], parts[2], parts[3]) : new Thickness(parts[0]);
            }
            if (type == typeof(PropertyPath)) return new PropertyPath(text);
            if (type == typeof(Media.ImageSource) || type == typeof(Media.Imaging.BitmapSource))
            {
                return new Media.Imaging.BitmapImage(new Uri(text, UriKind.RelativeOrAbsolute));
            }
            if (type == typeof(Media.Brush)) return new Media.SolidColorBrush(Media.Color.Parse(text));
            if (type == typeof(Media.Color)) return Media.Color.Parse(text);
            if (type == typeof(object)) return text;
            if (type == typeof(Media.Animation.KeyTime)) return new Media.Animation.KeyTime(TimeSpan.Parse(text, CultureInfo.InvariantCulture));
            if (type == typeof(Duration)) return new Duration(TimeSpan.Parse(text, CultureInfo.InvariantCulture));
            var converter = TypeDescriptor.GetConverter(type);
            return converter.CanConvertFrom(typeof(string)) ? converter.ConvertFromInvariantString(text) : text;
        }
    }
}

namespace System.Windows
{
    public sealed class PropertyPath
    {
        /// <summary>
        /// The path parameters are ignored.
        /// </summary>
        public PropertyPath(string path, params object[] pathParameters) { Path = path; }
        public string Path { get; private set; }
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan) { TimeSpan = timeSpan; }
        public TimeSpan TimeSpan { get; private set; }
    }
}
