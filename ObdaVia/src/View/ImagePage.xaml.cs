/*
 * Code-behind for a page whose LayoutRoot element is animated during navigation. Navigating in
 * with a non-null Uri slides it down, any other transition with a non-null Uri slides it up, and a
 * null Uri falls back to the base page's animation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using ObdaVia.Model;
using System.IO.IsolatedStorage;
using System.Windows.Resources;

using GalaSoft.MvvmLight.Messaging;
using Clarity.Phone.Controls.Animations;
using Microsoft.Phone.Shell;

namespace ObdaVia.View {
    public partial class ImagePage : ObdaViaPage {
        public ImagePage() {
            InitializeComponent();

            // Names the element the base page animates; it must come after InitializeComponent,
            // which creates LayoutRoot.
            AnimationContext = LayoutRoot;
        }

        protected override AnimatorHelperBase GetAnimation(AnimationType animationType, Uri toOrFrom) {
            // Set the animation root and return the animation
            if (toOrFrom != null) {
                if (animationType == AnimationType.NavigateForwardIn) {
                    var animation = new SlideDownAnimator();
                    animation.RootElement = LayoutRoot;
                    return animation;
                } else {
                    var animation = new SlideUpAnimator();
                    animation.RootElement = LayoutRoot;
                    return animation;
                }
            } else {
                return base.GetAnimation(animationType, toOrFrom);
            }
        }

        protected override void AnimationsComplete(AnimationType animationType) {
            base.AnimationsComplete(animationType);
        }
    }
}
