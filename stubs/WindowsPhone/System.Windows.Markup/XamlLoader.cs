// Stand-in for Silverlight's XAML loading: builds the element tree from the .xaml embedded in an
// assembly (Windows Phone runtime stand-in).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace System.Windows.Markup
{
    internal static class XamlLoader
    {
        const string X = "http://schemas.microsoft.com/winfx/2006/xaml";

        static readonly string[] PresentationNamespaces =
        {
            "System.Windows.Controls", "System.Windows", "System.Windows.Controls.Primitives", "System.Windows.Media",
            "System.Windows.Media.Imaging", "System.Windows.Media.Animation", "System.Windows.Documents", "System.Windows.Shapes",
        };

        static readonly ConcurrentDictionary<Assembly, ResourceDictionary> themes = new ConcurrentDictionary<Assembly, ResourceDictionary>();

        /// <summary>The small phone theme: the Phone* keys the XAML names.</summary>
        static readonly Dictionary<string, object> phoneTheme = new Dictionary<string, object>
        {
            { "PhoneFontFamilyNormal", new Media.FontFamily("Segoe WP") },
            { "PhoneFontFamilySemiLight", new Media.FontFamily("Segoe WP SemiLight") },
            { "PhoneFontSizeNormal", 20.0 }, { "PhoneFontSizeMedium", 22.0 }, { "PhoneFontSizeLarge", 32.0 }, { "PhoneFontSizeSmall", 18.0 },
            { "PhoneForegroundBrush", new Media.SolidColorBrush(Media.Colors.White) },
            { "PhoneBackgroundBrush", new Media.SolidColorBrush(Media.Colors.Black) },
            { "PhoneAccentBrush", new Media.SolidColorBrush(Media.Colors.Red) },
            { "PhoneSubtleBrush", new Media.SolidColorBrush(Media.Colors.Gray) },
            { "PhoneChromeBrush", new Media.SolidColorBrush(Media.Colors.Gray) },
        };

        class Context
        {
            internal object Component;
            internal FrameworkElement TemplatedParent;
            internal readonly List<ResourceDictionary> Resources = new List<ResourceDictionary>();
        }

        // ---- resources and pages ----

        static Assembly AssemblyNamed(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.Load(new AssemblyName(name));
        }

        static Assembly AppAssembly { get { return Application.Current?.GetType().Assembly ?? Assembly.GetEntryAssembly(); } }

        /// <summary>Splits "/Assembly;component/path?query" into its assembly and resource path.</summary>
        static (Assembly Assembly, string Path) Locate(Uri uri)
        {
            var text = uri.OriginalString;
            int query = text.IndexOf('?');
            if (query >= 0) text = text.Substring(0, query);
            text = text.TrimStart('/');
            int component = text.IndexOf(";component/", StringComparison.Ordinal);
            if (component >= 0) return (AssemblyNamed(text.Substring(0, component)), text.Substring(component + ";component/".Length));
            return (AppAssembly, text);
        }

        internal static Stream OpenResource(Uri uri)
        {
            if (uri.IsAbsoluteUri && uri.IsFile) return File.Exists(uri.LocalPath) ? File.OpenRead(uri.LocalPath) : null;
            if (uri.IsAbsoluteUri) return null;
            var (assembly, path) = Locate(uri);
            var stream = assembly?.GetManifestResourceStream(path);
            if (stream != null) return stream;
            var file = Path.Combine(AppContext.BaseDirectory, path);
            return File.Exists(file) ? File.OpenRead(file) : null;
        }

        static XElement Read(Uri uri)
        {
            using (var stream = OpenResource(uri))
            {
                if (stream == null) throw new InvalidOperationException("No XAML at " + uri);
                return XDocument.Load(stream).Root;
            }
        }

        /// <summary>Makes the page whose XAML the uri names (its x:Class).</summary>
        internal static object CreatePage(Uri uri)
        {
            var (assembly, _) = Locate(uri);
            var root = Read(uri);
            var className = (string)root.Attribute(XName.Get("Class", X));
            var type = assembly.GetType(className) ?? throw new InvalidOperationException("No class " + className);
            return Activator.CreateInstance(type);
        }

        internal static void LoadComponent(object component, Uri uri)
        {
            var context = new Context { Component = component };
            Fill(component, Read(uri), context);
        }

        internal static Style ThemeStyle(Type key)
        {
            var theme = themes.GetOrAdd(key.Assembly, assembly =>
            {
                var dictionary = new ResourceDictionary();
                using (var stream = assembly.GetManifestResourceStream("Themes/generic.xaml"))
                {
                    if (stream != null) Fill(dictionary, XDocument.Load(stream).Root, new Context());
                }
                return dictionary;
            });
            return theme.Values.OfType<Style>().FirstOrDefault(s => s.TargetType == key);
        }

        // ---- building ----

        static Type Resolve(XName name)
        {
            var ns = name.NamespaceName;
            string local = name.LocalName;
            if (ns.StartsWith("clr-namespace:"))
            {
                var parts = ns.Substring("clr-namespace:".Length).Split(';');
                var typeName = parts[0] + "." + local;
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var type = assembly.GetType(typeName);
                    if (type != null) return type;
                }
                var assemblyPart = parts.FirstOrDefault(p => p.StartsWith("assembly="));
                if (assemblyPart != null)
                {
                    try { return AssemblyNamed(assemblyPart.Substring("assembly=".Length)).GetType(typeName); }
                    catch (IOException) { }
                }
                return null;
            }
            var here = typeof(XamlLoader).Assembly;
            return PresentationNamespaces.Select(n => here.GetType(n + "." + local)).FirstOrDefault(t => t != null);
        }

        static object Create(XElement element, Context context)
        {
            var type = Resolve(element.Name) ?? throw new InvalidOperationException("Unknown element " + element.Name);
            if (typeof(FrameworkTemplate).IsAssignableFrom(type))
            {
                var template = (FrameworkTemplate)Activator.CreateInstance(type);
                var content = element.Elements().FirstOrDefault();
                var resources = context.Resources.ToList();
                var component = context.Component;
                template.Factory = parent =>
                {
                    if (content == null) return null;
                    var inner = new Context { Component = component, TemplatedParent = parent };
                    inner.Resources.AddRange(resources);
                    return Create(content, inner) as FrameworkElement;
                };
                if (template is ControlTemplate controlTemplate && element.Attribute("TargetType") != null)
                {
                    controlTemplate.TargetType = TypeOf(element, (string)element.Attribute("TargetType"));
                }
                return template;
            }
            var instance = Activator.CreateInstance(type);
            Fill(instance, element, context);
            return instance;
        }

        static Type TypeOf(XElement scope, string text)
        {
            int colon = text.IndexOf(':');
            var ns = colon < 0 ? scope.GetDefaultNamespace() : scope.GetNamespaceOfPrefix(text.Substring(0, colon));
            return Resolve(ns + text.Substring(colon + 1));
        }

        static void Fill(object target, XElement element, Context context)
        {
            var fe = target as FrameworkElement;
            if (fe != null) context.Resources.Add(fe.Resources);
            if (target is ResourceDictionary ownDictionary) context.Resources.Add(ownDictionary);
            if (target is Application app) context.Resources.Add(app.Resources);
            try
            {
                // Resources first, so attributes can name them.
                foreach (var child in element.Elements().Where(c => c.Name.LocalName.EndsWith(".Resources")))
                {
                    SetPropertyElement(target, child, context);
                }
                if (target is Style style && element.Attribute("TargetType") != null) style.TargetType = TypeOf(element, (string)element.Attribute("TargetType"));
                foreach (var attribute in element.Attributes())
                {
                    if (attribute.IsNamespaceDeclaration) continue;
                    if (attribute.Name.Namespace == X)
                    {
                        if (attribute.Name.LocalName == "Name" && fe != null) fe.Name = attribute.Value;
                        continue;
                    }
                    if (target is Style && attribute.Name.LocalName == "TargetType") continue;
                    SetAttribute(target, attribute.Name.LocalName, attribute.Value, element, context);
                }
                foreach (var child in element.Elements())
                {
                    if (child.Name.LocalName.EndsWith(".Resources")) continue;
                    if (child.Name.LocalName.Contains('.')) SetPropertyElement(target, child, context);
                    else AddContent(target, Create(child, context), child);
                }
                var text = string.Concat(element.Nodes().OfType<XText>().Select(t => t.Value)).Trim();
                if (text.Length > 0) AddContent(target, text, element);
            }
            finally
            {
                if (fe != null) context.Resources.Remove(fe.Resources);
                if (target is ResourceDictionary dictionary) context.Resources.Remove(dictionary);
                if (target is Application application) context.Resources.Remove(application.Resources);
            }
        }

        static void SetAttribute(object target, string name, string value, XElement element, Context context)
        {
            if (name.Contains('.'))
            {
                // Attached properties: only the Storyboard targets are kept (Grid.Row and the like are presentation).
                if (target is Timeline timeline)
                {
                    if (name == "Storyboard.TargetName") Storyboard.SetTargetName(timeline, value);
                    else if (name == "Storyboard.TargetProperty") Storyboard.SetTargetProperty(timeline, new PropertyPath(value));
                }
                return;
            }
            var type = target.GetType();
            var eventInfo = type.GetEvent(name);
            if (eventInfo != null)
            {
                // A handler name with no matching method on the component is skipped silently;
                // Silverlight's XAML loading fails with a XamlParseException instead.
                var method = context.Component?.GetType().GetMethod(value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null) eventInfo.AddEventHandler(target, Delegate.CreateDelegate(eventInfo.EventHandlerType, context.Component, method));
                return;
            }
            var markup = Markup(value, context);
            SetMember(target, name, markup, context);
        }

        /// <summary>Sets a property by name: a dependency property (bindings allowed) or a plain one.</summary>
        static void SetMember(object target, string name, object value, Context context)
        {
            var type = target.GetType();
            if (target is Setter setter)
            {
                if (name == "Property") { setter.PropertyName = (string)value; return; }
                if (name == "Value") { setter.Value = value; return; }
            }
            var dp = target is DependencyObject ? DependencyProperty.Find(type, name) : null;
            if (dp != null)
            {
                if (value is Binding binding)
                {
                    if (target is FrameworkElement element) element.SetBinding(dp, binding);
                    return;
                }
                TrySet(() => ((DependencyObject)target).SetValue(dp, Convert(value, dp.PropertyType, context)));
                return;
            }
            // Properties the type lacks are ignored, as are values TrySet cannot convert;
            // Silverlight's parser reports both as a XamlParseException.
            var info = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
            if (info == null || value is Binding) return;
            if (info.CanWrite) TrySet(() => info.SetValue(target, Convert(value, info.PropertyType, context)));
        }

        /// <summary>Presentation values that no stand-in type can take are left out.</summary>
        static void TrySet(Action set)
        {
            try { set(); }
            catch (FormatException) { }
            catch (ArgumentException) { }
            catch (InvalidCastException) { }
        }

        static object Convert(object value, Type type, Context context)
        {
            return value is string text ? ValueConversion.FromString(text, Nullable.GetUnderlyingType(type) ?? type) : ValueConversion.To(value, type);
        }

        static void SetPropertyElement(object target, XElement element, Context context)
        {
            var name = element.Name.LocalName.Substring(element.Name.LocalName.IndexOf('.') + 1);
            var children = element.Elements().ToList();
            var type = target.GetType();
            if (target is Setter setter && name == "Value")
            {
                setter.Value = children.Count > 0 ? Create(children[0], context) : element.Value;
                return;
            }
            var info = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
            var current = info?.GetValue(target);
            if (current is ResourceDictionary dictionary)
            {
                context.Resources.Add(dictionary);
                foreach (var child in children) AddToDictionary(target, dictionary, child, context);
                return;
            }
            if (current is IList list && !(current is Array) && (children.Count != 1 || !(info.PropertyType.IsAssignableFrom(Resolve(children[0].Name) ?? typeof(void)))))
            {
                foreach (var child in children) list.Add(Create(child, context));
                return;
            }
            if (children.Count == 0)
            {
                SetMember(target, name, element.Value, context);
                return;
            }
            SetMember(target, name, Create(children[0], context), context);
        }

        static void AddToDictionary(object owner, ResourceDictionary dictionary, XElement child, Context context)
        {
            var value = Create(child, context);
            // An entry with no x:Key that is not a Style is keyed by its element name here,
            // whereas Silverlight requires an x:Key or x:Name on such an entry.
            object key = (string)child.Attribute(XName.Get("Key", X)) ?? (value as Style)?.TargetType ?? (object)child.Name.LocalName;
            if (value is Storyboard storyboard) storyboard.NameScope = owner as FrameworkElement;
            dictionary[key] = value;
        }

        static void AddContent(object target, object content, XElement child)
        {
            switch (target)
            {
                case ResourceDictionary dictionary:
                    var key = (string)child.Attribute(XName.Get("Key", X)) ?? (content as Style)?.TargetType ?? (object)child.Name.LocalName;
                    dictionary[key] = content;
                    break;
                case Panel panel: panel.Children.Add((UIElement)content); break;
                case ItemsControl items: items.Items.Add(content); break;
                case ContentControl control: control.Content = content; break;
                case UserControl user: user.Content = (UIElement)content; break;
                case Border border: border.Child = (UIElement)content; break;
                case Controls.Primitives.Popup popup: popup.Child = (UIElement)content; break;
                case TextBlock textBlock:
                    if (content is string text) textBlock.Text = text; else textBlock.Inlines.Add((Documents.Inline)content);
                    break;
                case Documents.Run run: run.Text = (string)content; break;
                case Storyboard storyboard: storyboard.Children.Add((Timeline)content); break;
                case ObjectAnimationUsingKeyFrames objects: objects.KeyFrames.Add((ObjectKeyFrame)content); break;
                case Style style:
                    var setter = (Setter)content;
                    setter.Property = setter.Property ?? (style.TargetType != null ? DependencyProperty.Find(style.TargetType, setter.PropertyName) : null);
                    style.Setters.Add(setter);
                    break;
                case ApplicationBar bar:
                    if (content is ApplicationBarIconButton) bar.Buttons.Add(content); else bar.MenuItems.Add(content);
                    break;
                default:
                    var property = target.GetType().GetProperty("Content") ?? target.GetType().GetProperty("Child");
                    property?.SetValue(target, content);
                    break;
            }
        }

        // ---- markup extensions ----

        static object Markup(string value, Context context)
        {
            if (!value.StartsWith("{") || value.StartsWith("{}")) return value.StartsWith("{}") ? value.Substring(2) : value;
            var inner = value.Substring(1, value.Length - 2).Trim();
            int space = inner.IndexOfAny(new[] { ' ', ',' });
            var kind = space < 0 ? inner : inner.Substring(0, space);
            var rest = space < 0 ? "" : inner.Substring(space + 1).Trim();
            switch (kind)
            {
                case "StaticResource": return FindResource(rest.Trim(), context);
                case "x:Null": return null;
                case "TemplateBinding":
                    return new Binding(rest.Trim()) { Source = context.TemplatedParent };
                case "Binding":
                    var binding = new Binding();
                    foreach (var arg in SplitArgs(rest))
                    {
                        int eq = arg.IndexOf('=');
                        if (eq < 0) { binding.Path = new PropertyPath(arg.Trim()); continue; }
                        var key = arg.Substring(0, eq).Trim();
                        var argValue = arg.Substring(eq + 1).Trim();
                        // Keys not handled below, such as RelativeSource or TargetNullValue, are
                        // dropped, though Silverlight's Binding markup accepts them.
                        switch (key)
                        {
                            case "Path": binding.Path = new PropertyPath(argValue); break;
                            case "Mode": binding.Mode = (BindingMode)Enum.Parse(typeof(BindingMode), argValue); break;
                            case "UpdateSourceTrigger": binding.UpdateSourceTrigger = (UpdateSourceTrigger)Enum.Parse(typeof(UpdateSourceTrigger), argValue); break;
                            case "Source": binding.Source = Markup(argValue, context); break;
                            case "Converter": binding.Converter = (IValueConverter)Markup(argValue, context); break;
                            case "ConverterParameter": binding.ConverterParameter = argValue; break;
                            case "ElementName": binding.ElementName = argValue; break;
                            case "FallbackValue": binding.FallbackValue = argValue; break;
                            case "StringFormat": binding.StringFormat = argValue; break;
                        }
                    }
                    return binding;
                default:
                    return value;
            }
        }

        static IEnumerable<string> SplitArgs(string text)
        {
            int depth = 0, start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '{') depth++;
                else if (text[i] == '}') depth--;
                else if (text[i] == ',' && depth == 0)
                {
                    yield return text.Substring(start, i - start);
                    start = i + 1;
                }
            }
            if (start < text.Length) yield return text.Substring(start);
        }

        static object FindResource(string key, Context context)
        {
            for (int i = context.Resources.Count - 1; i >= 0; i--)
            {
                if (context.Resources[i].Contains(key)) return context.Resources[i][key];
            }
            if (context.Component is FrameworkElement component)
            {
                var found = component.FindResource(key);
                if (found != null) return found;
            }
            var app = Application.Current;
            if (app != null && app.Resources.Contains(key)) return app.Resources[key];
            // A key found nowhere gives null, whereas a missing StaticResource makes Silverlight
            // throw a XamlParseException. The phone theme here is a fixed handful of values, so
            // PhoneAccentBrush is always red rather than the phone's accent color.
            return phoneTheme.TryGetValue(key, out var themed) ? themed : null;
        }
    }
}
