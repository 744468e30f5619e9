/*
 * View model for the device's own user, built on ContactViewModel over a User model. It loads the
 * nickname, phone number and web-chat switch from settings. It shows a stored picture or a
 * placeholder, and offers commands for picking a photo and for the nickname and phone edit boxes.
 * Registration runs from SaveCommand or a "RegisterUser" message and sends a register_username
 * request. The answer in WebRequestEnded either saves settings, uploads or removes the picture and
 * shows a done HUD that navigates back, or restores the previous nickname under an error HUD.
 * Toggling MFTWIsEnable sends enable_webclient and stores the flag once answered.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using System.IO.IsolatedStorage;

using Microsoft.Phone;
using Microsoft.Phone.Tasks;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using TELSALIA.Controls;
using TELSALIA.Utilities;

using ObdaVia.Assets.AppResources;
using ObdaVia.Interface;
using ObdaVia.Model;

namespace ObdaVia.ViewModel
{
    public class UserViewModel : ContactViewModel, IRequestCallback
    {
        /// <summary>
        /// Nickname from before an edit box was opened. It is put back when registration fails,
        /// used to rename discussions on success, and cleared after each parsed answer.
        /// </summary>
        private string _oldNickname;
        /// <summary>
        /// True while a registration request is out. It blocks a second request and turns
        /// RegisterIsEnable off.
        /// </summary>
        public bool Registering { get; set; }
        
        protected User User
        {
            // Yields null if Contact holds something other than a User; the constructor sets a
            // User.
            get { return Contact as User; }
            set { Contact = value; }
        }
        
        public override string Nickname
        {
            get { return base.Nickname; }
            set
            {
                base.Nickname = value;
                // RegisterIsEnable depends on the nickname, so bindings to it are told as well.
                RaisePropertyChanged("RegisterIsEnable");
            }
        }

        public bool RegisterIsEnable 
        { 
            get
            {
                return 
                    Nickname != null && Nickname.Length > 0 && 
                    !Registering;
            } 
        }

        public string MFTWUrl
        {
            get 
            {
                if (IsInDesignMode)
                    return "http://webchat.example/w/<nickname>";
                else
                    return TM.Default.Urls["mftwUrl"] + Nickname; 
            }
        }

        private bool mftwIsEnable;
        public bool MFTWIsEnable { 
            get { return mftwIsEnable; } 
            set
            {
                // Only a real change sends a request; setting the same value does nothing.
                // Uri.EscapeDataString throws when Nickname is null. Turning it on sends
                // "&ENABLED=1". The setting is stored only when the answer arrives.
                if (mftwIsEnable != value)
                {
                    mftwIsEnable = value;
                    RaisePropertyChanged("MFTWIsEnable");
                    TM.Default.BeginWebRequest(new Uri(TM.Default.RemoteServices["enable_webclient"].Value + "?DEVICEID=" + TM.Default.DeviceId + "&USERNAME=" + Uri.EscapeDataString(Nickname) + "&ENABLED=" + (mftwIsEnable ? "1" : "0")), this);
                }
            }
        }

        /// <summary>
        /// Picture chosen by the user and not yet uploaded. It is sent once it opens if a nickname
        /// exists, otherwise after a successful registration.
        /// </summary>
        private ImageSource _userImage;

        public RelayCommand ImageCommand { get; private set; }
        public RelayCommand PhoneCommand { get; private set; }
        public RelayCommand NicknameCommand { get; private set; }
        public RelayCommand SaveCommand { get; private set; }
        public RelayCommand CancelCommand { get; private set; }

        public UserViewModel()
        {
            User = new User();

            if (!IsInDesignMode)
            {
                Nickname = TM.Default.Settings.Get("nickname");
                PhoneNumber = TM.Default.Settings.Get("phonenumber");
                // The field is set directly, bypassing the setter, so startup sends no
                // enable_webclient request; the default is true.
                mftwIsEnable = TM.Default.Settings.GetBool("mftwisenable", true);

                IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForApplication();
                // The user's own picture lives at <nickname>.jpg in the store root, not under
                // contacts/.
                if (Nickname != null && Nickname.Length > 0 && userStore.FileExists(Nickname + ".jpg"))
                {
                    Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                        {
                            using (IsolatedStorageFileStream stream = userStore.OpenFile(Nickname + ".jpg", FileMode.Open))
                            {
                                // Decoded into _image directly, skipping the setter; the change is
                                // then announced by hand.
                                _image = PictureDecoder.DecodeJpeg(stream);
                                RaisePropertyChanged("Image");
                            }
                        });
                }
            }

            Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                {
                    if (Image == null)
                        Image = new BitmapImage(new Uri("/" + TM.AssemblyShortName + ";component/Assets/Images/face_right.png", UriKind.RelativeOrAbsolute));
                });

            ImageCommand = new RelayCommand(() =>
                {
                    PhotoChooserTask task = new PhotoChooserTask();
                    task.ShowCamera = true;
                    task.Completed += new EventHandler<PhotoResult>((object se, PhotoResult ev) =>
                    {
                        // A cancelled chooser leaves OriginalFileName null, and the picture is
                        // kept as it is.
                        if (ViewModelLocator.MainStatic.ApplicationTitle.Length > 0 && ev.OriginalFileName != null)
                        {
                            Image = new BitmapImage(new Uri(ev.OriginalFileName));
                            _userImage = Image;
                            // Without a nickname the picture waits in _userImage for the SUCCESS
                            // branch of a registration.
                            if (Nickname != null && Nickname.Length > 0)
                                ((BitmapImage)_userImage).ImageOpened += (object sender, RoutedEventArgs e) =>
                                    {
                                        TM.Default.SendUserImage(_userImage);
                                        _userImage = null;
                                    };
                        }
                    });
                    task.Show();
                });

            PhoneCommand = new RelayCommand(() =>
                {
                    // Remembered before the box opens, so a failed registration can put the old
                    // nickname back.
                    _oldNickname = Nickname;
                    Storyboards.Start("PhoneNumberMessageBox_Show", null);
                });

            NicknameCommand = new RelayCommand(() =>
                {
                    _oldNickname = Nickname;
                    Storyboards.Start("NicknameMessageBox_Show", null);
                });

            SaveCommand = new RelayCommand(() =>
            {
                // RegisterUser is handed to Storyboards.Start along with the hide storyboard,
                // while CancelCommand passes no action.
                Storyboards.Start("MessageBox_Hide", () => RegisterUser(null));
            });

            CancelCommand = new RelayCommand(() =>
            {
                Storyboards.Start("MessageBox_Hide", null);
            });

            // Any "RegisterUser" message, such as the one from RegisterPage's check button, starts
            // registration; Cleanup removes this registration.
            Messenger.Default.Register<object>(this, "RegisterUser", RegisterUser);
        }

        public override void Cleanup()
        {
            base.Cleanup();
            _userImage = null;
            Messenger.Default.Unregister(this);
        }

        private void RegisterUser(object sender)
        {
            // Ignored while a request is out or when there is no nickname.
            if (!Registering && Nickname != null && Nickname.Length > 0)
            {
                Service service = TM.Default.RemoteServices["register_username"];
                string pin = TM.Default.Settings.Get("pin");
                // Pin and phone are added only when non-empty. For nickname "Ann B", phone "+331"
                // and no pin, the query is DEVICEID=…&USERNAME=Ann%20B&BUNDLEID=…&PHONENUM=%2B331.
                // The plus is encoded because a raw one in a query is commonly read as a space;
                // the rest of the number goes in as it is.
                Uri requestUri = new Uri(service.Value +
                    "?DEVICEID=" + TM.Default.DeviceId +
                    "&USERNAME=" + Uri.EscapeDataString(Nickname) +
                    "&BUNDLEID=" + TM.Default.BundleId +
                    (pin != null && pin.Length > 0 ? "&PIN=" + pin : "") +
                    (PhoneNumber != null && PhoneNumber.Length > 0 ? "&PHONENUM=" + PhoneNumber.Replace("+", "%2B") : ""));

                try
                {
                    // Set before the call so RegisterIsEnable already reads false; the catch
                    // resets it if BeginWebRequest throws.
                    Registering = true;
                    TM.Default.BeginWebRequest(requestUri, this, true, AppResources.ProgressRegistering);
                    RaisePropertyChanged("RegisterIsEnable");
                }
                catch (Exception e)
                {
                    Log.Show(Logs.Error, e.Message);
                    Registering = false;
                    RaisePropertyChanged("RegisterIsEnable");
                }
            }
        }
        
        /// <summary>
        /// Callback for both requests this class sends, told apart by URL prefix. Null content is
        /// handled as a failure.
        /// </summary>
        public void WebRequestEnded(Uri uri, string stringContent)
        {
            if (uri.OriginalString.StartsWith(TM.Default.RemoteServices["enable_webclient"].Value))
            {
                // Saved only once the server has answered.
                if (stringContent != null)
                    TM.Default.Settings.Set("mftwisenable", MFTWIsEnable);
            }
            else if (uri.OriginalString.StartsWith(TM.Default.RemoteServices["register_username"].Value))
            {
                // Cleared first, so the register button comes back whatever the outcome.
                Registering = false;
                RaisePropertyChanged("RegisterIsEnable");
                if (stringContent == null)
                {
                    Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                    {
                        HUD.Default.Text = AppResources.ErrorServerError;
                        HUD.Default.Type = HUDTypes.Error;
                        HUD.Default.Show();
                    });
                    // On the RegisterPage path no edit box was opened, so _oldNickname may be null
                    // and the nickname is cleared.
                    Nickname = _oldNickname;
                }
                else
                {
                    JsonSerializer serializer = new JsonSerializer();
                    JObject o = null;
                    try
                    {
                        o = serializer.Deserialize(new JsonTextReader(new StringReader(stringContent))) as JObject;
                    }
                    catch (JsonException e)
                    {
                        Log.Show(Logs.Error, e.Message);
                    }
                    // A body that is not a JSON object, such as an error page, has no error code:
                    // the default case answers it as a server error.
                    if (o == null)
                        o = new JObject();
                    try
                    {
                        // A missing error_code gives null, which falls to the default case.
                        string s = (string)o.SelectToken("error_code");
                        switch (s)
                        {
                            case "SUCCESS":
                                // Settings change only on success, and the pin only when the
                                // server returns a non-empty one.
                                TM.Default.Settings.Set("nickname", Nickname);
                                TM.Default.Settings.Set("phonenumber", PhoneNumber);
                                s = (string)o.SelectToken("pin");
                                if (s != null && s.Length > 0)
                                    TM.Default.Settings.Set("pin", s);
                                // Non-null only when an edit box was opened; discussions are then
                                // moved from the old nickname to the new one.
                                if (_oldNickname != null)
                                    ViewModelLocator.MainStatic.Discussions.NicknameChanged(_oldNickname, Nickname);
                                Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                                {
                                    // Without a pending picture, RemoveUserImage is called
                                    // instead.
                                    if (_userImage != null)
                                    {
                                        TM.Default.SendUserImage(_userImage);
                                        _userImage = null;
                                    }
                                    else
                                        TM.Default.RemoveUserImage();
                                    HUD.Default.Text = AppResources.HudDone;
                                    HUD.Default.Type = HUDTypes.Check;
                                    HUD.Default.Show(HUDDoneCallback);
                            }
                                );
                                break;
                            case "USERNAME_ALREADY_TAKEN":
                                Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                                {
                                    HUD.Default.Text = AppResources.ErrorUsernameAlreadyTaken;
                                    HUD.Default.Type = HUDTypes.Error;
                                    HUD.Default.Show();
                                });
                                Nickname = _oldNickname;
                                break;
                            case "USERNAME_INVALID_FORMAT":
                                Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                                {
                                    HUD.Default.Text = AppResources.ErrorUsernameInvalidFormat;
                                    HUD.Default.Type = HUDTypes.Error;
                                    HUD.Default.Show();
                                });
                                Nickname = _oldNickname;
                                break;
                            default:
                                Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
                                {
                                    HUD.Default.Text = AppResources.ErrorServerError;
                                    HUD.Default.Type = HUDTypes.Error;
                                    HUD.Default.Show();
                                });
                                Nickname = _oldNickname;
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Show(Logs.Error, e.Message);
                    }
                    finally
                    {
                        // Runs after every parsed answer, so the next edit starts from its own
                        // remembered nickname.
                        _oldNickname = null;
                    }
                }
            }
        }
        private void HUDDoneCallback()
        {
            // A null Uri makes the shown ObdaViaPage go back; message fetching then starts.
            Messenger.Default.Send<Uri>(null, "NavigationRequest");
            TM.Default.StartFetchingMessage();
        }
    }
}
