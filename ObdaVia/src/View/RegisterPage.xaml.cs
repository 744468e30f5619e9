/*
 * Registration page. Its app-bar check button pushes the Nickname and PhoneNumber text boxes into
 * their bound sources and broadcasts a "RegisterUser" message, which UserViewModel handles. The
 * cancel button is added disabled. The page slides up when entered or left toward a known page,
 * and down when leaving forward. It focuses the nickname box after returning from another page.
 * Navigation requests are answered by the ObdaViaPage base.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Navigation;

using Microsoft.Phone.Shell;

using GalaSoft.MvvmLight.Messaging;

using Clarity.Phone.Controls.Animations;

using ObdaVia.Assets.AppResources;

namespace ObdaVia.View
{
    public partial class RegisterPage : ObdaViaPage
    {
        public RegisterPage()
        {
            InitializeComponent();
            
            // The base animated page takes its animations from LayoutRoot, the same element the
            // slide animators below are given.
            AnimationContext = LayoutRoot;

            ApplicationBarIconButton appBarDoneButton = new ApplicationBarIconButton(new Uri("/Assets/Images/appbar.check.rest.png", UriKind.RelativeOrAbsolute));
            appBarDoneButton.Text = AppResources.AppBarDone;
            appBarDoneButton.Click += Done_Click;
            ApplicationBar.Buttons.Add(appBarDoneButton);

            ApplicationBarIconButton appBarCancelButton = new ApplicationBarIconButton(new Uri("/Assets/Images/appbar.cancel.rest.png", UriKind.RelativeOrAbsolute));
            appBarCancelButton.Text = AppResources.AppBarCancel;
            appBarCancelButton.IsEnabled = false;
            ApplicationBar.Buttons.Add(appBarCancelButton);
        }

        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            base.OnNavigatingFrom(e);
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
        }

        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            base.OnBackKeyPress(e);
        }

        private void Done_Click(object sender, EventArgs e)
        {
            // Nickname
            BindingExpression be = null;
            // Text box bindings normally update their source only when focus is lost, so the typed
            // values are pushed by hand before the message goes out.
            be = Nickname.GetBindingExpression(TextBox.TextProperty);
            be.UpdateSource();
            // PhoneNumber
            be = PhoneNumber.GetBindingExpression(TextBox.TextProperty);
            be.UpdateSource();

            Focus();
            
            // The token "RegisterUser" reaches UserViewModel.RegisterUser, which ignores the page
            // passed as argument.
            Messenger.Default.Send<object>(this, "RegisterUser");
        }
        
        protected override AnimatorHelperBase GetAnimation(AnimationType animationType, Uri toOrFrom)
        {
            // With no target page the base animation is used. Otherwise leaving forward slides
            // down, and every other type slides up; for example, coming back to this page from
            // another is NavigateBackwardIn and slides up.
            if (toOrFrom != null)
            {
                if (animationType == AnimationType.NavigateForwardOut)
                {
                    SlideDownAnimator animator = new SlideDownAnimator();
                    animator.RootElement = LayoutRoot;
                    return animator;
                }

                SlideUpAnimator animator2 = new SlideUpAnimator();
                animator2.RootElement = LayoutRoot;
                return animator2;
            }

            return base.GetAnimation(animationType, toOrFrom);
        }

        protected override void AnimationsComplete(AnimationType animationType)
        {
            switch (animationType)
            {
                case AnimationType.NavigateBackwardIn:
                    // Puts the cursor in the nickname box once the page is back on screen.
                    Nickname.Focus();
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
