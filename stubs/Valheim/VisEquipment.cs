// Stand-in for the game's visible equipment: which item (by its prefab name's stable hash) the body is drawn in per
// slot; no models are made.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public int m_helmetItem;
    public int m_chestItem;
    public int m_legItem;
    public int m_shoulderItem;
    public int m_shoulderItemVariant;

    public void SetHelmetItem(int hash) => m_helmetItem = hash;
    public void SetChestItem(int hash) => m_chestItem = hash;
    public void SetLegItem(int hash) => m_legItem = hash;
    public void SetShoulderItem(int hash, int variant, int quality)
    {
        m_shoulderItem = hash;
        m_shoulderItemVariant = variant;
    }
}
