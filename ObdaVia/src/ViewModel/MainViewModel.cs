/*
 * Main page view model. It owns the discussions list and the open discussion, exposes settings
 * toggles, logs and the version, and routes page actions through messenger tokens. Actions that
 * need an account redirect to the register page while no nickname is set. Discussions reach the
 * list through one of two paths: Main_Loaded pumps stored discussions into the list in steps, and
 * Load replaces the list outright. Whichever runs first sets the loaded flag, and that blocks the
 * other path. Save writes the open discussion, message and attachment to settings, and Load reads
 * them back once and then deletes those keys.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using TELSALIA.Collections.ObjectModel;
using TELSALIA.Utilities;
using Microsoft.Phone.Tasks;
using ObdaVia.Assets.AppResources;
using System.Reflection;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Xna.Framework.Media;

namespace ObdaVia.ViewModel
{
    public class MainViewModel : ObdaViaViewModelBase
    {
        public override string PageName
        {
            get
            {
                return AppResources.MessagesPageTitle;
            }
        }

        public DiscussionsViewModel Discussions { get; set; }
        private bool isProgressVisible;
        /// <summary>
        /// Set by the first Main_Loaded or Load, so the discussions are loaded into the list only
        /// once.
        /// </summary>
        private bool loaded;

        public bool IsProgressVisible
        {
            get
            {
                return isProgressVisible;
            }
            set
            {
                isProgressVisible = value;
                RaisePropertyChanged("IsProgressVisible");
            }
        }

        #region Properties

        private DiscussionViewModel discussion;
        public DiscussionViewModel Discussion
        {
            get
            {
                return discussion;
            }
            set
            {
                // On a real change, the previous discussion is cleaned up and the new one loads
                // its messages. A non-zero ToSeen count is reset to 0 and the list is saved.
                if (discussion != value)
                {
                    if (discussion != null)
                        discussion.Cleanup();

                    discussion = value;
                    if (discussion != null)
                    {
                        discussion.LoadMessages();
                        if (discussion.ToSeen != 0)
                        {
                            discussion.ToSeen = 0;
                            Discussions.SaveDiscussions();
                        }
                    }

                    RaisePropertyChanged("Discussion");
                }
            }
        }

        public AttachmentViewModel SelectedAttachment { get; set; }

        private object selectedItem;
        public object SelectedItem
        {
            get
            {
                return selectedItem;
            }
            set
            {
                selectedItem = value;
                RaisePropertyChanged("SelectedItem");
                if (selectedItem != null)
                {
                    // A discussion item opens the discussion page, with "?groupid=" plus the id
                    // appended when GroupId is set. A share item runs its share action.
                    if (selectedItem is DiscussionViewModel)
                    {
                        Discussion = (DiscussionViewModel)selectedItem;
                        Messenger.Default.Send(new Uri("/" + TM.AssemblyShortName + ";component/View/DiscussionPage.xaml" + (discussion.GroupId != null ? "?groupid=" + discussion.GroupId : ""), UriKind.Relative), "NavigationRequest");
                    }
                    if (selectedItem is ShareViewModel)
                    {
                        ((ShareViewModel)selectedItem).Share();
                    }
                }
            }
        }

        public string ObdaViaVersion
        {
            get
            {
                var currentAssembly = Assembly.GetExecutingAssembly();
                var assemblyStringVersion = currentAssembly.FullName.Split(',')[1];
                var assemblyVersion = assemblyStringVersion.Split('=')[1];
                var assemblyStringVersionMajor = assemblyVersion.Split('.')[0];
                
                assemblyVersion = assemblyStringVersionMajor + "." + assemblyVersion.Split('.')[1];

                return String.Format(AppResources.ObdaViaVersion, assemblyVersion);
            }
        }

        public string Logs
        {
            get
            {
                // Design mode shows placeholder text so the layout can be previewed without stored
                // logs.
                if (IsInDesignMode)
                {
                    return "Lorem ipsum dolor sit amet," +
                        "\nconsectetuer adipiscing elit." +
                        "\nSed non risus." +
                        "\nSuspendisse lectus tortor," +
                        "\ndignissim sit amet," +
                        "\nadipiscing nec," +
                        "\nultricies sed, dolor." +
                        "\nCras elementum ultrices diam." +
                        "\nMaecenas ligula massa," +
                        "\nvarius a," +
                        "\nsemper congue," +
                        "\neuismod non," +
                        "\nmi.";
                }
                return TELSALIA.Utilities.Log.GetLogs();
            }
        }

        public bool VibrationEnabled
        {
            get
            {
                return TM.Default.Settings.VibrationEnabled;
            }
            set
            {
                TM.Default.Settings.VibrationEnabled = value;
            }
        }

        public bool ToastNotificationsEnabled
        {
            get
            {
                return TM.Default.Settings.ToastNotificationsEnabled;
            }
            set
            {
                // The setting is stored before UpdateNotifications, so the update reads the new
                // value.
                TM.Default.Settings.ToastNotificationsEnabled = value;
                TM.Default.UpdateNotifications();
            }
        }

        public bool TileNotificationsEnabled
        {
            get
            {
                return TM.Default.Settings.TileNotificationsEnabled;
            }
            set
            {
                TM.Default.Settings.TileNotificationsEnabled = value;
                TM.Default.UpdateNotifications();
            }
        }

        public GalaSoft.MvvmLight.Command.RelayCommand ClearLogsCommand { get; private set; }
        public GalaSoft.MvvmLight.Command.RelayCommand FeedbackCommand { get; private set; }
        #endregion

        #region CTOR

        public MainViewModel()
            : base()
        {

            
			// Created before the design-mode check, which reads from it.
			Discussions = new DiscussionsViewModel();
			
			if (IsInDesignMode)
            {
                if (Discussions.Count > 1)
                {
                    Discussion = Discussions[0] as DiscussionViewModel;
                }
            }

            IsProgressVisible = true;
             // Shared by the handlers below through the closure. It marks that a redirect to the
             // register page is pending, so returning from that page does not immediately bounce
             // the user back.
             var registering = false;

            Messenger.Default.Register<object>(this, "Main_Loaded", (sender) =>
                {
                    // Only the first load does this. A separate view model is filled from storage,
                    // and PumpList moves its items into the bound Discussions list. Fetching from
                    // the network starts only when the pump reports completion, which also clears
                    // FetchInProgress.
                    if (!loaded)
                    {
                        loaded = true;
                        Discussions.FetchInProgress = true;
                        IsProgressVisible = false;

                        DiscussionsViewModel discussionsLoaded = new DiscussionsViewModel();
                        discussionsLoaded.LoadDiscussions();

                        var pumpList = new PumpList<ViewModelBase>(discussionsLoaded.ToList())
                        {
                            Items = Discussions
                        };
                        pumpList.StartPump();

                        pumpList.OnPumpCompleted += (s1, e1) =>
                        {
                            IsProgressVisible = false;
                            pumpList = null;
                            discussionsLoaded = null;

                            Discussions.FetchInProgress = false;

                            TM.Default.StartFetchingMessage();
                        };
                    }

                    ViewModelLocator.ContactsStatic.LoadContacts();

                    // Clears the open discussion each time the main page loads, so its cleanup
                    // runs.
                    Discussion = null;

                    if (ViewModelLocator.UserStatic.Nickname == null)
                    {
                        // Trace with no nickname. The first load sets registering and navigates to
                        // the register page. Coming back without registering raises this handler
                        // again, and registering is then true, so the flag is cleared and the
                        // method returns without a second redirect.
                        if (registering)
                        {
                            registering = false;
                            return;
                        }

                        registering = true;
                        Messenger.Default.Send(new Uri("/" + TM.AssemblyShortName + ";component/View/RegisterPage.xaml", UriKind.Relative), "NavigationRequest");
                    }
                    else
                    {
                        registering = false;
                    }
                }, true);

            Messenger.Default.Register<object>(this, "Settings", (sender) =>
            {
                // Goes to the register page while no nickname is set and no redirect is pending.
                // Otherwise it opens the settings page.
                if ((ViewModelLocator.UserStatic.Nickname == null) && !registering)
                {
                    registering = true;
                    Messenger.Default.Send(new Uri("/" + TM.AssemblyShortName + ";component/View/RegisterPage.xaml", UriKind.Relative), "NavigationRequest");
                }
                else
                    Messenger.Default.Send(new Uri("/" + TM.AssemblyShortName + ";component/View/SettingsPage.xaml", UriKind.Relative), "NavigationRequest");
            }, true);

            Messenger.Default.Register<object>(this, "ComposeMessage", (sender) =>
            {
                // Uses the same redirect rule as Settings, with the compose page as the target.
                if ((ViewModelLocator.UserStatic.Nickname == null) && !registering)
                {
                    registering = true;
                    Messenger.Default.Send(new Uri("/" + TM.AssemblyShortName + ";component/View/RegisterPage.xaml", UriKind.Relative), "NavigationRequest");
                }
                else
                    Messenger.Default.Send(new Uri("/" + TM.AssemblyShortName + ";component/View/ComposePage.xaml", UriKind.Relative), "NavigationRequest");
            }, true);

            Messenger.Default.Register<object>(this, "FetchMessage", (sender) =>
            {
                // Fetching also needs a nickname, so the same redirect rule applies before
                // Discussions.FetchMessage is called.
                if ((ViewModelLocator.UserStatic.Nickname == null) && !registering)
                {
                    registering = true;
                    Messenger.Default.Send(new Uri("/" + TM.AssemblyShortName + ";component/View/RegisterPage.xaml", UriKind.Relative), "NavigationRequest");
                }
                else {
                    Discussions.FetchMessage();
                }
            }, true);

            Messenger.Default.Register<object>(this, "Discussion_Loaded", (sender) =>
                {

                });

            ClearLogsCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() =>
                {
                    TELSALIA.Utilities.Log.ClearLogs();
                    // Raises the property change so bound views read Logs again after the clear.
                    RaisePropertyChanged("Logs");
                });

            FeedbackCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() =>
            {
                // Derives the major.minor version in the same way as ObdaViaVersion, for the email
                // body together with the nickname.
                var currentAssembly = Assembly.GetExecutingAssembly();
                var assemblyStringVersion = currentAssembly.FullName.Split(',')[1];
                var assemblyVersion = assemblyStringVersion.Split('=')[1];
                var assemblyStringVersionMajor = assemblyVersion.Split('.')[0];

                assemblyVersion = assemblyStringVersionMajor + "." + assemblyVersion.Split('.')[1];

                new EmailComposeTask
                    {
                        To = "feedback@vendor.example",
                        Subject = AppResources.FeedbackEmailSubject,
                        Body = string.Format(AppResources.FeedbackEmailBody, assemblyVersion, ViewModelLocator.UserStatic.Nickname)
                    }.Show();
            });
        }

        public override void Cleanup()
        {
            // Removes every messenger registration of this instance, so its handlers stop
            // receiving after cleanup.
            Messenger.Default.Unregister(this);
            base.Cleanup();
        }

        #endregion

        public void DeleteDiscussion(DiscussionViewModel discussionViewModel)
        {
            // Runs on the dispatcher because Discussions is bound to the UI. The finally block
            // removes the discussion and saves the list even when deleting its messages throws.
            Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
            {
                try
                {
                    discussionViewModel.DeleteMessages();
                }
                catch (Exception)
                {
                }
                finally
                {
                    Discussions.Remove(discussionViewModel);
                    Discussions.SaveDiscussions();
                }
            });
        }

        public void Load()
        {
            // Ends at once if Main_Loaded or an earlier Load has already filled the list.
            if (loaded)
            {
                return;
            }

            try
            {
                IsProgressVisible = false;
                loaded = true;

                // Replaces the list with a freshly loaded one and then tries to restore the
                // discussion, message and attachment saved by Save. Each step stops when its key
                // is missing.
                Discussions = new DiscussionsViewModel();
                Discussions.LoadDiscussions();

                var discussionId = TM.Default.Settings.Get("DiscussionId");
                if ((Discussion != null) || (discussionId == null))
                {
                    return;
                }
                // Single throws when no match or more than one match exists. The catch below
                // swallows that, and restoring stops at that step.
                Discussion = Discussions
                                        .Where(d => d is DiscussionViewModel && ((DiscussionViewModel)d).Id == discussionId)
                                        .Select(d => (DiscussionViewModel)d)
                                        .Single();
                var messageLocalId = TM.Default.Settings.GetInt("MessageLocalId", -1);
                if (messageLocalId < 0)
                {
                    return;
                }
                var message = Discussion.allMessagesViewModel
                                                .Where(m => m.LocalId == messageLocalId)
                                                .Single();
                if (message == null)
                {
                    return;
                }
                var token = TM.Default.Settings.Get("SelectedAttachment.Token");
                if (token == null)
                {
                    return;
                }
                SelectedAttachment = message.Attachments
                                                        .Where(attachment => attachment.Token == token)
                                                        .Single();
            }
            catch (Exception)
            {
            }
            finally
            {
                // The keys are deleted whether restoring succeeded or not, so a saved state is
                // restored at most once.
                TM.Default.Settings.Delete("DiscussionId");
                TM.Default.Settings.Delete("MessageLocalId");
                TM.Default.Settings.Delete("SelectedAttachment.Token");
            }

        }

        public void Save()
        {
            // Without an open discussion nothing is written, and no keys are set for Load.
            if (Discussion == null)
            {
                return;
            }
            TM.Default.Settings.Set("DiscussionId", Discussion.Id);
            if (SelectedAttachment != null)
            {
                try
                {
                    // Finds the one message that holds the selected attachment. If Single throws,
                    // the exception is swallowed and only DiscussionId stays set, so Load restores
                    // just the discussion.
                    var message = Discussion.MessagesViewModel
                                            .Where(m => m is MessageViewModel && ((MessageViewModel)m).Attachments.Contains(SelectedAttachment))
                                            .Select(m => m as MessageViewModel)
                                            .Single();
                    if (message == null)
                    {
                        return;
                    }
                    TM.Default.Settings.Set("MessageLocalId", message.LocalId);
                    TM.Default.Settings.Set("SelectedAttachment.Token", SelectedAttachment.Token);
                }
                catch (Exception)
                {
                }
            }
        }

    }
}
