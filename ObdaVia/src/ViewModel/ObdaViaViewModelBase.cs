/*
 * Base for the app's view models, adding a fixed application title and a PageName that returns
 * null and ignores assignments unless overridden.
 */
using GalaSoft.MvvmLight;

using ObdaVia.View;

using ObdaVia.Assets.AppResources;

namespace ObdaVia.ViewModel
{
    public class ObdaViaViewModelBase : ViewModelBase
    {
        public string ApplicationTitle { get { return "OBDAVIA"; } }

        public virtual string PageName
        {
            get { return null; }
            set { }
        }
    }
}
