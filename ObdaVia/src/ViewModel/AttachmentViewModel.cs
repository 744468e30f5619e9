using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using TELSALIA.Controls;
using TELSALIA.Utilities;
using ObdaVia.Assets.AppResources;

namespace ObdaVia.ViewModel
{
    /// <summary>
    /// One attachment of a message, from its marker in the body (e.g. "[[Image:TM-1234.jpg]]").
    /// The file is downloaded into the isolated storage when first shown.
    /// </summary>
    public class AttachmentViewModel : ViewModelBase
    {
        private bool _downloading;

        /// <summary>
        /// The attachment marker.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// The attachment's name on the server and in the media library.
        /// </summary>
        public string Token
        {
            get { return GetToken(FileName); }
        }

        /// <summary>
        /// A "[[Movie:...]]" marker is a movie; anything else is an image.
        /// </summary>
        public AttachmentType Type
        {
            get
            {
                AttachmentType type;
                string kind = FileName != null && FileName.StartsWith("[[") && FileName.Contains(":")
                    ? FileName.Substring(2, FileName.IndexOf(':') - 2)
                    : "";
                return Enum.TryParse(kind, true, out type) ? type : AttachmentType.Image;
            }
        }

        /// <summary>
        /// The downloaded file in the isolated storage.
        /// </summary>
        public string Path
        {
            get { return "attachments/" + Token; }
        }

        public string ThumbFileName
        {
            get { return "attachments/thumbs/" + Token; }
        }

        /// <summary>
        /// The downloaded image, or null while it is not downloaded.
        /// </summary>
        public ImageSource Image
        {
            get
            {
                IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication();
                if (Type != AttachmentType.Image || !iso.FileExists(Path))
                    return null;

                var image = new BitmapImage();
                using (Stream stream = iso.OpenFile(Path, FileMode.Open, FileAccess.Read))
                    image.SetSource(stream);
                return image;
            }
        }

        /// <summary>
        /// The name inside a marker: "[[Image:TM-1234.jpg]]" gives "TM-1234.jpg". Text that is no
        /// marker is returned as it is.
        /// </summary>
        public static string GetToken(string attachment)
        {
            if (attachment == null)
                return null;

            string token = attachment;
            if (token.StartsWith("[[") && token.EndsWith("]]"))
                token = token.Substring(2, token.Length - 4);
            int colon = token.IndexOf(':');
            if (colon >= 0)
                token = token.Substring(colon + 1);

            return token;
        }

        /// <summary>
        /// Opens the movie file for the player.
        /// </summary>
        public Stream GetMovieSource()
        {
            return IsolatedStorageFile.GetUserStoreForApplication().OpenFile(Path, FileMode.Open, FileAccess.Read);
        }

        /// <summary>
        /// Shows the attachment on the image or movie page, downloading it first if needed. A
        /// download is committed to the server once stored.
        /// </summary>
        public void ShowOrDownload()
        {
            ViewModelLocator.MainStatic.SelectedAttachment = this;

            IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication();
            if (iso.FileExists(Path))
            {
                Show();
                return;
            }

            if (_downloading)
                return;
            _downloading = true;

            try
            {
                TM.Default.ShowProgressIndicator(ProgressTypes.IndeterminateTop, AppResources.ProgressDownloading);

                var token = Token;
                var request = WebRequest.Create(new Uri(TM.Default.Urls["attachments"] + token)) as HttpWebRequest;
                request.BeginGetResponse(asyncResult =>
                {
                    try
                    {
                        if (!iso.DirectoryExists("attachments"))
                            iso.CreateDirectory("attachments");

                        // Written under a temporary name first, so a broken download never counts
                        // as downloaded.
                        string part = Path + ".part";
                        using (WebResponse response = request.EndGetResponse(asyncResult))
                        using (Stream stream = response.GetResponseStream())
                        using (Stream file = iso.OpenFile(part, FileMode.Create, FileAccess.Write))
                            stream.CopyTo(file);
                        iso.MoveFile(part, Path);

                        TM.Default.CommitAttachment(token);
                        Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                        {
                            RaisePropertyChanged("Image");
                            Show();
                        });
                    }
                    catch (Exception e)
                    {
                        Log.Show(Logs.Exception, e.Message);
                        Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                        {
                            HUD.Default.Type = HUDTypes.Error;
                            HUD.Default.Text = AppResources.ErrorServerError;
                            HUD.Default.Show();
                        });
                    }
                    finally
                    {
                        _downloading = false;
                        TM.Default.HideProgressIndicator();
                    }
                }, null);
            }
            catch (Exception e)
            {
                _downloading = false;
                TM.Default.HideProgressIndicator();
                Log.Show(Logs.Exception, e.Message);
            }
        }

        void Show()
        {
            string page = Type == AttachmentType.Movie ? "MoviePage.xaml" : "ImagePage.xaml";
            Messenger.Default.Send(new Uri("/" + TM.AssemblyShortName + ";component/View/" + page, UriKind.Relative), "NavigationRequest");
        }
    }
}
