/*
 * Tests the control library inside the test process instead of through the phone program. A shared
 * fixture sets a new device folder and makes sure an Application with a root Grid exists. It also
 * offers helpers that run work on the UI dispatcher, wait for the dispatcher to drain, poll a
 * condition, and read the open popups and the drawn text. Each test makes its control changes
 * through InProcess.Ui, then asserts on popup membership, rendered texts, template parts or
 * element parents. The fixture belongs to the "in process" collection, and xUnit does not run
 * tests of one collection in parallel, so this class's tests never touch HUD.Default or Popup.Open
 * at the same time.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using TELSALIA.Controls;
using Xunit;

namespace ObdaVia.Tests
{
    /// <summary>
    /// The app's and the library's code run in this process on the runtime stand-in: one device
    /// folder, one Application showing a page, the controls' themes loaded. Every in-process test
    /// joins the "in process" collection, so this state is made once and used by one test at a time.
    /// </summary>
    public sealed class InProcess
    {
        /// <summary>
        /// The device folder is set first, from the test thread. The null checks keep a second
        /// Application or root Grid from being made if one already exists in the process.
        /// </summary>
        public InProcess()
        {
            Microsoft.Phone.Device.Folder = Phones.NewDevice();
            Ui(() =>
            {
                if (Application.Current == null) new Application();
                if (Application.Current.RootVisual == null) Application.Current.RootVisual = new Grid();
            });
        }

        /// <summary>
        /// Runs the work synchronously on the dispatcher and hands back its result, so tests can
        /// read control state without touching controls from the test thread.
        /// </summary>
        public static T Ui<T>(Func<T> work) { return Deployment.Current.Dispatcher.Invoke(work); }

        /// <summary>
        /// Wraps the action in a function that returns 0, so both overloads go through the same
        /// dispatcher call.
        /// </summary>
        public static void Ui(Action work) { Ui(() => { work(); return 0; }); }

        /// <summary>Waits until the UI thread has run all it was given.</summary>
        public static void Settle()
        {
            // One empty Invoke lets all work queued before it run. The loop repeats because that
            // work may queue more, and it stops only when the dispatcher reports itself idle.
            do Ui(() => 0); while (!Deployment.Current.Dispatcher.IsIdle);
        }

        /// <summary>Waits (up to the given time) until the condition, checked on the UI thread, holds.</summary>
        public static bool Within(double seconds, Func<bool> condition)
        {
            // The deadline comes from the wall clock and the condition is polled on the UI thread
            // every 20 ms. The final check after the loop means a condition that turns true right
            // at the deadline still counts.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!Ui(condition) && DateTime.Now < end) Thread.Sleep(20);
            return Ui(condition);
        }

        /// <summary>True while the element is in an open popup, which the phone shows over the page.</summary>
        public static bool InOpenPopup(UIElement element)
        {
            // Popup.Open is locked while it is read. An element counts only when it is the direct
            // Child of an open popup, not when it is deeper inside one.
            lock (Popup.Open) return Popup.Open.Any(p => p.Child == element);
        }

        /// <summary>The texts an element shows (collapsed parts left out), as the phone draws them.</summary>
        public static string Texts(FrameworkElement element)
        {
            // A collapsed element adds nothing, and its children are skipped with it.
            if (element.Visibility == Visibility.Collapsed) return "";
            // For an element that is not a TextBlock the first part is null, which concatenation
            // treats as empty. The walk is depth-first, so a visible Grid holding TextBlocks "a"
            // and "b" gives "ab".
            return (element as TextBlock)?.ShownText + string.Concat(element.ChildElements.Select(Texts));
        }
    }

    /// <summary>
    /// This name must match the Collection attribute on the test class, so xUnit builds one
    /// InProcess for all of them.
    /// </summary>
    [CollectionDefinition("in process")]
    public class InProcessCollection : ICollectionFixture<InProcess> { }

    [Collection("in process")]
    public class ControlsTests
    {
        /// <summary>
        /// Reads Popup.Open and the HUD on each call, so it is passed to InProcess.Ui or Within
        /// rather than called from the test thread.
        /// </summary>
        static readonly Func<bool> HudShown = () => InProcess.InOpenPopup(HUD.Default);

        [Fact]
        public void HudShowsTextAndTypeIconThenHidesItselfAfterTwoSecondsRunningTheCallbackOnce()
        {
            // Counts how many times the HUD runs the callback it was given.
            int calls = 0;
            var hud = HUD.Default;
            InProcess.Ui(() =>
            {
                hud.Text = "Nickname saved";
                hud.Type = HUDTypes.Error;
                hud.Show(() => calls++);
            });
            var started = DateTime.Now;
            Assert.True(InProcess.Ui(HudShown));
            InProcess.Ui(() =>
            {
                Assert.Contains("Nickname saved", InProcess.Texts(hud));
                var icon = hud.Descendants().OfType<Image>().Single().Source as BitmapImage;
                Assert.EndsWith("hud.error.png", icon.UriSource.OriginalString);
            });

            // Waits up to 5 seconds for the HUD to leave the open popups. The next assertion then
            // allows 1.5 to 4 seconds after Show, which is slack around the two-second hide.
            Assert.True(InProcess.Within(5, () => !HudShown()));
            Assert.InRange((DateTime.Now - started).TotalSeconds, 1.5, 4);
            // Settle lets anything queued around the hide, such as the callback, run before the
            // count is read.
            InProcess.Settle();
            Assert.Equal(1, calls);
            // A second Hide after the HUD has already closed must not run the callback again, so
            // calls stays at 1.
            InProcess.Ui(hud.Hide);
            InProcess.Settle();
            Assert.Equal(1, calls);
        }

        [Fact]
        public void HudShownAgainWhilePendingRunsOnlyTheNewCallbackTwoSecondsAfterTheNewShow()
        {
            int first = 0, second = 0;
            InProcess.Ui(() => HUD.Default.Show(() => first++));
            // The second Show comes one second into the first show's two seconds, while its timer
            // is still pending.
            Thread.Sleep(1000);
            InProcess.Ui(() => HUD.Default.Show(() => second++));
            var again = DateTime.Now;

            Assert.True(InProcess.Within(5, () => !HudShown()));
            // Had the first show's timer still fired, the HUD would hide about one second after
            // the second show, below the 1.5 second bound.
            Assert.True((DateTime.Now - again).TotalSeconds >= 1.5, "hidden by the first show's timer");
            InProcess.Settle();
            // Only the callback of the latest Show runs; the first one is dropped.
            Assert.Equal((0, 1), (first, second));

            // A callback that shows the HUD again keeps the new show's callback.
            int third = 0;
            // The outer callback runs when the first show hides and starts a second show, whose
            // callback must run about two seconds later. Seven seconds covers both waits.
            InProcess.Ui(() => HUD.Default.Show(() => HUD.Default.Show(() => third++)));
            Assert.True(InProcess.Within(7, () => third == 1));
        }

        [Fact]
        public void HudHideWithoutTemplateStillRunsTheCallback()
        {
            int calls = 0;
            // Made through the non-public constructor with no template applied, so Hide runs on a
            // HUD without template parts. The callback field is set directly.
            var hud = (HUD)Activator.CreateInstance(typeof(HUD), nonPublic: true);
            hud.callback = () => calls++;
            InProcess.Ui(hud.Hide);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void RichTextBlockMakesRunsOfBoldAndItalicTagsInAnyCaseAfterReplacingSmileys()
        {
            InProcess.Ui(() =>
            {
                // The tags differ in case and overlap: b opens before i and closes while i is
                // still open.
                var block = new RichTextBlock { Text = "a :) <B>b<i>c</b>d</I>e" };
                var inner = (TextBlock)block.Content;
                // ":)" becomes the smiling-face character inside the first run. "c" lies inside
                // both tags, so it is Bold and Italic, and "d" after the closing b tag keeps only
                // Italic.
                Assert.Equal(new[] { "a \U0001F642 |Normal|Normal", "b|Bold|Normal", "c|Bold|Italic", "d|Normal|Italic", "e|Normal|Normal" },
                    inner.Inlines.Cast<Run>().Select(r => r.Text + "|" + r.FontWeight + "|" + r.FontStyle));

                block.Text = "no tags here";
                // Setting Text again replaces all runs, and text without tags yields a single
                // normal run.
                Assert.Equal("no tags here|Normal|Normal", inner.Inlines.Cast<Run>().Select(r => r.Text + "|" + r.FontWeight + "|" + r.FontStyle).Single());
            });
        }

        [Fact]
        public void RichTextBlockPassesItsTextWrappingToTheInnerTextBlock()
        {
            InProcess.Ui(() =>
            {
                var block = new RichTextBlock();
                var inner = (TextBlock)block.Content;
                // The inner TextBlock starts with Wrap, and a later change on the RichTextBlock is
                // copied to it.
                Assert.Equal(TextWrapping.Wrap, inner.TextWrapping);
                block.TextWrapping = TextWrapping.NoWrap;
                Assert.Equal(TextWrapping.NoWrap, inner.TextWrapping);
            });
        }

        [Fact]
        public void EditorTextBoxIsTheTemplatesPartOnceApplied()
        {
            InProcess.Ui(() =>
            {
                var editor = new Editor();
                // Before ApplyTemplate there is no template part, so TextBox is null.
                Assert.Null(editor.TextBox);
                Assert.True(editor.ApplyTemplate());
                // TextBox must be the very object the template names PART_TextBlock.
                Assert.Same(editor.TemplateRoot.FindName("PART_TextBlock"), editor.TextBox);
                Assert.NotNull(editor.TextBox);
            });
        }

        [Fact]
        public void ProgressIndicatorShowsItsTextOrNoLabelWithItsTypeAndHides()
        {
            // The indicator is made once on the UI thread and used for both shows.
            var progress = InProcess.Ui(() => new ProgressIndicator());
            Action<string, ProgressTypes> show = (text, type) =>
            {
                // As TM.ShowProgressIndicator does it: a label for a text, none without.
                InProcess.Ui(() =>
                {
                    progress.Text = text;
                    // An empty text turns the label off, so the trimmed shown texts must be empty
                    // too.
                    progress.ShowLabel = text.Length > 0;
                    progress.ProgressType = type;
                    progress.Show();
                });
                InProcess.Settle();
                Assert.True(InProcess.InOpenPopup(progress));
                Assert.Equal(text, InProcess.Ui(() => InProcess.Texts(progress)).Trim());
            };

            show("Sending", ProgressTypes.DeterminateMiddle);
            // DeterminateMiddle gives a determinate bar centred vertically. The second show checks
            // that IndeterminateTop gives an indeterminate bar at the top.
            Assert.False(progress.ProgressBar.IsIndeterminate);
            Assert.Equal(VerticalAlignment.Center, progress.VerticalAlignment);
            InProcess.Ui(progress.Hide);
            // Checked with no Settle in between, so Hide has to remove the popup within its own
            // call.
            Assert.False(InProcess.InOpenPopup(progress));

            show("", ProgressTypes.IndeterminateTop);
            Assert.True(progress.ProgressBar.IsIndeterminate);
            Assert.Equal(VerticalAlignment.Top, progress.VerticalAlignment);
            InProcess.Ui(progress.Hide);
        }

        [Fact]
        public void AdControlHelperMovesIntoTheNewParentControlAndLeavesThePrevious()
        {
            InProcess.Ui(() =>
            {
                ContentControl first = new ContentControl(), second = new ContentControl();
                var helper = AdControlHelper.Default;
                // Setting ParentControl puts the helper into that control's Content. Moving it to
                // a second control clears the first control's Content, and the helper's Parent
                // becomes the second control.
                helper.ParentControl = first;
                Assert.Same(helper, first.Content);
                helper.ParentControl = second;
                Assert.Null(first.Content);
                Assert.Same(helper, second.Content);
                Assert.Same(second, helper.Parent);
            });
        }
    }
}
