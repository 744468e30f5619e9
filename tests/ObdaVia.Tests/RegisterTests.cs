/*
 * Drives the app through scripted runs against a shared test service, then checks the screen text
 * the run prints and the service's request log. Register builds the usual script: type a nickname,
 * tap done and wait for the message list. Count counts literal occurrences in the log, and tests
 * compare counts taken before and after a run. The tests cover a first registration, binding the
 * push channel and fetching on a push, dismissing or lacking push, rejected nicknames, and a
 * service that never answers or answers badly.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ObdaVia.Tests
{
    /// <summary>Register a nickname; the notifications channel and its opt-in.</summary>
    public class RegisterTests : IClassFixture<Server>
    {
        /// <summary>
        /// The fixture is shared by every test in the class, so its Requests log builds up across
        /// them; each test uses its own nickname or before-and-after counts to see only its own
        /// requests.
        /// </summary>
        readonly Server server;
        public RegisterTests(Server server) { this.server = server; }

        /// <summary>
        /// The text in more goes between the nickname and tap done, and each of its steps must end
        /// with a line break.
        /// </summary>
        static string Register(string name, string more = "")
        {
            return "type Nickname " + name + "\n" + more + "tap done\nexpect messages\n";
        }

        int Count(string what)
        {
            // Regex.Escape makes characters such as '?' or '.' in what match only themselves.
            return Regex.Matches(server.Requests, Regex.Escape(what)).Count;
        }

        [Fact]
        public void RegisterSavesNicknameAndGoesBackToTheList()
        {
            var device = Phones.NewDevice();
            var output = Phones.Run(server, device, Register("alice", "type PhoneNumber +33612345678\n"));
            Assert.Contains("--- popup ---\n  Done", output);
            Assert.Contains("=== MainPage ===", Phones.Last(output));
            // The '+' of the phone number reaches the query percent-encoded as %2B.
            Assert.Contains("USERNAME=alice&BUNDLEID=com.telsalia.obdavia&PHONENUM=%2B33612345678 -> 200 SUCCESS", server.Requests);
            // The first fetch after registering asks from message id 0.
            Assert.Contains("USERNAME=alice&LAST_MESSAGE_ID=0", server.Requests);

            // A second run on the same device folder starts from the saved state, so the
            // registration page does not come back.
            output = Phones.Run(server, device, "show");
            Assert.DoesNotContain("RegisterPage", output);
        }

        [Fact]
        public async Task YesBindsToastAndTileRegistersTheChannelAndAPushFetches()
        {
            var device = Phones.NewDevice();
            // answer 1 picks the first button of the Notifications box.
            var output = Phones.Run(server, device, Register("yann") + "expect Notifications\nanswer 1\n");
            Assert.Contains("toast bound, tile bound", Phones.Last(output));
            // The channel URI goes into the query escaped as a whole.
            Assert.Matches("register_device\\?DEVICEID=\\w+&DEVICETOKEN=http%3A%2F%2F127.0.0.1%3A\\d+%2FObdaViaChannel%2F&", server.Requests);

            // These counts are taken before the second run, so the checks below see only requests
            // that this run adds.
            int channels = Count("register_device"), fetches = Count("USERNAME=yann&LAST_MESSAGE_ID");
            // The run blocks for its four-second wait, so it goes on a task; the loop polls the
            // log every 100 ms until a new register_device request appears or the run ends.
            var again = Task.Run(() => Phones.Run(server, device, "wait 4"));
            while (Count("register_device") == channels && !again.IsCompleted) Thread.Sleep(100);
            // The last DEVICETOKEN in the log belongs to this run; unescaping turns it back into a
            // URL the test can post to.
            var uri = Uri.UnescapeDataString(Regex.Matches(server.Requests, "DEVICETOKEN=(\\S+)&").Last().Groups[1].Value);
            Thread.Sleep(1000);
            // A POST to the channel URI delivers a push to the running app.
            using (var http = new HttpClient()) await http.PostAsync(uri, new StringContent("new"));
            output = await again;
            Assert.DoesNotContain("Do you want to be notified", output);
            Assert.Contains("toast bound, tile bound", output);
            // Two more fetches at least: one when the app starts and one for the push.
            Assert.True(Count("USERNAME=yann&LAST_MESSAGE_ID") >= fetches + 2, "the start and the push each fetch");
        }

        [Fact]
        public void DismissedNotificationsBoxLeavesBothUnboundAndIsNotAskedAgain()
        {
            var device = Phones.NewDevice();
            var output = Phones.Run(server, device, Register("dina") + "expect Notifications\ndismiss\n");
            Assert.Contains("toast unbound, tile unbound", Phones.Last(output));
            output = Phones.Run(server, device, "wait 1");
            Assert.DoesNotContain("Do you want to be notified", output);
            Assert.Contains("toast unbound, tile unbound", Phones.Last(output));
        }

        [Fact]
        public void WithoutPushServiceTheAppPollsEveryFiveSeconds()
        {
            // The 11-second wait spans fetches at 0, 5 and 10 seconds, hence at least three.
            var output = Phones.Run(server, Phones.NewDevice(), Register("polly") + "wait 11", "--no-push");
            Assert.DoesNotContain("Do you want to be notified", output);
            Assert.True(Count("USERNAME=polly&LAST_MESSAGE_ID") >= 3, server.Requests);
        }

        [Fact]
        public async Task TakenAndInvalidNicknamesAreRolledBackAndEmptySendsNothing()
        {
            // Another device id claims the nickname over plain HTTP first, so the app's attempt
            // finds it taken.
            using (var http = new HttpClient())
                await http.GetStringAsync("http://127.0.0.1:" + server.Port + "/register_username?DEVICEID=00&USERNAME=taken&BUNDLEID=com.telsalia.obdavia");
            // The service logs a request after answering it.
            SpinWait.SpinUntil(() => server.Requests.Contains("DEVICEID=00&USERNAME=taken&"), 5000);
            // Taken only after the claim shows in the log, so the app's own requests alone raise
            // it.
            int before = Count("/register_username");
            var output = Phones.Run(server, Phones.NewDevice(),
                "type Nickname taken\ntap done\nexpect already taken\ntype Nickname a b\ntap done\nexpect Invalid nickname format\ntype Nickname\ntap done");
            Assert.Contains("[1] text box Nickname: \n", Phones.After(output, "expect already taken"));
            Assert.Contains("[1] text box Nickname: \n", Phones.After(output, "expect Invalid nickname format"));
            Assert.DoesNotContain("! not shown", output);
            Assert.Contains("=== RegisterPage ===", Phones.Last(output));
            // Only two of the three attempts reach the service; the empty nickname sends no
            // request.
            Assert.Equal(before + 2, Count("/register_username"));
        }

        [Fact]
        public void NoAnswerShowsTheProgressThenTheServerError()
        {
            // Creating and stopping a Server frees a port that the app can be pointed at; a raw
            // listener then takes it, accepting connections without answering them.
            var dead = new Server();
            dead.Stop();
            var listener = new TcpListener(IPAddress.Loopback, dead.Port);
            listener.Start();
            Task.Run(() =>
            {
                // Accepted clients are kept here so that none is closed before the end.
                var open = new System.Collections.Generic.List<TcpClient>();
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    open.Add(client);
                    var buffer = new byte[4096];
                    int read = client.GetStream().Read(buffer, 0, buffer.Length);
                    // Accepting stops once a first read shows the registration request.
                    if (System.Text.Encoding.ASCII.GetString(buffer, 0, read).Contains("register_username")) break;
                }
                // The request is held for two seconds with no reply, then every connection is
                // closed, so the app sees it fail.
                Thread.Sleep(2000);
                listener.Stop();
                foreach (var client in open) client.Close();
            });
            string output;
            try { output = Phones.Run(dead, Phones.NewDevice(), "type Nickname nora\ntap done\nexpect Server error"); }
            finally { listener.Stop(); }
            // The progress text appears after tap done, before the error.
            Assert.Contains("registering...", Phones.After(output, "tap done"));
            Assert.Contains("Server error, please try again later", Phones.Last(output));
            Assert.Contains("=== RegisterPage ===", Phones.Last(output));
            Assert.Contains("text box Nickname: \n", Phones.Last(output));

            // An answer that is no JSON object is a server error too.
            using (var answering = new Answering("[]"))
                output = Phones.Run(server, Phones.NewDevice(), "type Nickname nils\ntap done\nexpect Server error", "--port " + answering.Port);
            Assert.Contains("Server error, please try again later", Phones.Last(output));
            Assert.Contains("text box Nickname: \n", Phones.Last(output));
        }
    }
}
