using System.Windows.Threading;

namespace System.Windows
{
    public static class DispatcherExtensions
    {
        /// <summary>
        /// Runs the action at once when called on the dispatcher's thread, otherwise queues it.
        /// </summary>
        public static void SmartBeginInvoke(this Dispatcher dispatcher, Action action)
        {
            if (dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action);
        }
    }
}
