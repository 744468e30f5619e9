// Stand-in for Silverlight's media player: it holds the source and follows play/pause with its state
// events; nothing is decoded (Windows Phone runtime stand-in).
using System;
using System.IO;
using System.Windows.Media;

namespace System.Windows.Media
{
    public enum MediaElementState { Closed, Opening, Buffering, Playing, Paused, Stopped, Individualizing, AcquiringLicense }
}

namespace System.Windows.Controls
{
    public sealed class MediaElement : FrameworkElement
    {
        MediaElementState state = MediaElementState.Closed;
        Uri source;

        public Uri Source { get { return source; } set { source = value; Opened(); } }
        public bool AutoPlay { get; set; } = true;
        public TimeSpan Position { get; set; }
        public Stretch Stretch { get; set; }
        public MediaElementState CurrentState { get { return state; } }

        public event RoutedEventHandler CurrentStateChanged;
        public event RoutedEventHandler MediaOpened;
        public event EventHandler<ExceptionRoutedEventArgs> MediaFailed;

        public void SetSource(Stream stream)
        {
            if (stream == null || !stream.CanRead)
            {
                Dispatcher.BeginInvoke(() => MediaFailed?.Invoke(this, new ExceptionRoutedEventArgs { ErrorException = new InvalidOperationException("No media.") }));
                return;
            }
            Opened();
        }

        void Opened()
        {
            SetState(MediaElementState.Opening);
            Dispatcher.BeginInvoke(() =>
            {
                MediaOpened?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
                if (AutoPlay) Play(); else SetState(MediaElementState.Stopped);
            });
        }

        /// <summary>
        /// Play only sets the state; Position never moves, whereas Silverlight's MediaElement
        /// advances it as the media plays.
        /// </summary>
        public void Play() { SetState(MediaElementState.Playing); }
        public void Pause() { SetState(MediaElementState.Paused); }
        public void Stop() { Position = TimeSpan.Zero; SetState(MediaElementState.Stopped); }

        void SetState(MediaElementState value)
        {
            if (state == value) return;
            state = value;
            Dispatcher.BeginInvoke(() => CurrentStateChanged?.Invoke(this, new RoutedEventArgs { OriginalSource = this }));
        }
    }
}
