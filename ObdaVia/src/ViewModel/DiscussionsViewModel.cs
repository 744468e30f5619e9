/*
 * Keeps the app's discussion list as an observable collection, with a ShareViewModel entry beside
 * the DiscussionViewModel items, and syncs it with a remote message service and a local file.
 * FetchMessage builds a request from the stored last remote id and the user's nickname, then
 * starts a web request with this object as the callback. WebRequestEnded parses the JSON reply
 * and, through the dispatcher, passes new messages to FetchNewMessages and then acknowledgements
 * to FetchAck. Each new message becomes a parameter dictionary for AddMessagesToDiscussions, which
 * finds or creates the discussion, adds the message, moves the discussion to the top and saves.
 * LoadDiscussions reads discussions.xml once until ReloadDiscussions resets it, and
 * SaveDiscussions rewrites that file from the current items.
 */
namespace ObdaVia.ViewModel
{
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Windows;
    using System.Windows.Threading;
    using System.Xml.Linq;
    using TELSALIA.Controls;
    using TELSALIA.Utilities;
    using GalaSoft.MvvmLight;
    using Microsoft.Devices;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using ObdaVia.Assets.AppResources;
    using ObdaVia.Model;
    using ObdaVia.Interface;

    /// <summary>
    /// Discussions ViewModel class.
    /// </summary>
    public class DiscussionsViewModel : ObservableCollection<ViewModelBase>, IRequestCallback
    {
        /// <summary>
        /// Loaded flag value.
        /// </summary>
        private bool loaded = false;

        /// <summary>
        /// Gets or sets fetch in progress.
        /// </summary>
        public bool FetchInProgress { get; set; }

        /// <summary>
        /// Initializes a new instance of the DiscussionsViewModel class.
        /// </summary>
        public DiscussionsViewModel()
        {
            // In design mode the list gets four sample discussions with ids "0" to "3" and a share
            // entry; at run time it stays empty until LoadDiscussions fills it.
            if (ViewModelBase.IsInDesignModeStatic)
            {
                // Create design time view models
                for (int iMessage = 0; iMessage < 4; iMessage++)
                {
                    Add(new DiscussionViewModel(iMessage.ToString()));
                }

                Add(new ShareViewModel());
            }
        }

        /// <summary>
        /// Fetch messages.
        /// </summary>
        public void FetchMessage()
        {
            // A fetch starts only when a nickname is set and no other fetch is pending;
            // FetchInProgress is cleared again in WebRequestEnded or in the catch below.
            if (ViewModelLocator.UserStatic.Nickname != null && !FetchInProgress)
            {
                try
                {
                    FetchInProgress = true;

                    Model.Service service = TM.Default.RemoteServices["fetch_messages"];
                    string strLastRemoteId = TM.Default.Settings.Get("lastremoteid");
                    // With no stored value the server is asked from id 0; a stored value that is
                    // not a number makes int.Parse throw, and the catch logs it and clears the
                    // flag.
                    int lastRemoteId = strLastRemoteId != null ? int.Parse(strLastRemoteId) : 0;

                    // Example: nickname "ann b" is escaped to "ann%20b", so the query ends
                    // "&USERNAME=ann%20b&LAST_MESSAGE_ID=42" when 42 is stored; the device id is
                    // added without escaping.
                    Uri uri = new Uri(service.Value + "?DEVICEID=" + TM.Default.DeviceId + "&USERNAME=" +
                        Uri.EscapeDataString(ViewModelLocator.UserStatic.Nickname) + "&LAST_MESSAGE_ID=" + lastRemoteId);
                    TM.Default.ShowProgressIndicator(ProgressTypes.IndeterminateTop, AppResources.ProgressSearching);
                    // This object is passed as the callback, so the reply comes back through
                    // WebRequestEnded.
                    TM.Default.BeginWebRequest(uri, this, false);
                }
                catch (Exception exception)
                {
                    Log.Show(Logs.Error, exception.Message);
                    FetchInProgress = false;
                }
            }
        }

