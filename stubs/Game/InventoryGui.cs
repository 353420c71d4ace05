// Stand-in for the game's inventory screen: InventoryGui (panels, chest, LB/RB window groups), InventoryGrid, UIGroupHandler and EffectList (the game is not available here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds an inventory screen in code on Awake, with an info strip, the player's 8×4 slot grid, a
/// crafting panel and a hidden chest panel. Group wraps each panel in a UIGroupHandler whose
/// highlight frame shows only while that group is active and a gamepad is in use. Update opens the
/// screen on an inventory button when a living local player exists and the large map is closed, and
/// closes it on inventory, Use, B, or when the player is missing or dead. Show passes 0 whenever a
/// chest is given, or else the requested index, and SetActiveGroup clamps it to the array.
/// CycleGroup wraps round the four groups and skips index 0 while no chest is open, so from 1 with
/// step −1 it reaches 0, skips it and lands on 3. InventoryGrid keeps a selected cell, clamped to
/// the grid, that the D-pad moves only while its parent group is active and the screen is visible.
/// </summary>
public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

// Effects played at a place; here only a sound.
public class EffectList
{
    public AudioClip m_clip;
    public AudioSource m_source;

    public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        if (m_source != null) m_source.PlayOneShot(m_clip);
    }
}

// One window of the inventory screen that LB/RB cycles through; its frame shows while it is the
// active one and a controller is used.
public class UIGroupHandler : MonoBehaviour
{
    public GameObject m_enableWhenActiveAndGamepad;
    private bool active;

    public void SetActive(bool active)
    {
        this.active = active;
        if (m_enableWhenActiveAndGamepad != null) m_enableWhenActiveAndGamepad.SetActive(active && ZInput.IsGamepadActive());
    }

    public bool IsActive() { return active; }
}

// A grid of item slots; the controller's D-pad moves the selected slot while its window is active.
public class InventoryGrid : MonoBehaviour
{
    public class Element : MonoBehaviour
    {
        public Vector2i m_pos;
    }

    public int m_width = 8, m_height = 4;
    public List<Element> m_elements = new List<Element>();
    private Vector2i m_selected;

    internal void Build(RectTransform area)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
            {
                RectTransform slot = GameUi.Box("slot" + x + "_" + y, area, new Vector2(0f, 1f), new Vector2(10f + x * 70f, -10f - y * 70f), new Vector2(64f, 64f));
                GameUi.Image(slot, "slot", new Color(0f, 0f, 0f, 0.5f));
                Element e = slot.gameObject.AddComponent<Element>();
                e.m_pos = new Vector2i(x, y);
                m_elements.Add(e);
            }
    }

    private void Update()
    {
        UIGroupHandler group = GetComponentInParent<UIGroupHandler>();
        if (!InventoryGui.IsVisible() || group == null || !group.IsActive()) return;
        int x = m_selected.x, y = m_selected.y;
        if (ZInput.GetButtonDown("JoyDPadLeft")) x--;
        if (ZInput.GetButtonDown("JoyDPadRight")) x++;
        if (ZInput.GetButtonDown("JoyDPadUp")) y--;
        if (ZInput.GetButtonDown("JoyDPadDown")) y++;
        m_selected = new Vector2i(Mathf.Clamp(x, 0, m_width - 1), Mathf.Clamp(y, 0, m_height - 1));
    }
}

