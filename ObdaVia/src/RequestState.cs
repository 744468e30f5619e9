using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using ObdaVia.Interface;

namespace ObdaVia
{
    /// <summary>
    /// The state of one web request while its response is read in chunks.
    /// </summary>
    public class RequestState
    {
        public const int BUFFER_SIZE = 1024;

        public HttpWebRequest WebRequest;
        public WebResponse WebResponse;
        public Stream ResponseStream;
        public byte[] BufferRead = new byte[BUFFER_SIZE];
        public StringBuilder RequestData = new StringBuilder();

        /// <summary>
        /// Told the response of a plain request.
        /// </summary>
        public IRequestCallback RequestCallback;

        /// <summary>
        /// The parameters and the sender of a message send.
        /// </summary>
        public Dictionary<string, object> Parameters;
        public object Sender;
    }
}
