using System;
using System.Linq;

namespace ObdaVia.Interface
{
    /// <summary>
    /// Implemented by a class you want to get the reponse from for a web request.
    /// </summary>
    public interface IRequestCallback
    {
        /// <summary>
        /// Call by the web request to give the response and tell that the request has ended.
        /// </summary>
        /// <param name="uri">The uri that called the method.</param>
        /// <param name="stringContent">The response from the server.</param>
        void WebRequestEnded(Uri uri, string stringContent);
    }
}
