using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using JALVATOR.PerfectUI.Look;

namespace JALVATOR.PerfectUI.Windows
{
	// Achievements: the details window gets a surface of its own below the
	// script's cover, a header with the achievement's icon, name and
	// description, restyled requirement rows and a framed window. Kill-only
	// achievements group their rows under biome headings with running counts.
	internal static class AchievementDetails
	{
		static readonly Vector2 Size = new Vector2(720f, 640f);
		const float RowHeight = 34f;
		const float RowGap = 6f;
		const float HeaderTop = 128f;     // under the icons + progress bar
		const float HeaderHeight = 78f;
		const float GemSize = 14f;

		static Image _icon;
		static TMP_Text _name;
		static TMP_Text _description;
		static bool _byBiome;
		static Achievement _unsecret;
		static readonly Dictionary<string, int> GroupOf = new Dictionary<string, int>();
		static Transform[] _headings = new Transform[0];
		static TMP_Text[] _counts = new TMP_Text[0];
		static int[] _placed = new int[0];
		static int[] _done = new int[0];
		static int[] _total = new int[0];

		internal static void Install(AchievementsGui gui)
		{
			if (gui == null || gui.m_achievementDetails == null) return;
			Transform root = gui.m_achievementDetails.transform;
			// A second install only refreshes the frame and the per-frame count, so the restyle is
			// never built twice on the same window.
			if (root.Find("JALVATOR_Details") != null)
			{
				Frame(gui, (RectTransform)root);
				// Anything below 100000 means the script's own value is back, so it is saved for
				// undo before being raised again.
				if (gui.m_detailStatsPerFrame < 100000)
				{
					int perFrameBefore = gui.m_detailStatsPerFrame;
					Revert.OnUndo(() => { if (gui != null) gui.m_detailStatsPerFrame = perFrameBefore; });
					gui.m_detailStatsPerFrame = 100000;
				}
				return;
			}

			try
			{
				Revert.Keep(root);
				if (gui.m_achievementDetailsElementPrefab != null)
					Revert.Keep(gui.m_achievementDetailsElementPrefab);   // its GridLayoutGroup is mutated on install

				// The surface below the cover, so when the cover is down the
				// screen is ours rather than the script's tan panel.
				RectTransform surface = Ui.Stretch(Ui.Rect("JALVATOR_Solid", root));
				Ui.Image(surface, Sprites.Pixel, Palette.Surface);
				Transform cover = root.Find("coverInteraction");
				// The surface sits just above the cover in sibling order, or first when there is
				// no cover.
				surface.SetSiblingIndex(cover != null ? cover.GetSiblingIndex() + 1 : 0);

				// The header: icon plate on the left, name and description beside it.
				RectTransform header = Ui.Rect("JALVATOR_Details", root);
				header.anchorMin = new Vector2(0f, 1f);
				header.anchorMax = new Vector2(1f, 1f);
				header.pivot = new Vector2(0.5f, 1f);
				header.offsetMin = new Vector2(28f, -HeaderTop - HeaderHeight);
				header.offsetMax = new Vector2(-28f, -HeaderTop);

				RectTransform plate = JALVATOR.PerfectUI.Look.Gems.Gem(header, "Gem", Vector2.zero, 70f, 0.85f);
				plate.anchorMin = plate.anchorMax = new Vector2(0f, 0.5f);
				plate.anchoredPosition = new Vector2(37f, 0f);
				_icon = Ui.Image(Ui.Stretch(Ui.Rect("Icon", plate), 15f, 15f, 15f, 15f), null, Color.white);
				_icon.preserveAspect = true;

				_name = Ui.Label("Name", header, "", JALVATOR.PerfectUI.Look.Fonts.Heading, 22f, Palette.Accent, TextAlignmentOptions.BottomLeft);
				Ui.Stretch(_name.rectTransform, 84f, 0f, 0f, 41f);
				_name.textWrappingMode = TextWrappingModes.NoWrap;
				_name.overflowMode = TextOverflowModes.Ellipsis;

				_description = Ui.Label("Description", header, "", JALVATOR.PerfectUI.Look.Fonts.Body, 15f, Palette.Dim, TextAlignmentOptions.TopLeft);
				Ui.Stretch(_description.rectTransform, 84f, 0f, 41f, 0f);

				// The list below the header, tinted and framed.
				RectTransform list = root.Find("DetailsContainer") as RectTransform;
				if (list != null)
				{
					Revert.Touch(list);
					list.anchorMin = Vector2.zero;
					list.anchorMax = Vector2.one;
					list.pivot = new Vector2(0.5f, 0.5f);
					// The list's bottom sits HeaderHeight above the window's bottom edge and its
					// top 218 below the window's top.
					list.offsetMin = new Vector2(28f, HeaderHeight);   // under the header
					list.offsetMax = new Vector2(-28f, -218f);         // above the caption
					var panel = list.GetComponent<Image>();
					if (panel != null)
					{
						panel.sprite = Sprites.Pixel;
						panel.color = Palette.WithAlpha(Palette.Floor, 0.45f);
					}
					// The frame goes in its own child so the script's Image keeps
					// filling the area.
					RectTransform frame = Ui.Stretch(Ui.Rect("JALVATOR_Frame", list), 0f, 0f, 0f, 0f);
					// ignoreLayout keeps the frame child out of any layout group on the list, so
					// the grid does not lay it out as a row.
					frame.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
					Skin.Tex(frame, "panel_border_128", Palette.WithAlpha(Palette.Accent, 0.30f), false, null, Sprites.Pixel, Palette.Clear);
					var slot = list.Find("DetailsList")?.GetComponent<Image>();
					if (slot != null) slot.color = Palette.Clear;
				}
				if (gui.m_detailsScrollbar != null)
				{
					// A thin groove against the list's right edge.
					RectTransform bar = (RectTransform)gui.m_detailsScrollbar.transform;
					Revert.Touch(bar);
					bar.anchorMin = new Vector2(1f, 0f);
					bar.anchorMax = new Vector2(1f, 1f);
					bar.pivot = new Vector2(0f, 0.5f);
					bar.anchoredPosition = new Vector2(4f, 0f);
					bar.sizeDelta = new Vector2(5f, 0f);
					Widgets.StyleScrollbar(gui.m_detailsScrollbar);
				}
				if (gui.m_achievementDetailsListRoot != null)
				{
					var grid = gui.m_achievementDetailsListRoot.GetComponent<GridLayoutGroup>();
					if (grid != null)
					{
						// One column of rows with padding around it.
						Vector2 cell = grid.cellSize, space = grid.spacing;
						RectOffset pad = grid.padding;
						Revert.OnUndo(() =>
						{
							if (grid != null) { grid.cellSize = cell; grid.spacing = space; grid.padding = pad; }
						});
						// Cells are 24 narrower than before so the 10-per-side padding and the
						// scrollbar fit.
						grid.cellSize = new Vector2(cell.x - 24f, RowHeight);
						grid.spacing = new Vector2(0f, RowGap);
						grid.padding = new RectOffset(10, 10, 10, 10);
					}
				}
				// The prefab is the template for every row.
				if (gui.m_achievementDetailsElementPrefab != null)
					Row(gui.m_achievementDetailsElementPrefab);

				// Spool the whole list in one frame so the card arrives finished.
				int perFrame = gui.m_detailStatsPerFrame;
				Revert.OnUndo(() => { if (gui != null) gui.m_detailStatsPerFrame = perFrame; });
				// A count of 100000 builds any real list in a single frame, while the script still
				// treats it as a finite count.
				gui.m_detailStatsPerFrame = 100000;   // a long count is still a count, not an infinity

				Frame(gui, (RectTransform)root);
			}
			catch (Exception e) { PerfectUIPlugin.Log.LogError("Achievement details restyle failed: " + e); }
		}

