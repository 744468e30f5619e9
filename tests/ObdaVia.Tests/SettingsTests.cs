/*
 * Runs scripted phone sessions against the shared test service for the settings page, profile
 * changes, the profile picture, the invite mail and the logs section. Register takes a device
 * through registration and accepts notifications, and Send is a format for composing and sending
 * one message. Runs on the same device folder pick up saved state, so a second run shows what the
 * first one kept. Parts of the printed output are cut out with Phones.After and Phones.Last and
 * checked against the service's request log. The logs test instead builds the settings page
 * in-process on the UI dispatcher.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Phone.Controls;
using TELSALIA.Utilities;
using Xunit;

namespace ObdaVia.Tests
{
    /// <summary>Settings, profile, invite.</summary>
    public class SettingsTests : IClassFixture<Server>
    {
        readonly Server server;
        public SettingsTests(Server server) { this.server = server; }

        /// <summary>
        /// answer 1 accepts notifications, so toast and tile start bound.
        /// </summary>
        static string Register(string nickname) { return "type Nickname " + nickname + "\ntap done\nexpect Notifications\nanswer 1\nwait 1\n"; }

        /// <summary>
        /// Filled in with string.Format: {0} is the recipient, {1} the message text.
        /// </summary>
        const string Send = "tap new\ntype Recipients {0}\ntype PART_TextBlock {1}\ntap send\nwait 1\n";

        [Fact]
        public void SettingsShowsItsSectionsAndKeepsWhatTheUserSets()
        {
            string sender = Phones.NewDevice(), device = Phones.NewDevice();
            // Before registering, settings leads back to the registration page.
            Assert.Contains("=== RegisterPage", Phones.Last(Phones.Run(server, device, "back\ntap settings\n")));
            // The sender is registered so that it can send a message to this device later.
            Phones.Run(server, sender, Register("sid"));

            // The script turns vibration, toast and web messages off, then opens the feedback mail
            // and clears the logs.
            var output = Phones.Run(server, device, Register("vera") + "tap settings\nwait 1\ntap vibration\ntap toast notifications\n" +
                "tap enable messages from the web\nwait 1\ntap send us feedback\ntap clear logs\n");
            var settings = Phones.After(output, "tap settings");
            foreach (var section in new[] { "## account", "## settings", "## faq", "## about", "## logs" })
                Assert.Contains(section, settings);
            // The web chat link ends with the nickname.
            Assert.Contains("webchat/vera", settings);
            Assert.Contains("ObdaVia version 1.0", settings);
            Assert.Contains("Debug: Notification channel URI", settings);
            // FAQ: entries for this app or for every app, without their HTML.
            Assert.Contains("-- Your account --", settings);
            Assert.Contains("Open Settings and tap your nickname. A nickname has 3 to 20", settings);
            // FAQ entries meant for another app are left out.
            Assert.DoesNotContain("How many messages can I send for free?", settings);
            Assert.Contains("toast unbound", Phones.After(output, "tap toast notifications"));
            var mail = Phones.After(output, "tap send us feedback");
            Assert.Contains("mail to: feedback@vendor.example", mail);
            Assert.Contains("ObdaVia version: 1.0", mail);
            Assert.Contains("Nickname: vera", mail);
            Assert.DoesNotContain("Debug:", Phones.After(output, "tap clear logs"));
            // Turning web messages off sends ENABLED=0 for this nickname.
            Assert.Contains("USERNAME=vera&ENABLED=0 -> 200", server.Requests);

            Phones.Run(server, sender, string.Format(Send, "vera", "buzz"));
            // A new run on the same folder restarts the app, so the checks below show what was
            // saved: no vibration when a message arrives, boxes left unchecked, and toast toggled
            // back on.
            var restarted = Phones.Run(server, device, "wait 1\ntap settings\ntap toast notifications\n");
            Assert.Contains("buzz", restarted);
            Assert.DoesNotContain("vibration 500 ms", restarted);
            settings = Phones.After(restarted, "tap settings");
            Assert.Contains("[ ] vibration", settings);
            Assert.Contains("[ ] enable messages from the web", settings);
            Assert.Contains("toast bound", Phones.After(restarted, "tap toast notifications"));
        }

        [Fact]
        public void ProfileChangesRegisterAgainWithThePin()
        {
            string other = Phones.NewDevice(), device = Phones.NewDevice();
            Phones.Run(server, other, Register("olga"));
            // Leaving with back and with cancel must send nothing; saving "olga" must be refused
            // as taken; then the phone number and finally the nickname change.
            var output = Phones.Run(server, device, Register("nina") + string.Format(Send, "olga", "hi olga") +
                "tap settings\nwait 1\ntap change nickname\nback\n" +
                "tap change nickname\ntype Nickname zed\ntap cancel\n" +
                "tap change nickname\ntype Nickname olga\ntap save\nwait 2.5\n" +
                "tap change phone number\ntype PhoneNumber +3312345\ntap save\nwait 3\n" +
                "tap settings\nwait 1\ntap change nickname\ntype Nickname nina2\ntap save\nwait 3\n");

            var back = Phones.After(output, "back");
            Assert.Contains("=== SettingsPage", back);
            Assert.DoesNotContain("Enter the nickname", back);
            // A cancelled change sends no request.
            Assert.DoesNotContain("USERNAME=zed", server.Requests);
            Assert.Contains("This nickname is already taken", Phones.After(output, "tap save"));
            // After the refusal the nickname shown is still the old one.
            Assert.Contains("\nnina\n", Phones.After(output, "wait 2.5"));
            // Each change registers again with a PIN and the current phone number, under the
            // nickname in force at that moment.
            Assert.Matches("USERNAME=nina&BUNDLEID=[^&]+&PIN=\\d+&PHONENUM=%2B3312345 -> 200 SUCCESS", server.Requests);
            Assert.Matches("USERNAME=nina2&BUNDLEID=[^&]+&PIN=\\d+&PHONENUM=%2B3312345 -> 200 SUCCESS", server.Requests);
            // The last save is the rename to nina2, and its popup says Done.
            Assert.Contains("Done", output.Substring(output.LastIndexOf("> tap save", StringComparison.Ordinal)));

            // Own messages are filed under the new nickname.
            var files = Directory.GetFiles(Path.Combine(device, "IsolatedStore")).Select(File.ReadAllText).Where(f => f.Contains("hi olga"));
            Assert.Contains(files, f => f.Contains("from=\"nina2\"") && !f.Contains("from=\"nina\""));
        }

        [Fact]
        public void ChosenPictureIsUploadedShownAndCachedByContacts()
        {
            string alice = Phones.NewDevice(), bob = Phones.NewDevice();
            var photo = Path.Combine(alice, "me.jpg");
            // 400 bytes of content are enough; the checks look only at the size.
            File.WriteAllBytes(photo, Enumerable.Range(0, 400).Select(i => (byte)i).ToArray());
            Phones.Run(server, bob, Register("bert"));

            var output = Phones.Run(server, alice, Register("pia") + "tap settings\nwait 1\ntap choose picture\nphoto " + photo + "\nwait 1\n");
            Assert.Contains("(picture, 400 bytes)", Phones.Last(output));
            Assert.Contains("POST /user_photo -> 200 SUCCESS 400 bytes", server.Requests);

            Phones.Run(server, alice, string.Format(Send, "bert", "my face"));
            // On receiving the message, the other device fetches the sender's picture and caches
            // it under contacts by nickname.
            var received = Phones.Run(server, bob, "wait 1\n");
            Assert.Contains("(picture, 400 bytes)", Phones.Last(received));
            Assert.Equal(400, new FileInfo(Path.Combine(bob, "IsolatedStore", "contacts", "pia.jpg")).Length);

            // With no service the upload fails and its progress goes.
            output = Phones.Run(server, alice, "tap settings\nwait 1\ntap choose picture\nphoto " + photo + "\nwait 1\n", "--port 1");
            Assert.DoesNotContain("uploading", Phones.Last(output));
        }

        [Fact]
        public void InviteEntryOpensTheInviteMail()
        {
            var output = Phones.Run(server, Phones.NewDevice(), "back\ntap 1\n");
            Assert.Contains("subject: Join me on ObdaVia", Phones.Last(output));
            Assert.Contains("I'm using ObdaVia to send messages.", Phones.Last(output));
        }

        [Fact]
        public void LogsSectionOnlyWhenLoggingIsOn()
        {
            // Runs on the UI dispatcher, creating the App once on a fresh device folder if none
            // exists yet.
            Func<bool, object[]> headers = logging => Deployment.Current.Dispatcher.Invoke(() =>
            {
                if (Application.Current == null)
                {
                    Microsoft.Phone.Device.Folder = Phones.NewDevice();
                    new App();
                }
                // Reading the settings file sets Log.IsEnable; the test sets it after.
                Assert.NotNull(TM.Default.Settings);
                // The previous value is restored in finally, so other in-process tests see it
                // unchanged.
                bool was = Log.IsEnable;
                Log.IsEnable = logging;
                try
                {
                    var page = new View.SettingsPage();
                    // The headers are read from the page's pivot items.
                    return ((Pivot)page.FindName("Pivot")).Items.OfType<PivotItem>().Select(i => i.Header).ToArray();
                }
                finally { Log.IsEnable = was; }
            });
            Assert.Contains("logs", headers(true));
            // Without logging there are exactly these four sections, in this order.
            Assert.Equal(new object[] { "account", "settings", "faq", "about" }, headers(false));
        }
    }
}
