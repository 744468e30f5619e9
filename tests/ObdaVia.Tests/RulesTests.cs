/*
 * Calls the app's own code inside the test process to check the rules some features rest on:
 * finding attachment markers in a message body, turning FAQ HTML into plain lines, grouping
 * contacts by first letter, and deciding trial expiry from the service's message count. The TM
 * singleton is readied once through a Lazy that waits for its startup count request to settle, so
 * the trial tests can then feed answers straight into WebRequestEnded without a late answer
 * interfering.
 */
using System;
using System.Linq;
using System.Threading;
using ObdaVia.ViewModel;
using TELSALIA.Utilities;
using Xunit;

namespace ObdaVia.Tests
{
    /// <summary>Rules the features rest on, run in this process through the app's own code.</summary>
    [Collection("in process")]
    public class RulesTests
    {
        [Fact]
        public void AttachmentMarkersAreFoundInOrderLeftOutOfTheTextAndGiveTokenAndKind()
        {
            // As EditorViewModel writes a message: the markers, a line break, then the text.
            var body = "[[Movie:TM-2.mp4]][[Image:TM-1.jpg]]\nsee [this]";
            // Markers come back in the order they appear; ParsedForAttachments drops them with the
            // line break after them, while bracketed text that is no marker stays.
            Assert.Equal(new[] { "[[Movie:TM-2.mp4]]", "[[Image:TM-1.jpg]]" }, body.GetAttachments());
            Assert.Equal("see [this]", body.ParsedForAttachments());
            // A null body gives an empty list rather than throwing.
            Assert.Empty(((string)null).GetAttachments());

            // The token is the part after the kind and its colon, without the brackets.
            Assert.Equal("TM-1.jpg", AttachmentViewModel.GetToken("[[Image:TM-1.jpg]]"));
            // The kind is read from the marker text given as FileName.
            Assert.Equal(AttachmentType.Movie, new AttachmentViewModel { FileName = "[[Movie:TM-2.mp4]]" }.Type);
            Assert.Equal(AttachmentType.Image, new AttachmentViewModel { FileName = "[[Image:TM-1.jpg]]" }.Type);
        }

        [Fact]
        public void FaqHtmlBecomesPlainLines()
        {
            // FaqViewModel shows each entry's content as content.ParsedForHTML().TagLess().
            var html = "<p>Open <b>Settings</b> &amp;\n   tap<br/>it.</p><ul><li>one</li><li><strong>two</strong></li></ul>";
            // Tags go, &amp; becomes '&', a line break and its indent become one space, br gives a
            // line break, the paragraph end a blank line, and each list item a bullet line.
            Assert.Equal("Open Settings & tap\nit.\n\n\u2022 one\n\u2022 two", html.ParsedForHTML().TagLess());
        }

        [Fact]
        public void ContactsAreGroupedByFirstLetterInNameOrderWithoutTheServiceContact()
        {
            var contacts = new ContactsViewModel();
            foreach (var name in new[] { "bob", "2pac", "Anna", "ObdaVia", "Bea", "\u00c9mile" })
                contacts.Contacts.Add(new ContactViewModel { Nickname = name });

            var groups = contacts.ContactsByFirstName;
            // Groups are '#' then a to z, 27 in all, each one present even when empty.
            Assert.Equal("#abcdefghijklmnopqrstuvwxyz", string.Concat(groups.Select(g => g.Key)));
            // A digit or an accented initial lands in '#'.
            Assert.Equal(new[] { "2pac", "\u00c9mile" }, groups[0].Select(c => c.Nickname));
            Assert.Equal(new[] { "Anna" }, groups[1].Select(c => c.Nickname));
            // Names sort without regard to case, so "Bea" comes before "bob".
            Assert.Equal(new[] { "Bea", "bob" }, groups[2].Select(c => c.Nickname));
            // Index 15 is 'o' (0 is '#', 1 is 'a'), so its emptiness shows that the service
            // contact is left out.
            Assert.Empty(groups[15]);
        }

        static readonly Uri countUri = new Uri("http://127.0.0.1:8095/get_device_message_count");

        static string Count(int sent)
        {
            // For example, Count(51) gives a success answer with a maximum of 50 and a count of
            // 51.
            return "{\"error_code\":\"SUCCESS\",\"trial_message_max\":50,\"message_count\":" + sent + "}";
        }

        /// <summary>
        /// Runs once for the whole class; every test gets the same TM.
        /// </summary>
        static readonly Lazy<TM> settled = new Lazy<TM>(() =>
        {
            // TM asks the service for this device's count as it starts. Its answer (a server up:
            // 0 sent; none: a logged exception) is waited for, so it cannot land amid a test.
            Log.ClearLogs();
            var tm = TM.Default;
            // The flag is set so that the loop can tell when the startup answer of 0 sent clears
            // it; a failed request logs an exception instead, and the wait gives up after ten
            // seconds either way.
            tm.TrialExpired = true;
            var end = DateTime.Now.AddSeconds(10);
            while (tm.TrialExpired && !Log.GetLogs().Contains("Exception") && DateTime.Now < end) Thread.Sleep(20);
            return tm;
        });

        [Fact]
        public void TrialExpiresOnlyPastTheServersMaximum()
        {
            var tm = settled.Value;
            // 51 is past the maximum of 50, so the trial expires; exactly 50 is not past it, so
            // the flag clears.
            tm.WebRequestEnded(countUri, Count(51));
            Assert.True(tm.TrialExpired);
            tm.WebRequestEnded(countUri, Count(50));
            Assert.False(tm.TrialExpired);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("[]")]
        [InlineData("{\"error_code\":\"UNKNOWN_DEVICE\"}")]
        [InlineData("{\"error_code\":\"SUCCESS\"}")]
        public void AnAnswerWithoutACountLeavesTheTrialAsItWas(string content)
        {
            var tm = settled.Value;
            tm.WebRequestEnded(countUri, Count(51));
            // None of these gives a message_count: no content, a non-object, an error code, or
            // success with no count.
            tm.WebRequestEnded(countUri, content);
            Assert.True(tm.TrialExpired);
        }
    }
}
