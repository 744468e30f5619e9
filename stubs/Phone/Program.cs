// Stand-in for the phone: starts the app on a device folder, navigates to the manifest's first page,
// shows each screen as text and takes the user's actions from standard input (the README lists them).
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Phone
{
    internal static class Program
    {
        static Screen screen = new Screen();
        static ObdaVia.App app;

        /// <summary>Exit code of an app process that the OS ended after deactivation.</summary>
        const int Tombstoned = 3;

        static int Main(string[] args)
        {
            if (!args.Contains("--app")) return Launch(args);
            startDirectory = Environment.CurrentDirectory;
            string port = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--device" && i + 1 < args.Length) Device.Folder = args[++i];
                else if (args[i] == "--port" && i + 1 < args.Length) port = args[++i];
                else if (args[i] == "--no-push") Device.PushAvailable = false;
            }
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            var manifest = XDocument.Load(Path.Combine("Properties", "WMAppManifest.xml"));
            if (port != null)
            {
                // The app is installed on this device with its settings file pointing at the service's port.
                var installed = Path.Combine(Device.Folder, "app");
                Directory.CreateDirectory(Path.Combine(installed, "Assets", "Data"));
                var settings = File.ReadAllText(Path.Combine("Assets", "Data", "ObdaVia.xml"));
                File.WriteAllText(Path.Combine(installed, "Assets", "Data", "ObdaVia.xml"), System.Text.RegularExpressions.Regex.Replace(settings, @"127\.0\.0\.1:\d+", "127.0.0.1:" + port));
                Directory.SetCurrentDirectory(installed);
            }
            // The phone's language.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo("en-US");
            Application.Unhandled += e => Console.WriteLine("! unhandled exception: " + e.ExceptionObject);
            PhoneApplicationFrame.BackedOut += (s, e) => Close();

            var firstPage = manifest.Descendants().First(e => e.Name.LocalName == "DefaultTask").Attribute("NavigationPage").Value;
            var tombstone = Path.Combine(Device.Folder, "tombstone");
            Ui(() =>
            {
                app = new ObdaVia.App();
                if (args.Contains("--resume") && File.Exists(tombstone))
                {
                    // Activation after a tombstone: the page left, with its back stack.
                    var pages = File.ReadAllLines(tombstone).Select(u => new Uri(u, UriKind.Relative)).ToList();
                    File.Delete(tombstone);
                    PhoneApplicationService.Current?.RaiseActivated();
                    // Only page addresses come back: the current page and those on the back stack
                    // are built anew, each with an empty State dictionary, whereas a real phone
                    // hands a reactivated app the page State it saved at deactivation.
                    app.RootFrame.Restore(pages.Skip(1), pages[0]);
                    return;
                }
                PhoneApplicationService.Current?.RaiseLaunching();
                app.RootFrame.Navigate(new Uri("/" + firstPage, UriKind.Relative));
            });
            Settle();
            Show();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                var parts = line.Split(new[] { ' ' }, 2);
                var rest = parts.Length > 1 ? parts[1] : "";
                try
                {
                    if (!Act(parts[0], rest)) return 0;
                }
                catch (Exception e)
                {
                    Console.WriteLine("! " + (e.InnerException ?? e).Message);
                }
            }
            return 0;
        }

        /// <summary>Carries out one action of the user; false ends the run.</summary>
        static bool Act(string command, string rest)
        {
            switch (command)
            {
                case "tap":
                    int id = screen.Find(rest);
                    if (!screen.Taps.TryGetValue(id, out var tap)) throw new ArgumentException("Nothing to tap at " + id);
                    Ui(tap);
                    break;
                case "type":
                    var words = rest.Split(new[] { ' ' }, 2);
                    if (!screen.Boxes.TryGetValue(screen.Find(words[0]), out var box)) throw new ArgumentException("No text box at " + words[0]);
                    Ui(() => box.Text = words.Length > 1 ? words[1] : "");
                    break;
                case "back":
                    Ui(() => app.RootFrame.PressBack());
                    break;
                case "answer":
                case "dismiss":
                    var request = Device.MessageBox ?? throw new ArgumentException("No message box is shown.");
                    request.Respond(command == "dismiss" ? (int?)null : int.Parse(rest) - 1);
                    break;
                case "photo":
                case "cancel":
                    var chooser = Device.PhotoChooser ?? throw new ArgumentException("No photo chooser is shown.");
                    chooser.Choose(command == "cancel" ? null : Path.GetFullPath(rest, startDirectory));
                    break;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)));
                    break;
                case "expect":
                    var deadline = DateTime.Now.AddSeconds(15);
                    while (!Draw().Contains(rest) && DateTime.Now < deadline) Thread.Sleep(100);
                    if (!Draw().Contains(rest)) Console.WriteLine("! not shown: " + rest);
                    break;
                case "deactivate":
                    // The OS tombstones the app: it saves its state, then its process ends.
                    Ui(() =>
                    {
                        app.RootFrame.LeaveApp(System.Windows.Navigation.NavigationMode.New);
                        PhoneApplicationService.Current?.RaiseDeactivated();
                        var pages = new[] { app.RootFrame.CurrentSource }.Concat(app.RootFrame.BackStack.Reverse().Select(j => j.Source));
                        File.WriteAllLines(Path.Combine(Device.Folder, "tombstone"), pages.Select(u => u.OriginalString));
                    });
                    Console.WriteLine("(app deactivated)");
                    Environment.Exit(Tombstoned);
                    break;
                case "quit":
                    return false;
                case "show":
                    break;
                default:
                    throw new ArgumentException("Unknown action: " + command);
            }
            Settle();
            Show();
            return true;
        }

        static string startDirectory;

        /// <summary>The phone's OS: runs the app in a process of its own, passes it the user's actions,
        /// and after a deactivation (the app's process ended) starts it again on activate.</summary>
        static int Launch(string[] args)
        {
            var app = StartApp(args, false);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var action = line.Trim();
                if (app.HasExited)
                {
                    if (app.ExitCode != Tombstoned) return app.ExitCode;
                    if (action == "quit") return 0;
                    if (action == "activate")
                    {
                        Console.WriteLine("> activate");
                        app = StartApp(args, true);
                    }
                    else if (action.Length > 0 && !action.StartsWith("#")) Console.WriteLine("> " + action + "\n! the app is not running: activate it");
                    continue;
                }
                app.StandardInput.WriteLine(line);
                app.StandardInput.Flush();
                if (action == "deactivate" || action == "quit") app.WaitForExit();
            }
            if (!app.HasExited) app.StandardInput.Close();
            app.WaitForExit();
            return app.ExitCode == Tombstoned ? 0 : app.ExitCode;
        }

        static System.Diagnostics.Process StartApp(string[] args, bool resume)
        {
            var start = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath) { RedirectStandardInput = true, UseShellExecute = false };
            if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet") start.ArgumentList.Add(typeof(Program).Assembly.Location);
            foreach (var arg in args) start.ArgumentList.Add(arg);
            start.ArgumentList.Add("--app");
            if (resume) start.ArgumentList.Add("--resume");
            return System.Diagnostics.Process.Start(start);
        }

        static void Ui(Action action) { Deployment.Current.Dispatcher.Invoke(() => { action(); return 0; }); }

        /// <summary>Waits until the app has been quiet for a moment.</summary>
        static void Settle()
        {
            // The phone reclaims memory between the user's actions.
            GC.Collect();
            var deadline = DateTime.Now.AddSeconds(5);
            int quiet = 0;
            while (quiet < 6 && DateTime.Now < deadline)
            {
                Thread.Sleep(50);
                quiet = Deployment.Current.Dispatcher.IsIdle ? quiet + 1 : 0;
            }
        }

        static string Draw()
        {
            return Deployment.Current.Dispatcher.Invoke(() =>
            {
                screen = new Screen();
                var drawn = screen.Draw(app.RootFrame);
                lock (Device.Gate)
                {
                    if (Device.MessageBox != null) drawn += "--- message box ---\n" + Device.MessageBox.Show() + "\n(answer N | dismiss)\n";
                    if (Device.PhotoChooser != null) drawn += "--- photo chooser ---\n(photo FILE | cancel)\n";
                    foreach (var shown in Device.Shown) drawn += "--- shown by the phone ---\n" + shown + "\n";
                    drawn += Microsoft.Phone.Notification.HttpNotificationChannel.Describe();
                }
                return drawn;
            });
        }

        static void Show()
        {
            Console.WriteLine(Draw());
            lock (Device.Gate) Device.Shown.Clear();
        }

        static void Close()
        {
            PhoneApplicationService.Current?.RaiseClosing();
            Console.WriteLine("(app closed)");
            Environment.Exit(0);
        }
    }
}
