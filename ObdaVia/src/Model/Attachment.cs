using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace ObdaVia.Model
{
    /// <summary>
    /// This class represents the attachement of a message.
    /// </summary>
    public class Attachment
    {
        /// <summary>
        /// Gets or sets the name of the attachement's file.
        /// </summary>
        public string FileName { get; set; }
    }
}
