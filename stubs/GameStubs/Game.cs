// Stand-in for the game: its objects, ZDOs and a TCP connection between two games on this machine.
using System.Collections;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// This hash differs from the game's GetStableHashCode, which mixes even and odd characters in
    /// two running hashes, so the same name gives other values here.
    /// </summary>
    public static int GetStableHashCode(this string s) => s.Aggregate(5381, (h, c) => unchecked(h * 33 ^ c));
}

public static class Game
{
    public static void Start(string playerName, string language)
    {
        Localization.instance.SetLanguage(language);
        (ZNetScene.instance, ZDOMan.instance, MessageHud.instance, TextInput.instance) = (new ZNetScene(), new ZDOMan(), new MessageHud(), new TextInput());
        ZNet.instance = new GameObject("_ZNet").AddComponent<ZNet>();
        (Player.m_localPlayer = new GameObject("Player").AddComponent<Player>()).m_name = playerName;
        var vanilla = new GameObject("_vanilla");
        vanilla.SetActive(false);
        var stand = new GameObject("itemstand");
        var hammer = new GameObject("Hammer");
        foreach (var (go, parent) in new[] { (stand, vanilla), (hammer, vanilla), (new GameObject("plate"), stand), (new GameObject("wood_pole (2)"), stand), (new GameObject("wood_pole (4)"), stand) })
            go.transform.SetParent(parent.transform, false);
        stand.AddComponent<ZNetView>();
        stand.AddComponent<Piece>().m_icon = new Sprite { name = "itemstand" };
        stand.AddComponent<ItemStand>();
        stand.transform.Find("plate").gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material("_MainTex", "_BumpMap", "_Color") { name = "wood" };
        hammer.AddComponent<PieceTable>();
        ZNetScene.instance.AddPrefab(stand);
        ZNetScene.instance.AddPrefab(hammer);
    }
}

public record struct ZDOID(long UserID, uint ID)
{
    public override string ToString() => UserID + ":" + ID;
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;
    public ZPackage() => (m_writer, m_reader) = (new BinaryWriter(m_stream), new BinaryReader(m_stream));
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public void Write(byte v) => m_writer.Write(v);
    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);
    public void Write(ZDOID v) { m_writer.Write(v.UserID); m_writer.Write(v.ID); }
    public byte ReadByte() => m_reader.ReadByte();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public byte[] GetArray() => m_stream.ToArray();
}

public class ZSocket
{
    private readonly TcpClient m_tcp;
    private readonly BinaryWriter m_out;
    internal ZSocket(TcpClient tcp, Action<ZSocket, string, byte[]> received)
    {
        (m_tcp, m_out) = (tcp, new BinaryWriter(tcp.GetStream()));
        var reader = new BinaryReader(tcp.GetStream());
        new Thread(() =>
        {
            try { while (true) received(this, reader.ReadString(), reader.ReadBytes(reader.ReadInt32())); }
            catch (IOException) { received(this, null, null); }
        }) { IsBackground = true }.Start();
    }

    public string GetHostName() => ((IPEndPoint)m_tcp.Client.RemoteEndPoint).Address.ToString();
    internal void Send(string kind, ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        lock (m_out)
            try { m_out.Write(kind); m_out.Write(data.Length); m_out.Write(data); }
            catch (IOException) { }
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZSocket m_socket;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static event Action<ZNetPeer> OnNewPeer;
    private static readonly Dictionary<string, Action<ZNetPeer, ZPackage>> s_handlers = new();
    private readonly ConcurrentQueue<(ZSocket, string, byte[])> m_inbox = new();
    internal readonly List<ZNetPeer> m_peers = new();
    private bool m_server;
    public static void Register(string kind, Action<ZNetPeer, ZPackage> handler) => s_handlers[kind] = handler;
    public bool IsServer() => m_server;
    public ZNetPeer GetServerPeer() => m_server ? null : m_peers.FirstOrDefault();
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public void Send(ZNetPeer peer, string kind, ZPackage pkg) => peer.m_socket.Send(kind, pkg);
    public void StartHost(int port)
    {
        // Only TCP connections from this machine are accepted in this stub; the game connects
        // players through its own network socket layers.
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() => { while (true) Open(listener.AcceptTcpClient()); }) { IsBackground = true }.Start();
        m_server = true;
        StartCoroutine(Poll());
    }

