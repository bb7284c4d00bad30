// Stand-in for the game's build pieces: Piece (name, icon, comfort and its group, resources) with the list of
// comfort pieces in the world, and PieceTable (a build tool's prefabs and the pieces a player may build).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    [Flags]
    public enum UsageTagFlags { None = 0, Crafting = 1, Building = 2, Furniture = 4, Misc = 8 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static readonly List<Piece> s_allComfortPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public UsageTagFlags m_usageTags = UsageTagFlags.Building;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public GameObject m_comfortObject;
    public bool m_repairPiece;
    public bool m_removePiece;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    private void Awake()
    {
        if (m_comfort > 0) s_allComfortPieces.Add(this);
    }

    private void OnDestroy() => s_allComfortPieces.Remove(this);

    public int GetComfort() => m_comfortObject != null && !m_comfortObject.activeInHierarchy ? 0 : m_comfort;

    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allComfortPieces)
            if (piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece> m_availablePieces = new List<Piece>();

    /// <summary>
    /// Every prefab with a Piece is made available here. The game's version also takes the player
    /// and checks known recipes and placement cost before listing a piece.
    /// </summary>
    public void UpdateAvailable()
    {
        m_availablePieces.Clear();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null) m_availablePieces.Add(piece);
        }
    }
}
