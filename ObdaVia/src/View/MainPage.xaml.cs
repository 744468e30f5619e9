using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using ObdaVia.ViewModel;
using GalaSoft.MvvmLight;
using ObdaVia.Model;
using GalaSoft.MvvmLight.Messaging;
using ObdaVia.Interface;
using System.Windows.Resources;
using ObdaVia.Assets.AppResources;
using Clarity.Phone.Controls.Animations;

namespace ObdaVia.View
{
    /// <summary>
    /// The view for the discussion list.
    /// </summary>
    public partial class MainPage : ObdaViaPage
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MainPage"/> class.
        /// </summary>
        public MainPage()
        {
            this.InitializeComponent();

            this.AnimationContext = this.LayoutRoot;
            this.ListBox = this.DiscussionsList;

            var compose = new ApplicationBarIconButton(new Uri("/Assets/Images/appbar.edit.rest.png", UriKind.Relative));
            compose.Text = AppResources.AppBarNew;
            compose.Click += this.New_Click;
            this.ApplicationBar.Buttons.Add(compose);

            var fetch = new ApplicationBarIconButton(new Uri("/Assets/Images/appbar.sync.rest.png", UriKind.Relative));
            fetch.Text = AppResources.AppBarSync;
            fetch.Click += this.Fetch_Click;
            this.ApplicationBar.Buttons.Add(fetch);

            var settings = new ApplicationBarMenuItem(AppResources.AppBarSettings);
            settings.Click += this.Settings_Click;
            this.ApplicationBar.MenuItems.Add(settings);
        }

        #endregion

        #region Private Methods


   

        private void DiscussionsList_Loaded(object sender, RoutedEventArgs e)
        {
            // Hit testing is switched back on only once the list has loaded, so taps before then
            // are not handled.
            this.IsHitTestVisible = true;
        }

        /// <summary>
        /// Users wants to create a new discussion.
        /// </summary>
        /// <param name="sender">The sender that send the event.</param>
        /// <param name="e">The parameters of the event.</param>
        private void New_Click(object sender, EventArgs e)
        {
            // Page actions are published as named messages sent by the page, and view models
            // registered for each token handle them.
            Messenger.Default.Send<object>(this, "ComposeMessage");
        }

        /// <summary>
        /// Users wants to fetch the messages from the server.
        /// </summary>
        /// <param name="sender">The sender that send the event.</param>
        /// <param name="e">The parameters of the event.</param>
        private void Fetch_Click(object sender, EventArgs e)
        {
            Messenger.Default.Send<object>(this, "FetchMessage");
        }

        /// <summary>
        /// Open the setting page.
        /// </summary>
        /// <param name="sender">The sender that send the event.</param>
        /// <param name="e">The parameters of the event.</param>
        private void Settings_Click(object sender, EventArgs e)
        {
            Messenger.Default.Send<object>(this, "Settings");
        }

        /// <summary>
        /// Called when the navigation enters this page.
        /// </summary>
        /// <param name="e">The navigation event arguments.</param>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// Get the animation for a transition.
        /// </summary>
        /// <param name="animationType">The type of the transition.</param>
        /// <param name="toOrFrom">The page corresponding to the sense of the transition.</param>
        /// <returns>The animation for the transition...</returns>
        protected override AnimatorHelperBase GetAnimation(AnimationType animationType, Uri toOrFrom)
        {           
            if (toOrFrom != null)
            {
                // Going to or returning from a discussion uses turnstile transitions; any other
                // page uses vertical slides.
                if (toOrFrom.OriginalString.Contains("DiscussionPage.xaml"))
                {
                    // Coming back from a discussion plays the backward-in turnstile, so the list
                    // page turns back in; going to one turns it out with the forward-out turnstile.
                    if (animationType == AnimationType.NavigateBackwardIn)
                    {
                        TurnstileBackwardInAnimator animator = new TurnstileBackwardInAnimator();
                        animator.RootElement = this.LayoutRoot;
                        return animator;
                    }
                    else
                    {
                        TurnstileForwardOutAnimator animator = new TurnstileForwardOutAnimator();
                        animator.RootElement = this.LayoutRoot;
                        return animator;
                    }
                }
                else
                {
                    if (animationType == AnimationType.NavigateBackwardIn)
                    {
                        SlideDownAnimator animator = new SlideDownAnimator();
                        animator.RootElement = this.LayoutRoot;
                        return animator;
                    }
                    else
                    {
                        SlideUpAnimator animator = new SlideUpAnimator();
                        animator.RootElement = this.LayoutRoot;
                        return animator;
                    }
                }
            }

            // With no target page, such as on the first launch, the base class picks the
            // animation.
            return base.GetAnimation(animationType, toOrFrom);
        }

        /// <summary>
        /// Called when the animations of a transition are complete.
        /// </summary>
        /// <param name="animationType">The type of the completed transition.</param>
        protected override void AnimationsComplete(AnimationType animationType)
        {
            switch (animationType)
            {
                case AnimationType.TurnstileForwardInAnimator:
                    Messenger.Default.Send<object>(this, "Main_Loaded");
                    break;

                // Returning from a discussion ends with the backward-in turnstile, from any other
                // page with the slide-down animation.
                case AnimationType.TurnstileBackwardInAnimator:
                case AnimationType.SlideDownAnimator:


                    Messenger.Default.Send<object>(this, "Main_Loaded");

                    // Clearing the selection lets the same discussion be tapped again, since an
                    // unchanged selection raises no SelectionChanged.
                    this.DiscussionsList.SelectedIndex = -1;
                    this.DiscussionsList.SelectedItem = null;

                    break;
            }

            base.AnimationsComplete(animationType);
        }

        #endregion

        private void grid_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
