namespace ObdaVia.ViewModel
{
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO.IsolatedStorage;
    using System.Windows.Threading;
    using TELSALIA.Controls;
    using TELSALIA.Utilities;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Messaging;
    using Microsoft.Devices;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using ObdaVia.Assets.AppResources;
    using ObdaVia.Model;

    /// <summary>
    /// Contacts ViewModel class.
    /// </summary>
    public class ContactsViewModel : ObdaViaViewModelBase
    {
        /// <summary>
        /// Selected item value.
        /// </summary>
        private object selectedItem;

        /// <summary>
        /// Gets or sets contact selected.
        /// </summary>
        public ContactSelected ContactSelected { get; set; }

        /// <summary>
        /// Gets the page name.
        /// </summary>
        public override string PageName
        {
            get { return AppResources.ContactsPageTitle; }
        }

        /// <summary>
        /// Gets or sets selected item.
        /// </summary>
        public object SelectedItem
        {
            get
            {
                return selectedItem;
            }

            set
            {
                if (selectedItem != value)
                {
                    selectedItem = value;
                    RaisePropertyChanged("SelectedItem");

                    // The app first navigates back to the main page, then passes the contact on and
                    // clears the selection, so the same contact can be picked again. A selected item
                    // that is not a ContactViewModel is passed as null.
                    if (selectedItem != null && ContactSelected != null)
                    {
                        // Go to Main Page.
                        Messenger.Default.Send((Uri)null, "NavigationRequest");

                        // Call contact selected.
                        ContactSelected(selectedItem as ContactViewModel);
                        SelectedItem = null;
                    }
                }
            }
        }

        /// <summary>
        /// Gets contacts.
        /// </summary>
        public ObservableCollection<ContactViewModel> Contacts { get; private set; }

        /// <summary>
        /// Contacts ordered by nickname.
        /// </summary>
        public IOrderedEnumerable<ContactViewModel> OrderedContacts
        {
            get
            {
                // The order is built again on every read, so it reflects the current Contacts.
                return from contact 
                           in Contacts
                       orderby contact.Nickname
                       select contact;
            }
        }

        /// <summary>
        /// Contacts by first name index.
        /// </summary>
        public List<ObjectInGroup<ContactViewModel>> ContactsByFirstName
        {
            get
            {
                var firstNameByKey = new List<ObjectInGroup<ContactViewModel>>();
                var firstNameByKeyHelper = new Dictionary<string, ObjectInGroup<ContactViewModel>>();
                var names = Groups;

                // One group is made for each character of Groups, including empty ones, in this
                // fixed order.
                foreach (char c in names)
                {
                    var objects = new ObjectInGroup<ContactViewModel>(c.ToString());
                    firstNameByKey.Add(objects);
                    firstNameByKeyHelper[c.ToString()] = objects;
                }

                foreach (ContactViewModel contact in OrderedContacts)
                {
                    // Nicknames containing "obdavia", in any case, are left out of the index.
                    if (!contact.Nickname.ToLower().Contains("obdavia"))
                    {
                        // GetFirstNameKey must return one of the Groups characters as a string, or
                        // the lookup throws.
                        firstNameByKeyHelper[ContactViewModel.GetFirstNameKey(contact)].Add(contact);   
                    }
                }

                return firstNameByKey;
            }
        }

        /// <summary>
        /// Initializes a new instance of the ContactsViewModel class.
        /// </summary>
        public ContactsViewModel()
        {
            Contacts = new ObservableCollection<ContactViewModel>();

            if (IsInDesignMode)
            {
                for (int contact = 0; contact < 100; contact++)
                {
                    Contacts.Add(new ContactViewModel() { Nickname = "SampleUser" + contact });
                }
            }
        }

        /// <summary>
        /// Load contacts.
        /// </summary>
        public void LoadContacts()
        {
            // Contacts come only from the participants of stored discussions, and none are removed
            // here.
            foreach (var element in ViewModelLocator.MainStatic.Discussions)
            {
                if (element is DiscussionViewModel)
                {
                    var recipients = ((DiscussionViewModel)element).Recipients;

                    // Recipients is space-separated, so repeated or trailing spaces yield no empty
                    // nicknames.
                    foreach (string recipient in recipients.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        GetContact(recipient);
                    }
                }
            }
        }

        /// <summary>
        /// "#" comes first and is followed by the lowercase letters.
        /// </summary>
        private static readonly string Groups = "#abcdefghijklmnopqrstuvwxyz";

        /// <summary>
        /// Get contact from nickname. If doesn't exists, create one.
        /// </summary>
        /// <param name="nickname">User nickname.</param>
        /// <returns>Contact view model.</returns>
        public ContactViewModel GetContact(string nickname)
        {
            // The current user is returned as itself and never added to Contacts.
            if (nickname.Equals(ViewModelLocator.UserStatic.Nickname))
            {
                return ViewModelLocator.UserStatic;
            }

            // Lookups are exact and case-sensitive, so "Ann" and "ann" become two contacts.
            foreach (var element in from element in Contacts where element.Nickname.Equals(nickname) select element)
            {
                return element;
            }

            var contact = new ContactViewModel() { Nickname = nickname };
            Contacts.Add(contact);

            // Raise property changed.
            RaisePropertyChanged("OrderedContacts");
            RaisePropertyChanged("ContactsByFirstName");

            return contact;
        }
    }
}