		internal static void Fill(Achievement a)
		{
			if (a == null || _name == null) return;
			bool hidden = a.m_isSecret && !a.m_unlocked && !ModConfig.ShowSpoilers.Value;
			_icon.sprite = a.m_unlocked ? a.m_icon : a.m_iconLocked;
			_icon.color = a.m_unlocked ? Color.white : new Color(0.75f, 0.75f, 0.75f, 0.85f);

			// Earned titles read in the accent, everything unearned in ink.
			_name.text = Localization.instance.Localize(hidden ? "$inventory_achievement_secret" : a.m_name);
			_name.color = a.m_unlocked ? Palette.Accent : Palette.Ink;
			_description.text = Localization.instance.Localize(hidden ? "$inventory_achievement_secret_description" : a.m_description);
		}

		// Before the details open: install, reset the scroll, and for kill-only
		// achievements build one heading per biome that has requirements.
		internal static void Prepare(AchievementsGui gui, Achievement a, bool clickable)
		{
			// Runs only when the details are about to open from a click; while the window is
			// already open it does nothing.
			if (gui.m_achievementDetails == null || gui.m_achievementDetails.activeSelf || !clickable || a == null) return;
			Install(gui);

			Transform list = gui.m_achievementDetailsListRoot;
			if (list == null) return;

			ScrollRect scroll = list.GetComponentInParent<ScrollRect>(true);
			if (scroll != null) { scroll.StopMovement(); scroll.verticalNormalizedPosition = 1f; }
			RectTransform listRect = list as RectTransform;
			// The content is put back to its top as well as the scroll position, so a reopened
			// list starts at the first row.
			if (listRect != null) listRect.anchoredPosition = new Vector2(listRect.anchoredPosition.x, 0f);

			bool hidden = a.m_isSecret && !a.m_unlocked && !ModConfig.ShowSpoilers.Value;
			// A hidden secret never groups by biome, so its rows stay in the script's order and
			// reveal nothing.
			_byBiome = !hidden && KillsOnly(a);
			GroupOf.Clear();
			if (!_byBiome) return;

			var biomes = TrophiesScreen.Biomes;
			// One slot per biome plus one for "Other", so with nine biomes there are ten groups.
			int n = biomes.Length + 1;
			_headings = new Transform[n];
			_counts = new TMP_Text[n];
			_placed = new int[n];
			_done = new int[n];
			_total = new int[n];
			foreach (var r in a.m_enemyStatsTriggers)
			{
				if (r.m_stat == null) continue;
				// Keys that resolve to no biome fall into the extra last slot, n - 1, which is the
				// "Other" group.
				int b = Resolve(r.m_stat); int g = b >= 0 ? b : biomes.Length;
				GroupOf[r.m_stat] = g; _total[g]++;
			}
			// Headings go under the list itself; empty groups get none.
			for (int g = 0; g < n; g++)
			{
				if (_total[g] == 0) continue;
				_headings[g] = Heading(list, g < biomes.Length ? TrophiesScreen.BiomeName(biomes[g].Item1, biomes[g].Item2) : Texts.TrophiesOther, out _counts[g]);
				// Counts start at zero met; Placed raises them as rows arrive.
				_counts[g].text = "0 / " + _total[g];
			}
		}

