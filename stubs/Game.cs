// Stand-in for the game's own types that the plugin calls, written for this project: world objects (ZDO) and their
// manager, the network session and its routed RPCs, packages, biomes, messages, the text dialog, the camera and its
// input, the player and the portal. Only the members that the plugin and the host call; the real game does far more.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class StringExtensionMethods
{
    public static string RemoveRichTextTags(this string text) => Regex.Replace(text, "<[^>]*>", "");
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOExtraData
{
    public enum ConnectionType { Portal = 1 }
}

public static class ZDOVars
{
    public const string s_tag = "tag";
}

// A world object's synced values: what is set is kept.
public class ZDO
{
    public readonly ZDOID m_uid;
    private readonly Vector3 m_position;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    private long m_owner;

    public ZDO(ZDOID uid, Vector3 position, long owner) { m_uid = uid; m_position = position; m_owner = owner; }
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => Quaternion.identity;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { m_owner = uid; }
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name, defaultValue);
    public void Set(string name, string value) { m_values[name] = value; }
    public void Set(string name, long value) { m_values[name] = value; }
    public void Set(string name, Vector3 value) { m_values[name] = value; }
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out ZDOID target) ? target : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) { m_connections[type] = target; }
    private T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out object value) && value is T typed ? typed : defaultValue;
}

// The objects this session has loaded. A server has the whole world; a client gets the objects around the reference
// position it sends, and those it asks for, with each periodic send. In the stand-in world every object is a portal.
public class ZDOMan
{
    public static ZDOMan instance;
    private const float AreaRadius = 100f;
    private static uint s_nextUid;
    private readonly Dictionary<ZDOID, ZDO> m_world;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly HashSet<ZDOID> m_requested = new HashSet<ZDOID>();
    private readonly long m_sessionID;

    public ZDOMan(Dictionary<ZDOID, ZDO> world, long sessionID, bool server)
    {
        m_world = world;
        m_sessionID = sessionID;
        if (server) foreach (ZDO zdo in world.Values) m_objectsByID[zdo.m_uid] = zdo;
    }
    public static long GetSessionID() => instance?.m_sessionID ?? 0L;
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public List<ZDO> GetPortalList() => m_objectsByID.Values.ToList();
    public ZDO CreateNewZDO(Vector3 position) => CreateZDO(position, m_sessionID, true);
    public void RequestZDO(ZDOID id) { m_requested.Add(id); }
    public void DestroyZDO(ZDO zdo)
    {
        m_world.Remove(zdo.m_uid);
        HandleDestroyedZDO(zdo.m_uid);
    }
    private void HandleDestroyedZDO(ZDOID uid) { m_objectsByID.Remove(uid); }

    internal ZDO CreateZDO(Vector3 position, long owner, bool load)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, ++s_nextUid), position, owner);
        m_world[zdo.m_uid] = zdo;
        if (load) m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    internal void LoadArea(Vector3 center)
    {
        foreach (ZDO zdo in m_world.Values)
        {
            Vector3 offset = zdo.GetPosition() - center;
            if (m_requested.Contains(zdo.m_uid) || offset.x * offset.x + offset.z * offset.z <= AreaRadius * AreaRadius)
                m_objectsByID[zdo.m_uid] = zdo;
        }
        m_requested.Clear();
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private const float PeriodicInterval = 2f;
    private bool m_isServer;
    private long m_worldUID;
    private float m_periodicTimer;

    internal void Setup(bool server, long worldUID) { instance = this; m_isServer = server; m_worldUID = worldUID; }
    public long GetWorldUID() => m_worldUID;
    public bool IsServer() => m_isServer;
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
    private void Update()
    {
        ZRoutedRpc.instance?.Poll();
        if (m_isServer || (m_periodicTimer += Time.deltaTime) < PeriodicInterval) return;
        m_periodicTimer = 0f;
        SendPeriodicData();
    }
    // The stand-in's server answers at once with the objects around the reference position.
    private void SendPeriodicData() { ZDOMan.instance.LoadArea(GetReferencePosition()); }
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
}

