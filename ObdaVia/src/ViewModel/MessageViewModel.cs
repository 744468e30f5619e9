/*
 * Wraps one Message model and exposes what a chat bubble binds to: which side it sits on, a border
 * for unsent or sending state, an acknowledgement indicator, a local time string and attachments
 * parsed from the body. Setters write through to the wrapped model and also raise change
 * notifications for the computed properties that depend on them. At run time MessageCommand offers
 * a resend prompt for unsent messages and a delete prompt for sent ones. Either prompt acts on the
 * main discussion only if that discussion still holds this view model when the user answers.
 */
using System;
using System.Windows.Media;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using ObdaVia.Model;
using System.Collections.ObjectModel;
using System.Windows;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight.Command;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.GamerServices;
using ObdaVia.Assets.AppResources;

namespace ObdaVia.ViewModel {
    public class MessageViewModel : ViewModelBase {
        #region Properties

        /// <summary>
        /// Created in the constructor; every data property reads and writes through it, so it must
        /// exist before any property is touched.
        /// </summary>
        Message message;

        public int LocalId {
            get { return message.LocalId; }
            set {
                message.LocalId = value;
                RaisePropertyChanged("LocalId");
            }
        }

        public SolidColorBrush BorderBrush {
            get {
                // A new brush on each read: red for RemoteId -1 (not sent), orange for -2
                // (sending), transparent for anything else.
                return new SolidColorBrush(message.RemoteId == -1 ? Colors.Red : (message.RemoteId == -2 ? Colors.Orange:Colors.Transparent));
            }
        }

        public Thickness BorderThickness {
            get {
                // Any non-negative RemoteId or any nonzero AckFileTime removes the border. For
                // example, RemoteId -1 with AckFileTime 0 gives a 5-pixel red border, while
                // RemoteId -2 with a nonzero AckFileTime gives none.
                if (message.RemoteId >= 0 || message.AckFileTime != 0) return new Thickness(0);
                return new Thickness(5);
            }
        }

        /// <summary>
        /// -1 : Not sent
        /// -2 : sending
        /// 0 : sent
        /// >0 : with server id
        /// </summary>
        public int RemoteId {
            get { return message.RemoteId; }
            set {
                message.RemoteId = value;
                // BorderBrush and BorderThickness are computed from RemoteId, so they are raised
                // here as well.
                RaisePropertyChanged("RemoteId");
                RaisePropertyChanged("BorderBrush");
                RaisePropertyChanged("BorderThickness");
            }
        }

        public string Guid {
            get { return message.Guid; }
            set {
                message.Guid = value;
                RaisePropertyChanged("Guid");
            }
        }

        public string Body {
            // Each read re-parses the raw stored text with ParsedForAttachments; UnparsedBody
            // returns the stored text as is.
            get { return message.Body.ParsedForAttachments(); }
            // Attachments are rebuilt before the change is raised, so bindings see the new list.
            // The collection is replaced rather than refilled, so its change is raised too.
            set {
                message.Body = value;
                UpdateAttachments();
                RaisePropertyChanged("Attachments");
                RaisePropertyChanged("Body");
                RaisePropertyChanged("BodyVisibility");
            }
        }

        public string UnparsedBody {
            get { return message.Body; }
        }

