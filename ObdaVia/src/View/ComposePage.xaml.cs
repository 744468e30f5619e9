/*
 * Code-behind for the message compose screen. The app bar buttons are built in code. Each send
 * action first pushes the text of Editor and Recipients into their bindings, then broadcasts a
 * token through the MVVM Light Messenger with the page as the message, so the sending is left to
 * whoever is registered for that token. The navigation animation depends on the other page, and
 * ComposeDismissed is announced only after the slide-down away from this screen has finished.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using GalaSoft.MvvmLight.Messaging;
using ObdaVia.ViewModel;
using TELSALIA.Utilities;
using Microsoft.Phone.Tasks;
using System.Windows.Data;
using Clarity.Phone.Controls.Animations;

namespace ObdaVia.View
{
    public partial class ComposePage : ObdaViaPage
    {
        public ComposePage()
        {
            InitializeComponent();
            AnimationContext = LayoutRoot;

            // The attach button is added only when the Capabilities collection reached through
            // TM.Default contains ID_CAP_ATTACHMENT, so when it is present it comes before Send,
            // which is always added.
            if (TM.Default.Capabilities.Contains("ID_CAP_ATTACHMENT"))
            {
                var attachAppBarButton = new Microsoft.Phone.Shell.ApplicationBarIconButton(new Uri("/Assets/Images/appbar.attach.rest.png", UriKind.Relative));
                attachAppBarButton.Text = ObdaVia.Assets.AppResources.AppResources.AppBarAttach;
                attachAppBarButton.Click += this.Attach_Click;
                ApplicationBar.Buttons.Add(attachAppBarButton);
            }

            var sendAppBarButton = new Microsoft.Phone.Shell.ApplicationBarIconButton(new Uri("/Assets/Images/appbar.send.rest.png", UriKind.Relative));
            sendAppBarButton.Text = ObdaVia.Assets.AppResources.AppResources.AppBarSend;
            sendAppBarButton.Click += this.Send_Click;
            ApplicationBar.Buttons.Add(sendAppBarButton);
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Send_Click(object sender, EventArgs e)
        {
            BindingExpression be = null;
            // A Silverlight TextBox binding normally writes back only when the box loses focus,
            // and tapping an app bar button does not take focus, so the typed text is pushed into
            // the bound source explicitly.
            be = Editor.TextBox.GetBindingExpression(TextBox.TextProperty);
            be.UpdateSource();
            be = Recipients.GetBindingExpression(TextBox.TextProperty);
            be.UpdateSource();

            // Focus moves to the page, off the text boxes. The message goes out last, so its
            // receiver already sees the updated bound values.
            Focus();
            Messenger.Default.Send<object>(this, "ComposeSend");
        }

        private void SendLater_Click(object sender, EventArgs e)
        {
            // Same flush-then-send order as Send_Click, but with the ComposeSendLater token.
            BindingExpression be = null;
            be = Editor.TextBox.GetBindingExpression(TextBox.TextProperty);
            be.UpdateSource();
            be = Recipients.GetBindingExpression(TextBox.TextProperty);
            be.UpdateSource();

            Focus();
            Messenger.Default.Send<object>(this, "ComposeSendLater");
        }

        private void SendAsGroup_Click(object sender, EventArgs e)
        {
            // Same flush-then-send order, with the ComposeSendAsGroup token.
            BindingExpression be = null;
            be = Editor.TextBox.GetBindingExpression(TextBox.TextProperty);
            be.UpdateSource();
            be = Recipients.GetBindingExpression(TextBox.TextProperty);
            be.UpdateSource();

            Focus();
            Messenger.Default.Send<object>(this, "ComposeSendAsGroup");
        }

        private void Attach_Click(object sender, EventArgs e)
        {
            // No text is flushed here; receivers of ComposeAttach get only the page.
            Messenger.Default.Send<object>(this, "ComposeAttach");
        }

        protected override AnimatorHelperBase GetAnimation(Clarity.Phone.Controls.Animations.AnimationType animationType, Uri toOrFrom)
        {
            if (toOrFrom != null)
            {
                // Going forward to ContactsPage.xaml or TrialPage.xaml (NavigateForwardOut) turns
                // the page out, and any other animation with those pages, such as coming back,
                // turns it back in. For every other page, backing out slides down and any other
                // type slides up. A null URI uses the base animation.
                if (toOrFrom.OriginalString.Contains("ContactsPage.xaml") ||
                    toOrFrom.OriginalString.Contains("TrialPage.xaml"))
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
                // Reset puts the caret back in Recipients. NavigateBackwardOut sends
                // ComposeDismissed only once the slide-down has completed.
                case AnimationType.Reset:
                    Recipients.Focus();
                    break;
                case AnimationType.NavigateBackwardOut:
                    Messenger.Default.Send<object>(this, "ComposeDismissed");
                    break;
            }

            base.AnimationsComplete(animationType);
        }
    }
}
