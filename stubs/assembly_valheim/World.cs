// Stand-in for the game's world: zones, the player and status effects, hover texts and pieces,
// the camera, the object database, and the start that loads a world.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public record struct Vector2i(int x, int y);

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // One running hash over every char; the game's hash is worked out another way, so the
            // values here differ from the game's for the same string.
            int hash = 5381;
            foreach (char c in str) hash = (hash * 33) ^ c;
            return hash;
        }
    }
}

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full, Ghost
    }

    public class ZoneData
    {
        public GameObject m_root;
    }

    private readonly HashSet<Vector2i> m_generatedZones = new HashSet<Vector2i>();
    public readonly Dictionary<Vector2i, ZoneData> m_zones = new Dictionary<Vector2i, ZoneData>();
    public int m_activeArea = 2;
    public int m_activeDistantArea = 1;

    public static ZoneSystem instance { get; private set; }

    private void Awake() => instance = this;

    private void Update()
    {
        if (ZNet.instance != null) CreateLocalZones(ZNet.instance.GetReferencePosition());
    }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i((int)Math.Floor((point.x + 32f) / 64f), (int)Math.Floor((point.z + 32f) / 64f));

    /// <summary>
    /// Loads at most one zone a call: the reference zone first, then the rest of the active area.
    /// </summary>
    public bool CreateLocalZones(Vector3 refPoint)
    {
        Vector2i center = GetZone(refPoint);
        if (PokeLocalZone(center)) return true;
        for (int x = center.x - m_activeArea; x <= center.x + m_activeArea; x++)
        {
            for (int y = center.y - m_activeArea; y <= center.y + m_activeArea; y++)
            {
                if (PokeLocalZone(new Vector2i(x, y))) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Loads the zone if it is not loaded yet; true when it did.
    /// </summary>
    public bool PokeLocalZone(Vector2i zoneID) => !m_zones.ContainsKey(zoneID) && SpawnZone(zoneID, SpawnMode.Full, out _);

    public bool SpawnZone(Vector2i zoneID, SpawnMode mode, out GameObject root)
    {
        m_generatedZones.Add(zoneID);
        root = null;
        if (mode == SpawnMode.Ghost) return true;
        // Only an empty root is made: unlike the game, no terrain or zone content is spawned.
        root = new GameObject("Zone " + zoneID);
        m_zones[zoneID] = new ZoneData { m_root = root };
        return true;
    }

    public bool IsZoneGenerated(Vector2i zoneID) => m_generatedZones.Contains(zoneID);

    public bool IsActiveAreaLoaded()
    {
        Vector2i center = GetZone(ZNet.instance.GetReferencePosition());
        return m_zones.Keys.Count(z => InActiveArea(z, center)) == ((2 * m_activeArea) + 1) * ((2 * m_activeArea) + 1);
    }

    // The square of zones out to m_activeArea around center; ZNetScene's area checks share it.
    internal bool InActiveArea(Vector2i zone, Vector2i center) =>
        Math.Abs(zone.x - center.x) <= m_activeArea && Math.Abs(zone.y - center.y) <= m_activeArea;
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1, Center = 2
    }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public float GetTotalDamage() => m_damage.m_damage;
}

public class Character : MonoBehaviour
{
    protected SEMan m_seman;
    public float m_health = 100f;

    protected virtual void Awake() => m_seman = new SEMan(this);

    public SEMan GetSEMan() => m_seman;
    public float GetHealth() => m_health;
    public bool IsDead() => m_health <= 0f;
    public void Damage(HitData hit) => m_health = Math.Max(0f, m_health - hit.GetTotalDamage());
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{type}] {msg}");
}

