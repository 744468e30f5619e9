// Stand-in for the ObdaVia web service (the real one can't be had here).
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace ObdaViaServer;

/// <summary>The services and their in-memory state. Every call runs under one lock.</summary>
class Service
{
    public const int TrialMessageMax = 50;
    static readonly Regex NameRule = new Regex("^[A-Za-z0-9._-]{3,20}$");
    static readonly HttpClient Push = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

    readonly object gate = new object();
    readonly string faqFile;
    readonly Dictionary<string, User> users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Uri> pushUris = new Dictionary<string, Uri>();      // by DEVICEID
    readonly Dictionary<string, int> sentByDevice = new Dictionary<string, int>();  // by DEVICEID
    readonly Dictionary<string, Group> groups = new Dictionary<string, Group>();
    readonly Dictionary<string, byte[]> attachments = new Dictionary<string, byte[]>();
    readonly List<Message> messages = new List<Message>();
    int nextMessageId = 1, nextGroupId = 1;

    public Service(string faqFile) { this.faqFile = faqFile; }

    static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    public Reply Handle(Request r)
    {
        string path = r.Path;
        lock (gate)
        {
            if (path.StartsWith("contacts/")) return ContactPhoto(path.Substring(9));
            if (path.StartsWith("attachments/")) return Attachment(path.Substring(12));
            if (path.StartsWith("webchat/")) return WebChat(path.Substring(8));
            switch (path)
            {
                case "get_device_message_count": return MessageCount(r);
                case "register_username": return RegisterUsername(r);
                case "register_device": return RegisterDevice(r);
                case "send_message": return SendMessage(r);
                case "fetch_messages": return FetchMessages(r);
                case "commit": return Commit(r);
                case "ack_received": return AckReceived(r);
                case "add_to_group": return AddToGroup(r);
                case "leave_group": return LeaveGroup(r);
                case "enable_webclient": return EnableWebClient(r);
                case "user_photo": return UserPhoto(r);
                case "remove_user_photo": return RemoveUserPhoto(r);
                case "commit_attachment": return CommitAttachment(r);
                case "faq": return Faq(r);
                default: return Reply.Json(404, new { error_code = "UNKNOWN_SERVICE" }, "unknown service");
            }
        }
    }

    /// <summary>The user named by USERNAME, if DEVICEID is the device that registered it.</summary>
    User Auth(Request r)
    {
        string name = r.Get("USERNAME"), device = r.Get("DEVICEID");
        return name != null && device != null && users.TryGetValue(name, out var u) && u.DeviceId == device ? u : null;
    }

    static Reply Invalid() => Reply.Code("INVALID_USERNAME");

    Reply MessageCount(Request r)
    {
        string device = r.Get("DEVICEID");
        if (string.IsNullOrEmpty(device)) return Reply.Code("INVALID_DEVICEID");
        sentByDevice.TryGetValue(device, out int n);
        return Reply.Json(new { error_code = "SUCCESS", trial_message_max = TrialMessageMax, message_count = n }, $"SUCCESS {n}/{TrialMessageMax}");
    }

    Reply RegisterUsername(Request r)
    {
        string name = r.Get("USERNAME") ?? "", device = r.Get("DEVICEID"), pin = r.Get("PIN");
        if (string.IsNullOrEmpty(device)) return Reply.Code("INVALID_DEVICEID");
        if (!NameRule.IsMatch(name)) return Reply.Code("USERNAME_INVALID_FORMAT");
        string how;
        if (users.TryGetValue(name, out var u))
        {
            // A known name: its pin (from any device, e.g. a new phone) or its own device.
            if (!(pin != null && pin == u.Pin) && u.DeviceId != device) return Reply.Code("USERNAME_ALREADY_TAKEN");
            how = u.DeviceId == device ? "again" : "moved to device " + device;
        }
        else if (pin != null && (u = users.Values.FirstOrDefault(x => x.DeviceId == device && x.Pin == pin)) != null)
        {
            // A new name with the pin of this device's user: a nickname change.
            how = "renamed from " + u.Name;
            users.Remove(u.Name);
            u.Name = name;
            users[name] = u;
        }
        else
        {
            u = new User { Name = name, Pin = Random.Shared.Next(1000, 10000).ToString() };
            users[name] = u;
            how = "new";
        }
        u.DeviceId = device;
        u.BundleId = r.Get("BUNDLEID") ?? u.BundleId;
        u.Phone = r.Get("PHONENUM") ?? u.Phone;
        return Reply.Json(new { error_code = "SUCCESS", pin = u.Pin, username = u.Name }, $"SUCCESS {u.Name} ({how})");
    }

