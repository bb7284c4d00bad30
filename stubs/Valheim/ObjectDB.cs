// Stand-in for the game's ObjectDB: the list of item prefabs, looked up by name or by the name's stable hash, the
// recipes and the status effects (looked up by their name's hash).
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se.NameHash() == nameHash);

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared) => m_items.Find(item => item.GetComponent<ItemDrop>().m_itemData.m_shared == shared);
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.Count != m_items.Count) UpdateRegisters();
        return m_itemByHash.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }
}
