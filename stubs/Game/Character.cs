// Stand-in for the game's Character, Humanoid, Player, HitData and the world objects they meet (TombStone, Container, ...) (the game is not available here).
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

// Something the crosshair can show a name and text for.
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

// Something the Use button acts on.
public interface Interactable
{
    bool Interact(Humanoid user);
}

// One hit: how much damage and from whom.
public class HitData
{
    /// <summary>
    /// Damage is a single number here; the game's HitData holds damage by type, and its
    /// GetTotalDamage adds those types up.
    /// </summary>
    public float m_damage;
    public ZDOID m_attacker = ZDOID.None;

    public HitData(float damage) { m_damage = damage; }

    public float GetTotalDamage() { return m_damage; }

    public void SetAttacker(Character attacker)
    {
        ZNetView view = attacker != null ? attacker.GetComponent<ZNetView>() : null;
        m_attacker = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
    }

    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go != null ? go.GetComponent<Character>() : null;
    }
}

// A living thing with health and effects. Each gets a ZNetView (its network id) and a collider.
public class Character : MonoBehaviour
{
    private static readonly List<Character> characters = new List<Character>();
    public string m_name = "";
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public bool m_swimming;
    public bool m_onGround = true;
    protected readonly SEMan m_seman = new SEMan();
    protected bool m_dead;

    public static List<Character> GetAllCharacters() { return characters; }

    protected virtual void Awake()
    {
        characters.Add(this);
        if (GetComponent<ZNetView>() == null) gameObject.AddComponent<ZNetView>();
        if (GetComponent<Collider>() == null)
        {
            BoxCollider box = gameObject.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.9f, 0f);
            box.size = new Vector3(0.6f, 1.8f, 0.6f);
        }
    }

    protected virtual void OnDestroy() { characters.Remove(this); }

    protected virtual void Update()
    {
        m_seman.Update(Time.deltaTime);
        m_health = Mathf.Min(m_health, GetMaxHealth());
    }

    public SEMan GetSEMan() { return m_seman; }
    public float GetHealth() { return m_health; }
    public virtual float GetMaxHealth() { return m_maxHealth; }
    public bool IsDead() { return m_dead; }
    public bool IsOnGround() { return m_onGround; }
    public bool IsSwimming() { return m_swimming; }

    public void Heal(float hp, bool showText = true)
    {
        if (!m_dead) m_health = Mathf.Min(m_health + hp, GetMaxHealth());
    }

    // True when this peer made (and so runs) the character.
    public bool IsOwner()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view == null || !view.IsValid() || view.GetZDO().m_uid.UserID == ZDOMan.GetSessionID();
    }

    // A hit on another peer's character is sent to that peer, which applies it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_dead) return;
        if (IsOwner()) ApplyDamage(hit);
        else if (ZRoutedRpc.instance != null)
        {
            ZDOID id = GetComponent<ZNetView>().GetZDO().m_uid;
            ZRoutedRpc.instance.InvokeRoutedRPC(id.UserID, DamageRpc, id.ID + "|" + hit.m_damage.ToString("R", CultureInfo.InvariantCulture)
                + "|" + hit.m_attacker.UserID + "|" + hit.m_attacker.ID);
        }
    }

    internal const string DamageRpc = "Damage";

    // "id|damage|attackerUser|attackerId" for one of this peer's characters.
    internal static void OnDamageRpc(long sender, string msg)
    {
        string[] f = msg.Split('|');
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(new ZDOID(ZDOMan.GetSessionID(), uint.Parse(f[0]))) : null;
        Character c = go != null ? go.GetComponent<Character>() : null;
        if (c == null || c.m_dead) return;
        c.ApplyDamage(new HitData(float.Parse(f[1], CultureInfo.InvariantCulture)) { m_attacker = new ZDOID(long.Parse(f[2]), uint.Parse(f[3])) });
    }

    private void ApplyDamage(HitData hit)
    {
        m_health = Mathf.Max(0f, m_health - hit.GetTotalDamage());
        if (m_health <= 0f) OnDeath();
    }

    protected virtual void OnDeath() { m_dead = true; }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    private float attackUntil = -1f;

    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem; }

    public bool InAttack() { return Time.time < attackUntil; }

    // A swing; a target (if any) takes the damage.
    public void Attack(Character target, float damage)
    {
        attackUntil = Time.time + 0.6f;
        if (target == null || target == this) return;
        HitData hit = new HitData(damage);
        hit.SetAttacker(this);
        target.Damage(hit);
    }
}