// The inventory screen: the player's grid, the character overview, crafting, and a chest when one is
// open. Tab (or the controller's inventory button) opens and closes it; Use (E) and B close it; LB/RB change
// the active window.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_crafting;
    public RectTransform m_container;
    public Text m_containerName;
    public Text m_containerWeight;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public InventoryGrid m_playerGrid;
    public GameObject m_dragGo;
    public GameObject m_splitDialog;
    public EffectList m_setActiveGroupEffects = new EffectList();
    public Animator m_animator;
    // 0 chest, 1 player grid, 2 character overview, 3 crafting.
    public UIGroupHandler[] m_uiGroups;
    private GameObject root;
    private Container m_currentContainer;
    private int m_activeGroup = 1;
    private bool visible;

    public int ActiveGroup => m_activeGroup;

    public static bool IsVisible() { return instance != null && instance.visible; }

    private void Awake()
    {
        instance = this;
        RectTransform ui = GameUi.Root(this);
        m_animator = gameObject.AddComponent<Animator>();
        AudioSource audio = gameObject.AddComponent<AudioSource>();
        audio.outputAudioMixerGroup = new UnityEngine.Audio.AudioMixerGroup { name = "GUI" };
        m_setActiveGroupEffects.m_source = audio;
        m_setActiveGroupEffects.m_clip = new AudioClip { name = "sfx_ui_select" };
        RectTransform screen = GameUi.Fill("Inventory_screen", ui);
        root = screen.gameObject;
        Vector2 top = new Vector2(0.5f, 1f);

        RectTransform info = GameUi.Box("Info", screen, top, new Vector2(0f, -20f), new Vector2(700f, 90f));
        GameUi.Image(info, "panel_bkg", new Color(0.2f, 0.15f, 0.1f, 0.85f), true);
        string[] tips = { "$inventory_pvp", "$inventory_trophies", "$inventory_skills" };
        for (int i = 0; i < tips.Length; i++)
        {
            RectTransform b = GameUi.Box("button" + i, info, new Vector2(0f, 0.5f), new Vector2(20f + i * 60f, 0f), new Vector2(50f, 50f));
            GameUi.Image(b, "button", Color.gray);
            b.gameObject.AddComponent<Button>();
            b.gameObject.AddComponent<UITooltip>().m_text = tips[i];
        }

        m_player = GameUi.Box("Player", screen, top, new Vector2(0f, -120f), new Vector2(700f, 340f));
        GameUi.Image(m_player, "panel_bkg", new Color(0.2f, 0.15f, 0.1f, 0.85f), true);
        m_playerGrid = GameUi.Fill("PlayerGrid", m_player).gameObject.AddComponent<InventoryGrid>();
        m_playerGrid.Build((RectTransform)m_playerGrid.transform);

        m_crafting = GameUi.Box("Crafting", screen, top, new Vector2(-650f, -120f), new Vector2(540f, 560f));
        GameUi.Image(m_crafting, "panel_bkg", new Color(0.2f, 0.15f, 0.1f, 0.85f), true);

        m_container = GameUi.Box("Container", screen, top, new Vector2(0f, -480f), new Vector2(700f, 300f));
        GameUi.Image(m_container, "panel_bkg", new Color(0.2f, 0.15f, 0.1f, 0.85f), true);
        m_containerName = GameUi.Text(GameUi.Box("container_name", m_container, top, new Vector2(0f, -10f), new Vector2(400f, 30f)), "");
        m_containerWeight = GameUi.Text(GameUi.Box("container_weight", m_container, Vector2.one, new Vector2(-10f, -10f), new Vector2(100f, 30f)), "");
        m_takeAllButton = GameUi.Box("TakeAll", m_container, Vector2.zero, new Vector2(0f, -50f), new Vector2(160f, 40f)).gameObject.AddComponent<Button>();
        m_stackAllButton = GameUi.Box("StackAll", m_container, Vector2.zero, new Vector2(170f, -50f), new Vector2(160f, 40f)).gameObject.AddComponent<Button>();
        m_container.gameObject.SetActive(false);

        m_dragGo = GameUi.Box("DragItem", screen, Vector2.zero, Vector2.zero, new Vector2(64f, 64f)).gameObject;
        m_dragGo.SetActive(false);
        m_splitDialog = GameUi.Box("SplitDialog", screen, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(400f, 200f)).gameObject;
        m_splitDialog.SetActive(false);

        m_uiGroups = new[] { Group(m_container), Group(m_player), Group(info), Group(m_crafting) };
        root.SetActive(false);
    }

    private static UIGroupHandler Group(RectTransform window)
    {
        UIGroupHandler g = window.gameObject.AddComponent<UIGroupHandler>();
        RectTransform frame = GameUi.Fill("selected_frame", window);
        GameUi.Image(frame, "selected_frame", new Color(1f, 0.8f, 0.2f, 1f), true);
        g.m_enableWhenActiveAndGamepad = frame.gameObject;
        frame.gameObject.SetActive(false);
        return g;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        visible = true;
        root.SetActive(true);
        m_animator.SetBool("visible", true);
        m_currentContainer = container;
        m_container.gameObject.SetActive(container != null);
        if (container != null) m_containerName.text = Localization.instance.Localize(container.m_name);
        SetActiveGroup(container != null ? 0 : activeGroup, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        visible = false;
        m_animator.SetBool("visible", false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
        root.SetActive(false);
    }

    public bool IsContainerOpen() { return m_currentContainer != null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActiveGroup(int index, bool playSound)
    {
        m_activeGroup = Mathf.Clamp(index, 0, m_uiGroups.Length - 1);
        for (int i = 0; i < m_uiGroups.Length; i++) m_uiGroups[i].SetActive(i == m_activeGroup);
        if (playSound) m_setActiveGroupEffects.Create(transform.position, Quaternion.identity);
    }

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (!visible)
        {
            if (p != null && !p.IsDead() && !Minimap.IsOpen() && (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyInventory")))
                Show(null);
            return;
        }
        if (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyInventory") || ZInput.GetButtonDown("JoyButtonB") || p == null || p.IsDead())
        {
            Hide();
            return;
        }
        if (ZInput.GetButtonDown("JoyTabLeft")) CycleGroup(-1);
        if (ZInput.GetButtonDown("JoyTabRight")) CycleGroup(1);
    }

    // The next window round the row; the chest's only while one is open.
    private void CycleGroup(int step)
    {
        int n = m_uiGroups.Length, i = m_activeGroup;
        do i = (i + step + n) % n;
        while (i == 0 && !IsContainerOpen());
        SetActiveGroup(i, true);
    }
}
