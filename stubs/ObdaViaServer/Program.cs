// Stand-in for the ObdaVia web service (the real one can't be had here).
using System.Net;
using System.Text.RegularExpressions;

namespace ObdaViaServer;

static class Program
{
    static readonly object LogLock = new object();

    static int Main(string[] args)
    {
        int port = args.Length > 0 && int.TryParse(args[0], out int p) ? p : DefaultPort();
        var service = new Service(Path.Combine(AppContext.BaseDirectory, "faq.json"));
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        try { listener.Start(); }
        catch (Exception e)
        {
            Console.Error.WriteLine($"cannot listen on 127.0.0.1:{port}: {e.Message}");
            return 1;
        }
        Log($"ObdaViaServer listening on http://127.0.0.1:{port}/");
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = listener.GetContext(); }
            catch (Exception) { return 0; }
            ThreadPool.QueueUserWorkItem(_ => Serve(service, ctx));
        }
    }

    /// <summary>The port of the baseurl in the app's ObdaVia.xml, looked for upwards from the
    /// current and the program's folders; 8095 when not found.</summary>
    static int DefaultPort()
    {
        const string rel = "ObdaVia/src/Assets/Data/ObdaVia.xml";
        foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
        {
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            {
                string file = Path.Combine(dir.FullName, rel);
                if (!File.Exists(file)) continue;
                var m = Regex.Match(File.ReadAllText(file), "id=\"baseurl\"\\s+value=\"https?://[^:/\"]+:(\\d+)");
                if (m.Success) return int.Parse(m.Groups[1].Value);
            }
        }
        return 8095;
    }

    static void Serve(Service service, HttpListenerContext ctx)
    {
        Reply reply;
        try { reply = service.Handle(Request.Read(ctx.Request)); }
        catch (Exception e) { reply = Reply.Json(500, new { error_code = "SERVER_ERROR" }, "error " + e.Message); }
        try
        {
            ctx.Response.StatusCode = reply.Status;
            ctx.Response.ContentType = reply.ContentType;
            ctx.Response.ContentLength64 = reply.Body.Length;
            ctx.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            ctx.Response.Close();
        }
        catch (Exception) { }
        Log($"{ctx.Request.HttpMethod} {ctx.Request.RawUrl} -> {reply.Status} {reply.Summary}");
    }

    public static void Log(string line)
    {
        lock (LogLock)
        {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }
    }
}