        /// <summary>
        /// Web request called.
        /// It will call add messages to discussions if needed.
        /// </summary>
        /// <param name="uri">Using URI has value of web request.</param>
        /// <param name="stringContent">String with response.</param>
        public void WebRequestEnded(Uri uri, string stringContent)
        {
            // The flag is cleared before any check, so a new fetch can start even when the reply
            // is empty or cannot be parsed.
            FetchInProgress = false;
            TM.Default.HideProgressIndicator();

            // A null reply ends here without parsing or touching the list.
            if (stringContent == null)
            {
                // Notify that we have NO new message.
                return;
            }

            JsonSerializer serializer = new JsonSerializer();
            // A response that is not a JSON object, such as an array or an error page, is ignored.
            JObject o = null;
            try
            {
                o = serializer.Deserialize(new JsonTextReader(new StringReader(stringContent))) as JObject;
            }
            catch (JsonException exception)
            {
                Log.Show(Logs.Error, exception.Message);
            }

            if (o != null)
            {
                try
                {
                    // Only replies whose "operation" field equals "fetch_messages" are handled;
                    // any other reply is dropped without a log entry.
                    string operation = (string)o.SelectToken("operation");

                    if (operation == "fetch_messages")
                    {
                        // Got a response from server as result of fetch_messages operation.
                        // Dispatch the message to UI thread.
                        Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                        {
                            // Add new messages.
                            FetchNewMessages(o.SelectToken("new_messages"));

                            // Add ACK messages after new messages was added.
                            // We need to ensure that acknowlegde will be put to local message.
                            FetchAck(o.SelectToken("ack"));
                        });
                    }
                }
                catch (Exception exception)
                {
                    Log.Show(Logs.Error, exception.Message);
                }
            }
        }

