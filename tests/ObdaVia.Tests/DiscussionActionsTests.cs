/*
 * Drives the phone program end to end against one service process per test class. Each test
 * registers new nicknames on new device folders and plays scripted taps, typing and dialog answers
 * through Phones.Run. It then asserts on the printed screens, on the service's request log and on
 * the files left in each device's IsolatedStore folder. Unsent messages come from pointing the
 * phone at port 1, and error answers from a second Server or an Answering service. This covers
 * each action with a success reply, an error reply and no reply at all. Random suffixes on
 * nicknames keep tests that share the service from seeing each other's users.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ObdaVia.Tests
{
    /// <summary>Resend or delete a message, delete a discussion, add a group member, leave a group.</summary>
    public class DiscussionActionsTests : IClassFixture<Server>
    {
        readonly Server server;
        public DiscussionActionsTests(Server server) { this.server = server; }

        /// <summary>
        /// Adds six hex characters from a new GUID, so "alice" becomes something like
        /// "alice3f9a1c". Nicknames therefore stay distinct across tests on the shared service.
        /// </summary>
        static string Name(string who) { return who + Guid.NewGuid().ToString("N").Substring(0, 6); }

        /// <summary>Registers each nickname on a new device (side by side) and returns the devices.</summary>
        string[] Register(params string[] names)
        {
            // Each nickname gets its own new device folder, and the registrations run in parallel
            // as separate phone processes. The script answers 2 to the notifications question. The
            // folders come back in the same order as the names.
            var devices = names.Select(n => Phones.NewDevice()).ToArray();
            Parallel.For(0, names.Length, i => Phones.Run(server, devices[i],
                "type Nickname " + names[i] + "\ntap done\nexpect messages\nexpect notified\nanswer 2"));
            return devices;
        }

        /// <summary>
        /// Recipients take space-separated nicknames, and PART_TextBlock takes the body. The
        /// trailing newline lets more steps be appended.
        /// </summary>
        static string Compose(string to, string text) { return "tap new\ntype Recipients " + to + "\ntype PART_TextBlock " + text + "\ntap send\n"; }

        static string Stored(string device)
        {
            // Reads every file directly inside IsolatedStore as one string, to check that deleted
            // text is no longer kept on disk. Subfolders are not read.
            return string.Concat(Directory.GetFiles(Path.Combine(device, "IsolatedStore")).Select(File.ReadAllText));
        }

        [Fact]
        public void UnsentMessageIsResentOrDeleted()
        {
            string alice = Name("alice"), bob = Name("bob");
            var devices = Register(alice, bob);
            // Alice first sends bob a message, so their discussion is item 1 on her main page.
            Phones.Run(server, devices[0], Compose(bob, "hello") + "expect === MainPage");
            // No service on port 1: both replies stay unsent (red).
            var offline = Phones.Run(server, devices[0], "tap 1\ntype PART_TextBlock offline-one\ntap send\nwait 2\ntype PART_TextBlock offline-two\ntap send\nwait 2", "--port 1");
            // Splitting on "(red)" gives one more part than there are markers, so 2 markers mean
            // both replies are unsent.
            Assert.Equal(2, Phones.Last(offline).Split("(red)").Length - 1);

            // Tapping offline-two offers resend or cancel, and answer 2 cancels, which brings up
            // delete or cancel. Answer 1 then deletes it. Tapping offline-one and answering 1
            // resends that one.
            var output = Phones.Run(server, devices[0], "tap 1\ntap offline-two\nanswer 2\nanswer 1\ntap offline-one\nanswer 1\nwait 2");
            Assert.Contains("[1] resend | [2] cancel", Phones.After(output, "tap offline-two"));
            Assert.Contains("[1] delete | [2] cancel", Phones.After(output, "answer 2"));
            var last = Phones.Last(output);
            Assert.DoesNotContain("(red)", last);
            Assert.Contains("offline-one", last);
            Assert.DoesNotContain("offline-two", last);

            // On bob's phone the resent text arrives, and the deleted one appears nowhere in his
            // run.
            var received = Phones.Run(server, devices[1], "expect offline-one");
            Assert.Contains("offline-one", Phones.Last(received));
            Assert.DoesNotContain("offline-two", received);
        }

        [Fact]
        public void DeletingMessagesUpdatesTheSummaryThenDeletesTheDiscussion()
        {
            string alice = Name("alice"), bob = Name("bob");
            var devices = Register(alice, bob);
            // Alice sends "older" and then "newer" in one discussion, deletes "newer" and goes
            // back. The list summary must then fall back to "older".
            var output = Phones.Run(server, devices[0], Compose(bob, "older") + "expect === MainPage\ntap 1\ntype PART_TextBlock newer\ntap send\nwait 2\ntap newer\nanswer 1\nback");
            Assert.Contains("[1] delete | [2] cancel", Phones.After(output, "tap newer"));
            var list = Phones.Last(output);
            Assert.Contains(bob, list);
            Assert.Contains("older", list);
            Assert.DoesNotContain("newer", list);
            Assert.DoesNotContain("newer", Stored(devices[0]));

            // Deleting the last message removes the discussion from the list and its text from
            // storage.
            output = Phones.Run(server, devices[0], "tap 1\ntap older\nanswer 1\nback");
            Assert.DoesNotContain(bob, Phones.Last(output));
            Assert.DoesNotContain("older", Stored(devices[0]));
        }

        [Fact]
        public void DeleteDiscussionAsksAndStaysDeleted()
        {
            string alice = Name("alice"), bob = Name("bob");
            var devices = Register(alice, bob);
            // The first delete is declined with answer 2, and "show" confirms the discussion page
            // stays open. The second delete is confirmed with answer 1 and returns to the main
            // page.
            var output = Phones.Run(server, devices[0], Compose(bob, "hello") + "expect === MainPage\ntap 1\ntap delete discussion\nanswer 2\nshow\ntap delete discussion\nanswer 1");
            Assert.Contains("=== DiscussionPage", Phones.After(output, "show"));
            Assert.Contains("=== MainPage", Phones.Last(output));
            Assert.DoesNotContain(bob, Phones.Last(output));

            // A new phone process on the same device folder shows that the deletion was stored,
            // not only drawn.
            output = Phones.Run(server, devices[0], "show");
            Assert.DoesNotContain(bob, Phones.Last(output));
            Assert.DoesNotContain(bob, Stored(devices[0]));
        }

        [Fact]
        public void GroupMemberIsAddedAndALeaverGetsNoMore()
        {
            // dave's name starts with a digit: the contacts page lists him first (group "#").
            string alice = Name("alice"), bob = Name("bob"), carol = Name("carol"), dave = Name("0dave");
            var devices = Register(alice, bob, carol, dave);
            // Dave writes to alice first, and "expect hi-from-dave" waits for that message before
            // she composes to the group. The "tap 1" after "add new member" then picks dave.
            Phones.Run(server, devices[3], Compose(alice, "hi-from-dave") + "expect === MainPage");
            var output = Phones.Run(server, devices[0], "expect hi-from-dave\n" + Compose(bob + " " + carol, "hi-group") +
                "answer 1\nexpect " + bob + ", " + carol + "\ntap 1\ntap add new member\ntap 1\nexpect Done\ntype PART_TextBlock after-add\ntap send\nwait 2");
            // After finds the first "tap 1", which is the one that opened the group discussion.
            // Its menu offers add and leave but not delete.
            var menu = Phones.After(output, "tap 1");
            Assert.Contains("menu: add new member", menu);
            Assert.Contains("menu: leave this group", menu);
            Assert.DoesNotContain("delete discussion", menu);
            // The service's own log records the add_to_group request and its success answer.
            Assert.Contains("POST /add_to_group -> 200 SUCCESS", server.Requests);
            Assert.Contains("Done", Phones.After(output, "expect Done"));

            // The added member receives a message sent after the add.
            Assert.Contains("after-add", Phones.Last(Phones.Run(server, devices[3], "expect after-add")));

            // Bob leaves the group. Alice's next message then reaches carol but not bob, even
            // after bob syncs.
            output = Phones.Run(server, devices[1], "expect after-add\ntap 1\ntap leave this group\nanswer 1\nexpect === MainPage");
            Assert.DoesNotContain("after-add", Phones.Last(output));
            Phones.Run(server, devices[0], "tap 1\ntype PART_TextBlock after-leave\ntap send\nwait 2");
            Assert.Contains("after-leave", Phones.Last(Phones.Run(server, devices[2], "expect after-leave")));
            Assert.DoesNotContain("after-leave", Phones.Run(server, devices[1], "tap sync\nwait 2"));
        }

        [Fact]
        public void LeavingWithNoAnswerLeavesButAnErrorCodeKeepsTheGroup()
        {
            string alice = Name("alice"), bob = Name("bob"), carol = Name("carol");
            var devices = Register(alice, bob, carol);
            // Answer 1 to the send-as-a-group question makes the three-person group on alice's
            // phone.
            Phones.Run(server, devices[0], Compose(bob + " " + carol, "hi-group") + "answer 1\nexpect " + bob + ", " + carol);

            // A service that doesn't know alice answers INVALID_USERNAME.
            using (var other = new Server())
            {
                // The error dialog appears, and back returns to a list that still shows the group.
                var output = Phones.Run(other, devices[0], "tap 1\ntap leave this group\nanswer 1\nexpect Server error\nback");
                Assert.Contains("Server error, please try again later", Phones.After(output, "expect Server error"));
                Assert.Contains(bob + ", " + carol, Phones.Last(output));
            }
            // An error page for an answer keeps it too.
            using (var answering = new Answering("<html><body>Internal error</body></html>"))
            {
                // The extra port option points this run at the Answering service, which returns
                // the same HTML page for every request.
                var output = Phones.Run(server, devices[0], "tap 1\ntap leave this group\nanswer 1\nexpect Server error\nback", "--port " + answering.Port);
                Assert.Contains("Server error, please try again later", Phones.After(output, "expect Server error"));
                Assert.Contains(bob + ", " + carol, Phones.Last(output));
            }
            // No service at all: the group is left on the phone anyway.
            var left = Phones.Run(server, devices[0], "tap 1\ntap leave this group\nanswer 1\nexpect === MainPage", "--port 1");
            Assert.DoesNotContain(bob + ", " + carol, Phones.Last(left));
            Assert.DoesNotContain(bob, Stored(devices[0]));
        }
    }
}
