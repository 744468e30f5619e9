// Stand-in for the phone OS services the app calls: tasks, licence, device properties, picture
// decoding, vibration, XNA message boxes and media library (Windows Phone runtime stand-in).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Microsoft.Phone
{
    /// <summary>
    /// These OS services end in the shared Device state. Choosers and message boxes wait there
    /// under Device.Gate until the other side answers through Choose or Respond. Mails, store pages
    /// and vibrations are only logged with Device.Show. The device id and the media library are
    /// files in the device folder.
    /// </summary>
    public static class PictureDecoder
    {
        public static WriteableBitmap DecodeJpeg(Stream source)
        {
            var bitmap = new WriteableBitmap(0, 0);
            bitmap.SetSource(source);
            return bitmap;
        }

        /// <summary>
        /// This stub ignores the size limits, whereas the phone scales the picture down to fit
        /// them.
        /// </summary>
        public static WriteableBitmap DecodeJpeg(Stream source, int maxPixelWidth, int maxPixelHeight) { return DecodeJpeg(source); }
    }
}

namespace Microsoft.Phone.Tasks
{
    public enum TaskResult { None, OK, Cancel }

    public class TaskEventArgs : EventArgs
    {
        public TaskResult TaskResult { get; set; }
        public Exception Error { get; set; }
    }

    public class PhotoResult : TaskEventArgs
    {
        public Stream ChosenPhoto { get; set; }
        public string OriginalFileName { get; set; }
    }

    public abstract class ChooserBase<T> where T : TaskEventArgs
    {
        public event EventHandler<T> Completed;
        internal void RaiseCompleted(T result) { Completed?.Invoke(this, result); }
        public abstract void Show();
    }

    /// <summary>The OS's photo chooser: the user gives an image file, or cancels.</summary>
    public sealed class PhotoChooserTask : ChooserBase<PhotoResult>
    {
        public bool ShowCamera { get; set; }
        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }

        public override void Show()
        {
            lock (Microsoft.Phone.Device.Gate) Microsoft.Phone.Device.PhotoChooser = this;
        }

        /// <summary>The user's answer: a file, or null to cancel.</summary>
        internal void Choose(string file)
        {
            lock (Microsoft.Phone.Device.Gate) Microsoft.Phone.Device.PhotoChooser = null;
            var result = file == null
                ? new PhotoResult { TaskResult = TaskResult.Cancel }
                : new PhotoResult { TaskResult = TaskResult.OK, ChosenPhoto = new MemoryStream(File.ReadAllBytes(file)), OriginalFileName = Path.GetFullPath(file) };
            Deployment.Current.Dispatcher.BeginInvoke(() => RaiseCompleted(result));
        }
    }

    public sealed class EmailComposeTask
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public void Show() { Microsoft.Phone.Device.Show("mail to: " + To + "\nsubject: " + Subject + "\n" + Body); }
    }

    public enum MarketplaceContentType { Applications = 1, Music = 2 }

    /// <summary>The store page is shown; nothing is bought.</summary>
    public sealed class MarketplaceDetailTask
    {
        public string ContentIdentifier { get; set; }
        public MarketplaceContentType ContentType { get; set; }
        public void Show() { Microsoft.Phone.Device.Show("store page: " + (ContentIdentifier ?? "this app")); }
    }
}

namespace Microsoft.Phone.Marketplace
{
    /// <summary>The store's licence: this app is never bought here, so it is always a trial.</summary>
    public sealed class LicenseInformation
    {
        public bool IsTrial() { return true; }
    }
}

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        /// <summary>"DeviceUniqueId" is fixed per device folder.</summary>
        public static bool TryGetValue(string propertyName, out object propertyValue)
        {
            propertyValue = null;
            // Only DeviceUniqueId is known here, whereas the phone also answers names such as
            // DeviceManufacturer, DeviceName and memory figures. The id is 20 random bytes kept in
            // the device folder, so it stays the same until that file is removed.
            if (propertyName != "DeviceUniqueId") return false;
            var file = Path.Combine(Microsoft.Phone.Device.Folder, "deviceid");
            lock (Microsoft.Phone.Device.Gate)
            {
                if (!File.Exists(file)) File.WriteAllBytes(file, RandomNumberGenerator.GetBytes(20));
                propertyValue = File.ReadAllBytes(file);
            }
            return true;
        }

        public static object GetValue(string propertyName)
        {
            if (!TryGetValue(propertyName, out var value)) throw new ArgumentOutOfRangeException(nameof(propertyName));
            return value;
        }
    }
}