        public Visibility BodyVisibility {
            get {
                // Tests the parsed text, not the raw body.
                if (Body.Length > 0) return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Replaced as a whole by UpdateAttachments each time Body is set; nothing else in this
        /// class assigns it, so it stays null until then.
        /// </summary>
        public ObservableCollection<AttachmentViewModel> Attachments {
            get;
            set;
        }

        public string From {
            get { return message.From; }
            set {
                message.From = value;
                // Re-decides the bubble side before raising From and Contact; the two visibility
                // setters raise their own notifications.
                UpdateLeftRightValues();
                RaisePropertyChanged("From");
                RaisePropertyChanged("Contact");
            }
        }

        public bool IsGroup {
            get { return message.IsGroup; }
            // Writes through without raising a change, so bindings to IsGroup or
            // NicknameVisibility are not refreshed by this setter.
            set { message.IsGroup = value; }
        }

        public Visibility NicknameVisibility {
            get {
                // Nicknames show only in group discussions and only on left-side bubbles.
                if (IsGroup) return LeftModeVisibility;
                return Visibility.Collapsed;
            }
        }

        void UpdateLeftRightValues() {
            // Messages whose sender resolves to the user's own contact go on the right, all others
            // on the left; the two flags are always set as a pair, so exactly one side is visible.
            if (Contact == ViewModelLocator.UserStatic) {
                RightModeVisibility = Visibility.Visible;
                LeftModeVisibility = Visibility.Collapsed;
            } else {
                RightModeVisibility = Visibility.Collapsed;
                LeftModeVisibility = Visibility.Visible;
            }
        }

        public ContactViewModel Contact {
            // Looked up again on every read from the shared contacts list by the From string;
            // nothing is cached.
            get { return ViewModelLocator.ContactsStatic.GetContact(From); }
        }

        public long FileTime {
            get { return message.FileTime; }
            set {
                message.FileTime = value;
                RaisePropertyChanged("FileTime");
                // Time is formatted from FileTime, so it is raised here too.
                RaisePropertyChanged("Time");
            }
        }

        public long AckFileTime {
            get { return message.AckFileTime; }
            set {
                message.AckFileTime = value;
                RaisePropertyChanged("AckFileTime");
                RaisePropertyChanged("AckVisibility");
                RaisePropertyChanged("BorderBrush");
                RaisePropertyChanged("BorderThickness");
            }
        }

        public Visibility AckVisibility {
            get {
                if (IsInDesignMode) return Visibility.Visible;
                // Only a positive ack time shows the indicator, while BorderThickness treats any
                // nonzero value as acknowledged.
                if (message.AckFileTime > 0) return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        public string Time {
            get {
                if (IsInDesignMode) {
                    return DateTime.Now.ToShortDateString();
                }
                // FileTime is read as a UTC Windows file time, counted in 100-nanosecond ticks
                // since 1601, and shown in local time.
                DateTime dt = DateTime.FromFileTimeUtc(FileTime).ToLocalTime();
                return dt.ToLongSmartString();
            }
        }

        Visibility _leftModeVisibility;
        public Visibility LeftModeVisibility {
            get {
                return _leftModeVisibility;
            }
            set {
                _leftModeVisibility = value;
                RaisePropertyChanged("LeftModeVisibility");
                RaisePropertyChanged("HorizontalAlignment");
            }
        }

        /// <summary>
        /// Starts Collapsed, while the left field starts at the enum default, Visible, so a bubble
        /// sits on the left until From is set.
        /// </summary>
        Visibility _rightModeVisibility = Visibility.Collapsed;
        public Visibility RightModeVisibility {
            get {
                return _rightModeVisibility;
            }
            set {
                _rightModeVisibility = value;
                RaisePropertyChanged("RightModeVisibility");
                RaisePropertyChanged("HorizontalAlignment");
            }
        }

        public HorizontalAlignment HorizontalAlignment {
            get {
                // Computed on each read; both visibility setters raise it because it depends on
                // the left flag.
                if (LeftModeVisibility == Visibility.Visible) return System.Windows.HorizontalAlignment.Left;
                return System.Windows.HorizontalAlignment.Right;
            }
        }

        public ImageSource Image {
            get {
                if (IsInDesignMode) {
                    return new System.Windows.Media.Imaging.BitmapImage(new Uri("/" + TM.AssemblyShortName + ";component/Assets/Images/face_left.png", UriKind.Relative));
                }
                // Taken from the contact looked up by From; design mode instead returns a bundled
                // placeholder image.
                return Contact.Image;
            }
        }

        public RelayCommand MessageCommand {
            get;
            private set;
        }

        #endregion
        #region Constructors

        public MessageViewModel()
        {
            // Created first because every setter called below writes into it.
            message = new Message();
            if (IsInDesignMode) {
                Body = "Lorem ipsum dolor sit amet, consectetuer adipiscing elit. Sed non risus. Suspendisse lectus tortor, dignissim sit amet, adipiscing nec, ultricies sed, dolor. Cras elementum ultrices diam. Maecenas ligula massa, varius a, semper congue, euismod non, mi.";
                From = "Sample Contact";
                RemoteId = 0;
                LeftModeVisibility = Visibility.Visible;
                RightModeVisibility = Visibility.Collapsed;
            } else {
                // The tap command exists only at run time. RemoteId -1 prompts to resend, 0 or
                // above prompts to delete, and -2 (sending) does nothing.
                MessageCommand = new RelayCommand(() => {
                    if (RemoteId == -1) {
                        AskToResend();
                    } else if (RemoteId >= 0) {
                        AskToDelete();
                    }
                });
                
            }
        }

        /// <summary>
        /// Shows a two-button box with Resend at index 0 and Cancel at index 1, and the callback
        /// maps the returned index to an action. Any exception thrown while showing the box is
        /// swallowed.
        /// </summary>
        private void AskToResend() {
            try {
                string title = ObdaVia.Assets.AppResources.AppResources.ResendMessageTitle;
                string message = ObdaVia.Assets.AppResources.AppResources.ResendMessageText;
                System.Collections.Generic.List<string> buttons = new System.Collections.Generic.List<string>();
                buttons.Add(ObdaVia.Assets.AppResources.AppResources.Resend);
                buttons.Add(ObdaVia.Assets.AppResources.AppResources.Cancel);
                int focus = 0;
                MessageBoxIcon icon = MessageBoxIcon.None;
                AsyncCallback onCallBack = (asyncResult) => {
                    int? ret = Guide.EndShowMessageBox(asyncResult);
                    if (ret != null) {
                        // The Contains check skips the action when this message has left the main
                        // discussion while the box was open.
                        if (ret.Value == 0 && ViewModelLocator.MainStatic.Discussion != null && ViewModelLocator.MainStatic.Discussion.MessagesViewModel.Contains(this)) {
                            // The property changes are queued to the UI dispatcher, and
                            // ResendMessage is called right after without waiting for them.
                            Deployment.Current.Dispatcher.SmartBeginInvoke(() => {
                                RemoteId = 0;
                                FileTime = DateTime.Now.ToFileTimeUtc();
                            });
                            ViewModelLocator.MainStatic.Discussion.ResendMessage(this);
                        }
                        // Choosing Cancel leads on to the delete prompt instead of just closing; a
                        // dismissed box returns null and nothing happens.
                        if (ret.Value == 1) {
                            AskToDelete();
                        }
                    }
                };
                Guide.BeginShowMessageBox(title, message, buttons, focus, icon, onCallBack, null);
            } catch (Exception) {
            } 
        }

        /// <summary>
        /// Same pattern as AskToResend: Delete at index 0 removes this message from the main
        /// discussion, passing false as the second argument, while Cancel or dismissal does
        /// nothing.
        /// </summary>
        private void AskToDelete() {
            try {
                string title = ObdaVia.Assets.AppResources.AppResources.DeleteMessageTitle;
                string message = ObdaVia.Assets.AppResources.AppResources.DeleteMessageText;
                System.Collections.Generic.List<string> buttons = new System.Collections.Generic.List<string>();
                buttons.Add(ObdaVia.Assets.AppResources.AppResources.Delete);
                buttons.Add(ObdaVia.Assets.AppResources.AppResources.Cancel);
                int focus = 0;
                MessageBoxIcon icon = MessageBoxIcon.None;
                AsyncCallback onCallBack = (asyncResult) => {
                    int? ret = Guide.EndShowMessageBox(asyncResult);
                    if (ret != null) {
                        if (ret.Value == 0 && ViewModelLocator.MainStatic.Discussion != null && ViewModelLocator.MainStatic.Discussion.MessagesViewModel.Contains(this)) {
                            ViewModelLocator.MainStatic.Discussion.DeleteMessage(this, false);
                        }
                    }
                };
                Guide.BeginShowMessageBox(title, message, buttons, focus, icon, onCallBack, null);
            } catch (Exception) {
            }
        }
        
        #endregion
        #region Methods

        public override void Cleanup()
        {
            base.Cleanup();
        }

        object attachmentSelectedItem;
        public object AttachmentSelectedItem {
            get { return attachmentSelectedItem; }
            set {
                attachmentSelectedItem = value;
                RaisePropertyChanged("AttachmentSelectedItem");
                // Selecting an attachment opens or downloads it, then resets the selection through
                // the property so the same item can be picked again; the nested call stops at this
                // null check.
                if (attachmentSelectedItem!=null) {
                    (attachmentSelectedItem as AttachmentViewModel).ShowOrDownload();
                    AttachmentSelectedItem = null;
                }
            }
        }

        void UpdateAttachments() {
            // Builds a fresh collection from the raw body, one AttachmentViewModel per name that
            // GetAttachments returns; it raises no change itself, so the Body setter raises
            // Attachments.
            Attachments = new ObservableCollection<AttachmentViewModel>();
            foreach (var item in message.Body.GetAttachments()) {
                Attachments.Add(new AttachmentViewModel { FileName = item });
            }
        }
        #endregion
    }
}
