// Stand-in for the game's ObjectDB, ItemDrop, Skills, StatusEffect and SEMan: the items and effects the plug-in names, with blank icons (the game is not available here).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Awake fills ObjectDB from two fixed tables and needs Localization.instance to exist first. Each
/// food becomes an inactive GameObject whose ItemDrop carries a "$item_" token and the food values.
/// Each effect becomes an instance of its listed type, named by its internal name and given a
/// "$se_" token. Every icon is a sprite cut from one blank 32×32 texture. SEMan.AddStatusEffect
/// looks a template up by the StableHash of its name and returns null without an ObjectDB.
/// Otherwise it removes any effect of that name and adds a copy whose time starts at 0.
/// SEMan.Update ages every effect and drops only those with a positive ttl that has run out, so a
/// ttl 0 effect stays until it is removed. GetTooltip returns an empty string when there is no burn
/// time and rounds the burn time to minutes, so 1500 s gives "25m".
/// </summary>
public class Skills
{
    public enum SkillType { None, Axes, Pickaxes, Fishing }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_variant;

        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
            public Skills.SkillType m_skillType;
            // Food: what it adds to the maxima, and for how many seconds.
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime;
        }

        public Sprite GetIcon() { return m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)]; }

        // The item's values for its tooltip, each in a colour tag.
        public string GetTooltip()
        {
            SharedData s = m_shared;
            if (s.m_foodBurnTime <= 0f) return "";
            string text = "$item_food_health: <color=#ff8080ff>" + s.m_food + "</color>\n$item_food_stamina: <color=#ffff80ff>" + s.m_foodStamina + "</color>";
            if (s.m_foodEitr > 0f) text += "\n$item_food_eitr: <color=#9090ffff>" + s.m_foodEitr + "</color>";
            return text + "\n$item_food_duration: <color=orange>" + Mathf.RoundToInt(s.m_foodBurnTime / 60f) + "m</color>";
        }
    }
}

// An effect on a character. name is the internal name (e.g. "Rested"), m_name the display token.
public class StatusEffect : UnityEngine.Object
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public bool m_hidden;
    public string m_tooltip = "";

    public int NameHash() { return StableHash.Of(name); }

    public float GetRemaningTime() { return m_ttl - m_time; }

    public string GetTooltipString() { return m_tooltip; }

    // A running copy of this template (same type, time 0).
    public StatusEffect CreateCopy()
    {
        StatusEffect se = (StatusEffect)Activator.CreateInstance(GetType());
        se.name = name;
        se.m_name = m_name;
        se.m_icon = m_icon;
        se.m_ttl = m_ttl;
        se.m_hidden = m_hidden;
        se.m_tooltip = m_tooltip;
        return se;
    }
}

public class SE_Burning : StatusEffect { }
public class SE_Poison : StatusEffect { }
public class SE_Frost : StatusEffect { }
public class SE_Puke : StatusEffect { }
public class SE_Harpooned : StatusEffect { }
public class SE_Wet : StatusEffect { }

// The effects on one character; timed ones run out.
public class SEMan
{
    private readonly List<StatusEffect> effects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() { return effects; }

    // Adds the ObjectDB effect of that name (again: restarts it). seconds > 0 replaces its duration.
    public StatusEffect AddStatusEffect(string name, float seconds = 0f)
    {
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(StableHash.Of(name)) : null;
        if (template == null) return null;
        RemoveStatusEffect(name);
        StatusEffect se = template.CreateCopy();
        if (seconds > 0f) se.m_ttl = seconds;
        effects.Add(se);
        return se;
    }

    public void RemoveStatusEffect(string name) { effects.RemoveAll(e => e.name == name); }

    public void Update(float dt)
    {
        foreach (StatusEffect se in effects) se.m_time += dt;
        effects.RemoveAll(e => e.m_ttl > 0f && e.m_time >= e.m_ttl);
    }
}

