// Stand-in for the game (Valheim's players, network, input, HUD and settings screen): only what src/
// calls, plus the host controls the start and the tests use (ZInput.Press / Release, Settings.Open / Ok /
// Back, TabHandler.SetActiveTab). StandIn.Session (StandIn.cs) sets up a session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Valheim.SettingsGui;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    internal static readonly List<Player> s_players = new();

    public static List<Player> GetAllPlayers() => s_players;

    /// <summary>
    /// A fixed 2 units above the object's position; the game takes the head point from the
    /// character's head.
    /// </summary>
    public Vector3 GetHeadPoint() => transform.position + Vector3.up * 2f;

    private void Awake() => s_players.Add(this);

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }
}

public class ZDO
{
    internal long m_owner;
    public long GetOwner() => m_owner;
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public static class ZDOMan
{
    public static long GetSessionID() => StandIn.Session.Id;
}

public static class ZInput
{
    internal static readonly Dictionary<KeyCode, int> s_held = new();

    /// <summary>Host control: the key goes down now; GetKeyDown sees it in the next frame only.</summary>
    public static void Press(KeyCode key) => s_held[key] = Time.frameCount;
    public static void Release(KeyCode key) => s_held.Remove(key);

    /// <summary>
    /// Both checks ignore logWarning, and a key counts as held from Press until Release.
    /// </summary>
    public static bool GetKey(KeyCode key, bool logWarning = true) => s_held.ContainsKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) =>
        s_held.TryGetValue(key, out int frame) && frame == Time.frameCount - 1;
}

public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    internal bool m_server;
    internal readonly List<ZNetPeer> m_peers = new();

    private void Awake() => instance = this;
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    public bool IsServer() => m_server;
    public ZNetPeer GetServerPeer() => m_server ? null : m_peers.FirstOrDefault(p => p.m_uid == 1);
    public List<ZNetPeer> GetPeers() => m_peers;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    internal readonly Dictionary<string, Action<long, ZPackage>> m_handlers = new();

    public void Register(string name, Action<long, ZPackage> f) => m_handlers[name] = f;

    // To this instance's own session id the handler runs at once; anything else goes on the wire.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        byte[] data = ((ZPackage)parameters[0]).GetArray();
        // Only the first parameter is read, and it must be a ZPackage; the game serializes every
        // parameter. A target of 0 only goes on the wire here and never runs locally.
        if (targetPeerID == ZDOMan.GetSessionID()) StandIn.Session.Deliver(targetPeerID, methodName, new ZPackage(data));
        else StandIn.Session.Sent.Add(new StandIn.Session.Packet(targetPeerID, methodName, data));
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(float data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }

    public float ReadSingle() => m_reader.ReadSingle();
    public long ReadLong() => m_reader.ReadInt64();

    public byte[] ReadByteArray()
    {
        int count = m_reader.ReadInt32();
        byte[] data = m_reader.ReadBytes(count);
        if (data.Length != count) throw new EndOfStreamException();
        return data;
    }

    public void SetPos(int pos) => m_stream.Position = pos;
    public byte[] GetArray() => m_stream.ToArray();
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    /// <summary>Host control: the last message shown.</summary>
    public string LastMessage { get; private set; }

    private void Awake() => instance = this;
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    public void ShowMessage(MessageType type, string text)
    {
        LastMessage = text;
        // Prints the text to the console instead of showing it on screen.
        Console.WriteLine($"[{type}] {text}");
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    /// <summary>Host control: the player hid the HUD.</summary>
    public static bool UserHidden { get; set; }

    public static bool IsUserHidden() => UserHidden;

    private void Awake() => instance = this;
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
}

public static class Utils
{
    internal static Camera s_mainCamera;
    public static Camera GetMainCamera() => s_mainCamera;
}

public class TextInput : MonoBehaviour
{
    public GameObject m_panel;
}

public class TabHandler : MonoBehaviour
{
    public class Tab
    {
        public Button m_button;
        public RectTransform m_page;
        public bool m_default;
        public UnityEvent m_onClick;
    }

