/*
 * Wraps a Model.Contact for binding, exposing its nickname and phone number with change
 * notification, a grouping key from the nickname's first letter, and a picture built on first
 * read. The picture starts as a bundled placeholder face. For nickname "ObdaVia" a bundled logo is
 * loaded. For any other name, a copy cached in isolated storage under contacts/<nickname>.jpg is
 * loaded if present, then the server copy from the "contacts" URL. When the server copy arrives, a
 * handler writes it back into the cache as JPEG, so later reads start from the local copy.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.IO.IsolatedStorage;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;

using TELSALIA.Utilities;

namespace ObdaVia.ViewModel
{
    public class ContactViewModel : ObdaViaViewModelBase
    {
        private Model.Contact _contact;
        /// <summary>
        /// Subclasses swap the model through this property; UserViewModel puts a User here.
        /// </summary>
        protected Model.Contact Contact
        {
            get { return _contact; }
            set { _contact = value; }
        }

        public virtual string Nickname 
        { 
            get { return Contact.Nickname; } 
            set 
            { 
                Contact.Nickname = value;
                RaisePropertyChanged("Nickname");
            }
        }
        public string PhoneNumber
        {
            get { return Contact.PhoneNumber; }
            set
            {
                Contact.PhoneNumber = value;
                RaisePropertyChanged("PhoneNumber");
            }
        }
        /// <summary>
        /// Needs a non-empty nickname, since index 0 of an empty string throws. "Alice" gives "a";
        /// "42" gives "#", and so does "Émile", because 'é' sorts above 'z'.
        /// </summary>
        public static string GetFirstNameKey(ContactViewModel contact)
        {
            char firstChar = Char.ToLower(contact.Nickname[0]);
            if (firstChar < 'a' || firstChar > 'z')
                firstChar = '#';

            return firstChar.ToString();
        }

        /// <summary>
        /// Relative path in isolated storage, used both to read and to write the cached picture;
        /// the nickname goes in unchanged.
        /// </summary>
        public string ImagePath { get { return "contacts/" + Nickname + ".jpg"; } }

        protected ImageSource _image;
        public ContactImageChanged contactImageChanged;
        public ImageSource Image 
        { 
            get 
            {
                // Built once. Later reads return the same object until the setter replaces it.
                if (_image == null)
                {
                    // The placeholder BitmapImage is the object the later loads fill in, so
                    // bindings have a picture while those loads run.
                    _image = new BitmapImage(new Uri("/" + TM.AssemblyShortName + ";component/Assets/Images/face_left.png", UriKind.RelativeOrAbsolute));

                    if (Nickname != null && Nickname.Length > 0)
                    {
                        if (Nickname == "ObdaVia")
                        {
                            ((BitmapImage)_image).LoadAsync(new Uri("/" + TM.AssemblyShortName + ";component/Assets/Images/obdavia.png", UriKind.RelativeOrAbsolute));
                        }
                        else
                        {
                            // A local file that fails to open is only logged, and the server load
                            // still goes ahead.
                            IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForApplication();
                            if (userStore.FileExists(ImagePath))
                            {
                                try
                                {
                                    ((BitmapImage)_image).LoadAsync(userStore.OpenFile(ImagePath, FileMode.Open));
                                }
                                catch (Exception e)
                                {
                                    Log.Show(Logs.Error, e.Message);
                                }
                            }
                            // LoadAsyncCompleted is a static event on BitmapImageExtensions, so
                            // the handler compares the sender with _image to ignore other images.
                            BitmapImageExtensions.LoadAsyncCompleted += new EventHandler<RoutedPropertyChangedEventArgs<Uri>>(BitmapImageExtensions_LoadAsyncCompleted);
                            ((BitmapImage)_image).LoadAsync(new Uri(TM.Default.Urls["contacts"] + Nickname + ".jpg"));
                        }
                    }
                }

                return _image; 
            } 
            set
            {
                _image = value;
                RaisePropertyChanged("Image");
            }
        }

        private void BitmapImageExtensions_LoadAsyncCompleted(object sender, RoutedPropertyChangedEventArgs<Uri> e)
        {
            // The comparison is by reference, so it fails once the setter has replaced _image.
            if (_image == sender)
            {
                // Caches only the server picture for the current nickname, not the local copy that
                // finished loading first, and listens until that picture has come.
                if (e != null && e.NewValue != null && e.NewValue.OriginalString == TM.Default.Urls["contacts"] + Nickname + ".jpg")
                {
                    BitmapImageExtensions.LoadAsyncCompleted -= BitmapImageExtensions_LoadAsyncCompleted;
                    IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForApplication();
                    // The loaded bitmap is copied into a WriteableBitmap so it can be encoded with
                    // SaveJpeg.
                    WriteableBitmap wbmp = new WriteableBitmap((BitmapSource)_image);
                    // The contacts directory may not exist yet on first save.
                    if (!userStore.DirectoryExists(Path.GetDirectoryName(ImagePath)))
                        userStore.CreateDirectory(Path.GetDirectoryName(ImagePath));
                    if (userStore.FileExists(ImagePath))
                        userStore.DeleteFile(ImagePath);
                    using (IsolatedStorageFileStream stream = userStore.OpenFile(ImagePath, FileMode.Create))
                    {
                        // Saved at full size, orientation 0 and quality 100.
                        wbmp.SaveJpeg(stream, wbmp.PixelWidth, wbmp.PixelHeight, 0, 100);
                    }
                }
            }
        }

        public ContactViewModel ()
        {
            // The field is always null here, so every instance starts with an empty Contact.
            if (_contact == null)
                _contact = new Model.Contact();
        }
    }
}
