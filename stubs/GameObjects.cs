// Stand-in for the game (global namespace): pieces and their table, stations and recipes, the item
// database, offering bowls, destructibles with their drops, spawn areas, sound effects and the
// plain marker components the plugin looks for.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Max = 8, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public CraftingStation m_craftingStation;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_groundOnly, m_noInWater, m_allowedInDungeons = true;
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public GameObject m_new, m_worn, m_broken, m_wet;
    public bool m_noRoofWear, m_noSupportWear, m_supports = true;
}

// The hammer's pieces; the available ones are listed per category when it is equipped.
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    List<List<Piece>> m_availablePieces = new List<List<Piece>>();
    int m_selected;

    public void UpdateAvailable()
    {
        int n = m_categories.Select(c => (int)c).DefaultIfEmpty(0).Max() + 1;
        m_availablePieces = Enumerable.Range(0, n).Select(i => m_pieces.Where(p => p)
            .Select(p => p.GetComponent<Piece>()).Where(p => p && (int)p.m_category == i).ToList()).ToList();
    }

    public Piece.PieceCategory GetSelectedCategory() => m_categories.Count > 0 ? m_categories[m_selected] : Piece.PieceCategory.Misc;
    public void NextCategory() { if (m_categories.Count > 0) m_selected = (m_selected + 1) % m_categories.Count; }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.LastOrDefault(i => i && i.name == name);
}

// Takes the offered items from the player and summons the boss near the bowl.
public class OfferingBowl : MonoBehaviour
{
    public string m_name = "", m_useItemText = "", m_setGlobalKey = "";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab, m_itemPrefab;
    public Transform m_itemSpawnPoint;
    public float m_spawnBossDelay = 5f, m_spawnBossMinDistance = 5f, m_spawnBossMaxDistance = 15f;
    public bool m_alertOnSpawn;
    public EffectList m_fuelAddedEffects = new EffectList(), m_spawnBossStartEffects = new EffectList(), m_spawnBossDoneffects = new EffectList();

    /// <summary>
    /// The boss appears at once in this stub, and m_spawnBossDelay, m_setGlobalKey, m_itemPrefab
    /// and m_itemSpawnPoint are never read, unlike the game, which waits that delay after the start
    /// effects before the boss comes.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_bossItem || !m_bossPrefab || item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name) return false;
        var inv = user.GetInventory();
        string name = m_bossItem.m_itemData.m_shared.m_name;
        if (inv.CountItems(name) < m_bossItems) return false;
        inv.RemoveItem(name, m_bossItems);
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
        m_spawnBossStartEffects.Create(transform.position, transform.rotation);
        var pos = transform.position + Game.RandomDir()
            * (m_spawnBossMinDistance + (float)Game.Rng.NextDouble() * (m_spawnBossMaxDistance - m_spawnBossMinDistance));
        if (ZoneSystem.instance) pos.y = ZoneSystem.instance.GetGroundHeight(pos);
        var boss = Instantiate(m_bossPrefab, pos, Quaternion.identity);
        if (m_alertOnSpawn) boss.GetComponent<MonsterAI>()?.SetHuntPlayer(true);
        m_spawnBossDoneffects.Create(pos, Quaternion.identity);
        return true;
    }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public List<(GameObject item, int stack)> GetDropList()
    {
        var list = new List<(GameObject, int)>();
        if (m_drops.Count == 0 || Game.Rng.NextDouble() > m_dropChance) return list;
        var pool = m_drops.ToList();
        int n = Game.Rng.Next(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < n && pool.Count > 0; i++)
        {
            var pick = Game.Pick(pool, d => d.m_weight);
            if (m_oneOfEach) pool.Remove(pick);
            list.Add((pick.m_item, Game.Rng.Next(pick.m_stackMin, pick.m_stackMax + 1)));
        }
        return list;
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    internal void OnDestroyed()
    {
        foreach (var (item, stack) in m_dropWhenDestroyed.GetDropList()) Game.Drop(item, transform.position + Vector3.up, stack);
    }
}