    Reply RegisterDevice(Request r)
    {
        string device = r.Get("DEVICEID");
        string token = r.Get("DEVICETOKEN");
        if (string.IsNullOrEmpty(device)) return Reply.Code("INVALID_DEVICEID");
        // Only a listener on this machine is notified.
        if (!Uri.TryCreate(token, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https") || !uri.IsLoopback)
            return Reply.Code("INVALID_DEVICETOKEN");
        pushUris[device] = uri;
        return Reply.Json(new { error_code = "SUCCESS" }, "SUCCESS push " + uri);
    }

    static object Row(string code, string localId, string messageId, string groupId) =>
        new { error_code = code, local_id = localId, message_id = messageId, group_id = groupId };

    static string Token(string value)
    {
        if (value == null) return "";
        int scheme = value.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) value = value.Substring(scheme + 3);
        return value.Substring(Math.Max(value.LastIndexOf('/'), value.LastIndexOf('\\')) + 1);
    }

    Reply SendMessage(Request r)
    {
        var to = r.All("TO");
        var localIds = r.All("LOCAL_ID");
        var uuids = r.All("UUID");
        string group = r.Get("GROUP") ?? r.Get("GROUP_ID");
        string LocalId(int i) => i < localIds.Count ? localIds[i] : null;
        string Uuid(int i) => i < uuids.Count && uuids[i].Length > 0 ? uuids[i] : Guid.NewGuid().ToString();
        Reply Rows(List<object> rows, string summary) => Reply.Json(rows, summary);

        var sender = Auth(r);
        string from = r.Get("FROM_USER");
        if (sender == null || (from != null && !from.Equals(sender.Name, StringComparison.OrdinalIgnoreCase)))
        {
            int n = group != null ? 1 : Math.Max(1, to.Count);
            return Rows(Enumerable.Range(0, n).Select(i => Row("INVALID_USERNAME", LocalId(i), null, null)).ToList(), "INVALID_USERNAME");
        }
        string body = r.Get("BODY") ?? "";
        string device = r.Get("DEVICEID");

        var rows = new List<object>();
        var stored = new List<Message>();
        if (group != null)
        {
            if (!groups.TryGetValue(group, out var g))
            {
                // No such group (e.g. the client's "1" for a new one): make one of sender + MEMBERS.
                var names = r.All("MEMBERS");
                if (names.Count == 0) names = to;
                var members = new List<User> { sender };
                foreach (string name in names)
                {
                    if (!users.TryGetValue(name, out var member))
                        return Rows(new List<object> { Row("INVALID_RECIPIENT_USERNAME", LocalId(0), null, null) }, "INVALID_RECIPIENT_USERNAME " + name);
                    if (!members.Contains(member)) members.Add(member);
                }
                g = new Group { Id = "G" + nextGroupId++ };
                g.Members.AddRange(members);
                groups[g.Id] = g;
            }
            else if (!g.Members.Contains(sender))
                return Rows(new List<object> { Row("NOT_GROUP_MEMBER", LocalId(0), null, g.Id) }, "NOT_GROUP_MEMBER");
            var m = Store(sender, device, body, Uuid(0), g.Id, g.Members.ToList(), g.Members.Where(u => u != sender).ToList());
            stored.Add(m);
            rows.Add(Row("SUCCESS", LocalId(0), m.Id.ToString(), g.Id));
        }
        else
        {
            if (to.Count == 0) rows.Add(Row("INVALID_RECIPIENT_USERNAME", LocalId(0), null, null));
            for (int i = 0; i < to.Count; i++)
            {
                if (!users.TryGetValue(to[i], out var recipient))
                {
                    rows.Add(Row("INVALID_RECIPIENT_USERNAME", LocalId(i), null, null));
                    continue;
                }
                var m = Store(sender, device, body, Uuid(i), null, new[] { sender, recipient }.Distinct().ToList(), new List<User> { recipient });
                stored.Add(m);
                rows.Add(Row("SUCCESS", LocalId(i), m.Id.ToString(), null));
            }
        }

        int files = 0;
        if (stored.Count > 0)
        {
            foreach (var f in r.Files)
            {
                string token = Token(f.FileName);
                if (token.Length == 0) token = Token(r.Get(f.Field));
                if (token.Length == 0) continue;
                attachments[token] = f.Data;
                files++;
            }
        }
        Notify(stored.SelectMany(m => m.Recipients).Distinct());
        string ids = string.Join(",", stored.Select(m => m.Id));
        return Rows(rows, $"stored [{ids}] of {rows.Count} row(s), {files}/{r.Get("ATTACHMENTS") ?? "0"} attachment(s)"
                          + (stored.Count > 0 && stored[0].GroupId != null ? " group " + stored[0].GroupId : ""));
    }

    Message Store(User sender, string device, string body, string uuid, string groupId, List<User> members, List<User> recipients)
    {
        var m = new Message { Id = nextMessageId++, Sender = sender, GroupId = groupId, Body = body, Uuid = uuid, Date = Now(),
                              Members = members, Recipients = recipients, Pending = new HashSet<User>(recipients) };
        messages.Add(m);
        sentByDevice[device] = sentByDevice.GetValueOrDefault(device) + 1;
        return m;
    }

    /// <summary>POSTs a raw notification to each user's device channel, in the background.</summary>
    void Notify(IEnumerable<User> recipients)
    {
        foreach (var uri in recipients.Select(u => pushUris.GetValueOrDefault(u.DeviceId)).Where(x => x != null).Distinct())
        {
            Task.Run(async () =>
            {
                try
                {
                    var post = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StringContent("new message") };
                    post.Headers.TryAddWithoutValidation("X-NotificationClass", "3");
                    using var response = await Push.SendAsync(post);
                    Program.Log($"PUSH {uri} -> {(int)response.StatusCode}");
                }
                catch (Exception e) { Program.Log($"PUSH {uri} -> failed ({e.GetBaseException().Message})"); }
            });
        }
    }

