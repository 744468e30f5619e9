// Stand-in for the phone's LongListSelector: a list whose groups show their header, then their items
// (Windows Phone runtime stand-in).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Phone.Controls
{

    public class LongListSelector : ListBox
    {
        public bool IsGroupingEnabled { get; set; }
        public DataTemplate GroupHeaderTemplate { get; set; }
        public bool HideEmptyGroups { get; set; }

        /// <summary>Group headers, in the order of the containers they stand before.</summary>
        internal readonly Dictionary<FrameworkElement, object> Headers = new Dictionary<FrameworkElement, object>();

        /// <summary>The jump list is a popup of the phone; the stand-in never opens it.</summary>
        public bool IsPopupOpen() { return false; }

        internal override void Regenerate()
        {
            if (!IsGroupingEnabled || ItemsSource == null)
            {
                base.Regenerate();
                return;
            }
            Headers.Clear();
            var groups = ItemsSource.Cast<IEnumerable>().ToList();
            Items.Clear();
            foreach (var item in groups.SelectMany(g => g.Cast<object>())) Items.Add(item);
            base.RegenerateFrom(groups.SelectMany(g =>
            {
                if (HideEmptyGroups && !g.Cast<object>().Any()) return Enumerable.Empty<object>();
                return new object[] { new GroupHeader(g) }.Concat(g.Cast<object>());
            }).ToList());
        }

        internal override FrameworkElement GetContainerForItem(object item)
        {
            if (item is GroupHeader header)
            {
                var presenter = new ContentPresenter { ContentTemplate = GroupHeaderTemplate };
                presenter.Content = header.Group;
                presenter.DataContext = header.Group;
                Headers[presenter] = header.Group;
                return presenter;
            }
            return base.GetContainerForItem(item);
        }

        sealed class GroupHeader
        {
            internal GroupHeader(object group) { Group = group; }
            internal object Group { get; private set; }
        }
    }
}
