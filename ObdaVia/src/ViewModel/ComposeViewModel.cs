/*
 * View model for the compose page. It extends the editor with contact picking and reacts to
 * messenger tokens from the page for sending, attaching and dismissing. Sending goes through the
 * inherited SendMessage, and this class is passed in as the ISendCallback. SendCallback then
 * merges a successful send into the main discussions list. Recipients is a single space-separated
 * string of nicknames, and both the group check and contact picking split and rebuild that string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using TELSALIA.Controls;
using TELSALIA.Utilities;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Media;
using ObdaVia.Assets.AppResources;
using ObdaVia.Interface;

namespace ObdaVia.ViewModel
{
    public class ComposeViewModel : EditorViewModel, ISendCallback
    {
        public List<string> Contacts { get; set; }
        public RelayCommand ContactsCommand { get; private set; }

        public ComposeViewModel()
            : base()
        {
            if (IsInDesignMode)
            {
                Recipients = "alpha bravo charlie";
            }

            // Takes a snapshot of the contact nicknames at construction, so contacts loaded later
            // do not appear in this list.
            Contacts = ViewModelLocator.ContactsStatic.Contacts.Select(c => c.Nickname).ToList();
            RaisePropertyChanged("Contacts");

            Messenger.Default.Register<object>(this, "ComposeSend", (sender) =>
            {
                // The group prompt is shown only when the capability list holds "ID_CAP_GROUP" and
                // there are at least two recipients. For example, "alpha bravo" splits into 2
                // tokens and triggers the prompt, while "alpha" goes straight to a plain send.
                if ((TM.Default.Capabilities.Contains("ID_CAP_GROUP")) && Recipients != null && (Recipients.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries).Count() > 1))
                {
                    Guide.BeginShowMessageBox(AppResources.GroupTitle, AppResources.AppBarSendAsGroup, new List<string> { AppResources.Yes, AppResources.No }, 0, MessageBoxIcon.None, (asyncResult) =>
                    {
                        var returnValue = Guide.EndShowMessageBox(asyncResult);
                        // EndShowMessageBox returns null when the box is dismissed without a
                        // button, and in that case nothing is sent.
                        if (returnValue != null)
                        {
                            // Button index 0 is Yes in the list passed above, so Yes sends with
                            // group id "1" and No sends without a group id.
                            if (returnValue == 0)
                            {
                                SendMessage(ProgressTypes.DeterminateMiddle, "1", this);
                            }
                            else
                            {
                                SendMessage(ProgressTypes.DeterminateMiddle, this);
                            }
                        }
                    }, null);
                }
                else
                {
                    SendMessage(ProgressTypes.DeterminateMiddle, this);
                }
            });

            Messenger.Default.Register<object>(this, "ComposeSendLater", (sender) =>
            {
            });

            Messenger.Default.Register<object>(this, "ComposeSendAsGroup", (sender) =>
            {
                SendMessage(ProgressTypes.DeterminateMiddle, "1", this);
            });

            Messenger.Default.Register<object>(this, "ComposeAttach", (sender) =>
            {
                Attach();
            });

            // Resets the draft so the next visit to the page starts empty.
            Messenger.Default.Register<object>(this, "ComposeDismissed", (sender) =>
            {
                Message = null;
                Recipients = null;
                Attachments.Clear();
            });

            ContactsCommand = new RelayCommand(() =>
            {
                // Installs a one-shot selection callback on the contacts view model before
                // navigating there, so choosing a contact appends to this draft.
                ViewModelLocator.ContactsStatic.ContactSelected = (contact) =>
                {
                    if (contact != null)
                    {
                        // A nickname is appended only when it is not already a token. For example,
                        // "alpha" plus bravo becomes "alpha bravo", while choosing alpha again
                        // leaves the string unchanged.
                        if ((Recipients == null) ||
                            (!Recipients.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries).Contains(contact.Nickname)))
                        {
                            if (ViewModelLocator.ComposeStatic.Recipients == null)
                            {
                                ViewModelLocator.ComposeStatic.Recipients = "";
                            }
                            // A space separator is added only after existing text, so the first
                            // nickname has no leading space.
                            if (ViewModelLocator.ComposeStatic.Recipients.Length > 0)
                            {
                                ViewModelLocator.ComposeStatic.Recipients += " ";
                            }
                            ViewModelLocator.ComposeStatic.Recipients += contact.Nickname;
                        }
                    }
                };
                Messenger.Default.Send(new Uri("/" + TM.AssemblyShortName + ";component/View/ContactsPage.xaml", UriKind.Relative), "NavigationRequest");
            });
        }

        public override void Cleanup()
        {

            base.Cleanup();
        }

        #region ISendCallback

        public void SendInProgress(Dictionary<string, object> parameters)
        {
        }

        public void SendCallback(Dictionary<string, object> parameters, bool success)
        {
            // Only a successful send is added to the discussions. After that, a null Uri is sent
            // on the NavigationRequest channel, and a failed send leaves the draft in place.
            if (success)
            {
                ViewModelLocator.MainStatic.Discussions.AddMessagesToDiscussions(parameters);
                Messenger.Default.Send<Uri>(null, "NavigationRequest");
            }
        }

        #endregion

    }
}