    public List<Tab> m_tabs = new();

    /// <summary>Shows the tab's page, hides the others and tells the page's settings tab it opened.</summary>
    public void SetActiveTab(int index)
    {
        for (int i = 0; i < m_tabs.Count; i++) m_tabs[i].m_page.gameObject.SetActive(i == index);
        m_tabs[index].m_onClick?.Invoke();
        m_tabs[index].m_page.GetComponent<ISettingsTab>()?.OnTabOpen(null, null);
    }
}

// The game's settings screen. Open builds it with two built-in tabs, as the game does.
public class Settings : MonoBehaviour
{
    public static Settings instance;
    private TabHandler _tabs;

    /// <summary>Host control: whether a tab has blocked menu navigation.</summary>
    public bool NavigationBlocked { get; private set; }

    private void Awake() => instance = this;
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    public void BlockNavigation(bool block) => NavigationBlocked = block;

    /// <summary>
    /// Empty in this stub; NoInlining keeps calls to it from being inlined, so a Harmony patch on
    /// it still runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAvailableTabs() { }

    public static Settings Open()
    {
        var root = new GameObject("SettingsScreen", typeof(RectTransform));
        var settings = root.AddComponent<Settings>();
        var tabsGo = new GameObject("Tabs", typeof(RectTransform));
        tabsGo.transform.SetParent(root.transform, false);
        settings._tabs = tabsGo.AddComponent<TabHandler>();
        var font = new TMP_FontAsset { name = "GameFont" };
        foreach (string name in new[] { "Gameplay", "Controls" })
        {
            var button = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            button.transform.SetParent(tabsGo.transform, false);
            var label = new GameObject("Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            label.transform.SetParent(button.transform, false);
            label.text = name;
            label.font = font;
            new GameObject("KeyHint", typeof(RectTransform)).transform.SetParent(button.transform, false);
            var page = (RectTransform)new GameObject(name + "Page", typeof(RectTransform)).transform;
            page.SetParent(root.transform, false);
            page.anchorMin = Vector2.zero;
            page.anchorMax = Vector2.one;
            page.offsetMin = new Vector2(40f, 60f);
            page.offsetMax = new Vector2(-40f, -120f);
            settings._tabs.m_tabs.Add(new TabHandler.Tab
            {
                m_button = button.GetComponent<Button>(), m_page = page, m_default = settings._tabs.m_tabs.Count == 0, m_onClick = new UnityEvent()
            });
        }
        settings.SetAvailableTabs();
        var tabs = settings._tabs.m_tabs;
        for (int i = 0; i < tabs.Count; i++)
        {
            int index = i;
            tabs[i].m_button.onClick.AddListener(() => settings._tabs.SetActiveTab(index));
        }
        foreach (var tab in settings.SettingsTabs()) tab.Initialize();
        settings._tabs.SetActiveTab(Math.Max(0, tabs.FindIndex(t => t.m_default)));
        return settings;
    }

    private List<ISettingsTab> SettingsTabs() =>
        _tabs.m_tabs.Select(t => t.m_page.GetComponent<ISettingsTab>()).Where(t => t != null).ToList();

    public void Ok()
    {
        var tabs = SettingsTabs();
        int pending = tabs.Count;
        if (pending == 0) Close();
        foreach (var tab in tabs) tab.OnOkAsync(() => { if (--pending == 0) Close(); });
    }

    public void Back()
    {
        foreach (var tab in SettingsTabs()) tab.OnBack();
        Close();
    }

    private void Close()
    {
        foreach (var tab in SettingsTabs()) tab.Terminate();
        Destroy(gameObject);
    }
}

namespace Valheim.SettingsGui
{
    public delegate void OkActionCompletedHandler();

    public interface ISettingsTab
    {
        event Action<string, int> SharedSettingChanged;
        void Initialize();
        void OnTabOpen(Button backButton, Button okButton);
        void OnOkAsync(OkActionCompletedHandler okActionCompletedCallback);
        void OnBack();
        void Terminate();
        void OnSharedSettingChanged(string setting, int value);
    }
}
