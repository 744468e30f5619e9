namespace ObdaVia.Model
{
    /// <summary>
    /// This class represents a faq item.
    /// </summary>
    public class Faq
    {
        /// <summary>
        /// The title of the faq item.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// The content of the faq item.
        /// </summary>
        public string Content { get; set; }
    }
}
