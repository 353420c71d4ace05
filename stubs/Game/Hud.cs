// Stand-in for the game's HUD: Hud (bars, food, guardian power, effects, crosshair), GuiBar, EnemyHud (names over heads), HotkeyBar, MessageHud and UITooltip (the game is not available here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

// A bar whose fill follows a value.
public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    private Color m_originalColor;
    private float value, maxValue = 1f;

    internal void Init(RectTransform bar, Color color)
    {
        m_bar = bar;
        m_originalColor = color;
        GameUi.Image(bar, "bar", color);
    }

    public Color GetColor() { return m_bar.GetComponent<Image>().color; }

    public void SetValue(float v) { value = v; Fill(); }

    public void SetMaxValue(float v) { maxValue = v; Fill(); }

    private void Fill() { m_bar.localScale = new Vector3(maxValue > 0f ? Mathf.Clamp01(value / maxValue) : 0f, 1f, 1f); }
}

// The player's HUD, bottom left: health panel, food icons, guardian power; effects at the top right;
// hover text next to the crosshair.
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public CanvasGroup m_loadingScreen;
    public RectTransform m_healthPanel;
    public GuiBar m_healthBarFast;
    public GuiBar m_staminaBarFast;
    public GuiBar m_eitrBarFast;
    public GuiBar m_adrenalineBarFast;
    public List<Image> m_foodIcons = new List<Image>();
    public RectTransform m_gpRoot;
    public Image m_gpIcon;
    public RectTransform m_statusEffectListRoot;
    public List<RectTransform> m_statusEffects = new List<RectTransform>();
    public Text m_hoverName;

    private void Awake()
    {
        instance = this;
        RectTransform root = GameUi.Root(this);
        RectTransform hud = GameUi.Fill("hudroot", root);
        m_rootObject = hud.gameObject;
        RectTransform loading = GameUi.Fill("LoadingScreen", root);
        m_loadingScreen = loading.gameObject.AddComponent<CanvasGroup>();
        m_loadingScreen.alpha = 0f;
        loading.gameObject.SetActive(false);

        m_healthPanel = GameUi.Box("HealthPanel", hud, Vector2.zero, new Vector2(30f, 30f), new Vector2(120f, 120f));
        m_healthBarFast = Bar("HealthBar", m_healthPanel, new Vector2(10f, 90f), new Color(0.8f, 0.1f, 0.1f, 1f));
        m_eitrBarFast = Bar("EitrBar", m_healthPanel, new Vector2(10f, 60f), new Color(0.6f, 0.3f, 0.9f, 1f));
        m_adrenalineBarFast = Bar("AdrenalineBar", m_healthPanel, new Vector2(10f, 30f), new Color(0.9f, 0.8f, 0.2f, 1f));
        RectTransform staminaPanel = GameUi.Box("StaminaPanel", hud, new Vector2(0.5f, 0f), new Vector2(0f, 120f), new Vector2(300f, 20f));
        m_staminaBarFast = Bar("StaminaBar", staminaPanel, Vector2.zero, new Color(1f, 0.8f, 0.1f, 1f));
        for (int i = 0; i < 3; i++)
        {
            RectTransform icon = GameUi.Box("food" + i, hud, Vector2.zero, new Vector2(165f + i * 50f, 40f), new Vector2(44f, 44f));
            m_foodIcons.Add(GameUi.Image(icon, "food", Color.white));
            icon.gameObject.SetActive(false);
        }
        m_gpRoot = GameUi.Box("GuardianPower", hud, Vector2.zero, new Vector2(30f, 170f), new Vector2(60f, 60f));
        m_gpIcon = GameUi.Image(m_gpRoot, "gp", Color.white);
        m_gpRoot.gameObject.SetActive(false);
        m_statusEffectListRoot = GameUi.Box("StatusEffects", hud, Vector2.one, new Vector2(-300f, -30f), new Vector2(400f, 48f));
        m_hoverName = GameUi.Text(GameUi.Box("HoverName", hud, new Vector2(0.5f, 0.5f), new Vector2(160f, 0f), new Vector2(300f, 60f)), "");
        GameUi.Box("HotKeyBar", hud, new Vector2(0f, 1f), new Vector2(20f, -20f), new Vector2(420f, 70f)).gameObject.AddComponent<HotkeyBar>();
    }

    private GuiBar Bar(string name, RectTransform parent, Vector2 pos, Color color)
    {
        RectTransform rt = GameUi.Box(name, parent, Vector2.zero, pos, new Vector2(100f, 14f));
        GuiBar bar = rt.gameObject.AddComponent<GuiBar>();
        bar.Init(GameUi.Fill("bar", rt), color);
        return bar;
    }

    // Hidden while loading or when the player turned the HUD off.
    public bool IsVisible() { return m_rootObject.activeSelf && !(m_loadingScreen.gameObject.activeSelf && m_loadingScreen.alpha > 0f); }

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        SetBar(m_healthBarFast, p.GetHealth(), p.GetMaxHealth());
        SetBar(m_staminaBarFast, p.GetStamina(), p.GetMaxStamina());
        SetBar(m_eitrBarFast, p.GetEitr(), p.GetMaxEitr());
        SetBar(m_adrenalineBarFast, p.GetAdrenaline(), p.GetMaxAdrenaline());
        List<Player.Food> foods = p.GetFoods();
        for (int i = 0; i < m_foodIcons.Count; i++)
        {
            bool shown = i < foods.Count;
            if (shown) m_foodIcons[i].sprite = foods[i].m_item.GetIcon();
            m_foodIcons[i].gameObject.SetActive(shown);
        }
        p.GetGuardianPowerHUD(out StatusEffect gp, out float cooldown);
        m_gpRoot.gameObject.SetActive(gp != null);
        if (gp != null) m_gpIcon.sprite = gp.m_icon;
        UpdateStatusEffects(p.GetSEMan().GetStatusEffects());
        UpdateCrosshair(p, 0f);
    }

    private static void SetBar(GuiBar bar, float value, float max)
    {
        bar.gameObject.SetActive(max > 0f);
        bar.SetMaxValue(max);
        bar.SetValue(value);
    }

    // One icon per effect that has one, right to left.
    private void UpdateStatusEffects(List<StatusEffect> effects)
    {
        int n = 0;
        foreach (StatusEffect se in effects)
        {
            if (se.m_icon == null) continue;
            if (n == m_statusEffects.Count)
            {
                RectTransform rt = GameUi.Box("effect" + n, m_statusEffectListRoot, Vector2.one, new Vector2(-n * 52f, 0f), new Vector2(48f, 48f));
                GameUi.Image(rt, "effect", Color.white);
                m_statusEffects.Add(rt);
            }
            m_statusEffects[n].GetComponent<Image>().sprite = se.m_icon;
            m_statusEffects[n].gameObject.SetActive(true);
            n++;
        }
        for (int i = n; i < m_statusEffects.Count; i++) m_statusEffects[i].gameObject.SetActive(false);
    }

    // The hover text of what the crosshair points at.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hover = player.GetHoverObject();
        Hoverable h = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = h != null ? Localization.instance.Localize(h.GetHoverText()) : "";
    }
}

