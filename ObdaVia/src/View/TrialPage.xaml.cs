/*
 * Trial screen whose button opens the Marketplace details page; with no content identifier set,
 * MarketplaceDetailTask shows the current application.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Clarity.Phone.Controls.Animations;

namespace ObdaVia.View
{
    public partial class TrialPage : ObdaViaPage
    {
        public TrialPage()
        {
            InitializeComponent();
            AnimationContext = LayoutRoot;
        }

        protected override void AnimationsComplete(AnimationType animationType)
        {
            // All listed cases fall through to the base call unchanged.
            switch (animationType)
            {
                case AnimationType.NavigateForwardIn:
                    break;
                case AnimationType.NavigateBackwardOut:
                    break;
                case AnimationType.Reset:
                    break;
            }

            base.AnimationsComplete(animationType);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var marketplaceDetailTask = new MarketplaceDetailTask();
            // Show launches the Marketplace client, which deactivates this application.
            marketplaceDetailTask.Show();
        }
    }
}