		// Called after the script places a row: styles it, reveals it when
		// spoilers are on, and moves it under its biome heading.
		internal static void Placed(AchievementsGui gui, string statKey, float current, float total)
		{
			Transform list = gui.m_achievementDetailsListRoot;
			if (list == null || list.childCount == 0) return;
			// The script has just added the row, so the last child is taken as the row being
			// placed.
			Transform t = list.GetChild(list.childCount - 1);
			var row = t.GetComponent<AchievementDetailUnlockCondition>();
			if (row == null) return;

			// A requirement counts as met once current reaches total, so 5 of 5 is met and 4 of 5
			// is not.
			bool met = current >= total;
			// With spoilers on, an unmet row gets its real name and count in place of the script's
			// placeholder.
			if (!met && ModConfig.ShowSpoilers.Value) Reveal(t, row, statKey, current, total);
			else if (met && row.StatName != null && statKey != null) row.StatName.text = StatNames.Of(statKey);

			Transform mark = t.Find("JALVATOR_Row");
			if (mark != null) Paint(row, mark);
			else { Row(row); Lit.Apply(t); }

			int g;
			// Rows not grouped (no biome view, unknown key, or a group that got no heading) keep
			// the script's order; only grouped rows are moved.
			if (!_byBiome || statKey == null || !GroupOf.TryGetValue(statKey, out g) || _headings[g] == null) return;
			// The placed count drives the sibling offset, so it is raised before the index is
			// computed.
			_placed[g]++;
			// Each placed row lands just after its heading plus the rows already placed in that
			// group, so for a heading at index 3 the second row goes to index 5 and rows keep
			// arrival order.
			t.SetSiblingIndex(_headings[g].GetSiblingIndex() + _placed[g]);
			if (met) _done[g]++;
			_counts[g].text = _done[g] + " / " + _total[g];
		}

