/*
 * Base page for the app's views that ties navigation to messages. While a page is shown it listens
 * for "NavigationRequest" messages carrying a Uri and, through its dispatcher, navigates to that
 * Uri, or goes back when the Uri is null. When a backward navigation's entry animation finishes,
 * it asks TM.Default to start fetching messages.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;
using Clarity.Phone.Controls.Animations;

using GalaSoft.MvvmLight.Messaging;

namespace ObdaVia.View
{
    public class ObdaViaPage : Clarity.Phone.Controls.AnimatedBasePage
    {
        public ObdaViaPage()
        {
        }
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Unregister(this) drops every registration this page holds, so a page left on the
            // back stack stops reacting to navigation requests.
            Messenger.Default.Unregister(this);
        }
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            Messenger.Default.Register<Uri>(this, "NavigationRequest", uri => Dispatcher.SmartBeginInvoke(() =>
            {
                if (uri != null)
                    NavigationService.Navigate(uri);
                else
                {
                    // A null Uri means go back, but only when the journal has an entry; on the
                    // first page the request does nothing.
                    if (NavigationService.CanGoBack)
                        NavigationService.GoBack();
                }
            }));
        }

        protected override AnimatorHelperBase GetAnimation(AnimationType animationType, Uri toOrFrom)
        {
            return base.GetAnimation(animationType, toOrFrom);
        }

        protected override void AnimationsComplete(AnimationType animationType)
        {
            switch (animationType)
            {
                case AnimationType.NavigateBackwardIn:
                    // Runs each time a page is returned to, after its slide-in has finished.
                    TM.Default.StartFetchingMessage();
                    break;
                case AnimationType.NavigateForwardIn:
                    break;
                case AnimationType.NavigateForwardOut:
                    break;
                default:
                    break;
            }
            base.AnimationsComplete(animationType);
        }
    }
}
