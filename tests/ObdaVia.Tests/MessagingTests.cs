/*
 * Exercises fetching, composing, group sends, paging and failed sends through scripted phone
 * processes, against one service per test class. The failure test and the "--no-push"
 * registrations run without push, while two checks in the fetch test run without that option.
 * Helpers build nicknames, register devices and compose scripts, and they cut a run's output into
 * the steps of one action. Lines counts matching lines in the service's request log.
 * MessagingFailureTests reuses these helpers, and it also stops and restarts its service and uses
 * Answering services for error and cut-off answers.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ObdaVia.Tests
{
    /// <summary>Fetch, compose and send, open a discussion and reply.</summary>
    public class MessagingTests : IClassFixture<Server>
    {
        readonly Server server;
        public MessagingTests(Server server) { this.server = server; }

        /// <summary>
        /// Appends eight hex characters from a GUID, so "a" becomes a nine-character nickname.
        /// </summary>
        internal static string Name(string first) { return first + Guid.NewGuid().ToString("N").Substring(0, 8); }

        internal static string Register(Server server, string name)
        {
            var device = Phones.NewDevice();
            // Fails the test unless registration ends on the main page.
            Assert.Contains("=== MainPage ===", Phones.Last(Phones.Run(server, device, "type Nickname " + name + "\ntap done\nexpect messages", "--no-push")));
            return device;
        }

        internal static string Compose(string to, string text, string answer = "")
        {
            // The optional answer steps go between tapping send and waiting for the main page, for
            // example to answer the send-as-a-group question.
            return "tap new\ntype Recipients " + to + "\ntype PART_TextBlock " + text + "\ntap send\n" + answer + "expect === MainPage\n";
        }

        internal static string[] Steps(string output, string action)
        {
            // Splits the output at each prompt and keeps, in order, the blocks whose first line is
            // exactly the action. Steps(output, "tap 1") thus gives one block per "tap 1", each
            // running to the next prompt.
            return output.Split("\n> ").Where(s => s.StartsWith(action + "\n")).ToArray();
        }

        /// <summary>
        /// Counts request-log lines matching the regular expression.
        /// </summary>
        int Lines(string pattern) { return server.Requests.Split('\n').Count(l => Regex.IsMatch(l, pattern)); }

        [Fact]
        public void FetchFilesBySenderCountsUnseenAndCommits()
        {
            string alice = Name("a"), bob = Name("b");
            var bobDevice = Register(server, bob);
            Phones.Run(server, Register(server, alice), Compose(bob, "hello bob"), "--no-push");

            var output = Phones.Run(server, bobDevice, "expect hello bob\nwait 1\nshow", "--no-push");
            // Alice's line shows the message text and, below it, an unseen count of 1.
            Assert.Matches(alice + @"\n\s+hello bob\n.*\n\s+1\n", Phones.Last(output));
            Assert.Contains("vibration", output);
            // Exactly one commit request for bob over the whole run.
            Assert.Equal(1, Lines("commit.*USERNAME=" + bob + "&"));

            // Started again: the discussion is kept, nothing comes twice; sync fetches again.
            int fetches = Lines("fetch_messages.*USERNAME=" + bob + "&");
            var screen = Phones.Last(Phones.Run(server, bobDevice, "wait 1\ntap sync\nwait 1\nshow"));
            Assert.Contains("hello bob", screen);
            Assert.Equal(fetches + 2, Lines("fetch_messages.*USERNAME=" + bob + "&"));
            Assert.Equal(1, Lines("fetch_messages.*USERNAME=" + bob + "&.* 1 new"));
        }

        [Fact]
        public void ComposeAsGroupFilesOneDiscussionOnEachPhoneAndContactsAddOnce()
        {
            string alice = Name("a"), bob = Name("b"), carol = Name("c");
            var bobDevice = Register(server, bob);
            var carolDevice = Register(server, carol);
            // Answer 1 sends to both as a group. The contacts steps then pick bob twice and carol
            // once, go back, and pick bob again on a new compose page.
            var output = Phones.Run(server, Register(server, alice), Compose(bob + " " + carol, "hi group", "expect Send as a group\nanswer 1\n")
                + "tap new\ntap contacts\ntap 1\ntap contacts\ntap 1\ntap contacts\ntap 2\nback\ntap new\ntap contacts\ntap 1", "--no-push");
            Assert.Contains(bob + ", " + carol + "\n  hi group", output);
            // The contacts page shows a heading for the nicknames starting with b.
            Assert.Contains("-- b --", output);
            // Picked twice, and again in a new message: bob is there once each time.
            var picks = Steps(output, "tap 1");
            // Three "tap 1" steps show bob alone: picking him twice does not list him twice, and
            // the new compose holds only him.
            Assert.Equal(3, picks.Count(s => s.Contains("=== ComposePage") && s.Contains("Recipients: " + bob + "\n")));
            // Picking carol adds her after bob, separated by a space.
            Assert.Contains("Recipients: " + bob + " " + carol + "\n", Steps(output, "tap 2").Single());

            // With the group open on bob's phone, carol's reply arrives and shows her name at once.
            var opened = Task.Run(() => Phones.Run(server, bobDevice, "expect hi group\nshow\ntap 1\nexpect g from carol", "--no-push"));
            Thread.Sleep(2000);
            Phones.Run(server, carolDevice, "expect hi group\ntap 1\ntype PART_TextBlock g from carol\ntap send\nwait 1", "--no-push");
            output = opened.Result;
            // On bob's list the group is named by the other two members and appears only once.
            Assert.Contains(alice + ", " + carol + "\n  hi group", Steps(output, "show").Single());
            Assert.Single(Regex.Matches(Steps(output, "show").Single(), "hi group"));
            Assert.Matches(alice + @"\n\s+\[\d+\] button: hi group", Steps(output, "tap 1").Single());
            Assert.Matches(carol + @"\n\s+\[\d+\] button: g from carol", Phones.Last(output));
        }

        [Fact]
        public void DiscussionPagesByFifteenOpensAgainAndShowsDelivered()
        {
            string alice = Name("a"), bob = Name("b");
            var bobDevice = Register(server, bob);
            var aliceDevice = Register(server, alice);
            // Twenty separate sends, m1 to m20, in one run.
            Phones.Run(server, aliceDevice, string.Concat(Enumerable.Range(1, 20).Select(i => Compose(bob, "m" + i))), "--no-push");

            // After opening the discussion, "tap 31" brings up the older messages. Its step lists
            // m1 and has no "messages total" line.
            var output = Phones.Run(server, bobDevice, "expect m20\nshow\ntap 1\ntap 31\nback\ntap 1\ntype PART_TextBlock hi alice\ntap send\nwait 1\nshow", "--no-push");
            // Before opening, the list shows m20 with an unseen count of 20.
            Assert.Matches(@"m20\n.*\n\s+20\n", Steps(output, "show").First());
            var first = Steps(output, "tap 1").First();
            // The first page holds the 15 newest messages, m6 to m20, so m5 is not shown.
            Assert.Contains("20 messages total, 15 loaded", first);
            Assert.DoesNotContain("button: m5\n", first);
            Assert.Contains("button: m1\n", Steps(output, "tap 31").Single());
            Assert.DoesNotContain("messages total", Steps(output, "tap 31").Single());
            // After the discussion has been opened, the list no longer shows 20 unseen.
            Assert.DoesNotMatch(@"m20\n.*\n\s+20\n", Steps(output, "back").Single());
            Assert.Contains("=== DiscussionPage", Steps(output, "tap 1").Last());
            Assert.Contains("button: hi alice\n", Phones.Last(output));

            var screen = Phones.Last(Phones.Run(server, aliceDevice, "expect hi alice\ntap 1\nexpect delivered\nshow", "--no-push"));
            // On alice's phone m20 is marked delivered, and bob's reply is followed by a line
            // starting with a digit.
            Assert.Matches(@"button: m20\n\s+✓ delivered", screen);
            Assert.Matches(@"button: hi alice\n\s+\d", screen);
        }
    }

    /// <summary>Sends that fail: an unknown recipient, empty fields, the service stopped.</summary>
    public class MessagingFailureTests : IClassFixture<Server>
    {
        readonly Server server;
        public MessagingFailureTests(Server server) { this.server = server; }

        [Fact]
        public void FailedSendsFileNothingOrShowTheMessageRed()
        {
            string alice = MessagingTests.Name("a"), bob = MessagingTests.Name("b"), nobody = MessagingTests.Name("n");
            MessagingTests.Register(server, bob);
            var aliceDevice = MessagingTests.Register(server, alice);
            // One script covers several sends: to an unknown nickname, with an empty body, and
            // with an empty recipient field. It then sends to bob and the unknown nickname,
            // answering 2 to the group question, and opens both discussions. Finally it composes
            // with only a text, and then with only a recipient.
            var output = Phones.Run(server, aliceDevice, "tap new\ntype Recipients " + nobody + "\ntype PART_TextBlock lost\ntap send\nwait 1\n"
                + "type PART_TextBlock \ntype Recipients " + bob + "\ntap send\nwait 1\ntype Recipients \ntype PART_TextBlock x\ntap send\nwait 1\nback\n"
                + MessagingTests.Compose(bob + " " + nobody, "mixed", "expect Send as a group\nanswer 2\n") + "tap 1\nback\ntap 2\nback\n"
                + "tap new\ntype PART_TextBlock lone\ntap send\nwait 1\nback\ntap new\ntype Recipients " + bob + "\ntap send\nwait 1", "--no-push");
            // The first send shows the error for the unknown nickname.
            Assert.Contains("Invalid recipient nickname", MessagingTests.Steps(output, "tap send").First());
            // No discussion with the unknown nickname is listed after going back.
            Assert.DoesNotContain(nobody, MessagingTests.Steps(output, "back").First());
            // Across the whole script the service log holds exactly two send_message requests.
            Assert.Equal(2, Regex.Matches(server.Requests, "send_message").Count);
            // A field never typed in on a new compose page sends nothing, throws nothing and leaves no progress.
            Assert.DoesNotContain("\n!", output);
            Assert.DoesNotContain("sending...", MessagingTests.Steps(output, "wait 1").Last());
            // The mixed send: bob's message has its server id, nobody's is marked unsent.
            var opened = MessagingTests.Steps(output, "tap 1").Concat(MessagingTests.Steps(output, "tap 2")).ToList();
            // Of the two discussions opened, the one with the unknown nickname shows the message
            // red, and bob's does not.
            Assert.Contains("(red)\n  [2] button: mixed", opened.Single(s => s.Contains("\n" + nobody + "\n")));
            Assert.DoesNotContain("(red)", opened.Single(s => s.Contains("\n" + bob + "\n")));

            // Killing the service leaves nothing listening on its port for the next send. The
            // finally block restarts it on the same port for the rest of the class.
            server.Stop();
            try
            {
                output = Phones.Run(server, aliceDevice, "tap 2\ntype PART_TextBlock offline\ntap send\nwait 1\nshow", "--no-push");
                Assert.Contains("Message not sent", MessagingTests.Steps(output, "tap send").Single());
                Assert.Contains("(red)\n  [2] button: offline", Phones.Last(output));
            }
            finally
            {
                server.Start();
            }

            // An answer broken off while it is read marks the message unsent, and the next send goes out.
            using (var broken = new Answering("[{\"error_code\":\"SUC", broken: true))
                output = Phones.Run(server, aliceDevice, "tap 2\ntype PART_TextBlock cut\ntap send\nwait 3\ntype PART_TextBlock again\ntap send\nwait 3\nshow", "--no-push --port " + broken.Port);
            // The Answering service writes part of a JSON answer, declares more bytes than it
            // sends and aborts a second later. "wait 3" gives the phone time for that delay before
            // each next step.
            Assert.Contains("(red)\n  [2] button: again", Phones.Last(output));
            Assert.Contains("(red)\n  [4] button: cut", Phones.Last(output));
        }
    }
}