namespace Microsoft.Devices
{
    public sealed class VibrateController
    {
        public static VibrateController Default { get; } = new VibrateController();
        public void Start(TimeSpan duration) { Microsoft.Phone.Device.Show("vibration " + duration.TotalMilliseconds + " ms"); }
        public void Stop() { }
    }
}

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon { None, Error, Warning, Alert }

    /// <summary>A message box the OS shows until the user answers a button or dismisses it.</summary>
    public sealed class MessageBoxRequest : IAsyncResult
    {
        internal string Title, Text;
        internal List<string> Buttons;
        internal AsyncCallback Callback;
        internal int? Answer;
        readonly ManualResetEvent done = new ManualResetEvent(false);

        public object AsyncState { get; internal set; }
        public WaitHandle AsyncWaitHandle { get { return done; } }
        public bool CompletedSynchronously { get { return false; } }
        public bool IsCompleted { get; private set; }

        /// <summary>The user's answer: a button index, or null for dismissed.</summary>
        internal void Respond(int? answer)
        {
            lock (Microsoft.Phone.Device.Gate) Microsoft.Phone.Device.MessageBox = null;
            Answer = answer;
            IsCompleted = true;
            done.Set();
            ThreadPool.QueueUserWorkItem(_ => Callback?.Invoke(this));
        }

        internal string Show() { return Title + "\n" + Text + "\n" + string.Join(" | ", Buttons.Select((b, i) => "[" + (i + 1) + "] " + b)); }
    }

    public static class Guide
    {
        public static bool IsVisible { get { lock (Microsoft.Phone.Device.Gate) return Microsoft.Phone.Device.MessageBox != null; } }

        public static IAsyncResult BeginShowMessageBox(string title, string text, IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            lock (Microsoft.Phone.Device.Gate)
            {
                if (Microsoft.Phone.Device.MessageBox != null) throw new InvalidOperationException("A message box is already shown.");
                // This stub ignores the focus button and the icon.
                return Microsoft.Phone.Device.MessageBox = new MessageBoxRequest { Title = title, Text = text, Buttons = buttons.ToList(), Callback = callback, AsyncState = state };
            }
        }

        public static int? EndShowMessageBox(IAsyncResult result)
        {
            var request = (MessageBoxRequest)result;
            request.AsyncWaitHandle.WaitOne();
            return request.Answer;
        }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    /// <summary>A picture of the device's media library (a file of its folder).</summary>
    public sealed class Picture
    {
        readonly string file;
        internal Picture(string file) { this.file = file; }
        public string Name { get { return Path.GetFileName(file); } }
        public DateTime Date { get { return File.GetLastWriteTime(file); } }
        public Stream GetImage() { return new MemoryStream(File.ReadAllBytes(file)); }
    }

    public sealed class PictureCollection : IEnumerable<Picture>
    {
        readonly string folder;
        internal PictureCollection(string folder) { this.folder = folder; }
        public int Count { get { return Directory.GetFiles(folder).Length; } }
        public IEnumerator<Picture> GetEnumerator() { return Directory.GetFiles(folder).OrderBy(f => f).Select(f => new Picture(f)).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class MediaLibrary : IDisposable
    {
        static string Folder { get { return Microsoft.Phone.Device.PathOf("MediaLibrary"); } }
        public PictureCollection Pictures { get { return new PictureCollection(Folder); } }

        public Picture SavePicture(string name, Stream source)
        {
            var file = Path.Combine(Folder, Path.GetFileName(name));
            using (var target = File.Create(file)) source.CopyTo(target);
            return new Picture(file);
        }

        public Picture SavePicture(string name, byte[] source) { return SavePicture(name, new MemoryStream(source)); }
        public void Dispose() { }
    }
}
