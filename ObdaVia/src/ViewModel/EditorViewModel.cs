/*
 * Base view model for message editing. It holds the recipients, the message text and the image
 * attachments, and it turns them into a send. SendMessage snapshots the draft and runs a
 * background worker. The worker saves each image as a JPEG to the media library on the UI
 * dispatcher and prefixes the text with an image marker for each one. It then hands recipients,
 * text, progress type, group id and callback to TM.Default.SendMessage on the dispatcher. Attach
 * adds chosen photos to the attachments.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Command;
using TELSALIA.Controls;
using TELSALIA.Utilities;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Media;
using ObdaVia.Assets.AppResources;
using System.Threading;

namespace ObdaVia.ViewModel
{
    public class EditorViewModel : ObdaViaViewModelBase
    {
        #region Properties

        private string recipients;
        public virtual string Recipients
        {
            get
            {
                return recipients;
            }
            set
            {
                recipients = value;
                RaisePropertyChanged("Recipients");
            }
        }

        private string message;
        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
                RaisePropertyChanged("Message");
            }
        }

        ObservableCollection<BitmapSource> attachments = new ObservableCollection<BitmapSource>();

        public ObservableCollection<BitmapSource> Attachments
        {
            get
            {
                return attachments;
            }
        }

        /// <summary>
        /// -1 means no attachment is selected.
        /// </summary>
        int attachmentsSelectedIndex = -1;

        public int AttachmentsSelectedIndex
        {
            get
            {
                return attachmentsSelectedIndex;
            }
            set
            {
                attachmentsSelectedIndex = value;
                RaisePropertyChanged("AttachmentsSelectedIndex");
                // Selecting an attachment removes it from the list, and the index is then set back
                // to -1. That nested set fails the check below, which ends the recursion, so
                // selection acts as a delete gesture.
                if (attachmentsSelectedIndex >= 0)
                {
                    Attachments.RemoveAt(attachmentsSelectedIndex);

                    AttachmentsSelectedIndex = -1;
                }
            }
        }

        #endregion

        #region Methods

        public void SendMessage(ProgressTypes progressType, string groupId, Interface.ISendCallback sender)
        {
            TM.Default.ShowProgressIndicator(progressType, AppResources.ProgressSending);

            var worker = new System.ComponentModel.BackgroundWorker();

            // Copies the draft on the calling thread, so edits made while the worker runs do not
            // change what is sent.
            var attachments = Attachments.ToList();
            var message = Message;
            var recipients = Recipients;

            worker.DoWork += (se, ev) =>
            {
                Thread.Sleep(100);

                string attachmentsString = "";
                foreach (var image in attachments)
                {
                    try
                    {
                        // A new GUID per image gives each saved picture a distinct name, and the
                        // same name goes into the marker that is placed in the text.
                        var name = "TM-" + Guid.NewGuid() + ".jpg";
                        var attachmentString = "[[Image:" + name + "]]";
                        // The WriteableBitmap is built from the UI-bound BitmapSource, and the
                        // JPEG is encoded inside this dispatcher call rather than on the worker
                        // thread.
                        Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                            {
                                var bitmap = new WriteableBitmap(image);
                                using (var ms = new MemoryStream())
                                {
                                    try
                                    {
                                        // Encodes at full size with orientation 0 and quality 100.
                                        bitmap.SaveJpeg(ms, bitmap.PixelWidth, bitmap.PixelHeight, 0, 100);
                                        ms.Flush();
                                        ms.Seek(0, SeekOrigin.Begin);
                                        var library = new MediaLibrary();
                                        library.SavePicture(AttachmentViewModel.GetToken(attachmentString), ms);
                                    }
                                    catch (Exception ee)
                                    {
                                        Log.Show(Logs.Error, ee.Message);
                                    }
                                }
                            });
                        // Each marker is prepended, so the order is reversed. Attachments A then B
                        // give "[[Image:B]][[Image:A]]".
                        attachmentsString = attachmentString + attachmentsString;
                    }
                    catch (Exception e)
                    {
                        Log.Show(Logs.Error, e.Message);
                    }
                }

                // The final send is issued on the dispatcher after every save in the loop has been
                // handed to it.
                Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                {
                    if (attachmentsString.Length > 0)
                    {
                        // Markers and text are joined by a newline. With no attachments, the text
                        // is sent unchanged.
                        message = attachmentsString + "\n" + message;
                    }
                    TM.Default.SendMessage(recipients, message, progressType, groupId, sender);
                });
            };

            worker.RunWorkerAsync();
        }

        public void SendMessage(ProgressTypes progressType, Interface.ISendCallback sender)
        {
            // Sends without a group id.
            SendMessage(progressType, null, sender);
        }

        public void Attach()
        {
            var photoChooserTask = new PhotoChooserTask();
            photoChooserTask.ShowCamera = true;
            photoChooserTask.Completed += (se, ev) =>
            {
                // A photo is added only when the main application title is non-empty and the
                // chooser returned a file name. The file name is null when the user cancels.
                if (ViewModelLocator.MainStatic.ApplicationTitle.Length > 0)
                {
                    if (ev.OriginalFileName != null)
                    {
                        attachments.Add(new BitmapImage(new Uri(ev.OriginalFileName)));
                    }
                }
            };
            // An exception from Show is logged and not passed to the caller.
            try
            {
                photoChooserTask.Show();
            }
            catch (Exception e)
            {
                Log.Show(Logs.Error, e.Message);
            }
        }

        #endregion

    }
}