// Routed RPCs: target 0 reaches every peer, this one included. With ports given, the other game is reached over
// loopback UDP, and what arrives is handed to the handlers between frames, with its sender's id.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();
    private readonly long m_id;
    private readonly UdpClient m_socket;
    private readonly IPEndPoint m_peer;

    public ZRoutedRpc(long id, int port, int peerPort)
    {
        m_id = id;
        if (port <= 0) return;
        m_socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        m_peer = new IPEndPoint(IPAddress.Loopback, peerPort);
    }
    public void Register<T>(string name, Action<long, T> function) { m_functions[name] = (sender, package) => function(sender, (T)(object)package); }
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        byte[] data = ((ZPackage)parameters[0]).GetArray();
        if (targetPeerID == 0L || targetPeerID == m_id) Handle(m_id, methodName, data);
        if (targetPeerID == m_id || m_socket == null) return;
        ZPackage message = new ZPackage();
        message.Write(m_id); message.Write(targetPeerID); message.Write(methodName); message.Write(data);
        byte[] bytes = message.GetArray();
        m_socket.Send(bytes, bytes.Length, m_peer);
    }
    internal void Poll()
    {
        while (m_socket != null && m_socket.Available > 0)
        {
            IPEndPoint from = null;
            ZPackage message = new ZPackage(m_socket.Receive(ref from));
            long sender = message.ReadLong(), target = message.ReadLong();
            string method = message.ReadString();
            if (target == 0L || target == m_id) Handle(sender, method, message.ReadByteArray());
        }
    }
    internal void Close() { m_socket?.Close(); }
    private void Handle(long sender, string method, byte[] data)
    {
        if (m_functions.TryGetValue(method, out Action<long, ZPackage> function)) function(sender, new ZPackage(data));
    }
}

// What is written reads back in the same order.
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public byte[] GetArray() => m_stream.ToArray();
    public void Write(int data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data); }
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }
    public void Write(Vector3 data) { m_writer.Write(data.x); m_writer.Write(data.y); m_writer.Write(data.z); }
    public void Write(ZDOID data) { m_writer.Write(data.UserID); m_writer.Write(data.ID); }
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    // The stand-in builds no terrain, so no loaded heightmap covers a point and callers ask the world generator.
    public static Biome FindBiome(Vector3 point) => Biome.None;
}

public class WorldGenerator
{
    public struct BiomeSector { public Heightmap.Biome Biome; }
    public static WorldGenerator instance;
    private static readonly Heightmap.Biome[] Rings = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands };

    // Rings of 1000 units around the world centre, the far north and south their own, the sea past the edge at 10000.
    // The second argument changes nothing in the stand-in.
    public BiomeSector GetBiomeSector(Vector3 point, bool detailed)
    {
        float distance = (float)Math.Sqrt(point.x * point.x + point.z * point.z);
        Heightmap.Biome biome = distance > 10000f ? Heightmap.Biome.Ocean : point.z > 6000f ? Heightmap.Biome.DeepNorth
            : point.z < -6000f ? Heightmap.Biome.AshLands : Rings[Math.Min((int)(distance / 1000f), Rings.Length - 1)];
        return new BiomeSector { Biome = biome };
    }
}

public class Localization
{
    public static readonly Localization instance = new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        ["biome_meadows"] = "Meadows", ["biome_blackforest"] = "Black Forest", ["biome_swamp"] = "Swamp",
        ["biome_mountain"] = "Mountain", ["biome_plains"] = "Plains", ["biome_mistlands"] = "Mistlands",
        ["biome_ashlands"] = "Ashlands", ["biome_deepnorth"] = "Deep North", ["biome_ocean"] = "Ocean",
        ["piece_portal_tag"] = "Tag"
    };
    public string Localize(string text) => text.StartsWith("$") && m_words.TryGetValue(text.Substring(1), out string word) ? word : text;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static readonly MessageHud instance = new MessageHud();
    // What the player was shown, oldest first, for the host to read out.
    public readonly List<string> m_shown = new List<string>();
    public void ShowMessage(MessageType type, string text) { m_shown.Add(text); }
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

