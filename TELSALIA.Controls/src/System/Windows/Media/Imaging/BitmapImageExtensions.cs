using System.IO;
using System.Net;

namespace System.Windows.Media.Imaging
{
    public static class BitmapImageExtensions
    {
        /// <summary>
        /// Raised on the UI thread each time a LoadAsync ends, with the image as sender. NewValue is
        /// the loaded uri, or null for a stream or a failed load.
        /// </summary>
        public static event EventHandler<RoutedPropertyChangedEventArgs<Uri>> LoadAsyncCompleted;

        /// <summary>
        /// Loads the image from a web uri in the background, or from a resource or file uri.
        /// </summary>
        public static void LoadAsync(this BitmapImage image, Uri uri)
        {
            if (uri.IsAbsoluteUri && (uri.Scheme == "http" || uri.Scheme == "https"))
            {
                WebRequest request = WebRequest.Create(uri);
                request.BeginGetResponse(asyncResult =>
                {
                    byte[] bytes = null;
                    try
                    {
                        using (WebResponse response = request.EndGetResponse(asyncResult))
                        using (Stream stream = response.GetResponseStream())
                        using (var memory = new MemoryStream())
                        {
                            stream.CopyTo(memory);
                            bytes = memory.ToArray();
                        }
                    }
                    catch (Exception)
                    {
                    }

                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        // A failed download leaves the image as it was.
                        if (bytes != null && bytes.Length > 0)
                        {
                            image.SetSource(new MemoryStream(bytes));
                            RaiseCompleted(image, uri);
                        }
                        else
                            RaiseCompleted(image, null);
                    });
                }, null);
            }
            else
            {
                Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                {
                    image.UriSource = uri;
                    RaiseCompleted(image, uri);
                });
            }
        }

        /// <summary>
        /// Loads the image from the stream and closes it.
        /// </summary>
        public static void LoadAsync(this BitmapImage image, Stream stream)
        {
            Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
            {
                using (stream)
                    image.SetSource(stream);
                RaiseCompleted(image, null);
            });
        }

        static void RaiseCompleted(BitmapImage image, Uri uri)
        {
            var handler = LoadAsyncCompleted;
            if (handler != null)
                handler(image, new RoutedPropertyChangedEventArgs<Uri>(null, uri));
        }
    }
}