    public void Connect(int port)
    {
        SendHello(Open(new TcpClient("127.0.0.1", port)));
        StartCoroutine(Poll());
    }

    private ZSocket Open(TcpClient tcp) => new ZSocket(tcp, (socket, kind, data) => m_inbox.Enqueue((socket, kind, data)));
    private static void SendHello(ZSocket socket)
    {
        var pkg = new ZPackage();
        pkg.Write(ZDOMan.GetSessionID());
        pkg.Write(Player.m_localPlayer.GetPlayerName());
        socket.Send("hello", pkg);
    }

    private IEnumerator Poll()
    {
        while (true)
        {
            while (m_inbox.TryDequeue(out var m)) Handle(m.Item1, m.Item2, m.Item3);
            yield return null;
        }
    }

    private void Handle(ZSocket socket, string kind, byte[] data)
    {
        var peer = m_peers.Find(p => p.m_socket == socket);
        var pkg = kind == null ? null : new ZPackage(data);
        if (kind == null && peer != null) m_peers.Remove(peer);
        else if (kind == "hello")
        {
            m_peers.Add(peer = new ZNetPeer { m_uid = pkg.ReadLong(), m_playerName = pkg.ReadString(), m_socket = socket });
            if (!m_server) return;
            SendHello(socket);
            OnNewPeer?.Invoke(peer);
        }
        else if (peer != null && kind != null && s_handlers.TryGetValue(kind, out var handler)) handler(peer, pkg);
    }
}

public class ZDO
{
    public ZDOID m_uid;
    internal long m_owner;
    internal int m_prefab;
    internal Vector3 m_position;
    internal readonly Dictionary<string, string> m_strings = new();
    public long GetOwner() => m_owner;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out string v) ? v : defaultValue;
    /// <summary>
    /// Every Set or SetOwner in this stub sends the whole ZDO to all peers at once; the game only
    /// raises the ZDO's revision and sends changed ZDOs in its periodic sync.
    /// </summary>
    public void Set(string name, string value) { m_strings[name] = value; ZDOMan.instance.Changed(this); }
    public void SetOwner(long uid) { m_owner = uid; ZDOMan.instance.Changed(this); }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static readonly long s_sessionID = new System.Random().Next(1, int.MaxValue);
    private readonly Dictionary<ZDOID, ZDO> m_objects = new();
    private uint m_nextId;
    public static long GetSessionID() => s_sessionID;
    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out var zdo) ? zdo : null;
    public ZDOMan()
    {
        ZNet.Register("zdo", Receive);
        ZNet.OnNewPeer += peer => { foreach (var zdo in m_objects.Values) ZNet.instance.Send(peer, "zdo", Serialize(zdo)); };
    }

    internal ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = m_objects[new ZDOID(s_sessionID, ++m_nextId)] = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextId), m_owner = s_sessionID, m_prefab = prefab, m_position = position };
        Changed(zdo);
        return zdo;
    }

    internal void Changed(ZDO zdo, ZNetPeer from = null)
    {
        foreach (var peer in ZNet.instance.m_peers.Where(p => p != from)) ZNet.instance.Send(peer, "zdo", Serialize(zdo));
    }

    private static ZPackage Serialize(ZDO zdo)
    {
        var pkg = new ZPackage();
        pkg.Write(zdo.m_uid);
        pkg.Write(zdo.m_owner);
        pkg.Write(zdo.m_prefab);
        foreach (float f in new[] { zdo.m_position.x, zdo.m_position.y, zdo.m_position.z }) pkg.Write(f);
        pkg.Write(zdo.m_strings.Count);
        foreach (var kv in zdo.m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        return pkg;
    }

    private void Receive(ZNetPeer from, ZPackage pkg)
    {
        var id = pkg.ReadZDOID();
        if (!m_objects.TryGetValue(id, out var zdo)) m_objects[id] = zdo = new ZDO { m_uid = id };
        (zdo.m_owner, zdo.m_prefab) = (pkg.ReadLong(), pkg.ReadInt());
        zdo.m_position = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_strings[pkg.ReadString()] = pkg.ReadString();
        if (ZNet.instance.IsServer()) Changed(zdo, from);
        if (!ZNetScene.instance.m_instances.ContainsKey(id)) ZNetScene.instance.CreateObject(zdo);
    }
}

