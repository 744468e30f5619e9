// Stand-in for the ObdaVia web service (the real one can't be had here).
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObdaViaServer;

/// <summary>A file part of a multipart body.</summary>
class FilePart
{
    public string Field;
    public string FileName;
    public byte[] Data;
}

/// <summary>One request: its path, the fields of its query and of its body (urlencoded or
/// multipart/form-data), and its file parts.</summary>
class Request
{
    public string Method;
    public string Path;      // decoded, without the leading '/'
    public string RawQuery;  // after '?', undecoded
    public readonly Dictionary<string, List<string>> Fields = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    public readonly List<FilePart> Files = new List<FilePart>();

    /// <summary>First value of a field, also under its "NAME[]" form.</summary>
    public string Get(string name) => All(name).FirstOrDefault();

    /// <summary>All values of a field, sent as NAME or NAME[] (repeated).</summary>
    public List<string> All(string name)
    {
        var list = new List<string>();
        if (Fields.TryGetValue(name, out var a)) list.AddRange(a);
        if (Fields.TryGetValue(name + "[]", out var b)) list.AddRange(b);
        return list;
    }

    void Add(string name, string value)
    {
        if (!Fields.TryGetValue(name, out var list)) Fields[name] = list = new List<string>();
        list.Add(value);
    }

    public static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    public static Request Read(HttpListenerRequest http)
    {
        string raw = http.RawUrl ?? "/";
        int q = raw.IndexOf('?');
        var r = new Request
        {
            Method = http.HttpMethod,
            Path = Uri.UnescapeDataString(q < 0 ? raw : raw.Substring(0, q)).TrimStart('/'),
            RawQuery = q < 0 ? "" : raw.Substring(q + 1),
        };
        r.AddUrlEncoded(r.RawQuery);
        if (http.HasEntityBody)
        {
            var ms = new MemoryStream();
            http.InputStream.CopyTo(ms);
            byte[] body = ms.ToArray();
            string type = http.ContentType ?? "";
            var m = Regex.Match(type, "boundary=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
            if (type.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) && m.Success)
                r.AddMultipart(body, m.Groups[1].Value.Trim());
            else if (type.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                r.AddUrlEncoded(Encoding.UTF8.GetString(body));
        }
        return r;
    }

    void AddUrlEncoded(string s)
    {
        foreach (string pair in s.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            if (eq < 0) Add(Decode(pair), "");
            else Add(Decode(pair.Substring(0, eq)), Decode(pair.Substring(eq + 1)));
        }
    }

    void AddMultipart(byte[] body, string boundary)
    {
        byte[] delim = Encoding.ASCII.GetBytes("--" + boundary);
        int pos = body.AsSpan().IndexOf(delim);
        while (pos >= 0)
        {
            int start = pos + delim.Length;
            if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-') break; // closing delimiter
            if (start < body.Length && body[start] == '\r') start++;
            if (start < body.Length && body[start] == '\n') start++;
            int rel = body.AsSpan(start).IndexOf(delim);
            if (rel < 0) break;
            int next = start + rel, end = next;
            if (end > start && body[end - 1] == '\n') end--;
            if (end > start && body[end - 1] == '\r') end--;
            AddPart(body, start, end);
            pos = next;
        }
    }

    void AddPart(byte[] body, int start, int end)
    {
        var part = body.AsSpan(start, end - start);
        int sep = part.IndexOf("\r\n\r\n"u8), sepLen = 4;
        if (sep < 0) { sep = part.IndexOf("\n\n"u8); sepLen = 2; }
        if (sep < 0) return;
        string headers = Encoding.UTF8.GetString(part.Slice(0, sep));
        byte[] data = part.Slice(sep + sepLen).ToArray();
        var disposition = headers.Split('\n').FirstOrDefault(l => l.TrimStart().StartsWith("Content-Disposition", StringComparison.OrdinalIgnoreCase));
        if (disposition == null) return;
        var name = Regex.Match(disposition, "(?<![\\w*])name\\s*=\\s*(?:\"([^\"]*)\"|([^;\\s]+))", RegexOptions.IgnoreCase);
        var file = Regex.Match(disposition, "(?<![\\w*])filename\\s*=\\s*(?:\"([^\"]*)\"|([^;\\s]+))", RegexOptions.IgnoreCase);
        if (!name.Success) return;
        string field = name.Groups[1].Success ? name.Groups[1].Value : name.Groups[2].Value;
        if (file.Success)
            Files.Add(new FilePart { Field = field, FileName = file.Groups[1].Success ? file.Groups[1].Value : file.Groups[2].Value, Data = data });
        else
            Add(field, Encoding.UTF8.GetString(data));
    }
}

/// <summary>What is sent back, with a short summary for the log line.</summary>
class Reply
{
    static readonly JsonSerializerOptions Options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public int Status = 200;
    public string ContentType;
    public byte[] Body;
    public string Summary;

    public static Reply Json(int status, object value, string summary) => new Reply
    { Status = status, ContentType = "application/json; charset=utf-8", Body = JsonSerializer.SerializeToUtf8Bytes(value, Options), Summary = summary };

    public static Reply Json(object value, string summary) => Json(200, value, summary);

    /// <summary>{"error_code": code, ...} with the code as summary.</summary>
    public static Reply Code(string code) => Json(new { error_code = code }, code);

    public static Reply Bytes(byte[] data, string contentType, string summary) =>
        new Reply { ContentType = contentType, Body = data, Summary = summary };

    public static Reply Text(int status, string text, string contentType, string summary) =>
        new Reply { Status = status, ContentType = contentType, Body = Encoding.UTF8.GetBytes(text), Summary = summary };

    public static Reply NotFound(string what) => Text(404, "not found", "text/plain; charset=utf-8", "not found: " + what);
}
