// Stand-in for the push notification channel: a local HTTP listener whose URI is the channel's; a POST
// to it raises the raw or the toast event (Windows Phone runtime stand-in).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Microsoft.Phone.Notification
{
    /// <summary>
    /// Each channel opens a local HTTP listener on a free loopback port and registers by name in a
    /// static table that Find and Describe read. A POST to the channel's URI is answered with 200,
    /// then raised as a toast event when its X-WindowsPhone-Target header is toast, and otherwise
    /// as a raw notification carrying the body and headers.
    /// </summary>
    public enum ChannelErrorType { Unknown, ChannelOpenFailed, PayloadFormatError, MessageBadContent, NotificationRateTooHigh, PowerLevelChanged }

    public class NotificationChannelUriEventArgs : EventArgs { public Uri ChannelUri { get; internal set; } }
    public class NotificationChannelErrorEventArgs : EventArgs { public ChannelErrorType ErrorType { get; internal set; } public string Message { get; internal set; } }
    public class NotificationEventArgs : EventArgs { public IDictionary<string, string> Collection { get; internal set; } }

    public class HttpNotification
    {
        public Stream Body { get; internal set; }
        public WebHeaderCollection Headers { get; internal set; }
    }

    public class HttpNotificationEventArgs : EventArgs { public HttpNotification Notification { get; internal set; } }

    public class HttpNotificationChannel : IDisposable
    {
        static readonly Dictionary<string, HttpNotificationChannel> open = new Dictionary<string, HttpNotificationChannel>();
        HttpListener listener;

        public HttpNotificationChannel(string channelName)
        {
            if (!Microsoft.Phone.Device.PushAvailable) throw new InvalidOperationException("The push notification service is not available.");
            ChannelName = channelName;
        }

        public HttpNotificationChannel(string channelName, string serviceName) : this(channelName) { }

        public string ChannelName { get; private set; }
        public Uri ChannelUri { get; private set; }
        public bool IsShellToastBound { get; private set; }
        public bool IsShellTileBound { get; private set; }

        public event EventHandler<NotificationChannelUriEventArgs> ChannelUriUpdated;
        public event EventHandler<HttpNotificationEventArgs> HttpNotificationReceived;
        public event EventHandler<NotificationEventArgs> ShellToastNotificationReceived;
        public event EventHandler<NotificationChannelErrorEventArgs> ErrorOccurred;

        /// <summary>The open channels, as the phone's settings would list them.</summary>
        internal static string Describe()
        {
            lock (open) return string.Concat(open.Values.Select(c => "push channel " + c.ChannelName + ": toast " + (c.IsShellToastBound ? "bound" : "unbound") + ", tile " + (c.IsShellTileBound ? "bound" : "unbound") + "\n"));
        }

        public static HttpNotificationChannel Find(string channelName)
        {
            lock (open) return open.TryGetValue(channelName, out var channel) ? channel : null;
        }

        public void Open()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var prefix = "http://127.0.0.1:" + port + "/" + ChannelName + "/";
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            lock (open) open[ChannelName] = this;
            Task.Run(Listen);
            // The push service answers with the channel's URI later, as on the phone.
            Task.Run(() =>
            {
                ChannelUri = new Uri(prefix);
                ChannelUriUpdated?.Invoke(this, new NotificationChannelUriEventArgs { ChannelUri = ChannelUri });
            });
        }

        async Task Listen()
        {
            while (listener != null && listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                var headers = new WebHeaderCollection();
                foreach (string key in context.Request.Headers) headers[key] = context.Request.Headers[key];
                context.Response.StatusCode = 200;
                context.Response.Close();
                body.Position = 0;
                if (context.Request.Headers["X-WindowsPhone-Target"] == "toast")
                {
                    var text = new StreamReader(body).ReadToEnd();
                    // In this stub the whole request body becomes wp:Text1, whereas the phone
                    // parses the toast XML into wp:Text1, wp:Text2 and wp:Param.
                    ShellToastNotificationReceived?.Invoke(this, new NotificationEventArgs { Collection = new Dictionary<string, string> { { "wp:Text1", text } } });
                }
                else
                {
                    HttpNotificationReceived?.Invoke(this, new HttpNotificationEventArgs { Notification = new HttpNotification { Body = body, Headers = headers } });
                }
            }
        }

        public void BindToShellToast() { IsShellToastBound = true; }
        public void UnbindToShellToast() { IsShellToastBound = false; }
        public void BindToShellTile() { IsShellTileBound = true; }
        /// <summary>
        /// This stub ignores the list of base URIs, which the phone uses to limit where remote tile
        /// images may come from.
        /// </summary>
        public void BindToShellTile(System.Collections.ObjectModel.Collection<Uri> baseUri) { IsShellTileBound = true; }
        public void UnbindToShellTile() { IsShellTileBound = false; }

        public void Close()
        {
            lock (open) open.Remove(ChannelName);
            var l = listener;
            listener = null;
            l?.Close();
        }

        public void Dispose() { Close(); }
    }
}
