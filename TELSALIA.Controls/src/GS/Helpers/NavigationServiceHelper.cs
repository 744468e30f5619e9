using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace GS.Helpers
{
    public static class NavigationServiceHelper
    {
        /// <summary>
        /// The page the root frame last navigated to.
        /// </summary>
        public static PhoneApplicationPage CurrentPage { get; private set; }

        public static void RootFrame_Navigated(object sender, NavigationEventArgs e)
        {
            CurrentPage = e.Content as PhoneApplicationPage;
        }
    }
}