// Health kept in its ZDO; at zero its drops fall and it is removed.
public class Destructible : MonoBehaviour
{
    public float m_health = 10f;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_destroyedEffect = new EffectList();

    /// <summary>
    /// Damage here lowers the health by the plain total once the tool tier is met, while the game
    /// also weighs the damage types against the object's resistances.
    /// </summary>
    public void Damage(HitData hit)
    {
        var zdo = GetComponent<ZNetView>()?.GetZDO();
        if (zdo == null || hit.m_toolTier < m_minToolTier) return;
        float hp = zdo.GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        zdo.Set(ZDOVars.s_health, hp);
        if (hp > 0) return;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        GetComponent<DropOnDestroyed>()?.OnDestroyed();
        if (m_spawnWhenDestroyed) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

// Releases its creatures near itself while the player is within its trigger distance.
public class SpawnArea : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
        public int m_minLevel = 1, m_maxLevel = 1;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_spawnIntervalSec = 30f, m_triggerDistance = 256f, m_levelupChance = 15f, m_spawnRadius = 2f, m_nearRadius = 20f;
    public int m_maxNear = 3, m_maxTotal = 20;
    float m_timer;

    void Update()
    {
        var p = Player.m_localPlayer;
        if (!p || Vector3.Distance(p.transform.position, transform.position) > m_triggerDistance) return;
        if ((m_timer += Time.deltaTime) < m_spawnIntervalSec) return;
        m_timer = 0;
        var mine = Character.GetAllCharacters().Where(c => m_prefabs.Any(s => s.m_prefab && c.name == s.m_prefab.name + "(Clone)")).ToList();
        if (mine.Count >= m_maxTotal || mine.Count(c => Vector3.Distance(c.transform.position, transform.position) <= m_nearRadius) >= m_maxNear) return;
        var pick = Game.Pick(m_prefabs, s => s.m_weight);
        if (pick == null || !pick.m_prefab) return;
        var pos = transform.position + Game.RandomDir() * m_spawnRadius;
        if (ZoneSystem.instance) pos.y = ZoneSystem.instance.GetGroundHeight(pos);
        int level = pick.m_minLevel;
        while (level < pick.m_maxLevel && Game.Rng.NextDouble() * 100 < m_levelupChance) level++;
        Instantiate(pick.m_prefab, pos, Quaternion.identity).GetComponent<Character>()?.SetLevel(level);
    }
}

public class HoverText : MonoBehaviour
{
    public string m_text = "";
    public string GetHoverText() => Localization.instance.Localize(m_text);
}

// Plays one of its clips when it wakes and goes when the sound is over.
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f, m_maxPitch = 1f, m_minVol = 1f, m_maxVol = 1f;
    AudioSource m_audioSource;

    void Awake()
    {
        m_audioSource = GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>();
        if (m_audioClips.Length == 0) return;
        m_audioSource.clip = m_audioClips[Game.Rng.Next(m_audioClips.Length)];
        m_audioSource.pitch = m_minPitch + (float)Game.Rng.NextDouble() * (m_maxPitch - m_minPitch);
        m_audioSource.volume = m_minVol + (float)Game.Rng.NextDouble() * (m_maxVol - m_minVol);
        m_audioSource.Play();
    }

    void Update() { if (!m_audioSource.isPlaying) Destroy(gameObject); }
}

public class FootStep : MonoBehaviour { public Transform[] m_feet = new Transform[0]; }
/// <summary>
/// From here on the classes have empty bodies in this stub, while the game's LevelEffects,
/// CharacterAnimEvent, Ragdoll and Container each carry behavior of their own, such as a
/// container's inventory.
/// </summary>
public class LevelEffects : MonoBehaviour { }
public class CharacterAnimEvent : MonoBehaviour { }
public class Ragdoll : MonoBehaviour { }
public class Container : MonoBehaviour { }
