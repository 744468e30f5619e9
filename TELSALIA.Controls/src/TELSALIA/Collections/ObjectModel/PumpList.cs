using System;
using System.Collections.Generic;
using System.Windows;

namespace TELSALIA.Collections.ObjectModel
{
    /// <summary>
    /// Feeds a list of items into <see cref="Items"/> one at a time through the UI dispatcher, so a
    /// long list does not block the UI. Items already in <see cref="Items"/> are kept and not added
    /// twice; at the end <see cref="Items"/> holds the source items in the source order.
    /// OnPumpCompleted is raised after the last item, never synchronously from StartPump.
    /// </summary>
    public class PumpList<T>
    {
        readonly List<T> source;
        int next;
        int position;

        public PumpList(IEnumerable<T> items)
        {
            source = new List<T>(items);
        }

        /// <summary>
        /// The collection the items are fed into.
        /// </summary>
        public IList<T> Items { get; set; }

        /// <summary>
        /// When true the items are fed from the last to the first; the final order is the same.
        /// </summary>
        public bool Reverse { get; set; }

        public event EventHandler OnPumpCompleted;

        public void StartPump()
        {
            next = 0;
            position = Reverse ? (Items != null ? Items.Count : 0) : 0;
            Deployment.Current.Dispatcher.BeginInvoke(new Action(Pump));
        }

        void Pump()
        {
            // Items already present are skipped in the same step; one new item is added per step.
            while (next < source.Count)
            {
                T item = source[Reverse ? source.Count - 1 - next : next];
                next++;

                if (Items == null)
                    continue;

                int index = Items.IndexOf(item);
                if (index >= 0)
                {
                    position = Reverse ? index : index + 1;
                    continue;
                }

                if (position > Items.Count)
                    position = Items.Count;
                Items.Insert(position, item);
                if (!Reverse)
                    position++;

                Deployment.Current.Dispatcher.BeginInvoke(new Action(Pump));
                return;
            }

            var handler = OnPumpCompleted;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
