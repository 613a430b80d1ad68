/*
 * Builds a bottom-centred airship instrument panel under the game's HUD root and rewrites it from
 * an AirshipReadings value each time Show runs. The constructor borrows the font and material of
 * the piece description text and tries to reuse a sliced background sprite from the inventory
 * panel. It then lays out labels, bars and icons through Node, which Text, Line, Bar and Icon all
 * build on, so every widget is placed by top-left offsets. The panel starts hidden; Show activates
 * and fills it, Hide deactivates it and Dispose destroys it.
 */
namespace ValheimAirships;

using Jotunn.Managers;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal sealed class AirshipHud : IDisposable
{
    /// <summary>
    /// False once root is destroyed, because Unity's bool conversion treats a destroyed object as
    /// false.
    /// </summary>
    internal bool Visible => root && root.activeInHierarchy;
    /// <summary>
    /// Name of the borrowed background sprite, or a fallback description when none matched; only
    /// the constructor writes it, and it is logged there.
    /// </summary>
    internal string NativeFrame { get; private set; }
    private readonly GameObject root;
    /// <summary>
    /// Five throttle segments from left to right, which Show colours from the throttle value.
    /// </summary>
    private readonly Image[] throttle = new Image[5];
    private readonly TMP_FontAsset font;
    private readonly Material fontMaterial;
    private readonly TMP_Text title, mode, heading, altitude, thrust, reserve, fuel, anchor, warning, hints, cargo;
    private readonly Image wheel, rudderArc, burnerLamp;
    private readonly Image altitudeFill, cargoFill, hullFill, shellFill;
    private readonly Color gold = new(1f, .78f, .34f);
    private readonly Color muted = new(.75f, .71f, .6f);
    private readonly Color red = new(1f, .33f, .2f);

    internal AirshipHud()
    {
        Hud game = Hud.instance;
        font = game.m_pieceDescription.font;
        fontMaterial = game.m_pieceDescription.fontSharedMaterial;
        root = new GameObject("MA_AirshipInstruments", typeof(RectTransform));
        root.transform.SetParent(game.m_rootObject.transform, false);
        root.SetActive(false);
        RectTransform rect = (RectTransform)root.transform;
        rect.anchorMax = rect.anchorMin = new Vector2(.5f, 0f);
        rect.pivot = new Vector2(.5f, 0f);
        rect.anchoredPosition = new Vector2(0f, 64f);
        rect.sizeDelta = new Vector2(640f, 170f);
        // Scales up on screens shorter than 1080 pixels: at 720 high, 1080/720 = 1.5 is clamped to
        // 1.3, and taller screens stay at 1.
        rect.localScale = Vector3.one * Mathf.Clamp(1080f / Screen.height, 1f, 1.3f);
        Image back = root.AddComponent<Image>();
        back.raycastTarget = false;
        back.color = new Color(.12f, .095f, .065f, .94f);
        if (InventoryGui.instance && InventoryGui.instance.m_player)
        {
            // Takes the first sliced image under the inventory's player panel whose lower-cased
            // name mentions a background; if none matches, the dark translucent colour set above
            // stays.
            foreach (Image image in InventoryGui.instance.m_player.GetComponentsInChildren<Image>(true))
            {
                string name = image.name.ToLowerInvariant();
                if (image.sprite && image.type == Image.Type.Sliced && (name.Contains("bkg") || name.Contains("background")))
                {
                    back.sprite = image.sprite;
                    back.type = Image.Type.Sliced;
                    back.color = Color.white;
                    NativeFrame = image.sprite.name;
                    break;
                }
            }
        }
        NativeFrame ??= "native font with timber-coloured frame";
        Line(12, 7, 616, 2, gold * .65f);
        Line(12, 160, 616, 2, gold * .65f);
        title = Text(18, 9, 250, 30, 24, gold);
        mode = Text(280, 14, 342, 22, 15, muted);
        mode.alignment = TextAlignmentOptions.Right;
        // With no native rudder icon the sprite is null, leaving a plain gold square.
        wheel = Icon(18, 43, 44, 44, game.m_shipRudderIcon ? game.m_shipRudderIcon.sprite : null, gold);
        wheel.name = "MA_HudSteeringWheel";
        // The pivot moves to the centre so Show's Rotate spins the wheel about its middle, and the
        // position is reset to keep the same 44-unit box: 18+22 = 40 and -(43+22) = -65.
        wheel.rectTransform.pivot = new Vector2(.5f, .5f);
        wheel.rectTransform.anchoredPosition = new Vector2(40f, -65f);
        rudderArc = Icon(18, 43, 44, 44, game.m_shipRudderIndicator ? game.m_shipRudderIndicator.sprite : null, gold);
        rudderArc.name = "MA_HudRudderArc";
        // Radial fill lets Show sweep the arc by rudder angle; the origin copies the native
        // indicator when one exists.
        rudderArc.type = Image.Type.Filled;
        rudderArc.fillMethod = Image.FillMethod.Radial360;
        rudderArc.fillOrigin = game.m_shipRudderIndicator ? game.m_shipRudderIndicator.fillOrigin : 2;
        burnerLamp = Icon(260, 15, 15, 15, ItemIcon("SurtlingCore"), muted);
        heading = Text(70, 46, 130, 28, 19, gold);
        altitude = Text(211, 43, 134, 29, 23, gold);
        altitudeFill = Bar(211, 84, 108, gold);
        Text(211, 69, 140, 18, 12, muted).text = "ВЫСОТА / ПОТОЛОК";
        thrust = Text(354, 43, 110, 29, 23, gold);
        // Segments sit 18 units apart, at x 354, 372, 390, 408 and 426.
        for (int i = 0; i < throttle.Length; i++) throttle[i] = Line(354 + i * 18, 85, 14, 6, muted * .3f);
        Text(354, 69, 110, 18, 12, muted).text = "ТЯГА · " + Plugin.ThrottleUpKey.Value + " / " + Plugin.ThrottleDownKey.Value;
        reserve = Text(486, 43, 140, 29, 23, gold);
        fuel = Text(506, 74, 120, 20, 13, muted);
        Icon(484, 74, 19, 19, ItemIcon("Coal"), Color.white);
        cargo = Text(18, 100, 240, 20, 14, muted);
        cargoFill = Bar(18, 122, 190, gold);
        hullFill = Bar(263, 122, 58, new Color(.65f, .75f, .5f));
        shellFill = Bar(333, 122, 58, new Color(.65f, .75f, .5f));
        Text(263, 100, 145, 20, 13, muted).text = "КОРПУС · БАЛЛОН";
        anchor = Text(433, 101, 193, 28, 13, gold);
        hints = Text(18, 135, 606, 22, 13, muted);
        hints.alignment = TextAlignmentOptions.Center;
        // A negative y places the warning 28 units above the panel's top edge, outside the
        // background.
        warning = Text(18, -28, 606, 26, 18, red);
        warning.alignment = TextAlignmentOptions.Center;
        root.SetActive(false);
        Plugin.Log.LogInfo($"Airship HUD native font={font.name}, frame={NativeFrame}");
    }

    /// <summary>
    /// Parents a new node to root, with anchor and pivot at the top-left, so x grows rightward and
    /// y downward; y is negated because Unity's anchored y grows upward.
    /// </summary>
    private RectTransform Node(string name, float x, float y, float width, float height)
    {
        GameObject go = new(name, typeof(RectTransform));
        go.transform.SetParent(root.transform, false);
        RectTransform rect = (RectTransform)go.transform;
        rect.anchorMax = rect.anchorMin = new Vector2(0, 1);
        rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    private TMP_Text Text(float x, float y, float w, float h, int size, Color color)
    {
        TextMeshProUGUI text = Node("Label", x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>();
        text.font = font;
        text.fontSharedMaterial = fontMaterial;
        text.fontSize = size;
        text.color = color;
        text.raycastTarget = false;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        return text;
    }

    private Image Line(float x, float y, float w, float h, Color color)
    {
        Image image = Node("Inlay", x, y, w, h).gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return image;
    }

    /// <summary>
    /// Draws a dim backing one unit larger on each side, then returns the 6-high fill that Fill
    /// later resizes.
    /// </summary>
    private Image Bar(float x, float y, float width, Color color)
    {
        Line(x - 1, y - 1, width + 2, 8, muted * .3f);
        return Line(x, y, width, 6, color);
    }

    private Image Icon(float x, float y, float w, float h, Sprite sprite, Color color)
    {
        Image image = Line(x, y, w, h, color);
        image.sprite = sprite;
        image.preserveAspect = true;
        return image;
    }

    /// <summary>
    /// Returns the named item prefab's first icon, or null when the prefab, its ItemDrop or any
    /// icon is missing.
    /// </summary>
    private static Sprite ItemIcon(string name)
    {
        GameObject prefab = PrefabManager.Instance.GetPrefab(name);
        ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return item && item.m_itemData.m_shared.m_icons.Length > 0 ? item.m_itemData.m_shared.m_icons[0] : null;
    }

    /// <summary>
    /// Changes only the width and keeps the height; the fraction is clamped to 0..1, so half of a
    /// 190-wide bar is 95 wide and overloads stop at full width.
    /// </summary>
    private static void Fill(Image image, float fraction, float width) => image.rectTransform.sizeDelta = new Vector2(width * Mathf.Clamp01(fraction), image.rectTransform.sizeDelta.y);

    /// <summary>
    /// Meant to run every frame while shown: the wheel's rotation builds up from Time.deltaTime
    /// instead of being set from the rudder value.
    /// </summary>
    internal void Show(AirshipReadings r)
    {
        root.SetActive(true);
        title.text = r.Name.ToUpperInvariant();
        mode.text = (r.Burner ? "ГОРЕЛКА ВКЛ." : "ГОРЕЛКА ВЫКЛ.") + "  ·  " + (r.Mode == 1 ? "КУРС / ВЫСОТА" : r.Mode == 2 ? "СТОЯНКА / ВЫСОТА" : "РУЧНОЕ УПРАВЛЕНИЕ");
        burnerLamp.color = r.Burner ? new Color(1f, .55f, .15f) : new(.28f, .28f, .25f);
        mode.color = r.Burner ? gold : muted;
        heading.text = r.Heading.ToString("000") + "° · " + r.Speed.ToString("0.0") + " м/с";
        // The wheel turns only while input pushes the rudder away from its stop at -1 or 1, at 200
        // degrees per second per unit of input.
        if (r.RudderInput > 0f && r.Rudder < 1f || r.RudderInput < 0f && r.Rudder > -1f) wheel.rectTransform.Rotate(0, 0, -200f * r.RudderInput * Time.deltaTime);
        rudderArc.gameObject.SetActive(Mathf.Abs(r.Rudder) >= .02f);
        rudderArc.fillClockwise = r.Rudder > 0f;
        // Full rudder fills a quarter circle, the sign picks the fill direction, and below 0.02
        // either way the arc is hidden.
        rudderArc.fillAmount = Mathf.Clamp01(Mathf.Abs(r.Rudder)) * .25f;
        altitude.text = r.Altitude.ToString("0") + " <size=16>/ " + r.Ceiling.ToString("0") + " м</size>";
        // A zero ceiling yields an empty bar instead of a division by zero.
        Fill(altitudeFill, r.Ceiling > 0f ? r.Altitude / r.Ceiling : 0f, 108);
        thrust.text = (r.Throttle * 100f).ToString("0") + " <size=17>%</size>";
        // Reverse throttle lights only the first segment, in red. Otherwise segment i turns gold
        // when throttle*4 >= i and i > 0, so 0.5 lights segments 1 and 2 and the first segment
        // stays dim.
        for (int i = 0; i < throttle.Length; i++) throttle[i].color = r.Throttle < 0f ? (i == 0 ? red : muted * .25f) : (r.Throttle * 4f >= i && i > 0 ? gold : muted * .25f);
        // More than 999 minutes prints as >999 to keep the label short.
        reserve.text = (r.Minutes > 999f ? ">999" : r.Minutes.ToString("0.0")) + " <size=17>мин</size>";
        fuel.text = r.Coal + " угля · " + r.Wood + " дерева";
        cargo.text = "ГРУЗ " + r.Mass.ToString("0") + " / " + r.Limit.ToString("0") + " кг";
        // A zero limit gives an empty cargo bar, and the bar turns red once mass exceeds the
        // limit.
        Fill(cargoFill, r.Limit > 0f ? r.Mass / r.Limit : 0f, 190);
        cargoFill.color = r.Mass > r.Limit ? red : gold;
        Fill(hullFill, r.Hull, 58);
        Fill(shellFill, r.Shell, 58);
        // The shell bar turns red below 10 percent.
        shellFill.color = r.Shell < .1f ? red : new Color(.65f, .75f, .5f);
        anchor.text = "ЯКОРЬ · " + r.Anchor + " · " + r.Payout.ToString("0.0") + " м";
        warning.text = r.Warning ?? "";
        // Pilots see the control keys; anyone else sees the game's localised use key for taking a
        // seat or the wheel.
        hints.text = r.Pilot ? $"{Plugin.BurnerKey.Value} огонь   {Plugin.AnchorKey.Value} якорь   {Plugin.HoldCourseKey.Value} курс   {Plugin.HoldPositionKey.Value} стоянка   {Plugin.UpKey.Value} / {Plugin.DownKey.Value} высота   {Plugin.BunkerKey.Value} бункер"
            : Localization.instance.Localize("$KEY_Use") + $" — место / штурвал     {Plugin.BunkerKey.Value} — бункер     движение — встать";
    }

    internal void Hide()
    {
        if (root) root.SetActive(false);
    }
    public void Dispose()
    {
        if (root) UnityEngine.Object.Destroy(root);
    }
}
