// The game stand-in's HUD side: a hostile creature (the wolf, with its AI, its body's size and how it takes damage),
// the strength belt's equipment effect, portals, and the words the HUD shows.
using System.Collections.Generic;
using UnityEngine;

public static partial class GameStandIn
{
    private static readonly Dictionary<string, string> s_hudWords = new Dictionary<string, string>
    {
        { "msg_skillup", "Skill improved" }, { "skill_swords", "Swords" }, { "enemy_wolf", "Wolf" }, { "inventory_weak", "Weak" },
        { "inventory_fire", "Fire" }, { "se_belt_name", "Megingjord" }, { "piece_portal", "Portal" },
    };

    private static void AddHud(ObjectDB db, Transform prefabs)
    {
        foreach (var word in s_hudWords) Localization.instance.AddWord(word.Key, word.Value);
        var wolf = new GameObject("Wolf", typeof(ZNetView), typeof(Rigidbody));
        wolf.transform.SetParent(prefabs, false);
        BoxCollider body = wolf.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.6f, 0f);
        body.size = new Vector3(0.8f, 1.2f, 1.6f);
        Character character = wolf.AddComponent<Character>();
        character.m_name = "$enemy_wolf";
        character.m_faction = Character.Faction.MountainMonsters;
        character.m_health = character.m_maxHealth = 80f;
        character.m_damageModifiers.m_fire = HitData.DamageModifier.Weak;
        wolf.AddComponent<MonsterAI>();
        ZNetScene.instance.AddPrefab(wolf);

        var belt = ScriptableObject.CreateInstance<SE_Stats>();
        belt.name = "BeltStrength";
        belt.m_name = "$se_belt_name";
        // The belt's icon is a blank 1x1 sprite, where the game's status effects carry drawn
        // icons.
        belt.m_icon = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero);
        db.m_StatusEffects.Add(belt);
        db.GetItemPrefab("BeltStrength").GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect = belt;
    }

    // A portal standing at a point, facing the way given.
    public static TeleportWorld SpawnPortal(Vector3 position, Quaternion rotation)
    {
        var go = new GameObject("portal_wood");
        go.SetActive(false);
        go.transform.SetPositionAndRotation(position, rotation);
        go.AddComponent<ZNetView>();
        var model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = PortalFrame();
        TeleportWorld portal = go.AddComponent<TeleportWorld>();
        portal.m_model = model.AddComponent<MeshRenderer>();
        go.SetActive(true);
        return portal;
    }

    // The portal's model: four bars around its opening.
    private static Mesh PortalFrame()
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        foreach (Rect bar in new[] { new Rect(-1f, 0f, 0.3f, 3f), new Rect(0.7f, 0f, 0.3f, 3f), new Rect(-0.7f, 0f, 1.4f, 0.3f), new Rect(-0.7f, 2.7f, 1.4f, 0.3f) })
        {
            int at = vertices.Count;
            vertices.AddRange(new[] { new Vector3(bar.xMin, bar.yMin), new Vector3(bar.xMax, bar.yMin), new Vector3(bar.xMax, bar.yMax), new Vector3(bar.xMin, bar.yMax) });
            triangles.AddRange(new[] { at, at + 1, at + 2, at, at + 2, at + 3 });
        }
        var mesh = new Mesh { name = "portal_frame", vertices = vertices.ToArray(), triangles = triangles.ToArray() };
        mesh.RecalculateBounds();
        return mesh;
    }
}