// The hotbar at the top left.
public class HotkeyBar : MonoBehaviour
{
}

// Names over the heads of other characters near the local player.
public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public float m_maxShowDistance = 50f;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    private RectTransform root;

    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public Text m_name;
    }

    private void Awake()
    {
        instance = this;
        root = GameUi.Root(this);
    }

    private void LateUpdate()
    {
        if (Player.m_localPlayer != null) UpdateHuds(Player.m_localPlayer, Time.deltaTime);
    }

    // Adds huds for characters coming into range, drops those gone, dead or out of range, and
    // places each name over its character's head on screen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, float dt)
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == player || c.IsDead() || m_huds.ContainsKey(c)) continue;
            if (Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance) continue;
            RectTransform gui = GameUi.Box("hud", root, Vector2.zero, Vector2.zero, new Vector2(200f, 24f));
            gui.pivot = new Vector2(0.5f, 0f);
            string name = c is Player pl ? pl.GetPlayerName() : Localization.instance.Localize(c.m_name);
            m_huds[c] = new HudData { m_character = c, m_gui = gui.gameObject, m_name = GameUi.Text(gui, name) };
        }
        List<Character> gone = null;
        Camera cam = Camera.main;
        foreach (KeyValuePair<Character, HudData> kv in m_huds)
        {
            Character c = kv.Key;
            if (c == null || c.IsDead() || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance)
            {
                (gone ?? (gone = new List<Character>())).Add(c);
                continue;
            }
            Vector3 sp = cam != null ? cam.WorldToScreenPoint(c.transform.position + Vector3.up * 2.2f) : new Vector3(0f, 0f, -1f);
            kv.Value.m_gui.SetActive(sp.z > 0f);
            kv.Value.m_gui.transform.position = new Vector3(sp.x, sp.y, 0f);
        }
        if (gone == null) return;
        foreach (Character c in gone)
        {
            Destroy(m_huds[c].m_gui);
            m_huds.Remove(c);
        }
    }
}

// Messages in the middle or at the top left of the screen, printed as "[message] text".
public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    private void Awake() { instance = this; }

    /// <summary>
    /// Printed to the console instead of shown on screen; type, amount, icon and showWhenQueued are
    /// all ignored, unlike the game, which shows the message in the place the type names.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showWhenQueued = false)
    {
        System.Console.WriteLine("[message] " + Localization.instance.Localize(text));
    }
}

// A UI element with a hint text; under the mouse it shows the one shared tooltip box.
public class UITooltip : MonoBehaviour
{
    private static GameObject m_tooltip;
    private static UITooltip owner;
    private static Text tooltipText;
    public string m_text = "";

    // The text of the tooltip on screen, null when none shows (read by the host's screen).
    public static string Shown => m_tooltip != null && m_tooltip.activeInHierarchy ? tooltipText.text : null;

    private void Update()
    {
        Vector2 mouse = Input.mousePosition;
        bool over = GameUi.PointerReaches((RectTransform)transform, mouse);
        if (over && owner != this) Show(mouse);
        else if (!over && owner == this) Hide();
    }

    private void Show(Vector2 mouse)
    {
        if (m_tooltip == null)
        {
            m_tooltip = new GameObject("UITooltip", typeof(RectTransform));
            RectTransform bkg = GameUi.Box("Bkg", m_tooltip.transform, Vector2.zero, Vector2.zero, new Vector2(220f, 60f));
            GameUi.Image(bkg, "tooltip", Color.black, true);
            tooltipText = GameUi.Text(GameUi.Fill("Text", bkg), "");
        }
        // Under this element, so it goes away when the element does.
        m_tooltip.transform.SetParent(transform, false);
        m_tooltip.transform.position = new Vector3(mouse.x + 16f, mouse.y - 76f, 0f);
        tooltipText.text = Localization.instance.Localize(m_text);
        m_tooltip.SetActive(true);
        owner = this;
    }

    private void Hide()
    {
        m_tooltip.SetActive(false);
        owner = null;
    }
}
