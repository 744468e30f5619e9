using System.Diagnostics;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using ObdaVia.ViewModel;
using GS.Helpers;
using TELSALIA.Utilities;

namespace ObdaVia
{
    public partial class App : Application
    {
        // Easy access to the root frame of the Phone Application.
        public PhoneApplicationFrame RootFrame { get; private set; }

        public App()
        {
            // Hooked before initialization so failures during startup are also logged.
            UnhandledException += Application_UnhandledException;

            // Show graphics profiling information when debugger is attached
            if (Debugger.IsAttached) Current.Host.Settings.EnableFrameRateCounter = true;

            // Standard Silverlight initialization
            InitializeComponent();

            // Phone-specific Silverlight initialization
            InitializePhoneApplication();
        }

        // Code to execute when the application is launching (eg, from
        // Start).  This code will not execute when the application is
        // reactivated.
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
        }

        // Code to execute when the application is activated (brought to
        // foreground). This code will not execute when the application is
        // first launched.
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            // Runs only on reactivation, restoring what deactivation saved.
            ViewModelLocator.LoadViewModelsState();
        }

        // Code to execute when the application is deactivated (sent to
        // the background). This code will not execute when the application is
        // closing.
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            // Deactivation may be followed by termination, so state is saved here.
            ViewModelLocator.SaveViewModelsState();
        }

        // Code to execute when the application is closing (eg, when the user
        // preses the back button). This code will not execute when the
        // application is deactivating.  This code does not currently execute
        // during debugging under Tombstone.
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            // On closing the view models are cleaned up, not saved.
            ViewModelLocator.Cleanup();
        }

        // Code to execute if a navigation fails.
        private void RootFrame_NavigationFailed(object sender, System.Windows.Navigation.NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
                Debugger.Break();
        }

        // Code to execute on Unhandled Exceptions
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
                Debugger.Break();

            if (e != null && e.ExceptionObject != null)
            {
                // The exception is logged but not marked handled, so it still ends the app.
                Log.Show(Logs.Error, "UnhandledException" + e.ExceptionObject.Message);
            }
        }

        #region Phone application initialization

        // Avoid double-initialization
        private bool phoneApplicationInitialized = false;

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            // Guards against building a second frame.
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new PhoneApplicationFrame();
            // The frame becomes the root visual only after the first navigation, which keeps the
            // splash screen up until the first page can render.
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            phoneApplicationInitialized = true;
        }

        private void CompleteInitializePhoneApplication(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
            // After startup, each later navigation is passed to the helper instead.
            RootFrame.Navigated += NavigationServiceHelper.RootFrame_Navigated;
        }
        #endregion
    }
}
