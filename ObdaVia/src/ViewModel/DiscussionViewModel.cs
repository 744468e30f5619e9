using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using Microsoft.Phone.Tasks;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;


using System.Windows.Threading;

using System.Linq;

using TELSALIA.Collections.ObjectModel;
using TELSALIA.Utilities;
using TELSALIA.Controls;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using ObdaVia.Interface;
using ObdaVia.Assets.AppResources;
using System.Net.NetworkInformation;
using System.Globalization;
using Microsoft.Xna.Framework.GamerServices;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace ObdaVia.ViewModel
{
    /// <summary>
    /// This class contains properties that a View can data bind to.
    /// <para>
    /// See http://www.galasoft.ch/mvvm/getstarted
    /// </para>
    /// </summary>
    public class DiscussionViewModel : EditorViewModel, ISendCallback, IRequestCallback
    {
        /// <summary>
        /// The <see cref="LastMessage" /> property's name.
        /// </summary>
        public const string LastMessagePropertyName = "LastMessage";

        /// <summary>
        /// Set just before the leave_group request starts; WebRequestEnded reads it to decide
        /// whether to navigate away and delete this discussion, then resets it.
        /// </summary>
        private bool _leaving = false;
        /// <summary>
        /// Set just before the add_to_group request starts; WebRequestEnded shows a done message on
        /// success while it is set, then resets it.
        /// </summary>
        private bool _adding = false;

        /// <summary>
        /// Holds the header fields; most properties below read and write straight through to it.
        /// </summary>
        ObdaVia.Model.Discussion discussion;
        /// <summary>
        /// Makes LoadMessages run only once until UnloadMessages resets it. AddMessage and
        /// AckMessage check it to decide whether the in-memory list must be updated as well as the
        /// file.
        /// </summary>
        bool messagesLoaded = false;
        /// <summary>
        /// Every kept message of the file, newest first. It is null before LoadMessages and after
        /// UnloadMessages, while MessagesViewModel holds only the pages shown so far.
        /// </summary>
        internal List<MessageViewModel> allMessagesViewModel;

        /// <summary>
        /// Raises a change notification on every set, even when the value does not change.
        /// </summary>
        public bool IsProgressVisible
        {
            get { return isProgressVisible; }
            set
            {
                isProgressVisible = value;
                RaisePropertyChanged("IsProgressVisible");
            }
        }
        bool isProgressVisible = false;

        /// <summary>
        /// The getter returns the stored text after ParsedForAttachments has handled its attachment
        /// markup. The setter stores the raw text and rebuilds LastAttachments from it.
        /// </summary>
        public string LastMessage
        {
            get
            {
                return discussion.Message.ParsedForAttachments();
            }
            set
            {
                discussion.Message = value;
                RaisePropertyChanged(LastMessagePropertyName);
                // LastAttachments is derived from the raw message, so it has to be rebuilt each
                // time the message changes.
                UpdateAttachments();
            }
        }
        public ObservableCollection<AttachmentViewModel> LastAttachments { get; set; }

        public string Id
        {
            get { return discussion.Id; }
        }
        /// <summary>
        /// The page title is the discussion title itself, so renaming the page renames the
        /// discussion.
        /// </summary>
        public override string PageName
        {
            get
            {
                return discussion.Title;
            }
            set
            {
                discussion.Title = value;
                RaisePropertyChanged("PageName");
            }
        }
        /// <summary>
        /// Holds a space-separated list of recipient nicknames. Its count decides whether the
        /// discussion is one-to-one or a group (see GroupId).
        /// </summary>
        public override string Recipients
        {
            get
            {
                return discussion.Recipients;
            }
            set
            {
                ContactImageChanged contactImageChanged = null;
                // The value is stored before any trimming. Each assignment in the loop below runs
                // this setter again, so leading spaces are removed through nested calls, and each
                // nested call also does the hookup and the notification.
                discussion.Recipients = value;

                while (Recipients[0] == ' ')
                    Recipients = Recipients.Substring(1);

                string[] parts = Recipients.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                // With exactly one recipient, the avatar is that contact's image. Handing the
                // contact a callback that raises Image makes the bound picture refresh when the
                // contact's picture changes.
                if (parts.Length == 1)
                {
                    ContactViewModel contactViewModel = ViewModelLocator.ContactsStatic.GetContact(parts[0]);
                    
                    if (contactImageChanged == null)
                    {
                        contactImageChanged = new ContactImageChanged(() =>
                        {
                            RaisePropertyChanged("Image");
                        });
                    }

                    // This is a plain assignment, so it replaces any callback that was set on that
                    // contact before.
                    contactViewModel.contactImageChanged = contactImageChanged;
                }

                RaisePropertyChanged("Recipients");
            }
        }
        /// <summary>
        /// Returns null for a single recipient and the discussion Id otherwise. For example,
        /// "alice" gives null and "alice bob" gives the Id. The value is sent as GROUP in requests
        /// and sets IsGroup on messages.
        /// </summary>
        public string GroupId
        {
            get
            {
                string[] parts = Recipients.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 1) return null;

                return discussion.Id;
            }
        }
        /// <summary>
        /// In design mode this returns a fixed face image. At runtime one recipient gives that
        /// contact's image and several give the multi-face image. Every read builds a new
        /// BitmapImage.
        /// </summary>
        public ImageSource Image
        {
            get
            {
                if (!IsInDesignMode)
                {
                    string[] parts = Recipients.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                    if (parts.Length == 1)
                        return ViewModelLocator.ContactsStatic.GetContact(parts[0]).Image;

                    return new BitmapImage(new Uri("/" + TM.AssemblyShortName + ";component/Assets/Images/face_multi.png", UriKind.Relative));
                }
                else
                    return new BitmapImage(new Uri("/" + TM.AssemblyShortName + ";component/Assets/Images/face_left.png", UriKind.Relative));
            }
        }
        /// <summary>
        /// FileTime is stored as a UTC file time and converted to local time before it is formatted
        /// for display.
        /// </summary>
        public string LastDate
        {
            get
            {
                DateTime date = DateTime.FromFileTimeUtc(discussion.FileTime).ToLocalTime();
                return date.ToShortSmartString();
            }
        }
        /// <summary>
        /// The unseen badge is shown only when at least one message has not been seen.
        /// </summary>
        public Visibility ToSeenVisibility
        {
            get
            {
                if (discussion.ToSeen > 0)
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Also raises ToSeenVisibility, because that property is computed from this value.
        /// </summary>
        public int ToSeen
        {
            get
            {
                return discussion.ToSeen;
            }
            set
            {
                discussion.ToSeen = value;
                RaisePropertyChanged("ToSeen");
                RaisePropertyChanged("ToSeenVisibility");
            }
        }

        /// <summary>
        /// The bound list holds message view models plus at most one trailing string, the "loaded X
        /// of Y" line that CompleteMessageList adds.
        /// </summary>
        ObservableCollection<object> messagesViewModel = new ObservableCollection<object>();
        public ObservableCollection<object> MessagesViewModel { get { return messagesViewModel; } }

        /// <summary>
        /// -1 means that nothing is selected.
        /// </summary>
        int messageSelectedIndex = -1;
        public int MessageSelectedIndex
        {
            get
            {
                return messageSelectedIndex;
            }
            set
            {
                messageSelectedIndex = value;
                RaisePropertyChanged("MessageSelectedIndex");

                // Selecting the trailing string works as a "load more" button. The selection is
                // reset through this same setter, and that nested call stops at the -1 check; then
                // the next page is added.
                if (messageSelectedIndex >= 0 && MessagesViewModel[messageSelectedIndex] is string)
                {
                    MessageSelectedIndex = -1;
                    CompleteMessageList();
                }                
            }
        }

        /// <summary>
        /// Initializes a new instance of the DiscussionViewModel class.
        /// </summary>
        public DiscussionViewModel(string id)
        {
            // The model starts with only its Id; in design mode it is filled with sample data and
            // its messages are loaded right away.
            discussion = new ObdaVia.Model.Discussion { Id = id };

            if (IsInDesignMode)
            {
                discussion.Title = "Sample Company";
                discussion.Message = "Lorem ipsum dolor sit amet, consectetuer adipiscing elit. Sed non risus. Suspendisse lectus tortor, dignissim sit amet, adipiscing nec, ultricies sed, dolor. Cras elementum ultrices diam. Maecenas ligula massa, varius a, semper congue, euismod non, mi.";
                discussion.FileTime = DateTime.Now.ToFileTimeUtc();
                discussion.Recipients = "SampleCompany";
                discussion.ToSeen = 1;

                LoadMessages();
            }
            else
            {
                // When the model has no file name, a new GUID becomes the file name, and an empty
                // messages root is written so later reads and AddMessage find a valid document.
                if (discussion.FileName == null)
                {
                    discussion.FileName = Guid.NewGuid().ToString();

                    try
                    {
                        IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication();

                        using (Stream stream = iso.OpenFile(discussion.FileName, FileMode.Create, FileAccess.Write))
                        {
                            XDocument document = new XDocument(
                                new XDeclaration("1.0", "utf-8", "yes"),
                                new XElement("messages"));

                            document.Save(stream);
                        }
                    }
                    catch (Exception ex)
                    { Log.Show(Logs.LOCAL_FAILURE, ex.Message); }
                }
            }
        }
        /// <summary>
        /// Rebuilds a discussion from an element written by Save. Every attribute must be present,
        /// and filetime and toseen must parse as numbers, or the constructor throws.
        /// </summary>
        public DiscussionViewModel(XElement xdiscussion)
        {
            discussion = new ObdaVia.Model.Discussion
            {
                Id = xdiscussion.Attribute("id").Value,
                FileTime = long.Parse(xdiscussion.Attribute("filetime").Value),
                Title = xdiscussion.Attribute("title").Value,
                Message = xdiscussion.Attribute("message").Value,
                FileName = xdiscussion.Attribute("filename").Value,
                ToSeen = int.Parse(xdiscussion.Attribute("toseen").Value)
            };
            // This goes through the Recipients setter, so trimming and the contact image hookup
            // run just as they do for a live change.
            Recipients = xdiscussion.Attribute("recipients").Value;

            // Called last because the attachments are derived from Message, which is set just
            // above.
            UpdateAttachments();
        }

        /// <summary>
        /// Rebuilds the attachment summary, runs the base cleanup, then unloads messages. The
        /// unload also unregisters every Messenger handler this instance registered.
        /// </summary>
        public override void Cleanup()
        {
            UpdateAttachments();

            base.Cleanup();

            UnloadMessages();
        }
        /// <summary>
        /// The existing collection is reused with Clear and Add, so views bound to LastAttachments
        /// keep the same instance and see item changes.
        /// </summary>
        public void UpdateAttachments()
        {
            if (LastAttachments == null)
                LastAttachments = new ObservableCollection<AttachmentViewModel>();
            else
                LastAttachments.Clear();

            List<string> items = discussion.Message.GetAttachments();

            foreach (string item in items)
                LastAttachments.Add(new AttachmentViewModel { FileName = item });
        }

        /// <summary>
        /// Writes the same attributes that the XElement constructor reads, so any rename must be
        /// made in both places.
        /// </summary>
        public void Save(XElement xdiscussion)
        {
            xdiscussion.SetAttributeValue("id", discussion.Id);
            xdiscussion.SetAttributeValue("filetime", discussion.FileTime);
            xdiscussion.SetAttributeValue("toseen", discussion.ToSeen);
            xdiscussion.SetAttributeValue("title", discussion.Title);
            xdiscussion.SetAttributeValue("message", discussion.Message);
            xdiscussion.SetAttributeValue("filename", discussion.FileName);
            xdiscussion.SetAttributeValue("recipients", discussion.Recipients);
        }

        /// <summary>
        /// Runs only once per load cycle. It fills allMessagesViewModel from the message file and
        /// registers the page's Messenger handlers.
        /// </summary>
        public void LoadMessages()
        {
            if (!messagesLoaded)
            {
                messagesLoaded = true;

                if (IsInDesignMode)
                {
                    // Design-time sample: one info entry, three empty messages and the placeholder
                    // string.
                    MessagesViewModel.Add(new InfoViewModel { Body = "Blablabla" });

                    for (int count = 0; count < 3; count++)
                        MessagesViewModel.Add(new MessageViewModel());

                    // At this point Count is 4, so the text is built from 4 and 3.
                    MessagesViewModel.Add(String.Format(AppResources.XMessagesTotalYLoaded, MessagesViewModel.Count, 3));
                    return;
                }
                else
                {
                    try
                    {
                        IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication();
                        XDocument document = null;
                        // Starts a fresh list, so a reload after UnloadMessages does not keep
                        // stale entries.
                        allMessagesViewModel = new List<MessageViewModel>();

                        // OpenOrCreate keeps a missing file from throwing here; an empty new file
                        // then fails in XDocument.Load and the error is logged.
                        using (Stream stream = iso.OpenFile(discussion.FileName, FileMode.OpenOrCreate, FileAccess.Read))
                        {
                            document = XDocument.Load(stream);

                            // Newest first. The filetime attribute is compared as text, which
                            // matches numeric order only when the values have the same number of
                            // digits.
                            foreach (XElement element in document.Descendants("message").OrderByDescending(element => element.Attribute("filetime").Value))
                            {
                                string body = element.Attribute("body").Value;
                                // Empty bodies are skipped and never become view models.
                                if (body.Length == 0)
                                    continue;

                                // A message is kept only if it has attachments or still has text
                                // after attachment markup and smileys are processed.
                                if (body.GetAttachments().Count > 0 || body.ParsedForAttachments().ReplaceSmileys().Length > 0)
                                {
                                    string from = element.Attribute("from").Value;
                                    // Entries without a valid ackfiletime attribute fall back to
                                    // 0, because the parse error is swallowed.
                                    long ackFileTime = 0;
                                    try
                                    {
                                        ackFileTime = long.Parse(element.Attribute("ackfiletime").Value);
                                    }
                                    catch (Exception) { }

                                    MessageViewModel messageViewModel = null;
                                    // A sender named "textmeinfo", in any letter case, becomes an
                                    // InfoViewModel; every other sender becomes a MessageViewModel
                                    // with the same fields.
                                    if (from.ToLower() == "textmeinfo")
                                    {
                                        // Messages from the current user's nickname are shown on
                                        // the right, and all others on the left.
                                        messageViewModel = new InfoViewModel
                                        {
                                            RemoteId = int.Parse(element.Attribute("remoteid").Value),
                                            LocalId = int.Parse(element.Attribute("localid").Value),
                                            Guid = element.Attribute("guid").Value,
                                            FileTime = long.Parse(element.Attribute("filetime").Value),
                                            Body = body,
                                            From = element.Attribute("from").Value,
                                            LeftModeVisibility = from.Equals(ViewModelLocator.UserStatic.Nickname) ? Visibility.Collapsed : Visibility.Visible,
                                            RightModeVisibility = from.Equals(ViewModelLocator.UserStatic.Nickname) ? Visibility.Visible : Visibility.Collapsed,
                                            AckFileTime = ackFileTime,
                                            IsGroup = GroupId != null
                                        };
                                    }
                                    else
                                    {
                                        messageViewModel = new MessageViewModel
                                        {
                                            RemoteId = int.Parse(element.Attribute("remoteid").Value),
                                            LocalId = int.Parse(element.Attribute("localid").Value),
                                            Guid = element.Attribute("guid").Value,
                                            FileTime = long.Parse(element.Attribute("filetime").Value),
                                            Body = body,
                                            From = element.Attribute("from").Value,
                                            LeftModeVisibility = from.Equals(ViewModelLocator.UserStatic.Nickname) ? Visibility.Collapsed : Visibility.Visible,
                                            RightModeVisibility = from.Equals(ViewModelLocator.UserStatic.Nickname) ? Visibility.Visible : Visibility.Collapsed,
                                            AckFileTime = ackFileTime,
                                            IsGroup = GroupId != null
                                        };
                                    }
                                    // Only the full list is filled here. Entries reach the bound
                                    // list through CompleteMessageList, which runs on
                                    // Discussion_Loaded while the bound list is empty or when the
                                    // placeholder is selected.
                                    allMessagesViewModel.Add(messageViewModel);
                                }
                            }
                        }

                        IsProgressVisible = false;
                    }
                    catch (Exception ex)
                    { Log.Show(Logs.LOCAL_FAILURE, ex.Message); }
                }

                // These handlers are registered once per load, under this instance. UnloadMessages
                // removes them all with Unregister(this), so each load has to be matched by an
                // unload.
                Messenger.Default.Register<object>(this, "Discussion_Loaded", (sender) =>
                {
                    // Fills the first page only when nothing is shown yet, so a repeated loaded
                    // signal does not add the page twice.
                    if (MessagesViewModel.Count == 0)
                        CompleteMessageList();
                });
                Messenger.Default.Register<object>(this, "DiscussionSend", (sender) =>
                {
                    // Sends the composed text with this instance as the callback, then empties the
                    // editor text and its attachments.
                    SendMessage(ProgressTypes.DeterminateTop, GroupId, this);
                    Message = "";
                    Attachments.Clear();
                });
                Messenger.Default.Register<object>(this, "DiscussionAttach", (sender) =>
                {
                    Attach();
                });
                // Deleting asks for confirmation first; button index 0 is Delete and index 1 is
                // Cancel.
                Messenger.Default.Register<object>(this, "DiscussionDelete", (sender) =>
                {
                    try
                    {
                        string title = AppResources.DeleteDiscussionTitle;
                        string message = AppResources.DeleteDiscussionText;
                        List<string> buttons = new List<string> { AppResources.Delete, AppResources.Cancel };
                        int selectedButton = 0;
                        MessageBoxIcon icon = MessageBoxIcon.None;

                        Guide.BeginShowMessageBox(
                            title,
                            message,
                            buttons,
                            selectedButton,
                            icon,
                            (IAsyncResult asyncResult) =>
                            {
                                int? returnValue = Guide.EndShowMessageBox(asyncResult);
                                // EndShowMessageBox returns null when the box is dismissed. Only
                                // 0, the Delete button, navigates back with a null Uri and then
                                // removes the discussion.
                                if (returnValue != null && returnValue == 0)
                                {
                                    Messenger.Default.Send<Uri>(null, "NavigationRequest");

                                    ViewModelLocator.MainStatic.DeleteDiscussion(this);
                                }
                            }, null);
                    }
                    catch (Exception)
                    { }
                });
                // Sets a callback on the contacts view model, then navigates to the contacts page.
                // The callback runs when a contact is picked there.
                Messenger.Default.Register<object>(this, "AddNewMember", (sender) =>
                {
                    ViewModelLocator.ContactsStatic.ContactSelected = delegate(ContactViewModel contact)
                    {
                        if (contact != null)
                        {
                            string[] recipients = Recipients.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            // A nickname that is already a recipient sends no request.
                            if (!recipients.Contains(contact.Nickname))
                            {
                                _adding = true;

                                Dictionary<string, object> parameters = new Dictionary<string, object>();
                                parameters["DEVICEID"] = TM.Default.DeviceId;
                                parameters["USERNAME"] = ViewModelLocator.UserStatic.Nickname;
                                parameters["GROUP"] = GroupId;
                                parameters["MEMBERS[]"] = new List<string> { contact.Nickname };

                                // The answer comes back to WebRequestEnded, where _adding chooses
                                // the success message.
                                TM.Default.BeginWebRequest(new Uri(TM.Default.RemoteServices["add_to_group"].Value), parameters, this, true, AppResources.Adding);
                            }
                        }
                    };
                    Messenger.Default.Send<Uri>(new Uri("/" + TM.AssemblyShortName + ";component/View/ContactsPage.xaml", UriKind.Relative), "NavigationRequest");
                });
                // Leaving a group asks for confirmation and then sends a request with the device
                // id, the escaped nickname and the group id in the query string.
                Messenger.Default.Register<object>(this, "LeaveTheGroup", (sender) =>
                {
                    try
                    {
                        string title = AppResources.LeaveTheGroupTitle;
                        string message = AppResources.LeaveTheGroupText;
                        List<string> buttons = new List<string> { AppResources.Leave, AppResources.Cancel };
                        int selectedButton = 0;
                        MessageBoxIcon icon = MessageBoxIcon.None;

                        Guide.BeginShowMessageBox(
                            title,
                            message,
                            buttons,
                            selectedButton,
                            icon,
                            (IAsyncResult asyncResult) =>
                            {
                                int? returnValue = Guide.EndShowMessageBox(asyncResult);
                                if (returnValue != null && returnValue == 0)
                                {
                                    _leaving = true;

                                    // WebRequestEnded sees _leaving set and, on success or an
                                    // empty answer, navigates back and deletes this discussion.
                                    TM.Default.BeginWebRequest(new Uri(TM.Default.RemoteServices["leave_group"].Value + "?DEVICEID=" + TM.Default.DeviceId + "&USERNAME=" + Uri.EscapeDataString(ViewModelLocator.UserStatic.Nickname) + "&GROUP=" + GroupId), this, true, AppResources.Leaving);
                                }
                            }, null);
                    }
                    catch (Exception)
                    { }
                }); 
            }
        }
        /// <summary>
        /// Adds up to 15 more messages to what is already shown and appends a "loaded X of Y"
        /// string while more remain.
        /// </summary>
        public void CompleteMessageList()
        {
            try
            {
                // The old placeholder is removed first, so the counts below include only messages.
                if (MessagesViewModel.Count > 0 && MessagesViewModel[MessagesViewModel.Count - 1] is string)
                    MessagesViewModel.RemoveAt(MessagesViewModel.Count - 1);

                // The new list starts with everything already shown. For example, with 15 shown
                // and 40 in total, indexes 15 to 29 are added, and since 30 is less than 40 a
                // string built from 40 and 30 is appended.
                List<object> automaticLoaded = new List<object>();
                foreach (object element in MessagesViewModel)
                    automaticLoaded.Add(element);

                int actualCount = automaticLoaded.Count;
                // The count of shown items is used as an index into the full list, which relies on
                // the shown items being its first entries, in the same order.
                for (int count = actualCount; count < allMessagesViewModel.Count; count++)
                {
                    if (count >= (actualCount + 15))
                        break;

                    automaticLoaded.Add(allMessagesViewModel[count]);
                }

                if (automaticLoaded.Count < allMessagesViewModel.Count)
                    automaticLoaded.Add(String.Format(AppResources.XMessagesTotalYLoaded, allMessagesViewModel.Count(), automaticLoaded.Count));

                // The combined list is given to a PumpList that targets the bound collection. Its
                // completion handler hides the progress indicator.
                PumpList<object> pumpList = new PumpList<object>(automaticLoaded) { Items = this.MessagesViewModel, Reverse = false };
                pumpList.OnPumpCompleted += delegate(object sender, EventArgs e)
                {
                    IsProgressVisible = false;
                    pumpList = null;
                };
                pumpList.StartPump();
            }
            catch (Exception ex)
            { Log.Show(Logs.LOCAL_FAILURE, ex.Message); }
        }
        /// <summary>
        /// Empties both lists, drops the full list and unregisters every Messenger handler of this
        /// instance, so the next LoadMessages rebuilds everything from the file.
        /// </summary>
        public void UnloadMessages()
        {
            MessagesViewModel.Clear();
            if (allMessagesViewModel != null)
            {
                allMessagesViewModel.Clear();
                allMessagesViewModel = null;
            }
            Messenger.Default.Unregister(this);
            messagesLoaded = false;
        }        
        /// <summary>
        /// Moves the message to the front of both lists as the newest, then sends it again with its
        /// original LocalId and Guid. The full list must be loaded.
        /// </summary>
        public void ResendMessage(MessageViewModel messageViewModel)
        {
            allMessagesViewModel.Remove(messageViewModel);
            allMessagesViewModel.Insert(0, messageViewModel);

            // The bound collection and header are changed on the UI dispatcher, while the send
            // below starts on the calling thread.
            Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
            {
                MessagesViewModel.Remove(messageViewModel);
                MessagesViewModel.Insert(0, messageViewModel);

                // The discussion header moves forward only when this message is newer than the
                // current last message; then the discussion index is saved.
                if (discussion.FileTime < messageViewModel.FileTime)
                {
                    discussion.FileTime = messageViewModel.FileTime;
                    RaisePropertyChanged("LastDate");
                    this.LastMessage = messageViewModel.Body;

                    ViewModelLocator.MainStatic.Discussions.SaveDiscussions();
                }

                // Rewrites the message file in the list's new order.
                SaveDiscussion();
                Messenger.Default.Send<object>(this, "NewMessage");
            });

            TM.Default.SendMessage(Recipients, messageViewModel.UnparsedBody, ProgressTypes.DeterminateTop, GroupId, messageViewModel.LocalId.ToString(), messageViewModel.Guid, this);
        }
        /// <summary>
        /// Loads the messages first so the full list exists, which also registers the Messenger
        /// handlers. Each message is then deleted with deletingAllMessages set, which skips the
        /// per-message UI work and file rewrites, and finally the file itself is removed.
        /// </summary>
        public void DeleteMessages()
        {
            IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication();

            LoadMessages();
            while (allMessagesViewModel != null && allMessagesViewModel.Count > 0)
                DeleteMessage(allMessagesViewModel[0], true);

            if (iso.FileExists(discussion.FileName))
                iso.DeleteFile(discussion.FileName);
        }
        /// <summary>
        /// Removes the message's attachment and thumbnail files, then removes it from the full
        /// list. For a single deletion it also updates the bound list, rewrites the file and
        /// repairs the discussion header.
        /// </summary>
        public void DeleteMessage(MessageViewModel message, bool deletingAllMessages)
        {
            IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication();

            foreach (AttachmentViewModel attachmentViewModel in message.Attachments)
            {
                if (iso.FileExists(attachmentViewModel.Path))
                    iso.DeleteFile(attachmentViewModel.Path);
                if (iso.FileExists(attachmentViewModel.ThumbFileName))
                    iso.DeleteFile(attachmentViewModel.ThumbFileName);
            }

            allMessagesViewModel.Remove(message);

            if (deletingAllMessages)
                return;

            Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
            {
                bool needReload = false;
                if (MessagesViewModel.Contains(message))
                {
                    // The first shown entry is the newest, so deleting it changes the discussion's
                    // last message and date.
                    needReload = MessagesViewModel.First() == message;

                    MessagesViewModel.Remove(message);
                }

                SaveDiscussion();

                if (needReload)
                {
                    // When messages remain, the next newest becomes the header, using UnparsedBody
                    // so LastMessage keeps the raw markup. When none remain, the whole discussion
                    // is deleted.
                    if (allMessagesViewModel.Count > 0)
                    {
                        message = allMessagesViewModel.First();
                        discussion.FileTime = message.FileTime;
                        RaisePropertyChanged("LastDate");
                        this.LastMessage = message.UnparsedBody;

                        ViewModelLocator.MainStatic.Discussions.SaveDiscussions();
                        ViewModelLocator.MainStatic.Discussions.ReloadDiscussions();
                    }
                    else
                        ViewModelLocator.MainStatic.DeleteDiscussion(this);
                }
            });
        }

        /// <summary>
        /// Rewrites the message file from allMessagesViewModel, so the list must be loaded. Only
        /// messages held in the list are written, which means entries that LoadMessages skipped are
        /// not kept in the new file.
        /// </summary>
        void SaveDiscussion()
        {
            try
            {
                IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication();

                XDocument document = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                    new XElement("messages"));

                XElement xmessage = null;
                foreach (MessageViewModel messageViewModel in allMessagesViewModel)
                {
                    xmessage = new XElement("message");
                    xmessage.SetAttributeValue("remoteid", messageViewModel.RemoteId);
                    xmessage.SetAttributeValue("localid", messageViewModel.LocalId);
                    xmessage.SetAttributeValue("guid", messageViewModel.Guid);
                    xmessage.SetAttributeValue("from", messageViewModel.From);
                    xmessage.SetAttributeValue("body", messageViewModel.UnparsedBody);
                    xmessage.SetAttributeValue("filetime", messageViewModel.FileTime);
                    xmessage.SetAttributeValue("ackfiletime", messageViewModel.AckFileTime);
                    document.Descendants("messages").First().Add(xmessage);
                }

                // The old file is deleted before Create writes the new document.
                if (iso.FileExists(discussion.FileName))
                    iso.DeleteFile(discussion.FileName);

                using (Stream stream = iso.OpenFile(discussion.FileName, FileMode.Create, FileAccess.Write))
                    document.Save(stream);
            }
            catch (Exception ex)
            { Log.Show(Logs.LOCAL_FAILURE, ex.Message); }
        }

        /// <summary>
        /// Records one message. FROM_USER and BODY are read from the parameters, and an optional
        /// DATE is parsed with en-US rules as UTC; without DATE the current time is used.
        /// </summary>
        public void AddMessage(int remoteId, int localId, string guid, Dictionary<string, object> parameters)
        {
            string nickname = parameters["FROM_USER"] as string;
            string body = (string)parameters["BODY"];

            long fileTime = DateTime.Now.ToFileTimeUtc();
            if (parameters.ContainsKey("DATE"))
                fileTime = DateTime.Parse((string)parameters["DATE"], new CultureInfo("en-US"), DateTimeStyles.AssumeUniversal).ToFileTimeUtc();

            // When the list is loaded, a message whose LocalId is already there only gets its
            // RemoteId updated. A new visible message is put first in both lists, and NewMessage
            // is sent.
            if (messagesLoaded)
            {
                MessageViewModel messageViewModel = null;
                foreach (MessageViewModel viewModel in allMessagesViewModel.Where(element => element.LocalId == localId))
                {
                    messageViewModel = viewModel;
                    if (messageViewModel != null)
                        break;
                }
                if (messageViewModel == null)
                {
                    if (body.GetAttachments().Count > 0 || body.ParsedForAttachments().ReplaceSmileys().Length > 0)
                    {
                        if (nickname.ToLower() == "textmeinfo")
                            messageViewModel = new InfoViewModel
                            {
                                RemoteId = remoteId,
                                LocalId = localId,
                                Guid = guid,
                                FileTime = fileTime,
                                Body = body,
                                IsGroup = GroupId != null,
                                From = nickname
                            };
                        else
                            messageViewModel = new MessageViewModel
                            {
                                RemoteId = remoteId,
                                LocalId = localId,
                                Guid = guid,
                                FileTime = fileTime,
                                Body = body,
                                IsGroup = GroupId != null,
                                From = nickname
                            };
                        allMessagesViewModel.Insert(0, messageViewModel);
                        MessagesViewModel.Insert(0, messageViewModel);

                        Messenger.Default.Send<object>(this, "NewMessage");
                    }
                }
                else
                    messageViewModel.RemoteId = remoteId;
            }

            // The file is updated whether or not the list is loaded. A message with a matching
            // localid only gets a new remoteid; otherwise a new element is appended. Nothing is
            // written if the file does not exist.
            try
            {
                IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication();

                if (iso.FileExists(discussion.FileName))
                {
                    XDocument document = null;
                    using (Stream stream = iso.OpenFile(discussion.FileName, FileMode.Open, FileAccess.Read))
                    {
                        document = XDocument.Load(stream);

                        XElement xmessage = null;
                        foreach (XElement element in document.Descendants("message").Where(element => element.Attribute("localid").Value.Equals(localId.ToString())))
                        {
                            xmessage = element;
                            break;
                        }
                        if (xmessage == null)
                        {
                            xmessage = new XElement("message");
                            xmessage.SetAttributeValue("remoteid", remoteId);
                            xmessage.SetAttributeValue("localid", localId);
                            xmessage.SetAttributeValue("guid", guid);
                            xmessage.SetAttributeValue("from", nickname);
                            xmessage.SetAttributeValue("body", body);
                            xmessage.SetAttributeValue("filetime", fileTime);
                            document.Descendants("messages").First().Add(xmessage);
                        }
                        else
                            xmessage.SetAttributeValue("remoteid", remoteId);
                    }
                    // Truncate reuses the same file name and replaces its content with the edited
                    // document.
                    using (Stream stream = iso.OpenFile(discussion.FileName, FileMode.Truncate, FileAccess.Write))
                        document.Save(stream);
                }
            }
            catch (Exception ex)
            { Log.Show(Logs.LOCAL_FAILURE, ex.Message); }

            // The unseen counter goes up only while the discussion's messages are not loaded and
            // the sender is not the current user.
            if (!messagesLoaded)
                if (nickname != ViewModelLocator.UserStatic.Nickname)
                    ToSeen++;

            // The header only moves forward in time, and only for a visible message. For example,
            // with a stored time of 100, a message at 150 updates LastDate and LastMessage, while
            // one at 90 leaves them unchanged.
            if (discussion.FileTime < fileTime)
            {
                if (body.GetAttachments().Count > 0 || body.ParsedForAttachments().ReplaceSmileys().Length > 0)
                {
                    discussion.FileTime = fileTime;
                    RaisePropertyChanged("LastDate");
                    this.LastMessage = body;
                }
            }
        }
        /// <summary>
        /// Stores the acknowledgement time on the message with this Guid, in memory when loaded and
        /// in the file. If no element in the file matches, nothing is written.
        /// </summary>
        public void AckMessage(string guid, long fileTime)
        {
            if (messagesLoaded)
            {
                MessageViewModel messageViewModel = null;
                foreach (MessageViewModel viewModel in allMessagesViewModel.Where(element => element.Guid == guid))
                {
                    messageViewModel = viewModel;
                    if (messageViewModel != null)
                    {
                        messageViewModel.AckFileTime = fileTime;
                        break;
                    }
                }
            }

            try
            {
                IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication();

                if (iso.FileExists(discussion.FileName))
                {
                    XDocument document = null;
                    using (Stream stream = iso.OpenFile(discussion.FileName, FileMode.Open, FileAccess.Read))
                    {
                        document = XDocument.Load(stream);

                        XElement xmessage = null;
                        foreach (XElement element in document.Descendants("message").Where(element => element.Attribute("guid").Value.Equals(guid)))
                        {
                            xmessage = element;
                            break;
                        }
                        if (xmessage != null)
                        {
                            xmessage.SetAttributeValue("ackfiletime", fileTime);
                        }
                        else return;
                    }
                    using (Stream stream = iso.OpenFile(discussion.FileName, FileMode.Truncate, FileAccess.Write))
                        document.Save(stream);
                }
            }
            catch (Exception ex)
            { Log.Show(Logs.LOCAL_FAILURE, ex.Message); }
        }
        /// <summary>
        /// Renames a sender in the message file. Loaded messages are unloaded first and reloaded
        /// afterwards, so the view models pick up the new From value and the left or right side it
        /// decides.
        /// </summary>
        public void NicknameChanged(string oldNickname, string newNickname)
        {
            bool messagesWereLoaded = messagesLoaded;
            if (messagesLoaded)
                UnloadMessages();

            try
            {
                IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication();

                if (iso.FileExists(discussion.FileName))
                {
                    XDocument document = null;
                    using (Stream stream = iso.OpenFile(discussion.FileName, FileMode.Open, FileAccess.Read))
                    {
                        document = XDocument.Load(stream);

                        foreach (XElement element in document.Descendants("message").Where(element => element.Attribute("from").Value.Equals(oldNickname)))
                            element.SetAttributeValue("from", newNickname);
                    }
                    using (Stream stream = iso.OpenFile(discussion.FileName, FileMode.Truncate, FileAccess.Write))
                        document.Save(stream);
                }
            }
            catch (Exception ex)
            { Log.Show(Logs.LOCAL_FAILURE, ex.Message); }

            if (messagesWereLoaded)
                LoadMessages();
        }

        /// <summary>
        /// Progress and completion both hand the send parameters to the discussions list, which
        /// records the message in the matching discussions.
        /// </summary>
        public void SendInProgress(Dictionary<string, object> parameters)
        {
            ViewModelLocator.MainStatic.Discussions.AddMessagesToDiscussions(parameters);
        }
        public void SendCallback(Dictionary<string, object> parameters, bool success)
        {
            ViewModelLocator.MainStatic.Discussions.AddMessagesToDiscussions(parameters);
        }
        /// <summary>
        /// Handles answers to the add_to_group and leave_group requests. Any path through this
        /// method clears both flags before it returns.
        /// </summary>
        public void WebRequestEnded(Uri uri, string stringContent)
        {
            // just leaves or add a mate
            if (stringContent == null)
            {
                // An empty answer while leaving still completes the leave, on the UI dispatcher.
                if (_leaving)
                    Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                    {
                        Messenger.Default.Send<Uri>(null, "NavigationRequest");
                        ViewModelLocator.MainStatic.DeleteDiscussion(this);
                    });

                _leaving = false;
                _adding = false;

                return;
            }


            JsonSerializer serializer = new JsonSerializer();
            JObject joResponse = null;
            try
            {
                joResponse = serializer.Deserialize(new JsonTextReader(new StringReader(stringContent))) as JObject;
            }
            catch (JsonException ex)
            { Log.Show(Logs.LOCAL_FAILURE, ex.Message); }
            // A body that is not a JSON object, such as an error page, has no error code: the
            // default case answers it as a server error, and the flags are reset.
            if (joResponse == null)
                joResponse = new JObject();


            try
            {
                // SelectToken gives null when error_code is missing, and null goes to the default
                // case.
                string errorCode = (string)joResponse.SelectToken("error_code");
                switch (errorCode)
                {
                    case "SUCCESS":
                        // On success, leaving navigates back and removes the discussion, and
                        // adding shows a check mark.
                        if (_leaving)
                            Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                            {
                                Messenger.Default.Send<Uri>(null, "NavigationRequest");
                                ViewModelLocator.MainStatic.DeleteDiscussion(this);
                            });

                        if (_adding)
                            Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                            {
                                HUD.Default.Text = AppResources.HudDone;
                                HUD.Default.Type = HUDTypes.Check;
                                HUD.Default.Show();
                            });

                        break;

                    case "USERNAME_ALREADY_TAKEN":
                        Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                        {
                            HUD.Default.Text = AppResources.ErrorUsernameAlreadyTaken;
                            HUD.Default.Type = HUDTypes.Error;
                            HUD.Default.Show();
                        });

                        break;

                    case "USERNAME_INVALID_FORMAT":
                        Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                        {
                            HUD.Default.Text = AppResources.ErrorUsernameInvalidFormat;
                            HUD.Default.Type = HUDTypes.Error;
                            HUD.Default.Show();
                        });

                        break;

                    default:
                        Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                        {
                            HUD.Default.Text = AppResources.ErrorServerError;
                            HUD.Default.Type = HUDTypes.Error;
                            HUD.Default.Show();
                        });
                        break;
                }
            }
            catch (Exception ex)
            { Log.Show(Logs.LOCAL_FAILURE, ex.Message); }
            finally
            {
                // Reset in finally, so a parse error or an unknown code still clears the flags for
                // the next request.
                _leaving = false;
                _adding = false;
            }
        }
    }
}
