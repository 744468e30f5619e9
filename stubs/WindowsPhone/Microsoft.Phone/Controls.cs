// Stand-in for the Windows Phone frame and pages: navigation with a back stack of page instances
// (Windows Phone runtime stand-in).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;

namespace System.Windows.Controls
{
    public class UserControl : Control
    {
        UIElement content;
        public UIElement Content { get { return content; } set { Adopt(content, value); content = value; } }
        internal override IEnumerable<FrameworkElement> ChildElements { get { return content is FrameworkElement fe ? new[] { fe } : Enumerable.Empty<FrameworkElement>(); } }
    }

    public class Page : UserControl
    {
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }
        public string Title { get; set; }
        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }
        protected virtual void OnNavigatingFrom(NavigatingCancelEventArgs e) { }
        internal void NavigatedTo(NavigationEventArgs e) { OnNavigatedTo(e); }
        internal void NavigatedFrom(NavigationEventArgs e) { OnNavigatedFrom(e); }
        internal void NavigatingFrom(NavigatingCancelEventArgs e) { OnNavigatingFrom(e); }
    }

    public class Frame : ContentControl { }
}

namespace Microsoft.Phone.Controls
{
    public enum SupportedPageOrientation { Portrait = 1, Landscape = 2, PortraitOrLandscape = 3 }
    public enum PageOrientation { None = 0, Portrait = 1, Landscape = 2, PortraitUp = 5, LandscapeLeft = 18, LandscapeRight = 34 }


    public class PhoneApplicationPage : Page
    {
        public IApplicationBar ApplicationBar { get; set; }
        public SupportedPageOrientation SupportedOrientations { get; set; }
        public PageOrientation Orientation { get; set; }
        /// <summary>
        /// A plain dictionary held only in memory. A page rebuilt after a tombstone starts with it
        /// empty, whereas the phone saves and restores a page's State across tombstoning.
        /// </summary>
        public IDictionary<string, object> State { get; } = new Dictionary<string, object>();

        protected virtual void OnBackKeyPress(CancelEventArgs e) { BackKeyPress?.Invoke(this, e); }
        public event EventHandler<CancelEventArgs> BackKeyPress;

        /// <summary>The hardware back key: true when the page cancelled it.</summary>
        internal bool PressBack()
        {
            var args = new CancelEventArgs();
            OnBackKeyPress(args);
            return args.Cancel;
        }
    }

    public class PhoneApplicationFrame : Frame
    {
        readonly Stack<JournalEntry> backStack = new Stack<JournalEntry>();

        public PhoneApplicationFrame()
        {
            NavigationService = new NavigationService(this);
        }

        internal NavigationService NavigationService { get; private set; }
        public Uri CurrentSource { get; private set; }
        public Uri Source { get { return CurrentSource; } set { Navigate(value); } }
        public bool CanGoBack { get { return backStack.Count > 0; } }
        public IEnumerable<JournalEntry> BackStack { get { return backStack; } }

        public event NavigatedEventHandler Navigated;
        public event NavigatingCancelEventHandler Navigating;
        public event NavigationFailedEventHandler NavigationFailed;

        /// <summary>Told when a back key finds nothing behind the page: the app closes (the phone program listens).</summary>
        internal static event EventHandler BackedOut;

        public bool Navigate(Uri source)
        {
            Dispatcher.BeginInvoke(() => Go(source, NavigationMode.New, null));
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack) throw new InvalidOperationException("Cannot go back.");
            Dispatcher.BeginInvoke(() =>
            {
                if (!CanGoBack) return;
                var entry = backStack.Peek();
                Go(entry.Source, NavigationMode.Back, entry);
            });
        }

        public JournalEntry RemoveBackEntry() { return backStack.Count > 0 ? backStack.Pop() : null; }

        /// <summary>The hardware back key.</summary>
        internal void PressBack()
        {
            var page = Content as PhoneApplicationPage;
            if (page != null && page.PressBack()) return;
            if (CanGoBack) GoBack();
            else BackedOut?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Ends the app's pages as the OS does (tombstoning): the pages are told they are left.</summary>
        internal void LeaveApp(NavigationMode mode)
        {
            if (Content is Page page)
            {
                var args = new NavigationEventArgs(null, new Uri("app://external/", UriKind.Absolute)) { NavigationMode = mode };
                page.NavigatedFrom(args);
            }
        }

        /// <summary>Brings back a tombstoned app: its back stack pages are made anew, then the page it left.</summary>
        internal void Restore(IEnumerable<Uri> stack, Uri current)
        {
            backStack.Clear();
            foreach (var uri in stack) backStack.Push(new JournalEntry(uri, null));
            Go(current, NavigationMode.Back, null, keepStack: true);
        }

        void Go(Uri uri, NavigationMode mode, JournalEntry entry, bool keepStack = false)
        {
            var oldPage = Content as Page;
            var navigating = new NavigatingCancelEventArgs(uri, mode);
            Navigating?.Invoke(this, navigating);
            if (oldPage != null) oldPage.NavigatingFrom(navigating);
            if (navigating.Cancel) return;

            PhoneApplicationPage page;
            try
            {
                page = entry?.Page ?? (PhoneApplicationPage)System.Windows.Markup.XamlLoader.CreatePage(uri);
            }
            catch (Exception e)
            {
                var failed = new NavigationFailedEventArgs(uri, e);
                NavigationFailed?.Invoke(this, failed);
                if (!failed.Handled) throw;
                return;
            }
            if (mode == NavigationMode.Back && !keepStack) backStack.Pop();

            var args = new NavigationEventArgs(page, uri) { NavigationMode = mode };
            if (oldPage != null)
            {
                oldPage.NavigatedFrom(args);
                if (mode == NavigationMode.New) backStack.Push(new JournalEntry(CurrentSource, (PhoneApplicationPage)oldPage));
            }

            page.NavigationService = NavigationService;
            page.NavigationContext = new NavigationContext(Query(uri));
            CurrentSource = uri;
            // The page is told of the navigation before its Loaded, as on the phone.
            Holding = true;
            Content = page;
            Holding = false;
            Navigated?.Invoke(this, args);
            page.NavigatedTo(args);
            if (IsLoaded) page.RaiseLoaded();
        }

        static IDictionary<string, string> Query(Uri uri)
        {
            var result = new Dictionary<string, string>();
            var text = uri.OriginalString;
            int mark = text.IndexOf('?');
            if (mark < 0) return result;
            foreach (var pair in text.Substring(mark + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                result[Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            return result;
        }
    }

}
