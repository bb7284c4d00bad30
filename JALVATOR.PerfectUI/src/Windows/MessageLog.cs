/*
 * Harmony patches on MessageHud record each non-empty line the HUD log adds into a list for the
 * local player, stored in that player's custom data as tab-separated lines. Prefixes on
 * QueueUnlockMsg and ShowMessage put the icon in a field, so an AddLog postfix that runs while it
 * is set tags the entry with the sprite's name. Load swaps the list whenever the local player
 * changes, and Icons turns stored names back into sprites from the current ObjectDB.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.PerfectUI.Windows;

/// <summary>The feed keeps every message that reaches the HUD log. Each entry's icon is stored by name and looked up again afterwards, because the Sprite itself isn't serialisable.</summary>
[HarmonyPatch]
internal static class MessageLog
{
  /// <summary>
  /// Icon is looked up on every access, so an empty IconName or an unknown name gives null.
  /// </summary>
  internal struct Entry { internal string Text; internal string IconName; internal DateTime At; internal Sprite Icon => Icons.Find(IconName); }

  /// <summary>
  /// One shared buffer that holds only the player most recently loaded.
  /// </summary>
  internal static readonly List<Entry> Entries = new List<Entry>();

  /// <summary>QueueUnlockMsg and ShowMessage get the icon as an argument while AddLog doesn't see it, so the prefix holds it in a field until the finalizer clears it.</summary>
  [HarmonyPrefix]
  [HarmonyPatch(typeof(MessageHud), "QueueUnlockMsg")]
  static void QueueUnlockMsg_Prefix(Sprite icon) => _pending = icon;
  /// <summary>
  /// A finalizer runs even when the original method throws, so a stale icon can't attach itself to
  /// a later AddLog that has no icon.
  /// </summary>
  [HarmonyFinalizer]
  [HarmonyPatch(typeof(MessageHud), "QueueUnlockMsg")]
  static void QueueUnlockMsg_Finalizer() => _pending = null;
  [HarmonyPrefix]
  [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
  static void ShowMessage_Prefix(Sprite icon) => _pending = icon;
  [HarmonyFinalizer]
  [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
  static void ShowMessage_Finalizer() => _pending = null;

  [HarmonyPostfix]
  [HarmonyPatch(typeof(MessageHud), "AddLog")]
  static void AddLog_Postfix(string logText)
  {
    try
    {
      var p = Player.m_localPlayer;
      if (p == null || string.IsNullOrEmpty(logText)) return;
      // Load runs before Add, so after a character switch the previous player's entries are
      // cleared instead of being mixed in.
      Load(p);
      Entries.Add(new Entry { Text = Clean(logText), IconName = _pending != null ? _pending.name : "", At = DateTime.Now });
      while (Entries.Count > ModConfig.MessageLogSize.Value) Entries.RemoveAt(0);
      // With KeepMessageLog off, entries still build up in memory, but custom data isn't written.
      if (ModConfig.KeepMessageLog.Value) Save(p);
    }
    catch (Exception e) { PerfectUIPlugin.Log.LogWarning($"Message log: {e.Message}"); }
  }

  static Sprite _pending;

  static Player _player;

  /// <summary>Entries are kept per character in its custom data, one line each.</summary>
  const string SaveKey = "jalvator.perfectui.log";

  internal static List<Entry> For(Player player)
  {
    if (player != null) Load(player);
    return Entries;
  }

  static void Load(Player player)
  {
    // The player is compared by reference, and the same player returns at once without reading
    // again.
    if (player == _player) return;
    _player = player;
    Entries.Clear();
    if (!player.m_customData.TryGetValue(SaveKey, out var raw) || string.IsNullOrEmpty(raw)) return;
    foreach (var line in raw.Split('\n'))
    {
      // A limit of 3 keeps the text whole, and lines with fewer fields or non-numeric ticks are
      // skipped.
      var p = line.Split(new[] { '\t' }, 3);
      if (p.Length >= 3 && long.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks))
        Entries.Add(new Entry { At = new DateTime(ticks, DateTimeKind.Local), IconName = p[1], Text = p[2] });
    }
  }

  static void Save(Player player)
  {
    var b = new StringBuilder();
    foreach (var e in Entries)
    {
      if (b.Length > 0) b.Append('\n');
      b.Append(e.At.Ticks.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(Clean(e.IconName)).Append('\t').Append(e.Text);
    }
    player.m_customData[SaveKey] = b.ToString();
  }

  /// <summary>Separators stay in the line format, the text is sanitised.</summary>
  static string Clean(string s) => (s ?? "").Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ');

  /// <summary>Name → Sprite, rebuilt when ObjectDB changes.</summary>
  static class Icons
  {
    static ObjectDB _of;

    static readonly Dictionary<string, Sprite> ByName = new Dictionary<string, Sprite>();

    internal static Sprite Find(string name)
    {
      if (string.IsNullOrEmpty(name)) return null;
      Build();
      return ByName.TryGetValue(name, out var s) ? s : null;
    }

    static void Add(Sprite s)
    {
      // The first sprite with a given name wins, and later duplicates are ignored.
      if (s != null && !string.IsNullOrEmpty(s.name) && !ByName.ContainsKey(s.name)) ByName[s.name] = s;
    }

    static void Build()
    {
      var odb = ObjectDB.instance;
      // The map is rebuilt only when the ObjectDB instance changes, and a null instance leaves it
      // empty.
      if (odb == _of) return;
      _of = odb;
      ByName.Clear();
      if (odb == null) return;
      foreach (var go in odb.m_items)
      {
        var sh = (go != null ? go.GetComponent<ItemDrop>() : null)?.m_itemData?.m_shared;
        if (sh == null) continue;
        if (sh.m_icons != null) foreach (var s in sh.m_icons) Add(s);
        var pieces = sh.m_buildPieces;
        if (pieces == null) continue;
        foreach (var pg in pieces.m_pieces)
        {
          var pc = pg != null ? pg.GetComponent<Piece>() : null;
          if (pc != null) Add(pc.m_icon);
        }
      }
      // Status-effect icons are added last, so on a name clash the item or piece sprite is kept.
      foreach (var s in odb.m_StatusEffects) if (s != null) Add(s.m_icon);
    }
  }
}
