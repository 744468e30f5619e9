using GalaSoft.MvvmLight.Messaging;

namespace ObdaVia.ViewModel
{
    /// <summary>
    /// Holds one shared instance of each view model, created lazily and cleared on demand; the
    /// instance properties only forward to the static ones, so every binding sees the same object.
    /// </summary>
    public class ViewModelLocator
    {
        private static MainViewModel _main;
        private static UserViewModel _user;
		private static ContactsViewModel _contacts;
        private static ComposeViewModel _compose;
        private static FaqViewModel _faq;
        private static ShareViewModel _share;

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        public ViewModelLocator()
        {
            // Main and User are built up front; the other view models are built on first access.
            CreateMain();
            CreateUser();
        }
        #endregion

        /// <summary>
        /// Cleans up all the resources.
        /// </summary>
        public static void Cleanup()
        {
            ClearMain();
            ClearUser();
			ClearContacts();
        	ClearCompose();
        	ClearFaq();
        	ClearShare();
        }

        /// <summary>
        /// Only the main view model is restored; the others keep their state only while the process
        /// lives.
        /// </summary>
        internal static void LoadViewModelsState()
        {
            // Goes through MainStatic, so a main view model is created first if none exists.
            LoadMain();
        }

        internal static void SaveViewModelsState()
        {
            // Nothing is saved if the main view model was never created.
            SaveMain();
        }

        /// <summary>
        /// Never returns null: a missing instance is created on access, even after it was cleared.
        /// </summary>
        public static MainViewModel MainStatic
        {
            get
            {
                if (_main == null)
                {
                    CreateMain();
                }

                return _main;
            }
        }

        public MainViewModel Main
        {
            get
            {
                return MainStatic;
            }
        }

        /// <summary>
        /// Provides a deterministic way to delete the Main property.
        /// </summary>
        public static void ClearMain()
        {
            if (_main != null)
                _main.Cleanup();
            _main = null;
        }

        /// <summary>
        /// Provides a deterministic way to create the MainViewModel.
        /// </summary>
        public static void CreateMain()
        {
            // Does nothing if an instance already exists, so existing state is never replaced.
            if (_main == null)
            {
                _main = new MainViewModel();
            }
        }

        /// <summary>
        /// Provides a deterministic way to load the Main property.
        /// </summary>
        private static void LoadMain()
        {
            MainStatic.Load();
        }

        /// <summary>
        /// Provides a deterministic way to save the Main property.
        /// </summary>
        private static void SaveMain()
        {
            if (_main != null)
                _main.Save();
        }



        public static UserViewModel UserStatic
        {
            get
            {
                if (_user == null)
                {
                    CreateUser();
                }

                return _user;
            }
        }

        public UserViewModel User
        {
            get
            {
                return UserStatic;
            }
        }

        /// <summary>
        /// Provides a deterministic way to delete the User property.
        /// </summary>
        public static void ClearUser()
        {
            if (_user != null)
                _user.Cleanup();
            _user = null;
        }

        /// <summary>
        /// Provides a deterministic way to create the UserViewModel.
        /// </summary>
        public static void CreateUser()
        {
            if (_user == null)
            {
                _user = new UserViewModel();
            }
        }

        public static ContactsViewModel ContactsStatic
        {
            get
            {
                if (_contacts == null)
                {
                    CreateContacts();
                }

                return _contacts;
            }
        }

        public ContactsViewModel Contacts
        {
            get
            {
                return ContactsStatic;
            }
        }

        /// <summary>
        /// Provides a deterministic way to delete the Contacts property.
        /// </summary>
        public static void ClearContacts()
        {
            if (_contacts != null)
                _contacts.Cleanup();
            _contacts = null;
        }

        /// <summary>
        /// Provides a deterministic way to create the ContactsViewModel.
        /// </summary>
        public static void CreateContacts()
        {
            if (_contacts == null)
            {
                _contacts = new ContactsViewModel();
            }
        }

        public static ComposeViewModel ComposeStatic
        {
            get
            {
                if (_compose == null)
                {
                    CreateCompose();
                }

                return _compose;
            }
        }

        public ComposeViewModel Compose
        {
            get
            {
                return ComposeStatic;
            }
        }

        /// <summary>
        /// Provides a deterministic way to delete the Compose property.
        /// </summary>
        public static void ClearCompose()
        {
            // The field is reset only when it held an instance; the effect matches the other clear
            // methods.
            if (_compose != null)
            {
                _compose.Cleanup();
                _compose = null;
            }
        }

        /// <summary>
        /// Provides a deterministic way to create the ComposeViewModel.
        /// </summary>
        public static void CreateCompose()
        {
            if (_compose == null)
            {
                _compose = new ComposeViewModel();
            }
        }

        public static FaqViewModel FaqStatic
        {
            get
            {
                if (_faq == null)
                {
                    CreateFaq();
                }

                return _faq;
            }
        }

        public FaqViewModel Faq
        {
            get
            {
                return FaqStatic;
            }
        }

        /// <summary>
        /// Provides a deterministic way to delete the Faq property.
        /// </summary>
        public static void ClearFaq()
        {
            if (_faq != null)
            {
                _faq.Cleanup();
                _faq = null;
            }
        }

        /// <summary>
        /// Provides a deterministic way to create the FaqViewModel.
        /// </summary>
        public static void CreateFaq()
        {
            if (_faq == null)
            {
                _faq = new FaqViewModel();
            }
        }

        public static ShareViewModel ShareStatic
        {
            get
            {
                if (_share == null)
                {
                    CreateShare();
                }

                return _share;
            }
        }

        public ShareViewModel Share
        {
            get
            {
                return ShareStatic;
            }
        }

        /// <summary>
        /// Provides a deterministic way to delete the Share property.
        /// </summary>
        public static void ClearShare()
        {
            if (_share != null)
                _share.Cleanup();
            _share = null;
        }

        /// <summary>
        /// Provides a deterministic way to create the ShareViewModel.
        /// </summary>
        public static void CreateShare()
        {
            if (_share == null)
            {
                _share = new ShareViewModel();
            }
        }
    }
}
