using System.Collections.Generic;

namespace ObdaVia.Interface
{
    /// <summary>
    /// Implemented the send callback and provide the mathods to handle the event.
    /// </summary>
    public interface ISendCallback
    {
        /// <summary>
        /// Called when the process has started.
        /// </summary>
        /// <param name="parameters">The parameters given to the callback.</param>
        void SendInProgress(Dictionary<string, object> parameters);

        /// <summary>
        /// Called when he process has ended.
        /// </summary>
        /// <param name="parameters">The parameters given to the callback.</param>
        /// <param name="success">Indicate if the process is a success or not.</param>
        void SendCallback(Dictionary<string, object> parameters, bool success);
    }
}