		// An unmet requirement shown with its name and count, marked unmet.
		static void Reveal(Transform t, AchievementDetailUnlockCondition row, string statKey, float current, float total)
		{
			if (row.StatName == null || row.Progress == null || statKey == null) return;
			row.StatName.text = StatNames.Of(statKey);
			row.Progress.text = string.Format("{0} / {1}", current, total);
			// The inactive marker child is how Paint tells a revealed unmet row from a met one; it
			// is added only once per row object.
			if (t.Find(UnmetMark) == null)
				Ui.Rect(UnmetMark, t).gameObject.SetActive(false);
		}

		// With spoilers on, a locked secret is opened for the duration of the fill.
		internal static void Unsecret(Achievement a)
		{
			// Only the secret that is still locked is opened, and only with spoilers on; Resecret
			// puts the flag back.
			if (a != null && a.m_isSecret && !a.m_unlocked && ModConfig.ShowSpoilers.Value)
			{
				a.m_isSecret = false;
				_unsecret = a;
			}
		}

		internal static void Resecret()
		{
			// Clearing the field afterwards makes a second Resecret call do nothing.
			if (_unsecret != null) _unsecret.m_isSecret = true;
			_unsecret = null;
		}

		static bool KillsOnly(Achievement a)
		{
			// True only when enemy kills are the sole requirement; a null or empty enemy list
			// gives false.
			return a.m_enemyStatsTriggers != null && a.m_enemyStatsTriggers.Count > 0
				&& Empty(a.m_statTrigger) && Empty(a.m_knownWorldTriggers) && Empty(a.m_knownWorldKeysTriggers)
				&& Empty(a.m_knownCommandsTriggers) && Empty(a.m_piecePlacedTriggers) && Empty(a.m_itemPickupTriggers)
				&& Empty(a.m_itemCraftTriggers) && Empty(a.m_foodEatenTriggers) && Empty(a.m_pickableTriggers);
		}

		static bool Empty(ICollection list)
		{
			return list == null || list.Count == 0;
		}

		// A biome heading row: name on the left, count on the right, a rule below.
		static Transform Heading(Transform list, string title, out TMP_Text count)
		{
			RectTransform heading = Ui.Rect("JALVATOR_Biome", list);
			TMP_Text name = Ui.Label("Name", heading, title, JALVATOR.PerfectUI.Look.Fonts.Heading, 16f, Palette.Accent, TextAlignmentOptions.BottomLeft);
			Ui.Stretch(name.rectTransform, 4f, 0f, 0f, 6f);
			name.fontStyle = FontStyles.UpperCase;
			name.characterSpacing = 4f;
			name.textWrappingMode = TextWrappingModes.NoWrap;

			count = Ui.Label("Count", heading, "", JALVATOR.PerfectUI.Look.Fonts.Heading, 15f, Palette.Dim, TextAlignmentOptions.BottomRight);
			Ui.Stretch(count.rectTransform, 0f, GemSize, 0f, 6f);

			RectTransform rule = Ui.Rect("Rule", heading);
			rule.anchorMin = new Vector2(0f, 0f);
			rule.anchorMax = new Vector2(1f, 0f);
			rule.pivot = new Vector2(0.5f, 0f);
			rule.sizeDelta = new Vector2(-8f, 1f);
			rule.anchoredPosition = new Vector2(0f, 2f);
			Ui.Image(rule, Sprites.Pixel, Palette.WithAlpha(Palette.Accent, 0.35f));
			Lit.Apply(heading);
			return heading;
		}