    static int LastId(Request r) => int.TryParse(r.Get("LAST_MESSAGE_ID"), out int id) ? id : 0;

    Reply FetchMessages(Request r)
    {
        var u = Auth(r);
        if (u == null) return Invalid();
        int last = LastId(r);
        var rows = messages.Where(m => m.Id > last && m.Pending.Contains(u)).OrderBy(m => m.Id).Select(m => new
        {
            id = m.Id.ToString(), group_id = m.GroupId, from_user = m.Sender.Name, body = m.Body, uuid = m.Uuid,
            date = m.Date, members = m.Members.Select(x => x.Name).ToList(),
        }).ToList();
        var acks = u.Acks.Select(a => new { uuid = a.Uuid, date = a.Date }).ToList();
        return Reply.Json(new { operation = "fetch_messages", error_code = "SUCCESS", new_messages = rows, ack = acks },
            $"{rows.Count} new [{string.Join(",", rows.Select(x => x.id))}], {acks.Count} ack");
    }

    void QueueAck(Message m)
    {
        if (m.AckQueued) return;
        m.AckQueued = true;
        m.Sender.Acks.Add(new Ack { Uuid = m.Uuid, Date = Now() });
    }

    /// <summary>The user has every message up to LAST_MESSAGE_ID: each gives its sender a receipt,
    /// and a message nobody waits for any more is dropped.</summary>
    Reply Commit(Request r)
    {
        var u = Auth(r);
        if (u == null) return Invalid();
        int last = LastId(r);
        u.LastCommitted = Math.Max(u.LastCommitted, last);
        int done = 0;
        foreach (var m in messages.Where(m => m.Id <= last && m.Pending.Contains(u)))
        {
            m.Pending.Remove(u);
            QueueAck(m);
            done++;
        }
        messages.RemoveAll(m => m.Pending.Count == 0);
        return Reply.Json(new { error_code = "SUCCESS" }, $"SUCCESS {done} delivered up to {last}");
    }

    /// <summary>UUID[] from the sender confirms the receipts it got (they are not sent again);
    /// from a recipient it gives the sender a receipt now.</summary>
    Reply AckReceived(Request r)
    {
        var u = Auth(r);
        if (u == null) return Invalid();
        int confirmed = 0, queued = 0;
        foreach (string uuid in r.All("UUID"))
        {
            confirmed += u.Acks.RemoveAll(a => a.Uuid == uuid);
            foreach (var m in messages.Where(m => m.Uuid == uuid && m.Sender != u && m.Recipients.Contains(u) && !m.AckQueued))
            {
                QueueAck(m);
                queued++;
            }
        }
        return Reply.Json(new { error_code = "SUCCESS" }, $"SUCCESS {confirmed} confirmed, {queued} queued");
    }

