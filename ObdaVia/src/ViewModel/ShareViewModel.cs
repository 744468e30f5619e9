using Microsoft.Phone.Tasks;
using ObdaVia.Assets.AppResources;

namespace ObdaVia.ViewModel
{
    /// <summary>
    /// The "invite your friends" entry that ends the discussions list.
    /// </summary>
    public class ShareViewModel : ObdaViaViewModelBase
    {
        public override string PageName
        {
            get { return AppResources.InviteYourFriendsToObdaVia; }
        }

        /// <summary>
        /// Opens a mail with the invite text.
        /// </summary>
        public void Share()
        {
            new EmailComposeTask
            {
                Subject = AppResources.EmailSubject,
                Body = AppResources.EmailBody
            }.Show();
        }
    }
}
