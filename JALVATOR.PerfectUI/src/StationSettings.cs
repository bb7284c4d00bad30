using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace JALVATOR.PerfectUI;

// Per-station switches for the two-column crafting layout. Each crafting station gets
// its own "<prefab> Categories" and "<prefab> Groups" config entry, so a forge can show
// the category column while the workbench is back to a flat list. The list holds the
// game's own stations; any other station gets a row the first time the player opens it,
// under its own prefab name.
internal static class StationSettings
{
  private const String Section = "Stations";
  private static ConfigFile? _config;

  // (prefab name, default window title).
  private static readonly (string prefab, string name)[] Vanilla =
  [
    ("piece_workbench", "Workbench"),
    ("forge", "Forge"),
    ("piece_stonecutter", "Stonecutter"),
    ("piece_artisanstation", "Artisan table"),
    ("blackforge", "Black forge"),
    ("piece_magetable", "Galdr table"),
    ("piece_cauldron", "Cauldron"),
    ("piece_MeadCauldron", "Mead ketill"),
    ("piece_preptable", "Food preparation table")
  ];

  private static readonly Dictionary<String, (ConfigEntry<Boolean> categories, ConfigEntry<Boolean> groups)>
      Entries = new();

  internal static void Bind(ConfigFile config)
  {
    _config = config;
    // Clearing first means a second Bind starts from an empty table, so the stations only register
    // against the new file.
    Entries.Clear();

    // Binding the game's own stations up front makes their rows appear in the config file before
    // any station has been opened.
    foreach ((String prefab, String name) in Vanilla)
      Get(prefab, name);
  }

  // The switch for the panel in front, or the defaults when none is open.
  internal static Boolean Categories =>
      Current() is { } station ? Get(station, null).categories?.Value ?? true : true;

  /// <summary>
  /// With no open station, or before Bind has run, both switches read as on.
  /// </summary>
  internal static Boolean Groups =>
      Current() is { } station ? Get(station, null).groups?.Value ?? true : true;

  // null where an inventory recipe is showing instead of a station.
  private static String? Current()
  {
    // The local player is missing on the main menu and while loading, which gives null here and so
    // the defaults.
    CraftingStation? station = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null;

    return station != null ? Utils.GetPrefabName(station.gameObject) : null;
  }

  // One row per station, created on first sight. SettingChanged lets the open UI
  // follow the switch without closing it.
  private static (ConfigEntry<Boolean> categories, ConfigEntry<Boolean> groups) Get(
      String prefab, String? name)
  {
    // Without a config file nothing is bound and the returned pair holds two null entries, which
    // the callers read as true.
    if (!Entries.TryGetValue(prefab, out var entry) && _config != null)
    {
      // A station not in the list has no known title, so its description shows the prefab name
      // instead.
      String shown = name ?? prefab;
      ConfigEntry<Boolean> categories = _config.Bind(Section, $"{prefab} Categories", true,
          $"{shown}: the column of category icons beside the crafting window " +
          "(with [Crafting] Categories on).");
      ConfigEntry<Boolean> groups = _config.Bind(Section, $"{prefab} Groups", true,
          $"{shown}: the recipes under group headings that fold " +
          "(with [Crafting] ShowGroups on).");

      // Each entry subscribes once, since later lookups find the entry in the table and skip this
      // block.
      categories.SettingChanged += (_, _) => ModConfig.RefreshCrafting();
      groups.SettingChanged += (_, _) => ModConfig.RefreshCrafting();
      entry = (categories, groups);
      Entries[prefab] = entry;
    }

    return entry;
  }
}