// The game's text dialog: a panel with a topic, an input field and an OK button.
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public TMP_Text m_topic;
    public GuiInputField m_inputField;
    private TextReceiver m_queuedSign;

    private void Awake()
    {
        instance = this;
        m_panel = Control("panel", transform, new Vector2(500, 220), 0);
        m_topic = Control("topic", m_panel.transform, new Vector2(460, 40), 70).AddComponent<TextMeshProUGUI>();
        m_inputField = Control("InputField", m_panel.transform, new Vector2(460, 40), 10).AddComponent<GuiInputField>();
        GameObject ok = Control("OK", m_panel.transform, new Vector2(160, 40), -70);
        ok.AddComponent<Image>();
        ok.AddComponent<Button>().onClick.AddListener(OnEnter);
        Control("Text", ok.transform, new Vector2(160, 40), 0).AddComponent<TextMeshProUGUI>().text = "OK";
        m_panel.SetActive(false);
    }
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic.text = Localization.instance.Localize(topic);
        m_inputField.text = sign.GetText();
        m_panel.SetActive(true);
    }
    public void Hide() { m_panel.SetActive(false); }
    public void OnEnter()
    {
        m_queuedSign?.SetText(m_inputField.text);
        Hide();
    }
    private static GameObject Control(string name, Transform parent, Vector2 size, float y)
    {
        GameObject control = new GameObject(name, typeof(RectTransform));
        RectTransform transform = (RectTransform)control.transform;
        transform.SetParent(parent, false);
        transform.sizeDelta = size;
        transform.anchoredPosition = new Vector2(0, y);
        return control;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f, m_minDistance = 1f, m_maxDistance = 8f, m_zoomSens = 10f;
    private void Awake() { instance = this; }
    private void LateUpdate() { UpdateCamera(Time.deltaTime); }
    private void UpdateCamera(float dt) { m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance); }
}

public static class ZInput
{
    private static float s_scroll;
    public static float GetMouseScrollWheel() => s_scroll;
    // The stand-in's mouse: the host turns the wheel for a frame.
    public static void SetMouseScrollWheel(float delta) { s_scroll = delta; }
}

public class Humanoid : MonoBehaviour { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public void Message(MessageHud.MessageType type, string msg) { MessageHud.instance.ShowMessage(type, msg); }
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport) { transform.position = pos; return true; }
    public void OnSpawned() { }
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
}

public class TeleportWorld : MonoBehaviour, TextReceiver
{
    public ZNetView m_nview;
    public float m_exitDistance = 2f;

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }
    public string GetText() => m_nview.GetZDO().GetString(ZDOVars.s_tag, "");
    public void SetText(string text) { m_nview.GetZDO().Set(ZDOVars.s_tag, text); }
    // The game's own teleport follows the tag link and puts the player out in front of the other portal.
    public void Teleport(Player player)
    {
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        if (target == null) return;
        Quaternion rotation = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rotation * Vector3.forward * m_exitDistance, rotation, true);
    }
}

// Stand-in for what the real game loads from its files and starts: the saved world, the character's saved data, a
// network session with its player, and the scene objects of loaded portals. A relog is a new session over the same
// world and character data. The host (example/ and the tests) drives it and runs the frames.
public sealed class Game
{
    private static readonly System.Random s_random = new System.Random();
    private readonly Dictionary<ZDOID, ZDO> m_world = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<ZDOID, TeleportWorld> m_portals = new Dictionary<ZDOID, TeleportWorld>();
    private readonly bool m_server;
    private readonly long m_worldUID;
    private readonly int m_port, m_peerPort;
    private Dictionary<string, string> m_characterData = new Dictionary<string, string>();
    private readonly GameObject[] m_interface;
    private GameObject m_session;

