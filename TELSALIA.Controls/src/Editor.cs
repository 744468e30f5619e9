/*
 * Content control that exposes its template's text box part through TextBox once the template is
 * applied.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace TELSALIA.Controls
{
    public class Editor : ContentControl
    {
        public Editor()
        {
            DefaultStyleKey = typeof(Editor);
        }

        public TextBox TextBox { get; set; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Stays null if the part is missing or is not a TextBox.
            TextBox = GetTemplateChild("PART_TextBlock") as TextBox;
        }
    }
}
