// Stand-in for the game's Minimap: pins, a small map at the top right and a large map that M (or the controller's map button) opens (the game is not available here).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds a small corner map and a full-screen large map in Awake, with one blank icon per PinType,
/// then applies Small mode. The Map buttons switch between Large and Small unless a pin name is
/// being typed or the inventory is visible, and B only leaves Large. Entering Large recentres on
/// the local player, so ShowPointOnMap sets its point after that. Each frame, every pin sits at its
/// x/z offset from the centre divided by m_largeZoom, so at zoom 2 a pin 100 m east sits 50 px to
/// the right.
/// </summary>
public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public enum MapMode { None, Small, Large }

    public enum PinType { Icon3, Death, Player, Ping }

    public class PinNameData
    {
        public Text PinNameText;
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save;
        public bool m_checked;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public MapMode m_mode = MapMode.Small;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageLarge;
    public List<PinData> m_pins = new List<PinData>();
    public List<SpriteData> m_icons = new List<SpriteData>();
    // World point at the middle of the large map, and metres per screen pixel there.
    public Vector3 m_mapCenter;
    public float m_largeZoom = 2f;
    // True while a pin's name is being typed.
    public bool m_nameInput;

    public static bool IsOpen() { return instance != null && instance.m_mode == MapMode.Large; }

    public static bool InTextInput() { return instance != null && instance.m_nameInput; }

    private void Awake()
    {
        instance = this;
        RectTransform ui = GameUi.Root(this);
        RectTransform small = GameUi.Box("small", ui, Vector2.one, new Vector2(-20f, -20f), new Vector2(250f, 250f));
        GameUi.Image(small, "minimap", Color.gray);
        m_smallRoot = small.gameObject;
        RectTransform large = GameUi.Fill("large", ui);
        m_largeRoot = large.gameObject;
        RectTransform image = GameUi.Fill("map", large);
        image.offsetMin = new Vector2(100f, 60f);
        image.offsetMax = new Vector2(-100f, -60f);
        m_mapImageLarge = image.gameObject.AddComponent<RawImage>();
        foreach (PinType t in System.Enum.GetValues(typeof(PinType)))
            m_icons.Add(new SpriteData { m_name = t, m_icon = GameUi.BlankSprite("mapicon_" + t.ToString().ToLowerInvariant()) });
        SetMapMode(m_mode);
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_smallRoot.SetActive(mode == MapMode.Small);
        if (mode == MapMode.Large && Player.m_localPlayer != null) m_mapCenter = Player.m_localPlayer.transform.position;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        PinData pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked };
        pin.m_icon = m_icons.Find(i => i.m_name == type)?.m_icon;
        RectTransform icon = GameUi.Box("pin", m_mapImageLarge.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(32f, 32f));
        pin.m_iconElement = GameUi.Image(icon, "pin", Color.white);
        pin.m_NamePinData = new PinNameData
        {
            PinNameText = GameUi.Text(GameUi.Box("name", icon, new Vector2(0.5f, 0f), new Vector2(0f, -20f), new Vector2(200f, 20f)),
                Localization.instance.Localize(name))
        };
        m_pins.Add(pin);
        PlacePin(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (!m_pins.Remove(pin)) return;
        if (pin.m_iconElement != null) Destroy(pin.m_iconElement.gameObject);
    }

    // Opens the large map centred on the point.
    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        m_mapCenter = point;
    }

    private void Update()
    {
        if (!InTextInput() && !InventoryGui.IsVisible() && (ZInput.GetButtonDown("Map") || ZInput.GetButtonDown("JoyMap")))
            SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        else if (m_mode == MapMode.Large && ZInput.GetButtonDown("JoyButtonB"))
            SetMapMode(MapMode.Small);
        foreach (PinData pin in m_pins) PlacePin(pin);
    }

    // Pins sit on the large map by their world x/z around the map centre.
    private void PlacePin(PinData pin)
    {
        if (pin.m_iconElement == null) return;
        pin.m_iconElement.sprite = pin.m_icon;
        Vector3 d = (pin.m_pos - m_mapCenter) / m_largeZoom;
        ((RectTransform)pin.m_iconElement.transform).anchoredPosition = new Vector2(d.x, d.z);
    }
}
