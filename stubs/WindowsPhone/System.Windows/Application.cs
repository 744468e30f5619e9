// Stand-in for Silverlight's Application and Deployment (Windows Phone runtime stand-in).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Resources;
using System.Windows.Threading;

namespace System.Windows
{
    /// <summary>
    /// Application and Deployment types. A single Deployment holds the dispatcher, the most
    /// recently constructed Application becomes Current, and resource loading and
    /// unhandled-exception reporting go through an internal loader and a static event.
    /// </summary>
    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled) { ExceptionObject = ex; Handled = handled; }
        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }


    public class Deployment : DependencyObject
    {
        static readonly Deployment current = new Deployment();
        readonly Dispatcher dispatcher = new Dispatcher();
        public static Deployment Current { get { return current; } }
        public new Dispatcher Dispatcher { get { return dispatcher; } }
    }

    public class Application
    {
        UIElement rootVisual;

        public Application()
        {
            Current = this;
            Resources = new ResourceDictionary();
            ApplicationLifetimeObjects = new List<object>();
        }

        public static Application Current { get; private set; }
        public ResourceDictionary Resources { get; set; }
        public IList ApplicationLifetimeObjects { get; private set; }
        public Interop.SilverlightHost Host { get; } = new Interop.SilverlightHost();

        public UIElement RootVisual
        {
            get { return rootVisual; }
            set
            {
                rootVisual = value;
                (value as FrameworkElement)?.RaiseLoaded();
            }
        }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        internal static void RaiseUnhandled(Exception e)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(e, false);
            Current?.UnhandledException?.Invoke(Current, args);
            Unhandled?.Invoke(args);
        }

        /// <summary>Told of each exception on the UI thread (the phone program shows it).</summary>
        internal static event Action<ApplicationUnhandledExceptionEventArgs> Unhandled;

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            Markup.XamlLoader.LoadComponent(component, resourceLocator);
        }

        /// <summary>"/Assembly;component/path" is a resource of that assembly; "/path" one of the app's or a file beside it.</summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            var stream = Markup.XamlLoader.OpenResource(uriResource);
            return stream == null ? null : new StreamResourceInfo(stream, null);
        }
    }
}

namespace System.Windows.Interop
{
    /// <summary>
    /// Setting this flag only stores it. Silverlight on the phone then shows the frame-rate
    /// counter.
    /// </summary>
    public class Settings { public bool EnableFrameRateCounter { get; set; } }
    public class SilverlightHost { public Settings Settings { get; } = new Settings(); }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream, string contentType) { Stream = stream; ContentType = contentType; }
        public Stream Stream { get; private set; }
        public string ContentType { get; private set; }
    }
}
