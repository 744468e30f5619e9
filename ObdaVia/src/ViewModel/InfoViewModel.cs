using GalaSoft.MvvmLight;
using ObdaVia.Model;

namespace ObdaVia.ViewModel
{
    /// <summary>
    /// A simple view model without any logic that just present information to the user.
    /// </summary>
    public class InfoViewModel : MessageViewModel
    {
        /// <summary>
        /// This constructor initializes a new <see cref="InfoViewModel"/> instance.
        /// </summary>
        public InfoViewModel()
		{
        }
    }
}