// The item prefabs and effect templates of the game.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private Texture2D blank;

    // prefab, display name, health, stamina, eitr, burn seconds
    private static readonly (string, string, float, float, float, float)[] Foods =
    {
        ("CookedMeat", "Cooked meat", 30, 10, 0, 1200), ("QueensJam", "Queens jam", 14, 40, 0, 1200),
        ("CarrotSoup", "Carrot soup", 15, 45, 0, 1500), ("Sausages", "Sausages", 55, 18, 0, 1500),
        ("SerpentStew", "Serpent stew", 80, 26, 0, 1800), ("Honey", "Honey", 8, 35, 0, 900),
        ("FishWraps", "Fish wraps", 70, 23, 0, 1800), ("LoxPie", "Lox meat pie", 80, 26, 0, 1800),
        ("BloodPudding", "Blood pudding", 25, 75, 0, 1800), ("Bread", "Bread", 23, 70, 0, 1800),
        ("TurnipStew", "Turnip stew", 18, 55, 0, 1500), ("MushroomOmelette", "Mushroom omelette", 28, 85, 20, 1800),
        ("Raspberry", "Raspberries", 7, 20, 0, 600), ("Blueberries", "Blueberries", 8, 25, 0, 600)
    };

    // internal name, type, display name, seconds (0 = while the cause lasts), tooltip
    private static readonly (string, Type, string, float, string)[] Effects =
    {
        ("Rested", typeof(StatusEffect), "Rested", 480, "$se_healthregen <color=orange>+50%</color>\n$se_staminaregen <color=orange>+100%</color>"),
        ("Resting", typeof(StatusEffect), "Resting", 0, "Becoming rested"),
        ("CampFire", typeof(StatusEffect), "Campfire", 0, "Warm, <color=orange>protected</color> from cold"),
        ("Shelter", typeof(StatusEffect), "Shelter", 0, "Protected from <color=orange>rain</color>"),
        ("Potion_health_medium", typeof(StatusEffect), "Medium healing mead", 120, "$se_healthregen <color=orange>+50</color>"),
        ("Potion_health_major", typeof(StatusEffect), "Major healing mead", 120, "$se_healthregen <color=orange>+75</color>"),
        ("Potion_stamina_medium", typeof(StatusEffect), "Medium stamina mead", 120, "$se_staminaregen <color=orange>+80</color>"),
        ("Potion_stamina_lingering", typeof(StatusEffect), "Lingering stamina mead", 600, "$se_staminaregen <color=orange>+50%</color>"),
        ("Potion_frostresist", typeof(StatusEffect), "Frost resistance mead", 600, "Frost: <color=orange>resistant</color>"),
        ("Potion_poisonresist", typeof(StatusEffect), "Poison resistance mead", 600, "Poison: <color=orange>resistant</color>"),
        ("Potion_eitr_minor", typeof(StatusEffect), "Minor eitr mead", 120, "$se_eitrregen <color=orange>+25</color>"),
        ("Potion_tasty", typeof(StatusEffect), "Tasty mead", 600, "$se_healthregen <color=orange>+10%</color>"),
        ("Potion_barleywine", typeof(StatusEffect), "Fire resistance barley wine", 600, "Fire: <color=orange>resistant</color>"),
        ("Poison", typeof(SE_Poison), "Poisoned", 20, "Poison damage <color=red>2/s</color>"),
        ("Burning", typeof(SE_Burning), "Burning", 5, "Fire damage <color=red>4/s</color>"),
        ("Wet", typeof(SE_Wet), "Wet", 60, "$se_staminaregen <color=red>-15%</color>"),
        ("Cold", typeof(StatusEffect), "Cold", 0, "$se_healthregen <color=red>-50%</color>"),
        ("Freezing", typeof(StatusEffect), "Freezing", 0, "Frost damage <color=red>1/s</color>"),
        ("Smoked", typeof(StatusEffect), "Smoked", 0, "Suffocating <color=red>1/s</color>"),
        ("Encumbered", typeof(StatusEffect), "Encumbered", 0, "Movement speed <color=red>slow</color>"),
        ("Spirit", typeof(StatusEffect), "Spirit", 0, "Spirit damage <color=orange>+10</color>"),
        ("Lightning", typeof(StatusEffect), "Lightning", 5, "Lightning damage <color=red>10</color>"),
        ("GP_Eikthyr", typeof(StatusEffect), "Eikthyr", 300, "Running costs <color=orange>-60%</color> stamina"),
        ("GP_TheElder", typeof(StatusEffect), "The Elder", 300, "Woodcutting <color=orange>+60%</color>"),
        ("GP_Bonemass", typeof(StatusEffect), "Bonemass", 300, "Physical damage taken <color=orange>-50%</color>"),
        ("GP_Moder", typeof(StatusEffect), "Moder", 300, "Tailwind <color=orange>at sea</color>"),
        ("GP_Yagluth", typeof(StatusEffect), "Yagluth", 300, "Elemental damage taken <color=orange>-50%</color>"),
        ("GP_Queen", typeof(StatusEffect), "The Queen", 300, "Mining <color=orange>+60%</color>"),
        ("GP_Fader", typeof(StatusEffect), "Fader", 300, "Adrenaline <color=orange>+50%</color>")
    };

    private void Awake()
    {
        instance = this;
        blank = new Texture2D(32, 32);
        foreach (var (prefab, display, health, stamina, eitr, burn) in Foods)
        {
            string token = "$item_" + prefab.ToLowerInvariant();
            Localization.instance.AddWord(token, display);
            GameObject go = new GameObject(prefab);
            go.SetActive(false);
            ItemDrop.ItemData.SharedData s = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            s.m_name = token;
            s.m_icons = new[] { Icon(prefab) };
            s.m_food = health; s.m_foodStamina = stamina; s.m_foodEitr = eitr; s.m_foodBurnTime = burn;
            m_items.Add(go);
        }
        foreach (var (name, type, display, ttl, tooltip) in Effects)
        {
            StatusEffect se = (StatusEffect)Activator.CreateInstance(type);
            se.name = name;
            se.m_name = "$se_" + name.ToLowerInvariant();
            se.m_icon = Icon(name);
            se.m_ttl = ttl;
            se.m_tooltip = tooltip;
            Localization.instance.AddWord(se.m_name, display);
            m_StatusEffects.Add(se);
        }
    }

    private Sprite Icon(string name)
    {
        Sprite s = Sprite.Create(blank, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        s.name = name;
        return s;
    }

    public GameObject GetItemPrefab(string name) { return m_items.Find(go => go != null && go.name == name); }

    public StatusEffect GetStatusEffect(int nameHash) { return m_StatusEffects.Find(se => se.NameHash() == nameHash); }
}