    Reply AddToGroup(Request r)
    {
        var u = Auth(r);
        if (u == null) return Invalid();
        if (!groups.TryGetValue(r.Get("GROUP") ?? "", out var g)) return Reply.Code("INVALID_GROUP");
        if (!g.Members.Contains(u)) return Reply.Code("NOT_GROUP_MEMBER");
        var add = new List<User>();
        foreach (string name in r.All("MEMBERS"))
        {
            if (!users.TryGetValue(name, out var member)) return Reply.Code("INVALID_RECIPIENT_USERNAME");
            if (!g.Members.Contains(member) && !add.Contains(member)) add.Add(member);
        }
        g.Members.AddRange(add);
        return Reply.Json(new { error_code = "SUCCESS", group_id = g.Id, members = g.Members.Select(x => x.Name).ToList() },
            $"SUCCESS {g.Id} +{add.Count} = {string.Join(" ", g.Members.Select(x => x.Name))}");
    }

    Reply LeaveGroup(Request r)
    {
        var u = Auth(r);
        if (u == null) return Invalid();
        if (!groups.TryGetValue(r.Get("GROUP") ?? "", out var g)) return Reply.Code("INVALID_GROUP");
        g.Members.Remove(u);  // leaving twice is no error
        if (g.Members.Count == 0) groups.Remove(g.Id);
        return Reply.Json(new { error_code = "SUCCESS", group_id = g.Id, members = g.Members.Select(x => x.Name).ToList() },
            $"SUCCESS {g.Id} = {string.Join(" ", g.Members.Select(x => x.Name))}");
    }

    Reply EnableWebClient(Request r)
    {
        var u = Auth(r);
        if (u == null) return Invalid();
        string v = r.Get("ENABLED") ?? "";
        u.WebClient = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
        return Reply.Json(new { error_code = "SUCCESS", enabled = u.WebClient ? "1" : "0" }, "SUCCESS enabled=" + (u.WebClient ? "1" : "0"));
    }

    Reply UserPhoto(Request r)
    {
        var u = Auth(r);
        if (u == null) return Invalid();
        var file = r.Files.FirstOrDefault(f => f.Field == "photo") ?? r.Files.FirstOrDefault();
        if (file == null || file.Data.Length == 0) return Reply.Code("INVALID_PHOTO");
        u.Photo = file.Data;
        return Reply.Json(new { error_code = "SUCCESS" }, $"SUCCESS {file.Data.Length} bytes");
    }

    Reply RemoveUserPhoto(Request r)
    {
        var u = Auth(r);
        if (u == null) return Invalid();
        u.Photo = null;
        return Reply.Code("SUCCESS");
    }

    Reply ContactPhoto(string file)
    {
        string name = file.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? file.Substring(0, file.Length - 4) : file;
        if (!users.TryGetValue(name, out var u) || u.Photo == null) return Reply.NotFound("photo of " + name);
        return Reply.Bytes(u.Photo, "image/jpeg", $"photo {u.Photo.Length} bytes");
    }

    Reply Attachment(string token)
    {
        if (!attachments.TryGetValue(token, out var data)) return Reply.NotFound("attachment " + token);
        string ext = Path.GetExtension(token).ToLowerInvariant();
        string type = ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : ext == ".png" ? "image/png"
            : ext == ".mp4" ? "video/mp4" : "application/octet-stream";
        return Reply.Bytes(data, type, $"attachment {data.Length} bytes");
    }

    Reply CommitAttachment(Request r)
    {
        var u = Auth(r);
        if (u == null) return Invalid();
        string token = Token(r.Get("ATTACHMENT"));
        // The bytes stay: other members of a group may still download them.
        return Reply.Code(attachments.ContainsKey(token) ? "SUCCESS" : "INVALID_ATTACHMENT");
    }

    Reply Faq(Request r)
    {
        string lang = (r.Get("LANG") ?? "").ToLowerInvariant();
        string file = Regex.IsMatch(lang, "^[a-z]{2}$") ? Path.Combine(Path.GetDirectoryName(faqFile), $"faq.{lang}.json") : null;
        if (file == null || !File.Exists(file)) file = faqFile;
        if (!File.Exists(file)) return Reply.NotFound("faq");
        return Reply.Text(200, File.ReadAllText(file), "application/json; charset=utf-8", "faq " + Path.GetFileName(file));
    }

    Reply WebChat(string name)
    {
        if (!users.TryGetValue(name, out var u)) return Reply.NotFound("webchat of " + name);
        string who = WebUtility.HtmlEncode(u.Name);
        string text = u.WebClient ? $"This is the web chat page of {who}." : $"{who} has turned the web chat off.";
        return Reply.Text(200, $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>ObdaVia web chat</title></head>\n<body><h1>ObdaVia web chat</h1><p>{text}</p></body></html>\n",
            "text/html; charset=utf-8", "webchat " + u.Name + (u.WebClient ? "" : " (off)"));
    }
}
