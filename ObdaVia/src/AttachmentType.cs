using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace ObdaVia
{
    /// <summary>
    /// Define the type of attachement.
    /// </summary>
    public enum AttachmentType
    {
        /// <summary>
        /// The attachement is a image.
        /// </summary>
        Image,

        /// <summary>
        /// The attachement is a movie.
        /// </summary>
        Movie
    }
}
