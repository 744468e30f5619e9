namespace ObdaVia.Model
{
    /// <summary>
    /// One message of a discussion. The body holds the attachment markers before the text.
    /// </summary>
    public class Message
    {
        public int LocalId { get; set; }

        /// <summary>
        /// -1 not sent, -2 sending, 0 sent, above 0 the server's id.
        /// </summary>
        public int RemoteId { get; set; }

        public string Guid { get; set; }

        public string Body { get; set; }

        public string From { get; set; }

        public bool IsGroup { get; set; }

        /// <summary>
        /// UTC file time of the message.
        /// </summary>
        public long FileTime { get; set; }

        /// <summary>
        /// UTC file time of the delivery receipt, 0 while none came.
        /// </summary>
        public long AckFileTime { get; set; }
    }
}