// A player character. The host sets Player.m_localPlayer for the one this process controls.
public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> players = new List<Player>();

    // One eaten food: it adds to the maxima until its time runs out.
    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        public float m_time;
    }

    public string m_playerName = "";
    public long m_playerID;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_stamina = 50f;
    public float m_eitr;
    public float m_adrenaline;
    // Above 0 only with a trinket.
    public float m_maxAdrenaline;
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;
    public bool m_sleeping, m_inBed, m_sitting, m_riding, m_placeMode, m_weaponDrawn;
    public GameObject m_controlledShip;
    public CraftingStation m_currentStation;
    // Where the player looks; the main camera follows the local player's eyes.
    public Vector3 m_lookDir = Vector3.forward;
    private readonly List<Food> foods = new List<Food>();
    private GameObject hovering;
    private ZRoutedRpc registeredOn;

    public static List<Player> GetAllPlayers() { return players; }

    protected override void Awake()
    {
        base.Awake();
        players.Add(this);
        m_health = GetMaxHealth();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public string GetPlayerName() { return m_playerName; }
    public long GetPlayerID() { return m_playerID; }
    public List<Food> GetFoods() { return foods; }

    public override float GetMaxHealth() { return m_baseHP + Sum(f => f.m_food); }
    public float GetStamina() { return m_stamina; }
    public float GetMaxStamina() { return m_baseStamina + Sum(f => f.m_foodStamina); }
    public float GetEitr() { return m_eitr; }
    public float GetMaxEitr() { return Sum(f => f.m_foodEitr); }
    public float GetAdrenaline() { return m_adrenaline; }
    public float GetMaxAdrenaline() { return m_maxAdrenaline; }

    private float Sum(System.Func<ItemDrop.ItemData.SharedData, float> part)
    {
        float sum = 0f;
        foreach (Food f in foods) sum += part(f.m_item.m_shared);
        return sum;
    }

    public bool IsSleeping() { return m_sleeping; }
    public bool InBed() { return m_inBed; }
    public bool IsSitting() { return m_sitting; }
    public bool IsRiding() { return m_riding; }
    public bool InPlaceMode() { return m_placeMode; }
    public GameObject GetControlledShip() { return m_controlledShip; }
    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }
    public GameObject GetHoverObject() { return hovering; }

    // The local player blocks while the block button is held.
    public bool IsBlocking()
    {
        return this == m_localPlayer && !m_dead && !InventoryGui.IsVisible()
            && (ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock"));
    }

    // At most three foods, each once; the same food again only once it is half gone.
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (m_dead || item == null || item.m_shared.m_foodBurnTime <= 0f) return false;
        Food same = foods.Find(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (same != null)
        {
            if (same.m_time > item.m_shared.m_foodBurnTime / 2f) return false;
            same.m_time = item.m_shared.m_foodBurnTime;
            return true;
        }
        if (foods.Count >= 3) return false;
        foods.Add(new Food { m_name = item.m_shared.m_name, m_item = item, m_time = item.m_shared.m_foodBurnTime });
        m_health = Mathf.Min(m_health + item.m_shared.m_food, GetMaxHealth());
        m_stamina = Mathf.Min(m_stamina + item.m_shared.m_foodStamina, GetMaxStamina());
        m_eitr = Mathf.Min(m_eitr + item.m_shared.m_foodEitr, GetMaxEitr());
        return true;
    }

    public void SetGuardianPower(string name)
    {
        m_guardianSE = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(StableHash.Of(name)) : null;
    }

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    // Turns body and eyes toward a point.
    public void FaceTowards(Vector3 point)
    {
        Vector3 dir = point - EyePoint();
        if (dir.sqrMagnitude < 1e-6f) return;
        m_lookDir = dir.normalized;
        Vector3 flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat);
    }

    public Vector3 EyePoint() { return transform.position + Vector3.up * 1.6f; }

    protected override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        foreach (Food f in foods) f.m_time -= dt;
        foods.RemoveAll(f => f.m_time <= 0f);
        m_stamina = Mathf.Min(m_stamina, GetMaxStamina());
        m_eitr = Mathf.Min(m_eitr, GetMaxEitr());
        m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        if (this != m_localPlayer) return;
        if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != registeredOn)
        {
            registeredOn = ZRoutedRpc.instance;
            registeredOn.Register<string>(DamageRpc, OnDamageRpc);
        }
        if (!m_dead) UpdateLocalInput();
        QuickStackStore.KeybindChecker.Player_Update_Patch.HandleControllerKeys(this);   // another mod's hook (stubs/Other)
    }

    // The crosshair object, Use and the attacks, as the game reads them each frame.
    private void UpdateLocalInput()
    {
        hovering = FindHoverObject(4f);
        if (InventoryGui.IsVisible() || Minimap.IsOpen()) return;
        if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"))
            (hovering != null ? hovering.GetComponentInParent<Interactable>() : null)?.Interact(this);
        Character target = hovering != null ? hovering.GetComponentInParent<Character>() : null;
        if (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack")) Attack(target, 10f);
        if (ZInput.GetButtonDown("SecondaryAttack") || ZInput.GetButtonDown("JoySecondaryAttack")) Attack(target, 20f);
        // R3 draws or sheathes the weapon.
        if (ZInput.GetButtonDown("JoyHide")) System.Console.WriteLine((m_weaponDrawn = !m_weaponDrawn) ? "[game] weapon drawn" : "[game] weapon sheathed");
    }

    private GameObject FindHoverObject(float range)
    {
        GameObject best = null;
        float bestDist = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(new Ray(EyePoint(), m_lookDir), range))
        {
            if (hit.collider == null || hit.collider.GetComponentInParent<Player>() == this || hit.distance >= bestDist) continue;
            best = hit.collider.gameObject;
            bestDist = hit.distance;
        }
        return best;
    }

    private void LateUpdate()
    {
        if (this != m_localPlayer || Camera.main == null) return;
        Camera.main.transform.position = EyePoint();
        Camera.main.transform.rotation = Quaternion.LookRotation(m_lookDir);
    }

    // Food and effects are lost; the items stay in a tombstone.
    protected override void OnDeath()
    {
        base.OnDeath();
        foods.Clear();
        m_seman.GetStatusEffects().Clear();
        if (this == m_localPlayer) CreateTombStone();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        // The game's tombstone takes the dead player's inventory; this one holds no items.
        GameObject go = new GameObject("Player_tombstone");
        go.transform.position = transform.position;
        go.AddComponent<TombStone>().m_ownerName = m_playerName;
        if (Minimap.instance != null) Minimap.instance.AddPin(transform.position, Minimap.PinType.Death, "$hud_mapday", true, false);
    }

    public void Respawn()
    {
        m_dead = false;
        m_health = GetMaxHealth();
        m_stamina = GetMaxStamina();
    }
}

// What a dead player leaves behind; taking the items (Use) removes it.
public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_ownerName = "";

    private void Awake()
    {
        BoxCollider box = gameObject.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.5f, 0f);
        box.size = new Vector3(1f, 1f, 0.4f);
    }

    public string GetHoverName() { return m_ownerName; }
    public string GetHoverText() { return m_ownerName + "\n[$KEY_Use] $piece_tombstone_take"; }

    /// <summary>
    /// Here Use only shows the message and removes the tombstone; in the game, taking it moves the
    /// items back into the player's inventory.
    /// </summary>
    public bool Interact(Humanoid user)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$piece_tombstone_recovered");
        Destroy(gameObject);
        return true;
    }
}

// A chest: Use opens it together with the inventory.
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_chest";

    private void Awake()
    {
        BoxCollider box = gameObject.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.4f, 0f);
        box.size = new Vector3(1.2f, 0.8f, 0.8f);
    }

    public string GetHoverName() { return m_name; }
    public string GetHoverText() { return m_name + "\n[$KEY_Use] $piece_container_open"; }

    public bool Interact(Humanoid user)
    {
        if (InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this);
        return true;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
}