		// Lowercase biome words a stat key may contain, in Biomes' order.
		static readonly string[] BiomeWords = { "meadows", "blackforest", "ocean", "swamp",
			"mountain", "plains", "mistlands", "ashlands", "deepnorth" };
		// Key prefixes whose biome no other rule finds.
		static readonly (string Word, int Group)[] Known =
		{
			("$enemy_frozenking", 8), ("$enemy_fallenwarrior", 8), ("$spiritcaller_", 8),
			("$enemy_trollfrost", 8), ("$enemy_root", 1), ("$enemy_chicken", 5),
			("$enemy_hen", 5), ("$piece_trainingdummy", 0),
		};

		// The flags the group headings offer, in Biomes' order.
		static readonly Heightmap.Biome[] BiomeFlags =
		{
			Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Ocean,
			Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains,
			Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
		};

		/// <summary>
		/// A faction value with no named member here; ByPrefab maps it to the deep north group, 8.
		/// </summary>
		const Character.Faction NorthFaction = (Character.Faction)13;

		// Which biome a creature's stat key groups under, or -1 for "Other".
		static int Resolve(string key)
		{
			if (string.IsNullOrEmpty(key)) return -1;
			string k = key.ToLowerInvariant();
			// Biome words come first, so any key containing a biome word is placed by that word
			// before any other rule is tried.
			for (int g = 0; g < BiomeWords.Length; g++) if (k.Contains(BiomeWords[g])) return g;
			// Known prefixes come second; their group numbers are indexes in the Biomes order, so
			// 8 is the deep north and 0 the meadows.
			foreach (var r in Known) if (k.StartsWith(r.Word)) return r.Group;
			int group = BiomeOf(key);
			if (group >= 0) return group;
			// An aspect variant by its monster's name.
			if (k.StartsWith("$enemy_aspect_"))
			{
				// An aspect key is looked up by the plain monster key with "aspect_" taken out of
				// its name.
				if ((group = BiomeOf("$enemy_" + key.Substring("$enemy_aspect_".Length))) >= 0) return group;
			}
			// A suffixed key by its shorter stems.
			for (int u = key.LastIndexOf('_'); u > "$enemy".Length; u = key.LastIndexOf('_', u - 1))
				if ((group = BiomeOf(key.Substring(0, u))) >= 0) return group;
			return ByPrefab(key);
		}

		// The creature's prefab: first its parent prefabs by name stem, then
		// its faction.
		static int ByPrefab(string key)
		{
			if (ZNetScene.instance == null) return -1;
			foreach (var prefab in ZNetScene.instance.m_prefabs)
			{
				if (prefab == null) continue;
				Character character = prefab.GetComponent<Character>();
				if (character == null || character.m_name != key) continue;
				// Parent prefabs are tried by cutting the prefab name at each underscore from the
				// right; a parent with the same display name is skipped because it adds nothing.
				int cut = prefab.name.LastIndexOf('_');
				while (cut > 0)
				{
					GameObject parent = ZNetScene.instance.GetPrefab(prefab.name.Substring(0, cut));
					Character above = parent == null ? null : parent.GetComponent<Character>();
					if (above != null && above.m_name != key)
					{
						int group = BiomeOf(above.m_name);
						if (group >= 0) return group;
					}
					cut = prefab.name.LastIndexOf('_', cut - 1);
				}
				// The faction is the last resort and applies to the first prefab whose name
				// matches; an unlisted faction falls through to the next match.
				switch (character.m_faction)
				{
					case Character.Faction.ForestMonsters: return 1;
					case Character.Faction.Undead: return 3;
					case Character.Faction.MountainMonsters: return 4;
					case Character.Faction.SeaMonsters: return 2;
					case Character.Faction.PlainsMonsters: return 5;
					case Character.Faction.MistlandsMonsters: case Character.Faction.Dverger: return 6;
					case Character.Faction.Demon: return 7;
					case NorthFaction: return 8;
				}
			}
			return -1;
		}

		// The first of the screen's areas among the biomes a record names.
		static Heightmap.Biome FirstOurs(Heightmap.Biome flags)
		{
			// Flags are checked in the screen's order, so a spawn entry in several biomes goes
			// under the earliest one.
			foreach (var flag in BiomeFlags) if ((flags & flag) != 0) return flag;
			return Heightmap.Biome.None;
		}

