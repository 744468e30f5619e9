/*
 * Code-behind for the settings pivot. The log pivot item is removed when logging is off, and the
 * back key first closes a visible message overlay. FAQ popup state comes from FaqList through
 * IsPopupOpen. Save pushes the phone number and nickname text into their bindings, and the log
 * viewer scrolls to its newest end when it loads.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using ObdaVia.ViewModel;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using TELSALIA.Utilities;
using System.Windows.Media.Animation;
using ObdaVia.Assets.AppResources;
using Microsoft.Phone.Tasks;
using System.Windows.Data;

namespace ObdaVia.View
{
    public partial class SettingsPage : ObdaViaPage
    {
        public SettingsPage()
        {
            InitializeComponent();
            AnimationContext = LayoutRoot;
            // The item is removed at construction, so with logging disabled the log pivot never
            // appears.
            if (!Log.IsEnable)
                Pivot.Items.Remove(PivotLog);
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // While the overlay is visible, Back is cancelled and the Hide storyboard from the
            // page resources plays instead, so one press closes the overlay and a second leaves
            // the page. Resources must hold a Storyboard keyed Hide.
            if (MessageBoxOverlay.Visibility == System.Windows.Visibility.Visible)
            {
                e.Cancel = true;
                ((Storyboard)this.Resources["Hide"]).Begin();
                return;
            }
            base.OnBackKeyPress(e);
        }

        protected override bool IsPopupOpen()
        {
            // The answer comes entirely from FaqList.
            return FaqList.IsPopupOpen();
        }

        protected override Clarity.Phone.Controls.Animations.AnimatorHelperBase GetAnimation(Clarity.Phone.Controls.Animations.AnimationType animationType, System.Uri toOrFrom)
        {
            if (toOrFrom != null)
            {
                // Going forward to WebBrowserPage.xaml turns the page out, and other animations
                // with that page turn it back in. For other pages, backing out slides down and the
                // rest slide up.
                if (toOrFrom.OriginalString.Contains("WebBrowserPage.xaml"))
                {
                    if (animationType == Clarity.Phone.Controls.Animations.AnimationType.NavigateForwardOut)
                    {
                        return new Clarity.Phone.Controls.Animations.TurnstileForwardOutAnimator() { RootElement = LayoutRoot };
                    }
                    return new Clarity.Phone.Controls.Animations.TurnstileBackwardInAnimator() { RootElement = LayoutRoot };
                }
                else
                {
                    if (animationType == Clarity.Phone.Controls.Animations.AnimationType.NavigateBackwardOut)
                    {
                        return new Clarity.Phone.Controls.Animations.SlideDownAnimator() { RootElement = LayoutRoot };
                    }
                    return new Clarity.Phone.Controls.Animations.SlideUpAnimator() { RootElement = LayoutRoot };
                }
            }
            return base.GetAnimation(animationType, toOrFrom);
        }

        protected override void AnimationsComplete(Clarity.Phone.Controls.Animations.AnimationType animationType)
        {
            switch (animationType)
            {
                case Clarity.Phone.Controls.Animations.AnimationType.NavigateForwardIn:
                    break;
                case Clarity.Phone.Controls.Animations.AnimationType.NavigateBackwardOut:
                    break;
                case Clarity.Phone.Controls.Animations.AnimationType.Reset:
                    break;
            }

            base.AnimationsComplete(animationType);
        }

        /// <summary>
        /// ScrollableHeight is the largest vertical offset, so this shows the end of the log.
        /// </summary>
        private void LogsScrollViewer_Loaded(object sender, RoutedEventArgs e)
        {
            (sender as ScrollViewer).ScrollToVerticalOffset((sender as ScrollViewer).ScrollableHeight);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Writes the typed phone number and nickname into their bound sources; no message or
            // save call follows in this handler.
            BindingExpression be = null;
            be = PhoneNumber.GetBindingExpression(TextBox.TextProperty);
            be.UpdateSource();
            be = Nickname.GetBindingExpression(TextBox.TextProperty);
            be.UpdateSource();
        }

        private void Facebook_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
