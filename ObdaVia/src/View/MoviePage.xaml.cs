/*
 * Plays a movie attachment. When the page loads, the MediaElement gets its source from the
 * AttachmentViewModel set as LayoutRoot's DataContext, and two app bar buttons built in code call
 * Play and Pause. The MediaElement's CurrentStateChanged event keeps exactly one of the two
 * buttons enabled, so they follow the player's reported state rather than the last tap.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using ObdaVia.Assets.AppResources;
using GalaSoft.MvvmLight.Messaging;
using ObdaVia.ViewModel;
using Clarity.Phone.Controls.Animations;

namespace ObdaVia.View
{
    public partial class MoviePage : ObdaViaPage
    {
        /// <summary>
        /// Kept as fields so the state-change handler can enable and disable them after
        /// construction.
        /// </summary>
        private ApplicationBarIconButton playAppBarButton;
        private ApplicationBarIconButton pauseAppBarButton;

        public MoviePage()
        {
            InitializeComponent();
            AnimationContext = LayoutRoot;

            // Add buttons for Play and Pause
            playAppBarButton = new ApplicationBarIconButton(new Uri("/Assets/Images/appbar.transport.play.rest.png", UriKind.Relative));
            playAppBarButton.Text = AppResources.AppBarPlay;
            playAppBarButton.Click += Play_Click;
            ApplicationBar.Buttons.Add(playAppBarButton);

            pauseAppBarButton = new ApplicationBarIconButton(new Uri("/Assets/Images/appbar.transport.pause.rest.png", UriKind.Relative));
            pauseAppBarButton.Text = AppResources.AppBarPause;
            pauseAppBarButton.Click += Pause_Click;
            ApplicationBar.Buttons.Add(pauseAppBarButton);

            Loaded += MoviePage_Loaded;
            MediaElement.CurrentStateChanged += MediaElement_CurrentStateChanged;
        }

        private void MoviePage_Loaded(object sender, RoutedEventArgs e)
        {
            // Detaching first means the source is loaded once, even if Loaded fires again.
            Loaded -= MoviePage_Loaded;
            // Nothing is loaded unless the DataContext is an AttachmentViewModel; otherwise both
            // buttons keep their default state.
            if (LayoutRoot.DataContext is AttachmentViewModel)
            {
                MediaElement.SetSource((LayoutRoot.DataContext as AttachmentViewModel).GetMovieSource());
                MediaElement.MediaFailed += MediaElement_MediaFailed;
                // Before playback starts, only Play is usable.
                pauseAppBarButton.IsEnabled = false;
                playAppBarButton.IsEnabled = true;
            }
        }

        private void MediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
        }

        private void MediaElement_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            // For example, Playing enables Pause and disables Play, while Paused, Stopped,
            // Buffering or any other state does the reverse.
            pauseAppBarButton.IsEnabled = MediaElement.CurrentState == System.Windows.Media.MediaElementState.Playing;
            playAppBarButton.IsEnabled = !(MediaElement.CurrentState == System.Windows.Media.MediaElementState.Playing);
        }

        private void Play_Click(Object sender, EventArgs e)
        {
            // Play and Pause only issue commands; the buttons change when CurrentStateChanged
            // reports the new state.
            MediaElement.Play();
        }

        private void Pause_Click(Object sender, EventArgs e)
        {
            MediaElement.Pause();
        }

        protected override AnimatorHelperBase GetAnimation(Clarity.Phone.Controls.Animations.AnimationType animationType, System.Uri toOrFrom)
        {
            if (toOrFrom != null)
            {
                // For any non-null URI, backing out slides down and every other animation type
                // slides up; a null URI uses the base animation.
                if (animationType == Clarity.Phone.Controls.Animations.AnimationType.NavigateBackwardOut)
                {
                    return new Clarity.Phone.Controls.Animations.SlideDownAnimator() { RootElement = LayoutRoot };
                }
                else
                {
                    return new Clarity.Phone.Controls.Animations.SlideUpAnimator() { RootElement = LayoutRoot };
                }
            }
            return base.GetAnimation(animationType, toOrFrom);
        }

        protected override void AnimationsComplete(Clarity.Phone.Controls.Animations.AnimationType animationType)
        {
            // The listed cases take no action, and every type reaches the base call.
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
    }
}