public class Player : Character
{
    public static Player m_localPlayer;
    public static bool m_debugMode;
    private readonly HashSet<string> m_uniqueKeys = new HashSet<string>();
    public GameObject m_hovering;

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
    }

    private void Update()
    {
        // With this stub's GetKeyDown, holding E calls Interact every frame; the game interacts
        // once for each press.
        if (Input.GetKeyDown(KeyCode.E) && m_hovering != null) Interact(m_hovering, false, false);
        m_seman.Update(Time.deltaTime);
    }

    public GameObject GetHoverObject() => m_hovering;
    public bool HaveUniqueKey(string name) => m_uniqueKeys.Contains(name);
    public void AddUniqueKey(string name) => m_uniqueKeys.Add(name);

    // Nothing in the stand-in world answers Interact by itself: plugins patch in what they add.
    private void Interact(GameObject go, bool hold, bool alt)
    {
    }
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) => m_character = character;

    /// <summary>
    /// Adds a copy of the effect; one already running is kept, its time reset when asked.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.m_time = 0f;
            return existing;
        }
        StatusEffect clone = statusEffect.Clone();
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        return clone;
    }

    /// <summary>
    /// quiet is not read, and no stop message is shown either way; the game shows m_stopMessage on
    /// removal unless quiet is set.
    /// </summary>
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(se => se.NameHash() == nameHash) > 0;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToList())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_statusEffects.Remove(se);
        }
    }
}

public class StatusEffect : ScriptableObject
{
    protected Character m_character;
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
    public string m_stopMessage = "";
    public float m_ttl;
    public float m_time;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public void Setup(Character character)
    {
        m_character = character;
        if (m_startMessage != "") character.Message(m_startMessageType, m_startMessage);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
}

public class SE_Stats : StatusEffect
{
    private float m_tickTimer;
    public float m_tickInterval;
    public float m_healthPerTick;
    /// <summary>
    /// Read nowhere here: the stub drains no stamina, unlike the game's SE_Stats.
    /// </summary>
    public float m_staminaDrainPerSec;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_tickTimer += dt;
        if (m_tickInterval <= 0f || m_tickTimer < m_tickInterval) return;
        m_tickTimer -= m_tickInterval;
        HitData hit = new HitData();
        // A positive m_healthPerTick becomes negative damage, so health rises with no cap: at 100
        // with 5 a tick it becomes 105, where the game stops healing at the character's max
        // health.
        hit.m_damage.m_damage = -m_healthPerTick;
        m_character.Damage(hit);
    }
}

public class HoverText : MonoBehaviour
{
    public string m_text = "";
    public string GetHoverText() => m_text;
}

public class Piece : MonoBehaviour
{
}

public class PieceTable : ScriptableObject
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class ObjectDB : MonoBehaviour
{
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public static ObjectDB instance { get; private set; }

    // The stand-in's own content: the Hammer with its piece table, and the Poison effect.
    private void Awake()
    {
        instance = this;
        GameObject hammer = new GameObject("Hammer");
        hammer.AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = ScriptableObject.CreateInstance<PieceTable>();
        m_items.Add(hammer);
        SE_Stats poison = ScriptableObject.CreateInstance<SE_Stats>();
        poison.name = "Poison";
        poison.m_icon = Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), Vector2.zero);
        m_StatusEffects.Add(poison);
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se.NameHash() == nameHash);
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }

    private void Awake() => instance = this;

    private void LateUpdate()
    {
        if (Player.m_localPlayer != null) transform.position = Player.m_localPlayer.transform.position;
    }
}

public static class FejdStartup
{
    /// <summary>
    /// Drops the last world and loads a new one, as the server (a host player's game) or as a
    /// client: the game's managers, the camera and the local player at the origin.
    /// </summary>
    public static void LoadWorld(bool server)
    {
        SceneManager.LoadScene("main");
        ZNet.SetServer(server);
        GameObject main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<ObjectDB>();
        new GameObject("GameCamera").AddComponent<GameCamera>();
        GameObject player = new GameObject("Player");
        player.AddComponent<Rigidbody>();
        player.AddComponent<Player>();
    }
}