    public Game(bool server, long worldUID, int port, int peerPort)
    {
        m_server = server; m_worldUID = worldUID; m_port = port; m_peerPort = peerPort;
        WorldGenerator.instance = new WorldGenerator();
        m_interface = new[] { new GameObject("TextInput", typeof(RectTransform)), new GameObject("GameCamera") };
        m_interface[0].AddComponent<TextInput>();
        m_interface[1].AddComponent<GameCamera>();
        StartSession();
    }
    public void Relog()
    {
        EndSession();
        StartSession();
    }
    public void Quit()
    {
        EndSession();
        foreach (GameObject gameObject in m_interface) UnityEngine.Object.Destroy(gameObject);
        Engine.RunFrame(0.1f);
    }
    public ZDO BuildPortal(Vector3 position) => ZDOMan.instance.CreateNewZDO(position);
    // A portal saved in the world before this session: nobody owns it, and it is there from the next load.
    public ZDO AddSavedPortal(Vector3 position, string tag)
    {
        ZDO zdo = ZDOMan.instance.CreateZDO(position, 0L, false);
        zdo.Set(ZDOVars.s_tag, tag);
        return zdo;
    }
    // The loaded portal's scene object, made when first asked for.
    public TeleportWorld GetPortal(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        if (zdo == null) return null;
        if (m_portals.TryGetValue(id, out TeleportWorld portal)) return portal;
        GameObject gameObject = new GameObject("portal");
        gameObject.transform.position = zdo.GetPosition();
        ZNetView view = gameObject.AddComponent<ZNetView>();
        view.m_zdo = zdo;
        portal = gameObject.AddComponent<TeleportWorld>();
        portal.m_nview = view;
        return m_portals[id] = portal;
    }
    public bool DestroyPortal(ZDOID id)
    {
        TeleportWorld portal = GetPortal(id);
        if (portal == null) return false;
        m_portals.Remove(id);
        UnityEngine.Object.Destroy(portal.gameObject);
        ZDOMan.instance.DestroyZDO(portal.m_nview.GetZDO());
        return true;
    }

    // Logging out ends the network session; its objects are gone after the frame that follows, and what it owned is
    // left to nobody, as the server does when a peer leaves.
    private void EndSession()
    {
        foreach (ZDO zdo in m_world.Values) if (zdo.IsOwner()) zdo.SetOwner(0L);
        m_characterData = new Dictionary<string, string>(Player.m_localPlayer.m_customData);
        foreach (TeleportWorld portal in m_portals.Values) UnityEngine.Object.Destroy(portal.gameObject);
        m_portals.Clear();
        UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
        UnityEngine.Object.Destroy(m_session);
        Player.m_localPlayer = null;
        ZRoutedRpc.instance.Close();
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
        Engine.RunFrame(0.1f);
    }
    private void StartSession()
    {
        ConnectPortals();
        long id = s_random.Next(1, int.MaxValue);
        ZDOMan.instance = new ZDOMan(m_world, id, m_server);
        ZRoutedRpc.instance = new ZRoutedRpc(id, m_port, m_peerPort);
        m_session = new GameObject("ZNet");
        m_session.AddComponent<ZNet>().Setup(m_server, m_worldUID);
        Player player = new GameObject("Player").AddComponent<Player>();
        player.m_customData = new Dictionary<string, string>(m_characterData);
        Player.m_localPlayer = player;
        player.OnSpawned();
    }
    // The game links two portals that carry the same tag.
    private void ConnectPortals()
    {
        foreach (ZDO portal in m_world.Values)
        {
            string tag = portal.GetString(ZDOVars.s_tag, "");
            if (tag == "" || portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None) continue;
            ZDO other = m_world.Values.FirstOrDefault(zdo => zdo != portal && zdo.GetString(ZDOVars.s_tag, "") == tag &&
                zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == ZDOID.None);
            if (other == null) continue;
            portal.SetConnection(ZDOExtraData.ConnectionType.Portal, other.m_uid);
            other.SetConnection(ZDOExtraData.ConnectionType.Portal, portal.m_uid);
        }
    }
}
