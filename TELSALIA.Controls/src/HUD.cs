/*
 * Shows one shared overlay in a popup, with an icon and text, that hides itself two seconds after
 * a show and then runs the caller's callback. Show, Hide and the timer callback post their work to
 * the UI dispatcher. Show puts the single instance into a new popup unless one is still open,
 * starts the Show animation and a one-shot timer. Hide plays the Hide animation, and its
 * completion, or Hide itself when there is no such animation, calls HideCallback to close and
 * detach the popup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading;

namespace TELSALIA.Controls
{
    public class HUD : ContentControl
    {
        /// <summary>
        /// The constructor is private, so Default is the only instance.
        /// </summary>
        private HUD()
        {
            DefaultStyleKey = typeof(HUD);
        }

        private static HUD _default = new HUD();

        public static HUD Default { get { return _default; } }

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(HUD), new PropertyMetadata(null));

        private Image _image;

        private Popup ChildWindowPopup { get; set; }

        private HUDTypes _type;
        public HUDTypes Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;

                // Before the template is applied there is no image, so only the field is stored
                // and OnApplyTemplate loads the icon later.
                if (_image != null)
                {
                    BitmapImage source = null;

                    switch (_type)
                    {
                        case HUDTypes.Check:
                            source = new BitmapImage(new Uri("/TELSALIA.Controls;component/Assets/Images/hud.checkmark.png", UriKind.Relative));
                            break;

                        case HUDTypes.Error:
                            source = new BitmapImage(new Uri("/TELSALIA.Controls;component/Assets/Images/hud.error.png", UriKind.Relative));
                            break;

                        case HUDTypes.Message:
                            source = new BitmapImage(new Uri("/TELSALIA.Controls;component/Assets/Images/hud.message.png", UriKind.Relative));
                            break;

                        // Any other value falls back to the checkmark icon.
                        default:
                            source = new BitmapImage(new Uri("/TELSALIA.Controls;component/Assets/Images/hud.checkmark.png", UriKind.Relative));
                            break;
                    }

                    // None clears create options such as delayed creation.
                    source.CreateOptions = BitmapCreateOptions.None;

                    _image.Source = source;
                }
            }
        }

        public string Text
        {
            get
            {
                return (string)GetValue(TextProperty);
            }
            set
            {
                SetValue(TextProperty, value);
            }
        }

        /// <summary>
        /// Each Show replaces this field, and HideCallback runs it and clears it.
        /// </summary>
        public HUDCallback callback;

        private Timer timer;
        private int shows;
        private Storyboard showStoryboard, hideStoryboard;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _image = GetTemplateChild("Image") as Image;

            // Sets the stored Type again now that the image exists, so a value set before the
            // template was applied still shows its icon.
            Type = _type;

            var layoutRoot = GetTemplateChild("LayoutRoot") as FrameworkElement;

            if (layoutRoot != null)
            {
                showStoryboard = layoutRoot.Resources["Show"] as Storyboard;
                hideStoryboard = layoutRoot.Resources["Hide"] as Storyboard;

                if (hideStoryboard != null)
                {
                    // The end of the Hide animation is what closes the popup and runs the
                    // callback.
                    hideStoryboard.Completed += hideStoryboard_Completed;
                }

                if (showStoryboard != null)
                {
                    showStoryboard.Begin();
                }
            }
        }

        public void HideCallback()
        {
            if (ChildWindowPopup != null)
            {
                ChildWindowPopup.IsOpen = false;
                // Detaching the HUD and dropping the popup lets the next Show create a fresh popup
                // and attach the same instance again.
                ChildWindowPopup.Child = null;
                ChildWindowPopup = null;
            }

            if (callback != null)
            {
                // Cleared before running so each callback fires at most once per show, and a
                // callback that shows the HUD again keeps the new show's callback.
                HUDCallback done = callback;
                callback = null;
                done();
            }
        }

        public void Hide()
        {
            Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
            {
                if (hideStoryboard != null)
                {
                    hideStoryboard.Begin();
                }
                else
                {
                    HideCallback();
                }
            });
        }

        void hideStoryboard_Completed(object sender, EventArgs e)
        {
            HideCallback();
        }

        public void Show(HUDCallback callback)
        {
            Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
            {
                this.callback = callback;
                // When a popup is still open from an earlier show, it is reused, and the earlier
                // callback is replaced and never runs.
                if (ChildWindowPopup == null)
                {
                    ChildWindowPopup = new Popup();
                    try
                    {
                        ChildWindowPopup.Child = this;
                    }
                    catch (ArgumentException)
                    {
                        // An ArgumentException from setting the child is rethrown as
                        // InvalidOperationException.
                        throw new InvalidOperationException("The control is already shown.");
                    }
                }

                // Display the ChildWindow and begin the intro animation
                if (ChildWindowPopup != null && Application.Current.RootVisual != null)
                {
                    // Without a root visual the popup is not opened and no timer starts, so the
                    // HUD stays until Hide is called.
                    ChildWindowPopup.IsOpen = true;

                    // Period 0 makes the timer fire only once, two seconds after opening, and its
                    // callback runs off the UI thread.
                    // The show's number lets only the last show's timer hide the HUD.
                    timer = new Timer(TimerCallback, ++shows, 2000, 0);
                }

                if (showStoryboard != null)
                {
                    showStoryboard.Begin();
                }
            });
        }

        public void Show()
        {
            Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
            {
                // Runs the full show with no callback.
                Show(null);
            });
        }

        void TimerCallback(object state)
        {
            Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
            {
                // Example: two shows within two seconds set shows to 1 and then 2. The first
                // timer's state of 1 no longer matches, so only the second timer hides the HUD,
                // two seconds after the second show.
                if ((int)state != shows) return;
                timer = null;

                Hide();
            });
        }
    }
}
