// Stand-in for the game's attack: a swing or shot by a character, which draws its ammunition from the inventory when
// it triggers, and unloads a weapon that needs reloading.
using System.Runtime.CompilerServices;

public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public int m_attackRandomAnimations;
    public bool m_requiresReload;
    public float m_reloadTime = 2f;

    // The moment the swing or shot lands: ammunition is drawn, and a weapon that needs reloading is no longer loaded.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        UseAmmo(out _);
        if (m_requiresReload && m_character is Player player) player.SetWeaponLoaded(null);
    }

    // One piece of the weapon's ammunition, the worn stack first, else the first stack of that type.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        if (m_weapon == null || string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        Inventory inventory = m_character.GetInventory();
        ammoItem = m_character.GetAmmoItem();
        if (ammoItem == null || !inventory.ContainsItem(ammoItem) || ammoItem.m_shared.m_ammoType != m_weapon.m_shared.m_ammoType)
            ammoItem = inventory.GetAmmoItem(m_weapon.m_shared.m_ammoType, null);
        if (ammoItem == null) return false;
        inventory.RemoveItem(ammoItem, 1);
        return true;
    }
}
