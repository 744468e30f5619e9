/*
 * Starts the built phone program and service as separate dotnet processes and reads what they
 * print. Phones finds the solution root and build folders, and gives each device a new temp
 * folder. It feeds a phone its script on standard input and returns the whole output, and it cuts
 * out the part after one action or the last screen. Server keeps the service's printed lines as
 * its request log and can be stopped and started again on the same port. Answering is an
 * HttpListener that replies with one fixed body, either whole or cut off.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ObdaVia.Tests
{
    /// <summary>Runs the phone program and the web service stand-in as a user would start them.</summary>
    public static class Phones
    {
        static readonly string root = FindRoot();
        /// <summary>
        /// Read from the test's own output path, so the phone and service are taken from the
        /// folders of the same configuration.
        /// </summary>
        static readonly string configuration = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";

        static string FindRoot()
        {
            // Walks up parent folders until one holds the solution file. TrimEnd makes
            // GetDirectoryName drop the last folder rather than only a trailing slash.
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "ObdaVia.slnx"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        internal static string Dll(string project, string name)
        {
            // In a Debug build, Dll("Phone", "Phone") gives
            // root/stubs/Phone/bin/Debug/net10.0/Phone.dll.
            return Path.Combine(root, "stubs", project, "bin", configuration, "net10.0", name + ".dll");
        }

        public static string NewDevice()
        {
            // Each device starts as an empty GUID-named folder. Later runs reuse the device by
            // passing the same path again.
            var dir = Path.Combine(Path.GetTempPath(), "obdavia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Starts a phone on the device folder, plays the actions and returns all it showed.</summary>
        public static string Run(Server server, string device, string actions, string options = "")
        {
            // The device folder and the service's port come before the caller's options, which are
            // appended unchanged.
            var start = new ProcessStartInfo("dotnet", "\"" + Dll("Phone", "Phone") + "\" --device \"" + device + "\" --port " + server.Port + " " + options)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using (var phone = Process.Start(start))
            {
                // Reading starts before the script is written, so a phone that prints a lot does
                // not block on a full pipe.
                var output = phone.StandardOutput.ReadToEndAsync();
                // Carriage returns are stripped and a final quit is added. Closing input then
                // marks the end of the script.
                phone.StandardInput.Write(actions.Replace("\r", "") + "\nquit\n");
                phone.StandardInput.Close();
                // A run that has not ended within two minutes has its whole process tree killed,
                // and whatever it printed is still returned.
                if (!phone.WaitForExit(120000)) phone.Kill(true);
                return output.Result;
            }
        }

        /// <summary>What the phone showed after the first time the action was played.</summary>
        public static string After(string output, string action)
        {
            // Fails the test when the action never appears as a prompt line.
            int at = output.IndexOf("> " + action + "\n", StringComparison.Ordinal);
            Assert.True(at >= 0, "no action " + action);
            // Searching from at + 1 skips the action's own prompt. The block runs to the next
            // prompt, or to the end of the output.
            int end = output.IndexOf("\n> ", at + 1, StringComparison.Ordinal);
            return end < 0 ? output.Substring(at) : output.Substring(at, end - at);
        }

        /// <summary>The last screen a run showed.</summary>
        public static string Last(string output)
        {
            // Screens start with "=== ", so this returns everything from the last header onward,
            // or the whole output if there is no header.
            int at = output.LastIndexOf("=== ", StringComparison.Ordinal);
            return at < 0 ? output : output.Substring(at);
        }
    }

    /// <summary>The web service stand-in on a port of its own; the phones are installed pointing at it.</summary>
    public sealed class Server : IDisposable
    {
        Process process;
        public StringWriter Log = new StringWriter();
        /// <summary>
        /// Chosen once per instance, so Stop followed by Start listens on the same port again.
        /// </summary>
        public readonly int Port = FreePort();

        internal static int FreePort()
        {
            // Binding to port 0 lets the system choose a free port, which is released again right
            // away.
            var probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public Server()
        {
            Start();
        }

        public void Start()
        {
            var start = new ProcessStartInfo("dotnet", "\"" + Phones.Dll("ObdaViaServer", "ObdaViaServer") + "\" " + Port)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            process = Process.Start(start);
            // Output lines are appended under a lock on Log, the same lock Requests takes to read
            // it.
            process.OutputDataReceived += (s, e) => { lock (Log) Log.WriteLine(e.Data); };
            process.BeginOutputReadLine();
            // Tries to connect up to 100 times, 100 ms apart, about ten seconds in all. If the
            // port never answers, Start returns anyway.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public void Stop()
        {
            // Kills the whole process tree and waits for it, so the port is free before a later
            // Start. The log is kept.
            if (process != null && !process.HasExited) process.Kill(true);
            process?.WaitForExit();
            process = null;
        }

        public string Requests { get { lock (Log) return Log.ToString(); } }

        public void Dispose() { Stop(); }
    }

    /// <summary>A service that answers every request with the same body, or breaks the answer off a
    /// second after its first bytes; a phone reaches it with the option "--port " + Port.</summary>
    public sealed class Answering : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly int Port = Server.FreePort();

        public Answering(string body, bool broken = false)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            // The accept loop ends when GetContextAsync throws, which happens once the listener is
            // closed.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    // Each request is answered on its own task, so one broken answer's one-second
                    // wait does not hold up the others.
                    _ = Task.Run(() => Answer(context, Encoding.UTF8.GetBytes(body), broken));
                }
            });
        }

        static void Answer(HttpListenerContext context, byte[] body, bool broken)
        {
            try
            {
                // The request body is read to the end before any answer is written. Any exception
                // while answering is swallowed.
                context.Request.InputStream.CopyTo(Stream.Null);
                // In the broken case the declared length is 1000 bytes more than what is written,
                // so the client is still waiting for bytes when the answer is aborted.
                context.Response.ContentLength64 = body.Length + (broken ? 1000 : 0);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.OutputStream.Flush();
                if (broken) Thread.Sleep(1000);
                if (broken) context.Response.Abort(); else context.Response.Close();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Closing the listener ends the accept loop.
        /// </summary>
        public void Dispose() { listener.Close(); }
    }
}
