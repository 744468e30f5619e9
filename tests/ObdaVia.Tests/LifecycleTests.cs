/*
 * Checks the trial send limit and the app's lifecycle through the phone program. One test sends as
 * a device straight to the service's send_message endpoint to use up its allowance, then runs
 * scripted phones and asserts on their screens and on the service log. The other deactivates and
 * activates a phone in one run, then reads its stored application settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace ObdaVia.Tests
{
    /// <summary>The trial limit; suspend, resume and close.</summary>
    public class LifecycleTests : IClassFixture<Server>
    {
        readonly Server server;
        public LifecycleTests(Server server) { this.server = server; }

        /// <summary>
        /// Answers 2 to the notifications question. The trailing newline lets other steps be
        /// appended after registration.
        /// </summary>
        static string Register(string nickname) { return "type Nickname " + nickname + "\ntap done\nexpect Notifications\nanswer 2\n"; }

        /// <summary>
        /// Format string: {0} is the recipient and {1} the text.
        /// </summary>
        const string Send = "tap new\ntype Recipients {0}\ntype PART_TextBlock {1}\ntap send\nwait 1\n";

        /// <summary>Sends messages as the device, the way its web chat would, to use up its allowance.</summary>
        void SendFromService(string device, string nickname, string to, int count)
        {
            // Turns the device id file's bytes into upper-case hex, two digits per byte, so bytes
            // 0x0A and 0xFF give "0AFF". This string is sent as DEVICEID.
            var id = string.Concat(File.ReadAllBytes(Path.Combine(device, "deviceid")).Select(b => b.ToString("X2")));
            using (var client = new HttpClient())
            {
                for (int i = 0; i < count; i++)
                {
                    // The sender is given as both USERNAME and FROM_USER. Bodies run m0, m1, ...,
                    // each local id is "100" followed by the index, and every message gets a new
                    // UUID.
                    var form = new MultipartFormDataContent
                    {
                        { new StringContent(id), "DEVICEID" }, { new StringContent(nickname), "USERNAME" }, { new StringContent(nickname), "FROM_USER" },
                        { new StringContent(to), "TO[]" }, { new StringContent("m" + i), "BODY" }, { new StringContent("100" + i), "LOCAL_ID[]" },
                        { new StringContent(Guid.NewGuid().ToString()), "UUID[]" },
                    };
                    // Blocks on each post and throws on a non-success status, so all count
                    // messages are in before any phone runs.
                    client.PostAsync("http://127.0.0.1:" + server.Port + "/send_message", form).Result.EnsureSuccessStatusCode();
                }
            }
        }

        [Fact]
        public void PastTheTrialMaximumSendOpensTheTrialPage()
        {
            string trudy = Phones.NewDevice(), other = Phones.NewDevice();
            Phones.Run(server, other, Register("tom"));
            Phones.Run(server, trudy, Register("trudy"));
            // These 50 service sends count toward trudy's total, which the following app sends are
            // checked against.
            SendFromService(trudy, "trudy", "tom", 50);

            // At the maximum, 50 sent: the app still sends.
            var atMaximum = Phones.Run(server, trudy, string.Format(Send, "tom", "still sent"));
            Assert.Contains("=== MainPage", Phones.Last(atMaximum));
            Assert.Contains("still sent", Phones.Last(atMaximum));

            // Past it, 51 sent: the trial page instead.
            var past = Phones.Run(server, trudy, string.Format(Send, "tom", "one too many") + "tap buy\n");
            Assert.Contains("=== TrialPage", past);
            Assert.Contains("store page", Phones.Last(past));
            // The refused text appears neither in the service log nor anywhere in tom's synced
            // run.
            Assert.DoesNotContain("one too many", server.Requests + Phones.Run(server, other, "tap sync\nwait 1\n"));
        }

        [Fact]
        public void DeactivationKeepsTheOpenAttachmentAndBackOnMainCloses()
        {
            string sender = Phones.NewDevice(), receiver = Phones.NewDevice();
            var photo = Path.Combine(sender, "photo.jpg");
            // A 400-byte file whose bytes count 0 to 255 and then 0 to 143.
            File.WriteAllBytes(photo, Enumerable.Range(0, 400).Select(i => (byte)i).ToArray());
            Phones.Run(server, receiver, Register("rita"));
            Phones.Run(server, sender, Register("sam") + "tap new\ntype Recipients rita\ntap attach\nphoto " + photo + "\ntype PART_TextBlock look\ntap send\nwait 1\n");

            // The receiver opens sam's discussion and then the image. It is deactivated and
            // activated within the same run before pressing back.
            var output = Phones.Run(server, receiver, "tap sync\nwait 1\ntap sam\nwait 1\ntap Image:\nwait 1\ndeactivate\nactivate\nback\n");
            // Only output after activation is checked, so the image page must come back after the
            // resume.
            var resumed = output.Substring(output.IndexOf("> activate", StringComparison.Ordinal));
            Assert.Contains("=== ImagePage", resumed);
            Assert.Contains("(picture, 400 bytes)", resumed);
            // Back on the restored discussion page, its messages are shown again.
            Assert.Matches(@"=== DiscussionPage ===[^=]*button: look", Phones.Last(resumed));
            var settings = File.ReadAllText(Path.Combine(receiver, "IsolatedStore", "__ApplicationSettings"));
            // After the run the settings file holds no DiscussionId entry.
            Assert.DoesNotContain("DiscussionId", settings);

            var closing = Phones.Run(server, receiver, "back\n");
            // Back on the main page in a new run ends the app.
            Assert.Contains("(app closed)", closing);
        }
    }
}