public class ZNetScene
{
    public static ZNetScene instance;
    public readonly Dictionary<ZDOID, ZNetView> m_instances = new();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new();
    public void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;
    public GameObject CreateObject(ZDO zdo)
    {
        ZNetView.s_initZDO = zdo;
        try { return UnityEngine.Object.Instantiate(GetPrefab(zdo.GetPrefab()), zdo.GetPosition(), Quaternion.identity); }
        finally { ZNetView.s_initZDO = null; }
    }
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO s_initZDO;
    private ZDO m_zdo;
    private void Awake()
    {
        m_zdo = s_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.Replace("(Clone)", "").GetStableHashCode());
        ZNetScene.instance.m_instances[m_zdo.m_uid] = this;
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo.GetOwner() == ZDOMan.GetSessionID();
    public void ClaimOwnership() { if (!IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public ZDO GetZDO() => m_zdo;
}

public class Piece : MonoBehaviour
{
    public string m_name, m_description, m_category, m_craftingStation;
    public Sprite m_icon;
    public Requirement[] m_resources;
    public class Requirement { public string m_resItem; public int m_amount; public bool m_recover; }
}

public class PieceTable : MonoBehaviour { public List<GameObject> m_pieces = new(); }
public class ItemStand : MonoBehaviour { }
public class ItemDrop : MonoBehaviour { public class ItemData { } }
public class Humanoid : MonoBehaviour { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_name;
    public string GetPlayerName() => m_name;
}

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface TextReceiver { string GetText(); void SetText(string text); }

public class MessageHud
{
    public enum MessageType { Center }
    public static MessageHud instance;
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool localize = true) =>
        Console.WriteLine("HUD: " + (localize ? Localization.instance.Localize(text) : text));
}

public class Localization
{
    public static Localization instance { get; } = new();
    private readonly Dictionary<string, Dictionary<string, string>> m_words = new() { ["English"] = new() { ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Left Shift" } };
    private string m_language = "English";
    public void SetLanguage(string language) => m_language = language;
    /// <summary>
    /// A word missing in both the set language and English stays as its $ token in this stub; the
    /// game shows the word in brackets instead.
    /// </summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => Find(m_language, m.Groups[1].Value) ?? Find("English", m.Groups[1].Value) ?? m.Value);
    private string Find(string language, string key) => m_words.TryGetValue(language, out var words) && words.TryGetValue(key, out string t) ? t : null;
    public void AddWord(string language, string key, string text) => (m_words.TryGetValue(language, out var words) ? words : m_words[language] = new())[key] = text;
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_wards = new();
    public string m_ownerName;
    public float m_radius = 10f;
    private void Awake() => s_wards.Add(this);
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // Access in this stub depends only on distance and the owner's name; the game also lets
        // permitted players in and ignores wards that are switched off.
        var ward = s_wards.Find(w => Vector3.Distance(w.transform.position, point) < w.m_radius + radius && w.m_ownerName != Player.m_localPlayer.GetPlayerName());
        if (ward != null && flash) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Private zone of " + ward.m_ownerName);
        return ward == null;
    }
}

public class TextInput
{
    public static TextInput instance;
    private TextReceiver m_receiver;
    public bool IsVisible() => m_receiver != null;
    public void RequestText(TextReceiver receiver, string topic, int charLimit)
    {
        m_receiver = receiver;
        Console.WriteLine($"{Localization.instance.Localize(topic)} (up to {charLimit} characters):");
    }

    public void Submit(string text) { var receiver = m_receiver; m_receiver = null; receiver.SetText(text); }
}
