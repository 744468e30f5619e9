// Stand-in for Silverlight's dependency property system (Windows Phone runtime stand-in).
using System;
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);
    public delegate void DependencyPropertyChangedEventHandler(object sender, DependencyPropertyChangedEventArgs e);

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) { DefaultValue = defaultValue; }
        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback) { PropertyChangedCallback = propertyChangedCallback; }
        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            PropertyChangedCallback = propertyChangedCallback;
        }
        public object DefaultValue { get; set; }
        public PropertyChangedCallback PropertyChangedCallback { get; set; }
    }

    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        public DependencyPropertyChangedEventArgs(DependencyProperty property, object oldValue, object newValue)
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }
        public DependencyProperty Property { get; private set; }
        public object OldValue { get; private set; }
        public object NewValue { get; private set; }
    }

    public sealed class DependencyProperty
    {
        public static readonly object UnsetValue = new object();
        static readonly Dictionary<Type, Dictionary<string, DependencyProperty>> registered = new Dictionary<Type, Dictionary<string, DependencyProperty>>();

        DependencyProperty() { }

        public string Name { get; private set; }
        public Type PropertyType { get; private set; }
        public Type OwnerType { get; private set; }
        internal PropertyMetadata Metadata { get; private set; }
        internal bool Inherits { get; set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            var dp = new DependencyProperty { Name = name, PropertyType = propertyType, OwnerType = ownerType, Metadata = typeMetadata ?? new PropertyMetadata(null) };
            if (dp.Metadata.DefaultValue == null && propertyType.IsValueType)
            {
                dp.Metadata.DefaultValue = Activator.CreateInstance(propertyType);
            }
            lock (registered)
            {
                if (!registered.TryGetValue(ownerType, out var byName)) registered[ownerType] = byName = new Dictionary<string, DependencyProperty>();
                byName[name] = dp;
            }
            return dp;
        }

        /// <summary>Finds the property registered by name on the type or one of its bases.</summary>
        internal static DependencyProperty Find(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                lock (registered)
                {
                    if (registered.TryGetValue(type, out var byName) && byName.TryGetValue(name, out var dp)) return dp;
                }
            }
            return null;
        }

        public override string ToString() { return OwnerType.Name + "." + Name; }
    }

    public abstract class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
        internal readonly Dictionary<DependencyProperty, BindingExpression> bindings = new Dictionary<DependencyProperty, BindingExpression>();

        public Dispatcher Dispatcher { get { return Deployment.Current.Dispatcher; } }

        public bool CheckAccess() { return Dispatcher.CheckAccess(); }

        public object GetValue(DependencyProperty dp)
        {
            if (values.TryGetValue(dp, out var value)) return value;
            if (dp.Inherits)
            {
                var parent = InheritanceParent;
                if (parent != null) return parent.GetValue(dp);
            }
            return dp.Metadata.DefaultValue;
        }

        public object ReadLocalValue(DependencyProperty dp)
        {
            return values.TryGetValue(dp, out var value) ? value : DependencyProperty.UnsetValue;
        }

        /// <summary>
        /// Neither this nor GetValue checks the calling thread, unlike Silverlight, which throws
        /// UnauthorizedAccessException for cross-thread access when a dependency object is used off
        /// the UI thread. Code that passes here from a worker thread would fail on the phone.
        /// </summary>
        public void SetValue(DependencyProperty dp, object value)
        {
            if (value is BindingBase) throw new ArgumentException("Use SetBinding for a binding.");
            object old = GetValue(dp);
            values[dp] = value;
            Changed(dp, old, value);
        }

        void Changed(DependencyProperty dp, object old, object value)
        {
            if (Equals(old, value)) return;
            var args = new DependencyPropertyChangedEventArgs(dp, old, value);
            dp.Metadata.PropertyChangedCallback?.Invoke(this, args);
            ValueChanged?.Invoke(dp);
            OnPropertyChanged(args);
            if (bindings.TryGetValue(dp, out var expression)) expression.TargetChanged();
        }

        /// <summary>The element whose values inherited properties (DataContext) take when none is set here.</summary>
        /// <summary>Told of each changed value (bindings whose source is an element listen).</summary>
        internal event Action<DependencyProperty> ValueChanged;

        internal virtual DependencyObject InheritanceParent { get { return null; } }

        internal virtual void OnPropertyChanged(DependencyPropertyChangedEventArgs e) { }

        /// <summary>Told when an inherited value may have changed above this element.</summary>
        internal void InheritedChanged(DependencyProperty dp, object old)
        {
            if (values.ContainsKey(dp)) return;
            Changed(dp, old, GetValue(dp));
        }
    }
}
