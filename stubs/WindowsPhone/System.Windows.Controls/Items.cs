// Stand-in for Silverlight's item controls: containers made from the ItemTemplate, one per item (Windows Phone runtime stand-in).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace System.Windows.Controls
{
    public class ItemCollection : ObservableCollection<object> { }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems) { RemovedItems = removedItems; AddedItems = addedItems; }
        public IList RemovedItems { get; private set; }
        public IList AddedItems { get; private set; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class ItemsControl : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(ItemsControl), new PropertyMetadata(null, (d, e) => ((ItemsControl)d).SourceChanged(e.OldValue, e.NewValue)));
        public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(ItemsControl), new PropertyMetadata(null, (d, e) => ((ItemsControl)d).Regenerate()));

        readonly List<FrameworkElement> containers = new List<FrameworkElement>();

        public ItemsControl()
        {
            Items = new ItemCollection();
            // While ItemsSource is set, changes made straight to Items are kept but rebuild
            // nothing, and the next Regenerate overwrites them; Silverlight's ItemsControl throws
            // InvalidOperationException on such changes instead.
            Items.CollectionChanged += (s, e) => { if (ItemsSource == null) Regenerate(); };
        }

        public IEnumerable ItemsSource { get { return (IEnumerable)GetValue(ItemsSourceProperty); } set { SetValue(ItemsSourceProperty, value); } }
        public DataTemplate ItemTemplate { get { return (DataTemplate)GetValue(ItemTemplateProperty); } set { SetValue(ItemTemplateProperty, value); } }
        public ItemCollection Items { get; private set; }

        /// <summary>The item containers, in order.</summary>
        internal IReadOnlyList<FrameworkElement> Containers { get { return containers; } }

        internal override IEnumerable<FrameworkElement> ChildElements { get { return base.ChildElements.Concat(containers); } }

        void SourceChanged(object oldValue, object newValue)
        {
            if (oldValue is INotifyCollectionChanged oldNotifying) oldNotifying.CollectionChanged -= SourceCollectionChanged;
            if (newValue is INotifyCollectionChanged newNotifying) newNotifying.CollectionChanged += SourceCollectionChanged;
            Regenerate();
        }

        void SourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Dispatcher.CheckAccess()) Regenerate();
            else Dispatcher.BeginInvoke(Regenerate);
        }

        /// <summary>Builds the containers again from the items.</summary>
        internal virtual void Regenerate()
        {
            var items = ItemsSource != null ? ItemsSource.Cast<object>().ToList() : Items.ToList();
            if (ItemsSource != null)
            {
                Items.Clear();
                foreach (var item in items) Items.Add(item);
            }
            RegenerateFrom(items);
        }

        /// <summary>Builds a container for each entry shown.</summary>
        internal void RegenerateFrom(List<object> items)
        {
            foreach (var container in containers) Adopt(container, null);
            containers.Clear();
            foreach (var item in items)
            {
                var container = GetContainerForItem(item);
                containers.Add(container);
                Adopt(null, container);
            }
            OnItemsChanged();
        }

        internal virtual void OnItemsChanged() { }

        /// <summary>
        /// Every subclass gets a ContentPresenter per item, or uses the item itself when it is an
        /// element and no ItemTemplate is set; Silverlight's ListBox wraps each item in a
        /// ListBoxItem instead.
        /// </summary>
        internal virtual FrameworkElement GetContainerForItem(object item)
        {
            if (item is FrameworkElement element && ItemTemplate == null)
            {
                (element.Parent as FrameworkElement)?.Release(element);
                return element;
            }
            var presenter = new ContentPresenter { ContentTemplate = ItemTemplate };
            presenter.Content = item;
            presenter.DataContext = item;
            return presenter;
        }
    }

    public class Selector : ItemsControl
    {
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(Selector), new PropertyMetadata(null, (d, e) => ((Selector)d).SelectedItemChanged(e.OldValue, e.NewValue)));
        public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register("SelectedIndex", typeof(int), typeof(Selector), new PropertyMetadata(-1, (d, e) => ((Selector)d).SelectedIndexChanged((int)e.NewValue)));

        bool syncing;

        public object SelectedItem { get { return GetValue(SelectedItemProperty); } set { SetValue(SelectedItemProperty, value); } }
        public int SelectedIndex { get { return (int)GetValue(SelectedIndexProperty); } set { SetValue(SelectedIndexProperty, value); } }

        public event SelectionChangedEventHandler SelectionChanged;

        void SelectedItemChanged(object oldItem, object newItem)
        {
            if (syncing) return;
            syncing = true;
            SelectedIndex = newItem == null ? -1 : Items.IndexOf(newItem);
            syncing = false;
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(oldItem == null ? new object[0] : new[] { oldItem }, newItem == null ? new object[0] : new[] { newItem }));
        }

        void SelectedIndexChanged(int index)
        {
            if (syncing) return;
            SelectedItem = index >= 0 && index < Items.Count ? Items[index] : null;
        }

        internal override void OnItemsChanged()
        {
            if (SelectedItem != null && !Items.Contains(SelectedItem)) SelectedItem = null;
        }
    }

    public class ListBox : Selector
    {
        public SelectionMode SelectionMode { get; set; }
        /// <summary>
        /// Does nothing in this stub, unlike Silverlight's ListBox, which scrolls the item into
        /// view.
        /// </summary>
        public void ScrollIntoView(object item) { }
    }
}
