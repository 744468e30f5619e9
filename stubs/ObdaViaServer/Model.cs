// Stand-in for the ObdaVia web service (the real one can't be had here).
namespace ObdaViaServer;

/// <summary>A registered nickname, bound to the one device that registered it last.</summary>
class User
{
    public string Name;
    public string Pin;
    public string DeviceId;
    public string BundleId;
    public string Phone;
    public bool WebClient = true;
    public byte[] Photo;
    public int LastCommitted;
    /// <summary>Receipts of this user's own messages, kept until this user confirms them with
    /// ack_received.</summary>
    public readonly List<Ack> Acks = new List<Ack>();
}

class Ack
{
    public string Uuid;
    public string Date;
}

class Group
{
    public string Id;
    public readonly List<User> Members = new List<User>();
}

/// <summary>A stored message: one row per recipient for one-to-one, one row per group send.</summary>
class Message
{
    public int Id;
    public User Sender;
    public string GroupId;     // null for one-to-one
    public string Body;
    public string Uuid;
    public string Date;
    public List<User> Members;     // everyone in the conversation, sender included
    public List<User> Recipients;  // who it was stored for
    public HashSet<User> Pending;  // recipients that have not committed it yet
    public bool AckQueued;         // a receipt went to the sender already
}
