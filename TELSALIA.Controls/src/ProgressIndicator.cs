using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TELSALIA.Controls
{
    /// <summary>
    /// A label and a progress bar, the control's content, shown in a popup over the page.
    /// </summary>
    public class ProgressIndicator : ContentControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ProgressIndicator), new PropertyMetadata(null, OnTextChanged));

        private readonly TextBlock _label;
        private bool _showLabel = true;
        private ProgressTypes _progressType;

        public ProgressIndicator()
        {
            _label = new TextBlock();
            ProgressBar = new ProgressBar();

            var panel = new StackPanel();
            panel.Children.Add(_label);
            panel.Children.Add(ProgressBar);
            Content = panel;

            ProgressType = ProgressTypes.IndeterminateTop;
        }

        public ProgressBar ProgressBar { get; }

        public Popup ChildWindowPopup { get; private set; }

        /// <summary>
        /// Shown when Text is empty.
        /// </summary>
        public string DefaultText { get; set; }

        public string Text
        {
            get
            {
                return (string)GetValue(TextProperty);
            }
            set
            {
                SetValue(TextProperty, value);
            }
        }

        public bool ShowLabel
        {
            get
            {
                return _showLabel;
            }
            set
            {
                _showLabel = value;
                UpdateLabel();
            }
        }

        /// <summary>
        /// Indeterminate types and the wait cursor show a running bar, determinate ones the value;
        /// Top types sit at the top of the page, the others in its middle.
        /// </summary>
        public ProgressTypes ProgressType
        {
            get
            {
                return _progressType;
            }
            set
            {
                _progressType = value;

                ProgressBar.IsIndeterminate = _progressType == ProgressTypes.WaitCursor || _progressType == ProgressTypes.IndeterminateTop;
                VerticalAlignment = _progressType == ProgressTypes.IndeterminateTop || _progressType == ProgressTypes.DeterminateTop || _progressType == ProgressTypes.CustomTop
                    ? VerticalAlignment.Top
                    : VerticalAlignment.Center;
            }
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ProgressIndicator)d).UpdateLabel();
        }

        private void UpdateLabel()
        {
            _label.Text = string.IsNullOrEmpty(Text) ? (DefaultText ?? "") : Text;
            _label.Visibility = _showLabel ? Visibility.Visible : Visibility.Collapsed;
        }

        public void Show()
        {
            Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
            {
                UpdateLabel();
                ProgressBar.Value = 0;

                // Nothing is shown before the application has a page.
                if (Application.Current == null || Application.Current.RootVisual == null)
                    return;

                if (ChildWindowPopup == null)
                {
                    ChildWindowPopup = new Popup();
                    try
                    {
                        ChildWindowPopup.Child = this;
                    }
                    catch (ArgumentException)
                    {
                        ChildWindowPopup = null;
                        throw new InvalidOperationException("The control is already shown.");
                    }
                }

                ChildWindowPopup.IsOpen = true;
            });
        }

        public void Hide()
        {
            Deployment.Current.Dispatcher.SmartBeginInvoke(() =>
            {
                if (ChildWindowPopup != null)
                {
                    ChildWindowPopup.IsOpen = false;
                    // Detaching the child lets the instance be placed in a new popup on the next Show.
                    ChildWindowPopup.Child = null;
                    ChildWindowPopup = null;
                }
            });
        }
    }
}