		// Creature name to biome index, built once at first use: from the
		// trophies each creature drops, then the spawn lists, then a young
		// creature inherits its grown form's biome.
		static Dictionary<string, int> _biomeOf;

		static int BiomeOf(string key)
		{
			// The table is built only once, on first use; if ZNetScene is absent then, it stays
			// empty and every lookup returns -1 from then on.
			if (_biomeOf == null)
			{
				_biomeOf = new Dictionary<string, int>();
				var biomeOfDrop = new Dictionary<string, int>();
				for (int b = 0; b < TrophiesScreen.Biomes.Length; b++)
					foreach (var drop in TrophiesScreen.Biomes[b].Item3) biomeOfDrop[drop] = b;
				if (ZNetScene.instance != null)
				{
					foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
					{
						if (prefab == null) continue;
						Character character = prefab.GetComponent<Character>();
						if (character == null || string.IsNullOrEmpty(character.m_name)) continue;
						CharacterDrop drops = prefab.GetComponent<CharacterDrop>();
						if (drops == null || drops.m_drops == null) continue;
						foreach (CharacterDrop.Drop drop in drops.m_drops)
						{
							int g;
							// The first trophy match wins; later drops, spawn lists and grown
							// forms never overwrite a name already set.
							if (drop?.m_prefab != null && biomeOfDrop.TryGetValue(drop.m_prefab.name, out g) && !_biomeOf.ContainsKey(character.m_name))
								_biomeOf[character.m_name] = g;
						}
					}
					// Only the first spawn system's lists are read.
					SpawnSystem spawn = SpawnSystem.m_instances != null && SpawnSystem.m_instances.Count > 0 ? SpawnSystem.m_instances[0] : null;
					if (spawn != null && spawn.m_spawnLists != null) foreach (var list in spawn.m_spawnLists)
					{
						if (list == null || list.m_spawners == null) continue;
						foreach (var data in list.m_spawners)
						{
							if (data == null || data.m_prefab == null) continue;
							Character spawned = data.m_prefab.GetComponent<Character>();
							if (spawned == null || string.IsNullOrEmpty(spawned.m_name)) continue;
							int b = Array.IndexOf(BiomeFlags, FirstOurs(data.m_biome));
							if (b >= 0 && !_biomeOf.ContainsKey(spawned.m_name)) _biomeOf[spawned.m_name] = b;
						}
					}
					// Young creatures are placed last so they inherit from a grown form that was
					// already placed by a trophy or a spawn list.
					foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
					{
						if (prefab == null) continue;
						Character character = prefab.GetComponent<Character>();
						if (character == null || string.IsNullOrEmpty(character.m_name) || _biomeOf.ContainsKey(character.m_name)) continue;
						Growup grownup = prefab.GetComponent<Growup>();
						if (grownup == null || grownup.m_grownPrefab == null) continue;
						Character adult = grownup.m_grownPrefab.GetComponent<Character>();
						int g;
						if (adult != null && _biomeOf.TryGetValue(adult.m_name, out g)) _biomeOf[character.m_name] = g;
					}
				}
			}
			int found;
			return key != null && _biomeOf.TryGetValue(key, out found) ? found : -1;
		}

		internal static void Hold(AchievementsGui gui)
		{
			// Re-applied only while the window is open; rows without the mark are restyled, marked
			// ones repainted.
			if (gui.m_achievementDetails == null || !gui.m_achievementDetails.activeSelf || gui.m_achievementDetailsListRoot == null) return;
			// Pooled rows are restated on every re-open; the mark is looked up
			// rather than bookkept.
			foreach (Transform t in gui.m_achievementDetailsListRoot)
			{
				var row = t.GetComponent<AchievementDetailUnlockCondition>();
				Transform mark;
				if (row != null && (mark = t.Find("JALVATOR_Row")) != null) { Paint(row, mark); continue; }

				if (row != null) { Row(row); Lit.Apply(t); }
			}
		}