        /// <summary>
        /// Fetch message acknowledgements.
        /// </summary>
        /// <param name="tokens">JSON object.</param>
        private void FetchAck(JToken tokens)
        {
            // An empty "ack" array does nothing, and AckReceived is not called for it.
            if (tokens.Count() > 0)
            {
                // Holds every uuid read so far, so the AckReceived call in the finally still gets
                // those read before an error.
                List<string> list = new List<string>();

                try
                {
                    foreach (JToken token in tokens)
                    {
                        string uuid = (string)token.SelectToken("uuid");
                        string date = (string)token.SelectToken("date");
                        list.Add(uuid);

                        // Set acknowledge date.
                        foreach (var obj in this)
                        {
                            if (obj is DiscussionViewModel)
                            {
                                // The date is read with en-US rules, taken as UTC when it names no
                                // zone, and turned into a file-time count; every
                                // DiscussionViewModel gets AckMessage with the same uuid and time.
                                long fileTimeDate = DateTime.Parse(date, new CultureInfo("en-US"),
                                    DateTimeStyles.AssumeUniversal).ToFileTimeUtc();
                                ((DiscussionViewModel)obj).AckMessage(uuid, fileTimeDate);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // An error stops the remaining acks, while those already applied stay in
                    // place.
                    Log.Show(Logs.Error, exception.Message);
                }
                finally
                {
                    // Propagate ACK to all devices.
                    TM.Default.AckReceived(list);
                }
            }
        }

        /// <summary>
        /// Fetch messages.
        /// </summary>
        /// <param name="tokens">JSON object.</param>
        private void FetchNewMessages(JToken tokens)
        {
            // An empty "new_messages" array skips the loop, the commit and the vibration.
            if (tokens.Count() > 0)
            {
                // The value left after the last processed message is passed to Commit in the
                // finally.
                int lastRemoteId = 0;

                try
                {
                    foreach (JToken token in tokens)
                    {
                        string groupId = (string)token.SelectToken("group_id");
                        string fromUser = (string)token.SelectToken("from_user");

                        string remoteId = (string)token.SelectToken("id");
                        string body = (string)token.SelectToken("body");
                        string uuid = (string)token.SelectToken("uuid");

                        // Track last Remote ID.
                        lastRemoteId = TM.Default.Settings.GetInt("lastremoteid", 0);

                        // Example: stored 40 and message id 37 keep 40, while id 45 stores 45, so
                        // the next FetchMessage asks from 45; an id that is not a number throws
                        // and ends the loop.
                        lastRemoteId = Math.Max(lastRemoteId, int.Parse(remoteId));
                        TM.Default.Settings.Set("lastremoteid", lastRemoteId.ToString());

                        // Add message to parameters.
                        Dictionary<string, object> parameters = new Dictionary<string, object>()
                        {
                            { "LOCAL_ID[]", new List<string>() { (TM.Default.LastLocalId++).ToString() } },
                            { "REMOTE_ID[]", new List<string>() { remoteId } },
                            { "UUID[]", new List<string>() { uuid } },
                            { "FROM_USER", fromUser },
                            { "BODY", body },
                            { "DATE", (string)token.SelectToken("date") }
                        };

                        // N:N chat
                        if (groupId != null)
                        {
                            // Group messages carry a "members" array, read here as plain strings.
                            List<string> members = new List<string>();

                            foreach (JToken memberToken in token.SelectToken("members"))
                            {
                                members.Add((string)memberToken);
                            }

                            parameters["GROUP_ID"] = groupId;
                            parameters["MEMBERS"] = members;
                        }

                        // Each message is sent on its own, with one-element lists under the "[]"
                        // keys, matching the index-based reads in AddMessagesToDiscussions.
                        AddMessagesToDiscussions(parameters);
                    }
                }
                catch (Exception exception)
                {
                    // An error logs and skips the remaining messages; those already added stay in
                    // the list.
                    Log.Show(Logs.Error, exception.Message);
                }
                finally
                {
                    // Commit parameters to do not repeat received messages.
                    TM.Default.Commit(lastRemoteId);

                    // End of synchronization vibration.
                    if (TM.Default.Settings.VibrationEnabled)
                    {
                        // The half-second vibration runs after the commit, even when the loop
                        // above failed, provided vibration is enabled in settings.
                        VibrateController.Default.Start(TimeSpan.FromSeconds(0.5));
                    }
                }
            }
        }

        /// <summary>
        /// Add message parameters to discussions.
        /// </summary>
        /// <param name="parameters">Parameters.</param>
        public void AddMessagesToDiscussions(Dictionary<string, object> parameters)
        {
            // All changes to the collection are queued through the dispatcher; the parameters may
            // hold several messages in parallel lists read by the same index.
            Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
            {
                try
                {
                    // Get destinations.
                    for (int iMessage = 0; iMessage < ((List<string>)(parameters["LOCAL_ID[]"])).Count; iMessage++)
                    {
                        // UUID[], and REMOTE_ID[] or TO[] when read, need at least as many entries
                        // as LOCAL_ID[], or the index throws and the remaining messages are
                        // skipped.
                        int localId = int.Parse(((List<string>)(parameters["LOCAL_ID[]"]))[iMessage]);
                        string uuid = ((List<string>)(parameters["UUID[]"]))[iMessage];
                        string pageName = "";
                        string discussionId = null;
                        string recipients = "";

                        // For a group the discussion id is GROUP_ID, and the title and recipients
                        // list every member except the user; members ann, me, bob with user "me"
                        // give title "ann, bob" and recipients "ann bob".
                        if (parameters.ContainsKey("GROUP_ID"))
                        {
                            discussionId = parameters["GROUP_ID"] as string;

                            foreach (string member in (List<string>)parameters["MEMBERS"])
                            {
                                if (member != ViewModelLocator.UserStatic.Nickname)
                                {
                                    if (pageName.Length > 0)
                                    {
                                        pageName += ", ";
                                    }

                                    if (recipients.Length > 0)
                                    {
                                        recipients += " ";
                                    }

                                    pageName += member;
                                    recipients += member;
                                }
                            }
                        }

                        int remoteId = 0;
                        string fromUser = parameters["FROM_USER"] as string;

                        // When REMOTE_ID[] is present its entry is read, and a sender other than
                        // the user names the pairwise discussion unless a group id was already
                        // set.
                        if (parameters.ContainsKey("REMOTE_ID[]"))
                        {
                            remoteId = int.Parse(((List<string>)(parameters["REMOTE_ID[]"]))[iMessage]);

                            // Given message uses pairwise chat.
                            if (discussionId == null && fromUser != ViewModelLocator.UserStatic.Nickname)
                            {
                                discussionId = fromUser;
                            }
                        }

                        string to = null;

                        // Presence of USERNAME, not TO[], decides whether TO[] is read; a
                        // recipient other than the user then names the pairwise discussion.
                        if (parameters.ContainsKey("USERNAME"))
                        {
                            to = ((List<string>)(parameters["TO[]"]))[iMessage];
                        
                            // Given message uses pairwise chat.
                            if (discussionId == null && to != ViewModelLocator.UserStatic.Nickname)
                            {
                                discussionId = to;
                            }
                        }

                        // Just to send message to self. For testing purposes.
                        if (discussionId == null)
                        {
                            discussionId = ViewModelLocator.UserStatic.Nickname;
                        }

                        // For pairwise chats the title is the discussion id, e.g. "ann" for a
                        // message from ann.
                        if (pageName.Length == 0)
                        {
                            pageName = discussionId;
                        }

                        if (recipients.Length == 0)
                        {
                            // Recipients fall back to the other party: the recipient if it is not
                            // the user, else the sender if it is not the user, else an empty
                            // string.
                            recipients = to != null && !to.Equals(ViewModelLocator.UserStatic.Nickname) ? to :
                                (fromUser != null && !fromUser.Equals(ViewModelLocator.UserStatic.Nickname) ? fromUser : "");
                        }

                        DiscussionViewModel discussion = null;

                        // Only the first discussion whose Id matches is used.
                        foreach (ViewModelBase element in
                            from element in this where element is DiscussionViewModel
                                where ((DiscussionViewModel)element).Id == discussionId
                            select element)
                        {
                            // Found a discussion with same name.
                            discussion = element as DiscussionViewModel;
                            break;
                        }

                        if (discussion == null)
                        {
                            // A new discussion gets its title here and joins the list only through
                            // the Insert below; an existing discussion keeps its title.
                            discussion = new DiscussionViewModel(discussionId)
                            {
                                PageName = pageName
                            };
                        }

                        // The recipients string is replaced on every message rather than merged
                        // with the old one.
                        discussion.Recipients = recipients;

                        // The recipient is appended only when it is another user and is not
                        // already a substring of the space-separated recipients.
                        if (to != null && !to.Equals(ViewModelLocator.UserStatic.Nickname) && !discussion.Recipients.Contains(to))
                        {
                            discussion.Recipients += " " + to;
                        }

                        if (fromUser != null && !fromUser.Equals(ViewModelLocator.UserStatic.Nickname) && !discussion.Recipients.Contains(fromUser))
                        {
                            discussion.Recipients += " " + fromUser;
                        }

                        // Messages without REMOTE_ID[] are added with remote id 0.
                        discussion.AddMessage(remoteId, localId, uuid, parameters);

                        // Removing and then inserting at index 0 moves the discussion to the top,
                        // so the most recently active discussion comes first.
                        if (Contains(discussion))
                        {
                            Remove(discussion);
                        }

                        // Insert in the begining.
                        Insert(0, discussion);

                        // Show HUD if we are not inside a discussion or discussion sender is not us.
                        if (fromUser == null || !fromUser.Equals(ViewModelLocator.UserStatic.Nickname))
                        {
                            // The new-message HUD shows only when the message has no sender or
                            // comes from someone else and the user has a different discussion
                            // open; with no discussion open nothing shows.
                            if (ViewModelLocator.MainStatic.Discussion != null && ViewModelLocator.MainStatic.Discussion != discussion)
                            {
                                Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                                {
                                    HUD.Default.Text = AppResources.HudNewMessage;
                                    HUD.Default.Type = HUDTypes.Message;
                                    HUD.Default.Show();
                                });
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Log.Show(Logs.Error, exception.Message);
                }
                finally
                {
                    // Saving in the finally writes the list once after the batch, including after
                    // an error partway, so messages added before it are kept on disk.
                    SaveDiscussions();
                }
            });
        }

        /// <summary>
        /// Load discussions.
        /// </summary>
        public void LoadDiscussions()
        {
            // Later calls do nothing until ReloadDiscussions clears the flag.
            if (!loaded)
            {
                // Set this value now or we will load discussions multiple times.
                loaded = true;

                try
                {
                    IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();

                    // With no file only the share entry is added, by the finally below.
                    if (isolatedStorage.FileExists("discussions.xml"))
                    {
                        using (Stream stream = isolatedStorage.OpenFile("discussions.xml", FileMode.Open, FileAccess.Read))
                        {
                            XDocument document = XDocument.Load(stream);

                            // Assuming that there is only one discussion entry with same name.
                            Queue<XElement> discussions = new Queue<XElement>();

                            // Discussions are sorted by "filetime" from oldest to newest, and each
                            // is inserted at index 0, so the newest ends up first; a missing or
                            // non-numeric attribute throws and stops loading.
                            foreach (var element in from element 
                                                        in document.Descendants("discussion") 
                                                    orderby long.Parse(element.Attribute("filetime").Value) 
                                                    select element)
                            {
                                // Add to queue discussion.
                                discussions.Enqueue(element);

                                // Insert in the list, this will enqueue sort inserted elements.
                                Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                                {
                                    // Each queued call takes the next element from the queue, so
                                    // the calls must run in the order they were queued to keep the
                                    // sort.
                                    Insert(0, new DiscussionViewModel(discussions.Dequeue()));
                                });
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Log.Show(Logs.Error, exception.Message);
                }
                finally
                {
                    // The share entry is appended even when loading fails, and because discussions
                    // are inserted at index 0 it stays after them.
                    Add(new ShareViewModel()); // At the begining so in sentence we can add other discussions.
                }
            }
        }

        /// <summary>
        /// Reload discussions.
        /// </summary>
        public void ReloadDiscussions()
        {
            // Clear also removes the share entry, which LoadDiscussions adds back.
            loaded = false;
            Clear();
            LoadDiscussions();
        }

        /// <summary>
        /// Save discussions.
        /// </summary>
        public void SaveDiscussions()
        {
            try
            {
                IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();

                // Only DiscussionViewModel items are written, each filling its own "discussion"
                // element through Save; the share entry is not stored.
                XElement discussions = new XElement("discussions", null);
                XDocument document = new XDocument(new XDeclaration("1.0", "utf-8", "yes"), discussions);
                
                foreach (ViewModelBase viewModel in this)
                {
                    if (viewModel is DiscussionViewModel)
                    {
                        DiscussionViewModel discussion = viewModel as DiscussionViewModel;
                        XElement discussionElement = new XElement("discussion", null);

                        discussion.Save(discussionElement);
                        discussions.Add(discussionElement);
                    }
                }

                // The old file is deleted and a new one is created, so the file always holds the
                // full current list.
                if (isolatedStorage.FileExists("discussions.xml"))
                {
                    isolatedStorage.DeleteFile("discussions.xml");
                }

                using (Stream stream = isolatedStorage.OpenFile("discussions.xml", FileMode.Create, FileAccess.Write))
                {
                    document.Save(stream);
                }
            }
            catch (Exception exception)
            {
                Log.Show(Logs.Error, exception.Message);
            }
        }

        /// <summary>
        /// Called when nickname change.
        /// </summary>
        /// <param name="oldNickname">Old nickname.</param>
        /// <param name="newNickname">New nickname.</param>
        public void NicknameChanged(string oldNickname, string newNickname)
        {
            // Each discussion updates the nickname in its own data, and the list is saved
            // afterwards so the file shows the new name.
            Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
            {
                foreach (ViewModelBase viewModel in this)
                {
                    if (viewModel is DiscussionViewModel)
                    {
                        ((DiscussionViewModel)viewModel).NicknameChanged(oldNickname, newNickname);
                    }
                }

                SaveDiscussions();
            });
        }
    }
}
