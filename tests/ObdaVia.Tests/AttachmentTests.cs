/*
 * Drives the phone program end to end through scripted sessions and checks both what they print
 * and what the shared server logged, plus one test that parses attachment markers with no server
 * at all. Phones.NewDevice gives each simulated phone its own folder. Phones.Run plays a
 * newline-separated command script for that folder against the server, and Phones.After and
 * Phones.Last are used to pick parts of the returned transcript. A device keeps its registration
 * between runs, so a user registered in one Run can receive messages in a later one.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using ObdaVia.ViewModel;
using Xunit;

namespace ObdaVia.Tests
{
    /// <summary>
    /// IClassFixture makes xUnit build one Server for this class and pass the same instance to
    /// every test, so server.Requests can also hold lines from the other tests here. Each test
    /// registers nicknames of its own (bob8, alice8, bobm, carol8).
    /// </summary>
    public class AttachmentTests : IClassFixture<Server>
    {
        readonly Server server;
        public AttachmentTests(Server server) { this.server = server; }

        /// <summary>
        /// Builds the registration script for a new device: type a nickname, tap done, expect the
        /// messages screen, then answer 2. The closing newline lets callers append more commands
        /// straight after it, as the compose test does with "tap new".
        /// </summary>
        static string Register(string name) { return "type Nickname " + name + "\ntap done\nexpect messages\nanswer 2\n"; }

        /// <summary>A file the photo chooser accepts: JPEG start and end marks around some bytes.</summary>
        static byte[] Photo(int length)
        {
            // Seeding Random with the length makes the bytes repeatable, so a second Photo(777)
            // call equals the file written earlier, which the saved-copy check relies on. The four
            // marks are written last over the random bytes and need a length of at least 4 for all
            // of them to stay in place.
            var bytes = new byte[length];
            new Random(length).NextBytes(bytes);
            bytes[0] = 0xFF; bytes[1] = 0xD8; bytes[length - 2] = 0xFF; bytes[length - 1] = 0xD9;
            return bytes;
        }

        [Fact]
        public void PictureSentFromComposeIsSavedUploadedAndOpenedByTheReceiver()
        {
            string bob = Phones.NewDevice(), alice = Phones.NewDevice();
            var photo = Path.Combine(alice, "photo.jpg");
            File.WriteAllBytes(photo, Photo(777));
            Phones.Run(server, bob, Register("bob8"));

            // Alice opens the chooser and cancels, attaches the photo, taps entry 4 (the attached
            // item), attaches the photo again, addresses bob8, types the text look and sends. The
            // checks below read the transcript after each of these steps.
            var sent = Phones.Run(server, alice, Register("alice8") + "tap new\ntap attach\ncancel\ntap attach\nphoto " + photo +
                "\ntap 4\ntap attach\nphoto " + photo + "\ntype Recipients bob8\ntype PART_TextBlock look\ntap send\nexpect look\nwait 1");
            Assert.DoesNotContain("item", Phones.After(sent, "cancel"));
            Assert.Contains("[4] item:\n  (picture, 777 bytes)", Phones.After(sent, "photo " + photo));
            Assert.DoesNotContain("item", Phones.After(sent, "tap 4"));
            // Single fails unless MediaLibrary on Alice's device holds exactly one file, so
            // attaching twice leaves one saved copy. Its file name is the token that the message
            // marker carries.
            var saved = Directory.GetFiles(Path.Combine(alice, "MediaLibrary")).Single();
            var token = Path.GetFileName(saved);
            Assert.StartsWith("TM-", token);
            Assert.Equal(Photo(777), File.ReadAllBytes(saved));
            Assert.Contains("1/1 attachment(s)", server.Requests);

            // Bob's run opens the discussion, opens the picture, goes back and opens it again. The
            // second opening must show the same ImagePage text as the first.
            var opened = Phones.Run(server, bob, "expect look\ntap 1\ntap 3\nexpect picture\nback\ntap 3\nexpect picture");
            Assert.Contains("look\n  [[Image:" + token + "]]", Phones.After(opened, "expect look"));
            Assert.Contains("=== ImagePage ===\n[[Image:" + token + "]]\n(picture, 777 bytes)", Phones.After(opened, "expect picture"));
            Assert.Contains("=== DiscussionPage ===", Phones.After(opened, "back"));
            Assert.Contains("=== ImagePage ===\n[[Image:" + token + "]]\n(picture, 777 bytes)", Phones.Last(opened));
            // The two openings together produced one GET for the attachment in the server log, so
            // the second view did not download the file again.
            Assert.Single(server.Requests.Split('\n'), line => line.StartsWith("GET /attachments/" + token));
            Assert.Contains("&ATTACHMENT=" + token + " -> 200 SUCCESS", server.Requests);
        }

        [Fact]
        public async System.Threading.Tasks.Task MovieFromTheWebChatOpensThePlayerAndPlayPauseFollowItsState()
        {
            string bob = Phones.NewDevice();
            Phones.Run(server, bob, Register("bobm"));
            // Acts as a web client over plain HTTP against the fixture's port: it registers carol8
            // under device WEB8, then posts a multipart message to bobm whose body starts with a
            // movie marker and declares one attachment.
            using (var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + server.Port + "/") })
            {
                await http.GetStringAsync("register_username?DEVICEID=WEB8&USERNAME=carol8&BUNDLEID=com.telsalia.obdavia");
                var form = new MultipartFormDataContent();
                foreach (var field in new[] { ("DEVICEID", "WEB8"), ("USERNAME", "carol8"), ("FROM_USER", "carol8"), ("TO[]", "bobm"),
                    ("LOCAL_ID[]", "1"), ("BODY", "[[Movie:clip8.mp4]]\nwatch"), ("ATTACHMENTS", "1") })
                    form.Add(new StringContent(field.Item2), field.Item1);
                // The file part is named attachment1, next to ATTACHMENTS=1, and carries 300 zero
                // bytes under the marker's file name clip8.mp4.
                form.Add(new ByteArrayContent(new byte[300]), "attachment1", "clip8.mp4");
                Assert.Contains("SUCCESS", await (await http.PostAsync("send_message", form)).Content.ReadAsStringAsync());
            }

            var output = Phones.Run(server, bob, "expect watch\ntap 1\ntap 3\nexpect movie player\ntap play\nshow\ntap pause\nshow");
            // Across the three states, the enabled app-bar button is the opposite of the player's
            // state. Stopped and Paused leave play on and pause disabled, while Playing disables
            // play and enables pause.
            Assert.Contains("=== MoviePage ===\n[[Movie:clip8.mp4]]\n(movie player: Stopped)\n[1] app bar: play\n[2] app bar: pause (disabled)", output);
            Assert.Contains("(movie player: Playing)\n[1] app bar: play (disabled)\n[2] app bar: pause\n", output);
            Assert.Contains("(movie player: Paused)\n[1] app bar: play\n[2] app bar: pause (disabled)", Phones.Last(output));
        }

        /// <summary>
        /// Needs no server: checks how AttachmentViewModel and the string extensions read
        /// [[Kind:token]] markers.
        /// </summary>
        [Fact]
        public void MarkersGiveTheTokenTheKindAndTheText()
        {
            // From [[Image:TM-12.jpg]], the token is the part after the colon without the
            // brackets, the type follows the kind word, and Path puts attachments/ before the
            // token. GetToken returns a bare name unchanged.
            var image = new AttachmentViewModel { FileName = "[[Image:TM-12.jpg]]" };
            Assert.Equal("TM-12.jpg", image.Token);
            Assert.Equal(AttachmentType.Image, image.Type);
            Assert.Equal("attachments/TM-12.jpg", image.Path);
            Assert.Equal(AttachmentType.Movie, new AttachmentViewModel { FileName = "[[Movie:clip.mp4]]" }.Type);
            Assert.Equal("TM-12.jpg", AttachmentViewModel.GetToken("TM-12.jpg"));

            // Two markers in a row come back in text order (b before a). ParsedForAttachments
            // drops them and the newline after them, single brackets stay as text, and a
            // double-bracket word without a kind gives no attachments.
            const string body = "[[Image:b.jpg]][[Image:a.jpg]]\nhello [x]";
            Assert.Equal(new[] { "[[Image:b.jpg]]", "[[Image:a.jpg]]" }, body.GetAttachments());
            Assert.Equal("hello [x]", body.ParsedForAttachments());
            Assert.Empty("no [[marker]] here".GetAttachments());
        }
    }
}
