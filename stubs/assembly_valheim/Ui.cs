// A plain stand-in of the game's own classes holding only the members this mod calls, so that its
// code runs; not the real game. This file: what the player sees and types into (HUD, messages,
// menus, the camera) and the translation of "$token" texts.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public TMP_Text m_pieceDescription;
    public GameObject[] m_requirementItems;
    public GameObject m_shipHudRoot;
    public Image m_shipRudderIcon;
    public Image m_shipRudderIndicator;

    /// <summary>The HUD builds its own panels: the piece card with four requirement cards, and the ship panel.</summary>
    private void Awake()
    {
        instance = this;
        m_rootObject = Panel("hudroot", transform);
        m_pieceDescription = Panel("PieceDescription", m_rootObject.transform).AddComponent<TextMeshProUGUI>();
        m_pieceDescription.font = new TMP_FontAsset { name = "Norse" };
        m_pieceDescription.fontSharedMaterial = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Norse Material" };
        m_requirementItems = new GameObject[4];
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            m_requirementItems[i] = Panel("Requirement" + i, m_rootObject.transform);
            ((RectTransform)m_requirementItems[i].transform).anchoredPosition = new Vector2(70f * i, 0f);
            Panel("res_amount", m_requirementItems[i].transform).AddComponent<TextMeshProUGUI>();
        }
        m_shipHudRoot = Panel("ShipHud", m_rootObject.transform);
        m_shipHudRoot.SetActive(false);
        m_shipRudderIcon = Panel("RudderIcon", m_shipHudRoot.transform).AddComponent<Image>();
        m_shipRudderIndicator = Panel("RudderIndicator", m_shipHudRoot.transform).AddComponent<Image>();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    internal static GameObject Panel(string name, Transform parent)
    {
        GameObject panel = new GameObject(name, typeof(RectTransform));
        panel.transform.SetParent(parent, false);
        return panel;
    }

    private void Update()
    {
        if (Player.m_localPlayer) UpdateShipHud(Player.m_localPlayer, Time.deltaTime);
    }

    public bool IsVisible() => m_rootObject.activeSelf;

    /// <summary>Shows the selected piece's description and what it costs: a card for each resource, then one for its crafting station.</summary>
    public void SetupPieceInfo(Piece piece)
    {
        m_pieceDescription.text = piece ? Localization.instance.Localize(piece.m_description) : "";
        int resources = piece ? piece.m_resources.Length : 0;
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            bool station = i == resources && piece && piece.m_craftingStation;
            m_requirementItems[i].SetActive(i < resources || station);
            if (i < resources || station)
                m_requirementItems[i].transform.Find("res_amount").GetComponent<TMP_Text>().text = station ? "" : piece.m_resources[i].m_amount.ToString();
        }
    }

    private void UpdateShipHud(Player player, float dt) => m_shipHudRoot.SetActive(player.GetControlledShip());
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>What a player would read on screen goes to the console.</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        System.Console.WriteLine("[Message " + type + "] " + shown);
    }
}

/// <summary>The game menu: Escape opens and closes it, unless the Escape closes an open window or the chat's line instead.</summary>
public class Menu : MonoBehaviour
{
    private static bool s_visible;
    private void Awake() => s_visible = false;
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && !InventoryGui.IsVisible() && !(Chat.instance && Chat.instance.HasFocus())) s_visible = !s_visible;
    }
    public static bool IsVisible() => s_visible;
}

public class Terminal : MonoBehaviour { }

/// <summary>The console: F5 opens and closes it.</summary>
public class Console : Terminal
{
    private static bool s_visible;
    private void Awake() => s_visible = false;
    private void Update() { if (Input.GetKeyDown(KeyCode.F5)) s_visible = !s_visible; }
    public static bool IsVisible() => s_visible;
}

/// <summary>
/// The chat: Return puts the typing focus on its line when no window has the keys; Return (sending
/// the line) or Escape takes it off again, after the other windows' frame.
/// </summary>
public class Chat : Terminal
{
    public static Chat instance;
    private bool m_focus;
    private int m_focusFrame;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (m_focus || !Input.GetKeyDown(KeyCode.Return) || InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible()) return;
        m_focus = true;
        m_focusFrame = Time.frameCount;
    }

    private void LateUpdate()
    {
        if (m_focus && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Escape)) && Time.frameCount != m_focusFrame) m_focus = false;
    }

    public bool HasFocus() => m_focus;
}