		// Rows: requirement name first, count right.
		static void Row(AchievementDetailUnlockCondition row)
		{
			Transform t = row.transform;
			// The mark child makes this idempotent, so pooled or template rows are never styled
			// twice.
			if (t.Find("JALVATOR_Row") != null) return;

			RectTransform mark = Ui.Stretch(Ui.Rect("JALVATOR_Row", t));
			// As first sibling the backing draws beneath the script's texts.
			mark.SetAsFirstSibling();
			Ui.Image(mark, Sprites.Pixel, Palette.WithAlpha(Palette.Surface2, 0.85f));

			// A small diamond at the leading edge: filled when met, a ring when not.
			RectTransform gem = Ui.Rect("Gem", mark);
			gem.anchorMin = gem.anchorMax = new Vector2(0f, 0.5f);
			gem.sizeDelta = new Vector2(GemSize, GemSize);
			gem.anchoredPosition = GemAt;
			Ui.Image(gem, Sprites.SmallDiamondRing, Palette.Dim);

			Place(row.StatName, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(RowHeight, 0f), new Vector2(-150f, 0f), TextAlignmentOptions.MidlineLeft, JALVATOR.PerfectUI.Look.Fonts.BodyMedium, 16f);
			Place(row.Progress, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-150f, 0f), new Vector2(-14f, 0f), TextAlignmentOptions.MidlineRight, JALVATOR.PerfectUI.Look.Fonts.Heading, 17f);
			Paint(row, mark);
		}

		// The diamond is sized and placed at whole screen pixels on
		// screen-space-overlay canvases; other hosts are left alone.
		static readonly Vector2 GemAt = new Vector2(18f, 0f);

		static void Snap(RectTransform gem)
		{
			var canvas = gem.GetComponentInParent<Canvas>();
			if (canvas == null || canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay) return;
			float scale = gem.lossyScale.x;
			if (scale <= 0.0001f) return;
			// Example: at scale 1.5 the gem is round(21) = 21 pixels, and its size becomes 14
			// units; it is never smaller than 4 pixels.
			float px = Mathf.Max(4f, Mathf.Round(GemSize * scale));
			var size = new Vector2(px / scale, px / scale);
			if (gem.sizeDelta != size) gem.sizeDelta = size;
			Vector3 at = gem.parent.TransformPoint(LocalCentre(gem));
			var bottomLeft = new Vector2(at.x - px / 2f, at.y - px / 2f);
			// The nudge moves the bottom-left corner onto a whole pixel and is turned back into
			// local units by dividing by the scale.
			var nudge = new Vector2(Mathf.Round(bottomLeft.x) - bottomLeft.x, Mathf.Round(bottomLeft.y) - bottomLeft.y) / scale;
			var want = GemAt + nudge;
			// Small tolerances avoid writes that would dirty the layout on every repaint.
			if ((gem.anchoredPosition - want).sqrMagnitude > 0.0001f) gem.anchoredPosition = want;
		}

		// The gem's centre in its parent's local space (the row's own midline).
		static Vector3 LocalCentre(RectTransform gem)
		{
			var parent = (RectTransform)gem.parent;
			var rect = parent.rect;
			return new Vector3(rect.xMin + GemAt.x, rect.center.y + GemAt.y, 0f);
		}

		static void Place(TMP_Text text, Vector2 min, Vector2 max, Vector2 offMin, Vector2 offMax, TextAlignmentOptions align, TMP_FontAsset font, float size)
		{
			if (text == null) return;
			RectTransform r = text.rectTransform;
			Revert.Touch(r);
			r.anchorMin = min; r.anchorMax = max; r.pivot = new Vector2(0.5f, 0.5f);
			r.offsetMin = offMin; r.offsetMax = offMax;
			text.enableAutoSizing = false;
			JALVATOR.PerfectUI.Look.Gems.Text(text, font, size, text.color);
			// The size is set again after the font helper so the requested size is the one that
			// stays.
			text.fontSize = size;
			text.alignment = align;
			// No wrapping: a long name or count ellipsises within its span.
			text.textWrappingMode = TextWrappingModes.NoWrap;
			text.overflowMode = TextOverflowModes.Ellipsis;
		}

