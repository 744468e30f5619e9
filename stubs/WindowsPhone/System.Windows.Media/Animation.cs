// Stand-in for Silverlight's storyboards: Begin completes at once through the dispatcher, applying the
// final key-frame values, then raises Completed (Windows Phone runtime stand-in).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;

namespace System.Windows.Media.Animation
{
    public struct KeyTime
    {
        public KeyTime(TimeSpan timeSpan) { TimeSpan = timeSpan; }
        public TimeSpan TimeSpan { get; private set; }
    }

    public abstract class Timeline : DependencyObject
    {
        public Duration Duration { get; set; }
        public event EventHandler Completed;
        internal void RaiseCompleted() { Completed?.Invoke(this, EventArgs.Empty); }

        /// <summary>Storyboard.TargetName and Storyboard.TargetProperty of this timeline.</summary>
        internal string TargetName, TargetProperty;

        /// <summary>The value the timeline leaves on its target, or UnsetValue.</summary>
        internal virtual object FinalValue { get { return DependencyProperty.UnsetValue; } }
    }

    public class DoubleAnimation : Timeline
    {
        public double? To { get; set; }
        internal override object FinalValue { get { return To.HasValue ? (object)To.Value : DependencyProperty.UnsetValue; } }
    }

    public abstract class ObjectKeyFrame : DependencyObject { public object Value { get; set; } public KeyTime KeyTime { get; set; } }
    public class DiscreteObjectKeyFrame : ObjectKeyFrame { }

    public class ObjectAnimationUsingKeyFrames : Timeline
    {
        public Collection<ObjectKeyFrame> KeyFrames { get; } = new Collection<ObjectKeyFrame>();
        internal override object FinalValue
        {
            get { var last = KeyFrames.OrderBy(k => k.KeyTime.TimeSpan).LastOrDefault(); return last != null ? last.Value : DependencyProperty.UnsetValue; }
        }
    }

    public sealed class Storyboard : Timeline
    {
        public Collection<Timeline> Children { get; } = new Collection<Timeline>();

        /// <summary>The element whose names the children's TargetName look up (set by the XAML loader).</summary>
        internal FrameworkElement NameScope { get; set; }

        public static void SetTargetName(Timeline element, string name) { element.TargetName = name; }
        public static void SetTargetProperty(Timeline element, PropertyPath path) { element.TargetProperty = path?.Path; }

        public void Begin()
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                foreach (var child in Children) Apply(child);
                foreach (var child in Children) child.RaiseCompleted();
                RaiseCompleted();
            });
        }

        /// <summary>
        /// Stop does nothing in this stub, so values applied by Begin stay on their targets, unlike
        /// Silverlight, where stopping a storyboard returns its targets to their base values.
        /// </summary>
        public void Stop() { }
        /// <summary>
        /// Pause does nothing here, unlike Silverlight, which holds a running storyboard at its
        /// current time until Resume.
        /// </summary>
        public void Pause() { }

        void Apply(Timeline child)
        {
            var value = child.FinalValue;
            if (value == DependencyProperty.UnsetValue || child.TargetProperty == null) return;
            var target = child.TargetName != null ? NameScope?.FindName(child.TargetName) as DependencyObject : NameScope;
            // Only plain property paths such as "(UIElement.Visibility)" or "Opacity" are applied.
            var path = child.TargetProperty.Trim('(', ')');
            if (target == null || path.Contains(")")) return;
            var dp = DependencyProperty.Find(target.GetType(), path.Substring(path.LastIndexOf('.') + 1));
            if (dp != null) target.SetValue(dp, ValueConversion.To(value, dp.PropertyType));
        }
    }
}