public class TextInput : MonoBehaviour
{
    private static bool s_visible;
    public static bool IsVisible() => s_visible;
}

/// <summary>The map: M opens and closes it.</summary>
public class Minimap : MonoBehaviour
{
    private static bool s_open;
    private void Awake() => s_open = false;
    private void Update() { if (Input.GetKeyDown(KeyCode.M)) s_open = !s_open; }
    public static bool IsOpen() => s_open;
}

/// <summary>The game's hold on the engine's mouse cursor.</summary>
public static class ZCursor
{
    public static CursorLockMode LockState { get => Cursor.lockState; set => Cursor.lockState = value; }
    public static void Show() => Cursor.visible = true;
    public static void Hide() => Cursor.visible = false;
}

/// <summary>The third-person camera: it follows the local player's view at the distance zoomed to, and pulls in before obstacles.</summary>
public class GameCamera : MonoBehaviour
{
    private static GameCamera m_instance;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 6f;
    public int m_blockCameraMask;
    public bool m_smoothYTilt;
    public float m_distance = 4f;
    private float m_zoomSens = 10f;
    private bool m_freeFly;

    public static GameCamera instance => m_instance;

    private void Awake()
    {
        m_instance = this;
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    private void LateUpdate()
    {
        UpdateMouseCapture();
        UpdateCamera(Time.deltaTime);
    }

    /// <summary>The cursor is free and shown while a window is open, else locked and hidden.</summary>
    private void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free) ZCursor.Show();
        else ZCursor.Hide();
    }

    public void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (!player || m_freeFly) return;
        Transform attach = player.GetAttachCameraPoint();
        Vector3 eye = attach ? attach.position + Vector3.up * 1.6f : (player.m_eye ? player.m_eye.position : player.transform.position + Vector3.up * 1.6f);
        Vector3 look = player.GetLookDir();
        // The mouse wheel zooms (up: in) between the near and the far limit, which is the boat's while steering one.
        m_distance = Mathf.Clamp(m_distance - Input.mouseScrollDelta.y * m_zoomSens, m_minDistance, player.GetControlledShip() ? m_maxDistanceBoat : m_maxDistance);
        RayTestPoint(eye, Vector3.up * 0.3f, -look, m_distance, out float distance);
        transform.position = eye - look * distance;
        transform.rotation = Quaternion.LookRotation(look);
    }

    /// <summary>How far the camera can stand back from the point: the nearest of four obstruction tests.</summary>
    public void RayTestPoint(Vector3 point, Vector3 offset, Vector3 dir, float maxDist, out float distance)
    {
        distance = maxDist;
        Vector3 raised = point + offset;
        if (Physics.SphereCast(point, 0.2f, dir, out RaycastHit hit, maxDist, m_blockCameraMask, QueryTriggerInteraction.Ignore)) distance = Mathf.Min(distance, hit.distance);
        if (Physics.SphereCast(raised, 0.2f, dir, out hit, maxDist, m_blockCameraMask, QueryTriggerInteraction.Ignore)) distance = Mathf.Min(distance, hit.distance);
        if (Physics.Raycast(point, dir, out hit, maxDist, m_blockCameraMask, QueryTriggerInteraction.Ignore)) distance = Mathf.Min(distance, hit.distance);
        if (Physics.Raycast(raised, dir, out hit, maxDist, m_blockCameraMask, QueryTriggerInteraction.Ignore)) distance = Mathf.Min(distance, hit.distance);
    }
}

/// <summary>Turns "$token" words into the current language's text; tokens without a translation stay as they are.</summary>
public class Localization
{
    private static Localization s_instance;
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    public string GetSelectedLanguage() => "English";
    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text) => s_token.Replace(text, match => m_translations.TryGetValue(match.Value.Substring(1), out string word) ? word : match.Value);

    public string Localize(string text, params string[] words)
    {
        string localized = Localize(text);
        for (int i = 0; i < words.Length; i++) localized = localized.Replace("$" + (i + 1), Localize(words[i]));
        return localized;
    }
}
