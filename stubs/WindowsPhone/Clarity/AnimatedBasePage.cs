// Stand-in for the Clarity.Phone page-transition library (on no registry): on each navigation into or
// out of a page it asks GetAnimation, runs the animator at once and calls AnimationsComplete with the
// animator's own type and with the navigation type.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Clarity.Phone.Controls.Animations;
using Microsoft.Phone.Controls;

namespace Clarity.Phone.Controls.Animations
{
    public enum AnimationType
    {
        NavigateForwardIn, NavigateForwardOut, NavigateBackwardIn, NavigateBackwardOut, Reset,
        TurnstileForwardInAnimator, TurnstileForwardOutAnimator, TurnstileBackwardInAnimator, TurnstileBackwardOutAnimator,
        SlideUpAnimator, SlideDownAnimator
    }

    public abstract class AnimatorHelperBase
    {
        public FrameworkElement RootElement { get; set; }

        /// <summary>The animator's own member of AnimationType.</summary>
        internal AnimationType Type { get { return (AnimationType)Enum.Parse(typeof(AnimationType), GetType().Name); } }

        /// <summary>Completes at once through the dispatcher (nothing is drawn).</summary>
        public virtual void Begin(Action completionAction)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() => completionAction?.Invoke());
        }
    }

    public class TurnstileForwardInAnimator : AnimatorHelperBase { }
    public class TurnstileForwardOutAnimator : AnimatorHelperBase { }
    public class TurnstileBackwardInAnimator : AnimatorHelperBase { }
    public class TurnstileBackwardOutAnimator : AnimatorHelperBase { }
    public class SlideUpAnimator : AnimatorHelperBase { }
    public class SlideDownAnimator : AnimatorHelperBase { }
}

namespace Clarity.Phone.Controls
{
    public class AnimatedBasePage : PhoneApplicationPage
    {
        static Uri lastLeft;

        public FrameworkElement AnimationContext { get; set; }
        public ListBox ListBox { get; set; }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            Animate(e.NavigationMode == NavigationMode.Back ? AnimationType.NavigateBackwardIn : AnimationType.NavigateForwardIn, lastLeft);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            lastLeft = NavigationService?.CurrentSource;
            // A page with an open popup leaves without its animation.
            if (IsPopupOpen()) return;
            Animate(e.NavigationMode == NavigationMode.Back ? AnimationType.NavigateBackwardOut : AnimationType.NavigateForwardOut, e.Uri);
        }

        void Animate(AnimationType animationType, Uri toOrFrom)
        {
            var animator = GetAnimation(animationType, toOrFrom);
            if (animator == null)
            {
                Dispatcher.BeginInvoke(() => AnimationsComplete(animationType));
                return;
            }
            animator.Begin(() =>
            {
                AnimationsComplete(animator.Type);
                AnimationsComplete(animationType);
            });
        }

        /// <summary>The base answer is a turnstile of the same direction.</summary>
        protected virtual AnimatorHelperBase GetAnimation(AnimationType animationType, Uri toOrFrom)
        {
            AnimatorHelperBase animator;
            switch (animationType)
            {
                case AnimationType.NavigateForwardIn: animator = new TurnstileForwardInAnimator(); break;
                case AnimationType.NavigateForwardOut: animator = new TurnstileForwardOutAnimator(); break;
                case AnimationType.NavigateBackwardIn: animator = new TurnstileBackwardInAnimator(); break;
                case AnimationType.NavigateBackwardOut: animator = new TurnstileBackwardOutAnimator(); break;
                default: return null;
            }
            animator.RootElement = AnimationContext;
            return animator;
        }

        protected virtual void AnimationsComplete(AnimationType animationType) { }

        protected virtual bool IsPopupOpen() { return false; }
    }
}
