/*
 * Supplies a tag-less piece list made of the table's available pieces that match a build pin, in
 * the order of Pinned.BuildPins. On each request it rebuilds a lookup from prefab name to piece,
 * then walks the pins and appends each match; the tag id is ignored.
 */
using System.Collections.Generic;

namespace JALVATOR.PerfectUI.Pins
{
  // A piece list without tags that holds the player's pinned build pieces, in pin order, taken from the pieces the
  // table has available.
  internal sealed class CalculatorPieceList : IPieceList
  {
    /// <summary>
    /// Reused between calls and cleared on each one; if two available pieces share a prefab name,
    /// the later one wins.
    /// </summary>
    private readonly Dictionary<string, Piece> _byName = new Dictionary<string, Piece>();

    internal CalculatorPieceList(string name)
    {
      DisplayName = name;
    }

    public string DisplayName { get; }
    public bool ShowTags => false;
    public bool CanCustomizeTags => false;
    public int TagCount => 0;
    public int TagSeparatorIndex => -1;

    public string GetTagDisplayName(int index) => "";

    public int GetTagIdByIndex(int index) => index;

    public void UpdateAvailableTags(PieceTable pieceTable)
    {
    }

    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
      if (pieceTable == null) { return; }

      _byName.Clear();
      foreach (Piece piece in pieceTable.m_availablePieces)
      {
        if (piece != null) { _byName[BuildPinButton.PrefabOf(piece)] = piece; }
      }

      foreach (Pinned.BuildPin pin in Pinned.BuildPins)
      {
        // Pins whose piece the table doesn't offer are skipped, and results are added after
        // anything already in resultOut.
        if (_byName.TryGetValue(pin.Piece, out Piece piece)) { resultOut.Add(piece); }
      }
    }
  }
}
