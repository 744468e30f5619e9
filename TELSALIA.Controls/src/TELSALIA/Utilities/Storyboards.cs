using System;
using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace TELSALIA.Utilities
{
    public static class Storyboards
    {
        /// <summary>
        /// Begins the storyboard resource <paramref name="key"/> of the current page (or of the
        /// application) and runs the callback once when it completes. Without such a storyboard the
        /// callback runs at once.
        /// </summary>
        public static void Start(string key, Action callback)
        {
            Storyboard storyboard = null;

            var frame = Application.Current.RootVisual as PhoneApplicationFrame;
            var page = frame != null ? frame.Content as FrameworkElement : null;
            if (page != null && page.Resources.Contains(key))
                storyboard = page.Resources[key] as Storyboard;
            else if (Application.Current.Resources.Contains(key))
                storyboard = Application.Current.Resources[key] as Storyboard;

            if (storyboard == null)
            {
                if (callback != null)
                    callback();
                return;
            }

            if (callback != null)
            {
                EventHandler completed = null;
                completed = (sender, e) =>
                {
                    storyboard.Completed -= completed;
                    callback();
                };
                storyboard.Completed += completed;
            }

            storyboard.Begin();
        }
    }
}