		// Met rows read in ink with the count in the accent; unmet ones are dimmed.
		const string UnmetMark = "JALVATOR_Unmet";

		static void Paint(AchievementDetailUnlockCondition row, Transform mark)
		{
			if (row.StatName == null || row.Progress == null) return;
			// A row reads as met unless its count starts with "???" or Reveal left the unmet
			// marker on it, because a revealed row no longer shows "???".
			bool met = !row.Progress.text.StartsWith("???") && row.transform.Find(UnmetMark) == null;
			Color col = met ? Palette.Ink : Palette.Dim;
			Color tally = met ? Palette.Accent : Palette.WithAlpha(Palette.Dim, 0.7f);
			if (row.StatName.color != col) row.StatName.color = col;
			if (row.Progress.color != tally) row.Progress.color = tally;
			var gem = mark.Find("Gem")?.GetComponent<Image>();
			if (gem != null)
			{
				Sprite shape = met ? Sprites.SmallDiamondFill : Sprites.SmallDiamondRing;
				Color tone = met ? Palette.Accent : Palette.Dim;
				if (gem.sprite != shape) gem.sprite = shape;
				if (gem.color != tone) gem.color = tone;
				Snap(gem.rectTransform);
			}
		}

		// The window frame: a wood panel with title and close button over the
		// script's own nodes.
		const string FrameMark = "JALVATOR_Frame2";

		static void Frame(AchievementsGui gui, RectTransform root)
		{
			// Once the frame exists, only the close button is placed again.
			if (root.Find(FrameMark) != null)
			{
				var close = (root.Find("JALVATOR_Window/Close") ?? root.Find("JALVATOR_Window/JALVATOR_Close")) as RectTransform;
				if (close != null) WindowKit.PlaceClose(close);
				return;
			}
			try
			{
				// The mark node, kept inactive.
				Ui.Rect(FrameMark, root).gameObject.SetActive(false);

				Revert.Touch(root);
				root.sizeDelta = Size;

				// Read the captions before the children are hidden.
				string topic = root.Find("topic")?.GetComponent<TMP_Text>()?.text;
				string closeText = root.Find("Closebutton")?.GetComponentInChildren<TMP_Text>(true)?.text;
				foreach (string gone in new[] { "border", "topic", "Closebutton" })
				{
					Transform child = root.Find(gone);
					if (child != null) Revert.Hide(child.gameObject);
				}

				RectTransform frame = Ui.Stretch(Ui.Rect("JALVATOR_Window", root));
				Transform lead = root.Find("JALVATOR_Solid");
				// The wood panel sits just above the solid surface so it draws under the header
				// and list.
				frame.SetSiblingIndex(lead != null ? lead.GetSiblingIndex() + 1 : 1);
				Skin.WoodPanel(frame);
				JALVATOR.PerfectUI.Look.PlateTexture.Decorate(frame, false, 36f);
				WindowKit.Title(frame, string.IsNullOrEmpty(topic) ? "Achievement" : topic, Size.x);

				WindowKit.Close(frame, closeText, () => gui.OnCloseAchievementDetails());
				if (root.GetComponent<PadNav>() == null) PadNav.Add(root);

				if (root.Find("JALVATOR_Details") is RectTransform header)
				{
					header.offsetMin = new Vector2(28f, -HeaderTop - HeaderHeight);
					header.offsetMax = new Vector2(-28f, -HeaderTop);
				}
				if (root.Find("DetailsContainer") is RectTransform list)
				{
					Revert.Touch(list);
					list.offsetMin = new Vector2(28f, HeaderHeight);
					list.offsetMax = new Vector2(-28f, -218f);
				}
				if (gui.m_achievementDetailsListRoot != null)
				{
					var grid = gui.m_achievementDetailsListRoot.GetComponent<GridLayoutGroup>();
					// Width is the window's 720 less 28 per side and 20 for the groove: 644.
					if (grid != null) grid.cellSize = new Vector2(Size.x - 56f - 20f, RowHeight);
				}
				Lit.Apply(root);
			}
			catch (Exception e) { PerfectUIPlugin.Log.LogError("Achievement details frame failed: " + e); }
		}
	}
}
