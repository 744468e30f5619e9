using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.ComponentModel;
using ObdaVia.ViewModel;
using GalaSoft.MvvmLight.Messaging;
using ObdaVia.Model;
using ObdaVia.Assets.AppResources;
using Clarity.Phone.Controls.Animations;
using GalaSoft.MvvmLight.Command;

namespace ObdaVia.View
{
    /// <summary>
    /// The view for a discussion.
    /// </summary>
    public partial class DiscussionPage : ObdaViaPage
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DiscussionPage"/> class.
        /// </summary>
        public DiscussionPage()
        {
            this.InitializeComponent();

            this.AnimationContext = this.LayoutRoot;
            this.ListBox = this.MessagesList;

            // The attach button is added only when the capability is present, so the send button's
            // position depends on this check.
            if (TM.Default.Capabilities.Contains("ID_CAP_ATTACHMENT")) 
            {
                var attach = new ApplicationBarIconButton(new Uri("/Assets/Images/appbar.attach.rest.png", UriKind.Relative)) { Text = AppResources.AppBarAttach };
                attach.Click += this.Attach_Click;
                this.ApplicationBar.Buttons.Add(attach);
            }

            var send = new ApplicationBarIconButton(new Uri("/Assets/Images/appbar.send.rest.png", UriKind.Relative)) { Text = AppResources.AppBarSend };
            send.Click += this.Send_Click;
            this.ApplicationBar.Buttons.Add(send);

            this.Loaded += this.DiscussionPage_Loaded;
        }

        #endregion


        #region Private Methods

        private void DiscussionPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Unhooked at once because Loaded can fire again after navigating back, which would
            // add duplicate menu items.
            this.Loaded -= this.DiscussionPage_Loaded;

            // A groupid query parameter marks a group discussion, which gets group actions instead
            // of delete.
            if (NavigationContext != null && NavigationContext.QueryString.ContainsKey("groupid"))
            {
                if (TM.Default.Capabilities.Contains("ID_CAP_GROUP"))
                {
                    var addMember = new ApplicationBarMenuItem(AppResources.AppBarAddNewMember);
                    addMember.Click += this.Add_Click;
                    this.ApplicationBar.MenuItems.Add(addMember);
                }

                var leave = new ApplicationBarMenuItem(AppResources.AppBarLeaveThisGroup);
                leave.Click += this.Leave_Click;
                this.ApplicationBar.MenuItems.Add(leave);
            }
            else
            {
                var delete = new ApplicationBarMenuItem(AppResources.AppBarDeleteDiscussion);
                delete.Click += this.Delete_Click;
                this.ApplicationBar.MenuItems.Add(delete);
            }
        }

        /// <summary>
        /// Called when the navigation enters this page.
        /// </summary>
        /// <param name="e">The navigation event arguments.</param>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            Messenger.Default.Register<object>(
                this,
                "NewMessage",
                (sender) =>
                {
                    // Messages for other discussions are ignored; only the view model bound to
                    // this page triggers a scroll.
                    if (sender == this.LayoutRoot.DataContext)
                    {
                        // ScrollIntoView needs an item, so an empty list is skipped.
                        if (this.MessagesList.Items.Count > 0)
                        {
                            // UpdateLayout first so the newly added item has been generated before
                            // scrolling to it.
                            this.MessagesList.UpdateLayout();
                            this.MessagesList.ScrollIntoView(this.MessagesList.Items.First());
                        }
                    }
                });
        }

        /// <summary>
        /// Sends the text in the text box.
        /// </summary>
        /// <param name="sender">The sender that send the event.</param>
        /// <param name="e">The parameters of the event.</param>
        private void Send_Click(object sender, EventArgs e)
        {
            System.Windows.Data.BindingExpression expression = null;
            expression = this.Editor.TextBox.GetBindingExpression(TextBox.TextProperty);
            // The text box normally pushes its binding only when it loses focus, and the app bar
            // button does not take focus, so the source is updated by hand before the send
            // request.
            expression.UpdateSource();

            // Moving focus off the editor closes the keyboard.
            this.Focus();

            Messenger.Default.Send<object>(this, "DiscussionSend");
        }

        /// <summary>
        /// Attachs something to the message.
        /// </summary>
        /// <param name="sender">The sender that send the event.</param>
        /// <param name="e">The parameters of the event.</param>
        private void Attach_Click(object sender, EventArgs e)
        {
            Messenger.Default.Send<object>(this, "DiscussionAttach");
         }

        /// <summary>
        /// Delete a discussion.
        /// </summary>
        /// <param name="sender">The sender that send the event.</param>
        /// <param name="e">The parameters of the event.</param>
        private void Delete_Click(object sender, EventArgs e)
        {
            Messenger.Default.Send<object>(this, "DiscussionDelete"); 
        }

        /// <summary>
        /// Add a new member to the group.
        /// </summary>
        /// <param name="sender">The sender that send the event.</param>
        /// <param name="e">The parameters of the event.</param>
        private void Add_Click(object sender, EventArgs e)
        {
            Messenger.Default.Send<object>(this, "AddNewMember");
        }

        /// <summary>
        /// Leave the group.
        /// </summary>
        /// <param name="sender">The sender that send the event.</param>
        /// <param name="e">The parameters of the event.</param>
        private void Leave_Click(object sender, EventArgs e)
        {
            Messenger.Default.Send<object>(this, "LeaveTheGroup");
        }

        protected override void AnimationsComplete(AnimationType animationType)
        {
            switch (animationType)
            {
                case AnimationType.SlideDownAnimator:
                case AnimationType.TurnstileForwardInAnimator:
                case AnimationType.TurnstileBackwardInAnimator:
                    // Both the slide-down and the turnstile-forward transitions mean the page is
                    // now in view, so the view model is told it can start its work.
                    // So does the turnstile-backward one, by which a page restored after activation comes back.
                    Messenger.Default.Send<object>(this, "Discussion_Loaded");
                    break;
            }

            base.AnimationsComplete(animationType);
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {

        }
        #endregion        
    }
}
