// Stand-in for the phone's Pivot: its items (sections) are all shown, each under its header
// (Windows Phone runtime stand-in).
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Phone.Controls
{
    public class Pivot : ItemsControl
    {
        public object Title { get; set; }
        public int SelectedIndex { get; set; }
    }

    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }
}
