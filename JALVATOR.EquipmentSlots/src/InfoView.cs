/*
 * Builds and refreshes a scrollable panel of player statistics. Build creates the window, a masked
 * viewport, a content rect and a scrollbar under a given root, and leaves the window hidden; Place
 * positions it, Show toggles it and Scroll pages it. While the window is visible, Tick runs at
 * most every quarter second: Collect rebuilds the static Entries list from the player, and Draw
 * maps those entries onto pooled Row objects, stacking them downward and sizing the content so the
 * ScrollRect can scroll. All state is static, so there is one panel at a time, and Place, Show,
 * Scroll and Tick do nothing until Build has run.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.EquipmentSlots
{
    // A themed, scrollable readout: vitals, regen, attack, defense, gear modifiers, resistances, food and effects.
    internal static class InfoView
    {
        /// <summary>
        /// Label and value tints; Good, Bad, Immune and Plain colour the values of modifier and
        /// resistance lines.
        /// </summary>
        private static readonly Color LabelColor = new Color(0.86f, 0.82f, 0.72f, 1f);
        private static readonly Color ValueColor = new Color(1f, 0.66f, 0.2f, 1f);
        private static readonly Color Good = new Color(0.55f, 0.9f, 0.45f, 1f);
        private static readonly Color Bad = new Color(1f, 0.45f, 0.4f, 1f);
        private static readonly Color Immune = new Color(0.45f, 0.85f, 1f, 1f);
        private static readonly Color Plain = new Color(0.7f, 0.7f, 0.7f, 1f);

        /// <summary>
        /// Set by Build and cleared by Destroy; a null window is the "not built" signal checked by
        /// every entry point.
        /// </summary>
        private static RectTransform s_window;
        private static RectTransform s_viewport;
        private static RectTransform s_content;
        private static ScrollRect s_scroll;
        private static TMP_Text s_template;

        /// <summary>
        /// A pooled on-screen row, made of a label on the left and a value on the right, reused by
        /// index across refreshes.
        /// </summary>
        private sealed class Row
        {
            internal GameObject Go;
            internal TMP_Text Label;
            internal TMP_Text Value;
        }

        /// <summary>
        /// One line of the readout produced by Collect; headers use only Label, and their Value
        /// stays null.
        /// </summary>
        private struct Entry
        {
            internal bool Header;
            internal string Label;
            internal string Value;
            internal Color Color;
        }

        /// <summary>
        /// Rows and Entries are index-aligned in Draw: entry i is drawn on row i, and rows beyond
        /// the entry count are hidden rather than destroyed.
        /// </summary>
        private static readonly List<Row> Rows = new List<Row>();
        private static readonly List<Entry> Entries = new List<Entry>();

        /// <summary>
        /// Layout sizes in canvas units; Interval is the minimum time in seconds between refreshes
        /// in Tick.
        /// </summary>
        private const float RowHeight = 22f;
        private const float HeaderHeight = 28f;
        private const float TextSize = 16f;
        private const float HeaderSize = 18f;
        private const float LabelSizeMin = 12f;
        private const float Pad = 8f;
        private const float BarWidth = 6f;
        private const float Interval = 0.25f;
        private static float s_next;
        private static Color s_headerColor = new Color(1f, 0.8f, 0.4f, 1f);

        /// <summary>
        /// Must run before any other call. The window gets a top-left anchor and pivot so Place's
        /// coordinates are measured from the parent's top-left corner. Rows is cleared because any
        /// pooled rows belonged to an earlier content rect.
        /// </summary>
        internal static void Build(RectTransform root, TMP_Text template, Image style, TMP_Text headerTemplate)
        {
            s_template = template;
            if (headerTemplate != null)
            {
                s_headerColor = headerTemplate.color;
            }
            Rows.Clear();

            GameObject window = new GameObject("JALVATOR_Info", typeof(RectTransform));
            s_window = (RectTransform)window.transform;
            s_window.SetParent(root, false);
            s_window.pivot = s_window.anchorMin = s_window.anchorMax = new Vector2(0f, 1f);

            Image background = window.AddComponent<Image>();
            background.raycastTarget = true;
            // Copies the look of a supplied Image so the panel matches it; without one, a
            // translucent black background is used.
            if (style != null)
            {
                background.sprite = style.sprite;
                background.type = style.type;
                background.material = style.material;
                background.pixelsPerUnitMultiplier = style.pixelsPerUnitMultiplier;
                background.color = style.color;
            }
            else
            {
                background.color = new Color(0f, 0f, 0f, 0.35f);
            }

            GameObject viewport = new GameObject("Viewport", typeof(RectTransform));
            s_viewport = (RectTransform)viewport.transform;
            s_viewport.SetParent(s_window, false);
            s_viewport.anchorMin = Vector2.zero;
            s_viewport.anchorMax = Vector2.one;
            // The right inset reserves room for the scrollbar: Pad + BarWidth + 2 = 16 units, so
            // the text never runs under the bar.
            s_viewport.offsetMin = new Vector2(Pad, 4f);
            s_viewport.offsetMax = new Vector2(-(Pad + BarWidth + 2f), -4f);
            viewport.AddComponent<RectMask2D>();

            GameObject content = new GameObject("Content", typeof(RectTransform));
            s_content = (RectTransform)content.transform;
            s_content.SetParent(s_viewport, false);
            // Content stretches across the viewport's width and grows downward from the top; Draw
            // sets its height.
            s_content.anchorMin = new Vector2(0f, 1f);
            s_content.anchorMax = new Vector2(1f, 1f);
            s_content.pivot = new Vector2(0.5f, 1f);
            s_content.sizeDelta = Vector2.zero;

            s_scroll = window.AddComponent<ScrollRect>();
            s_scroll.viewport = s_viewport;
            s_scroll.content = s_content;
            s_scroll.horizontal = false;
            s_scroll.vertical = true;
            s_scroll.movementType = ScrollRect.MovementType.Clamped;
            s_scroll.scrollSensitivity = 484f;
            s_scroll.inertia = false;
            s_scroll.verticalScrollbar = Bar(window.transform);
            s_scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // Starts hidden; Show activates it.
            window.SetActive(false);
        }

        /// <summary>
        /// Creates a vertical scrollbar pinned to the right edge of the parent, BarWidth wide and 8
        /// units shorter than the parent, inset 4 from the right. The handle fills the track, and
        /// the Scrollbar sizes it. Bottom-to-top direction matches the vertical ScrollRect, where a
        /// normalized position of 1 is the top.
        /// </summary>
        private static Scrollbar Bar(Transform parent)
        {
            GameObject go = new GameObject("Scrollbar", typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(1f, 0f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(BarWidth, -8f);
            rect.anchoredPosition = new Vector2(-4f, 0f);

            Image track = go.AddComponent<Image>();
            track.color = new Color(0f, 0f, 0f, 0.35f);

            GameObject handle = new GameObject("Handle", typeof(RectTransform));
            RectTransform grip = (RectTransform)handle.transform;
            grip.SetParent(rect, false);
            grip.anchorMin = Vector2.zero;
            grip.anchorMax = Vector2.one;
            grip.offsetMin = grip.offsetMax = Vector2.zero;
            Image grab = handle.AddComponent<Image>();
            grab.color = new Color(0.85f, 0.6f, 0.2f, 0.85f);

            Scrollbar bar = go.AddComponent<Scrollbar>();
            bar.handleRect = grip;
            bar.targetGraphic = grab;
            bar.direction = Scrollbar.Direction.BottomToTop;
            return bar;
        }

        /// <summary>
        /// The y coordinate is negated because the window hangs from the parent's top: topLeft (20,
        /// 50) gives anchoredPosition (20, -50), which is 50 units below the top edge.
        /// </summary>
        internal static void Place(Vector2 topLeft, Vector2 size)
        {
            if (s_window == null)
            {
                return;
            }
            s_window.anchoredPosition = new Vector2(topLeft.x, -topLeft.y);
            s_window.sizeDelta = size;
        }

        /// <summary>
        /// Does nothing when the state is already the requested one. On showing, s_next is reset so
        /// the next Tick refreshes at once, and the view jumps back to the top.
        /// </summary>
        internal static void Show(bool show)
        {
            if (s_window == null || s_window.gameObject.activeSelf == show)
            {
                return;
            }
            s_window.gameObject.SetActive(show);
            if (show)
            {
                s_next = 0f;
                s_scroll.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// Rows is cleared because the row objects were children of the destroyed window.
        /// </summary>
        internal static void Destroy()
        {
            if (s_window != null)
            {
                UnityEngine.Object.Destroy(s_window.gameObject);
            }
            s_window = null;
            Rows.Clear();
        }

        // Wheel paging; only while the readout shows.
        internal static void Scroll(float pages)
        {
            if (s_window == null || !s_window.gameObject.activeInHierarchy)
            {
                return;
            }
            float hidden = s_content.rect.height - s_viewport.rect.height;
            if (hidden > 1f)
            {
                s_scroll.verticalNormalizedPosition = Mathf.Clamp01(s_scroll.verticalNormalizedPosition + pages * s_viewport.rect.height * 0.5f / hidden);
            }
        }

        /// <summary>
        /// Throttled with unscaled time, so refreshes keep their pace when the game's time scale
        /// changes. The entries are rebuilt from scratch each time and then drawn.
        /// </summary>
        internal static void Tick(Player player)
        {
            if (s_window == null || !s_window.gameObject.activeInHierarchy || player == null || Time.unscaledTime < s_next)
            {
                return;
            }
            s_next = Time.unscaledTime + Interval;

            Entries.Clear();
            Collect(player);
            Draw();
        }

        /// <summary>
        /// Appends sections in a fixed order: vitals, attack, defense, gear, resistances, food and
        /// effects. Eitr lines appear only when max eitr is above zero, attack only with a current
        /// weapon, and the food, gear and effects sections only when they produce lines.
        /// </summary>
        private static void Collect(Player player)
        {
            Header("$jalvator_es_info_vitals");
            Line("$se_health", string.Format("{0} / {1}", Mathf.CeilToInt(player.GetHealth()), Mathf.CeilToInt(player.GetMaxHealth())));
            Line("$se_stamina", string.Format("{0} / {1}", Mathf.CeilToInt(player.GetStamina()), Mathf.CeilToInt(player.GetMaxStamina())));
            float maxEitr = player.GetMaxEitr();
            if (maxEitr > 0f)
            {
                Line("$se_eitr", string.Format("{0} / {1}", Mathf.CeilToInt(player.GetEitr()), Mathf.CeilToInt(maxEitr)));
            }

            // Health regen is the sum of every eaten food's regen, scaled by status-effect
            // modifiers, and shown per 10 seconds.
            float healthRegen = 0f;
            foreach (Player.Food food in player.GetFoods())
            {
                healthRegen += food.m_item.m_shared.m_foodRegen;
            }
            float healthMod = 1f;
            player.GetSEMan().ModifyHealthRegen(ref healthMod);
            Line("$se_healthregen", "+" + Number(healthRegen * healthMod) + "/10s");

            float staminaMod = 1f;
            player.GetSEMan().ModifyStaminaRegen(ref staminaMod);
            // The stamina range runs from base regen up to regen with the full time multiplier.
            // For example, base 6, multiplier 1 and modifiers 1 give "6–12".
            float staminaLow = player.m_staminaRegen * staminaMod * Game.m_staminaRegenRate;
            float staminaHigh = player.m_staminaRegen * (1f + player.m_staminaRegenTimeMultiplier) * staminaMod * Game.m_staminaRegenRate;
            Line("$se_staminaregen", Range(staminaLow, staminaHigh) + "/s");

            if (maxEitr > 0f)
            {
                float eitrMod = 1f;
                player.GetSEMan().ModifyEitrRegen(ref eitrMod);
                // Equipment eitr regen is added to the status-effect multiplier, not multiplied
                // into it. The upper bound is twice the lower one.
                eitrMod += player.GetEquipmentEitrRegenModifier();
                Line("$se_eitrregen", Range(player.m_eiterRegen * eitrMod, 2f * player.m_eiterRegen * eitrMod) + "/s");
            }

            Line("$item_weight", string.Format("{0} / {1}", Mathf.RoundToInt(player.GetInventory().GetTotalWeight()), Mathf.RoundToInt(player.GetMaxCarryWeight())));
            Line("$jalvator_es_info_comfort", player.GetComfortLevel().ToString());

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon != null)
            {
                Header("$jalvator_es_info_attack");
                Skills.SkillType skill = weapon.m_shared.m_skillType;
                // The weapon name is shown only when it is a localization key starting with "$". A
                // star and quality level are added only for items whose max quality is above 1.
                if (weapon.m_shared.m_name.StartsWith("$", StringComparison.Ordinal))
                {
                    Line(weapon.m_shared.m_name, weapon.m_shared.m_maxQuality > 1 ? "★" + weapon.m_quality : "");
                }
                // The skill label is built from the enum name as a localization key. When the
                // localized text starts with "[", the raw enum name is shown instead.
                string skillLabel = Localization.instance.Localize("$skill_" + skill.ToString().ToLowerInvariant());
                if (skillLabel.StartsWith("[", StringComparison.Ordinal))
                {
                    skillLabel = skill.ToString();
                }
                Line(skillLabel, Mathf.FloorToInt(player.GetSkillLevel(skill)).ToString(), raw: true);
                // The localized damage tooltip is split into lines, and each "label: value" pair
                // becomes a row. Lines without ": ", or starting with it, are skipped. raw is set
                // because the text is already localized.
                string[] tooltip = Localization.instance.Localize(weapon.GetDamage().GetTooltipString(skill)).Split('\n');
                foreach (string row in tooltip)
                {
                    int colon = row.IndexOf(": ", StringComparison.Ordinal);
                    if (colon > 0)
                    {
                        Line(row.Substring(0, colon), row.Substring(colon + 2).Trim(), raw: true);
                    }
                }
                if (weapon.m_shared.m_attackForce > 0f)
                {
                    Line("$item_knockback", Number(weapon.m_shared.m_attackForce));
                }
                if (weapon.m_shared.m_backstabBonus > 1f)
                {
                    Line("$item_backstab", Number(weapon.m_shared.m_backstabBonus) + "x");
                }
            }

            Header("$jalvator_es_info_defense");
            Line("$item_armor", Number(player.GetBodyArmor()));
            ItemDrop.ItemData blocker = player.GetCurrentBlocker();
            if (blocker != null)
            {
                Line("$item_blockarmor", Number(blocker.GetBlockPower(player.GetSkillFactor(Skills.SkillType.Blocking))));
                Line("$item_blockforce", Number(blocker.GetDeflectionForce()));
                if (blocker.m_shared.m_timedBlockBonus > 1f)
                {
                    Line("$item_parrybonus", Number(blocker.m_shared.m_timedBlockBonus) + "x");
                }
            }
            // Remembers where gear lines start, so a header can be inserted before them only if at
            // least one modifier is non-zero.
            int rollFrom = Entries.Count;
            string[] mod = Player.s_equipmentModifierTooltips;
            for (int i = 0; mod != null && i < mod.Length; i++)
            {
                float value = player.GetEquipmentModifierPlusSE(i);
                if (Mathf.Abs(value) < 0.0001f)
                {
                    continue;
                }
                string text;
                // Indices 10 and above are shown as plain numbers. Lower indices are fractions
                // shown as signed percentages, so 0.15 becomes "+15%" and -0.05 becomes "-5%";
                // only these get a good or bad colour.
                if (i >= 10)
                {
                    text = Number(value);
                }
                else
                {
                    float pct = value * 100f;
                    text = pct.ToString("+0;-0") + "%";
                }
                Line(mod[i], text, i < 10 ? IsGoodModifier(mod[i], value) ? Good : Bad : ValueColor);
            }
            if (Entries.Count > rollFrom)
            {
                // Entries.Insert bypasses Header, so the label is localized here.
                Entries.Insert(rollFrom, new Entry { Header = true, Label = Localization.instance.Localize("$jalvator_es_info_gear") });
            }

            Header("$jalvator_es_info_resist");
            // Every damage type gets a line, and Resist chooses the wording and colour.
            HitData.DamageModifiers mods = player.GetDamageModifiers((WeakSpot)null);
            Resist("$inventory_blunt", mods.m_blunt);
            Resist("$inventory_slash", mods.m_slash);
            Resist("$inventory_pierce", mods.m_pierce);
            Resist("$inventory_fire", mods.m_fire);
            Resist("$inventory_frost", mods.m_frost);
            Resist("$inventory_lightning", mods.m_lightning);
            Resist("$inventory_poison", mods.m_poison);
            Resist("$inventory_spirit", mods.m_spirit);

            List<Player.Food> foods = player.GetFoods();
            if (foods.Count > 0)
            {
                Header("$jalvator_es_info_food");
                foreach (Player.Food food in foods)
                {
                    // Rich-text tags colour the health, stamina and optional eitr boosts. The
                    // remaining food time follows as a clock.
                    string boost = string.Format("<color=#ff8080>{0}</color>  <color=#ffff80>{1}</color>", Mathf.CeilToInt(food.m_health), Mathf.CeilToInt(food.m_stamina));
                    if (food.m_eitr > 0f)
                    {
                        boost += string.Format("  <color=#9999ff>{0}</color>", Mathf.CeilToInt(food.m_eitr));
                    }
                    Line(food.m_item.m_shared.m_name, boost + "   " + Clock(food.m_time));
                }
            }

            // Same pattern as gear: the effects header is inserted afterwards only if an effect or
            // guardian power line was added.
            int from = Entries.Count;
            foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects())
            {
                if (effect == null || string.IsNullOrEmpty(effect.m_name))
                {
                    continue;
                }
                // Only effects with a positive time-to-live show a countdown. Others, and expired
                // ones with a non-positive remainder, get an empty value.
                float remaining = effect.m_ttl > 0f ? effect.m_ttl - effect.m_time : -1f;
                Line(effect.m_name, remaining > 0f ? Clock(remaining) : "");
            }
            // The guardian power is looked up by hash, and only when a power name is set and the
            // object database exists. It shows its cooldown clock, or the localized ready text in
            // the good colour when the cooldown is zero or less.
            StatusEffect power = string.IsNullOrEmpty(player.m_guardianPower) || ObjectDB.instance == null ? null : ObjectDB.instance.GetStatusEffect(player.m_guardianPowerHash);
            if (power != null)
            {
                Line(power.m_name, player.m_guardianPowerCooldown > 0f ? Clock(player.m_guardianPowerCooldown) : Localization.instance.Localize("$hud_ready"), player.m_guardianPowerCooldown > 0f ? ValueColor : Good);
            }
            if (Entries.Count > from)
            {
                Entries.Insert(from, new Entry { Header = true, Label = Localization.instance.Localize("$jalvator_es_info_effects") });
            }
        }

        /// <summary>
        /// Rounds up to whole seconds, with a floor of 0. Under an hour it is m:ss, so 125 gives
        /// "2:05". From an hour on it is h:mm:ss, so 3725 gives "1:02:05".
        /// </summary>
        private static string Clock(float seconds)
        {
            int total = Mathf.Max(0, Mathf.CeilToInt(seconds));
            return total < 3600 ? string.Format("{0}:{1:00}", total / 60, total % 60) : string.Format("{0}:{1:00}:{2:00}", total / 3600, (total / 60) % 60, total % 60);
        }

        /// <summary>
        /// For the movement and heat keys a positive value is good; for every other key a negative
        /// value is good. For example, -0.1 on another key is coloured Good.
        /// </summary>
        private static bool IsGoodModifier(string key, float value)
        {
            bool positiveGood = key == "$item_movement_modifier" || key == "$item_heat_modifier";
            return positiveGood ? value > 0f : value < 0f;
        }

        /// <summary>
        /// Ignore is shown the same as Immune. A modifier value not listed here adds no line.
        /// </summary>
        private static void Resist(string key, HitData.DamageModifier modifier)
        {
            switch (modifier)
            {
                case HitData.DamageModifier.Normal:
                    Line(key, Localization.instance.Localize("$jalvator_es_info_normal"), Plain);
                    break;
                case HitData.DamageModifier.Resistant:
                    Line(key, Localization.instance.Localize("$inventory_resistant"), Good);
                    break;
                case HitData.DamageModifier.VeryResistant:
                    Line(key, Localization.instance.Localize("$inventory_veryresistant"), Good);
                    break;
                case HitData.DamageModifier.Immune:
                case HitData.DamageModifier.Ignore:
                    Line(key, Localization.instance.Localize("$inventory_immune"), Immune);
                    break;
                case HitData.DamageModifier.SlightlyWeak:
                    Line(key, Localization.instance.Localize("$inventory_slightlyweak"), Bad);
                    break;
                case HitData.DamageModifier.Weak:
                    Line(key, Localization.instance.Localize("$inventory_weak"), Bad);
                    break;
                case HitData.DamageModifier.VeryWeak:
                    Line(key, Localization.instance.Localize("$inventory_veryweak"), Bad);
                    break;
                case HitData.DamageModifier.SlightlyResistant:
                    Line(key, Localization.instance.Localize("$inventory_slightlyresistant"), Good);
                    break;
            }
        }

        /// <summary>
        /// Values within 0.05 of a whole number print without decimals, so 3.02 gives "3". Other
        /// values get one decimal, so 3.26 gives "3.3".
        /// </summary>
        private static string Number(float value)
        {
            return value.ToString(Mathf.Abs(value - Mathf.Round(value)) < 0.05f ? "0" : "0.#");
        }

        /// <summary>
        /// Collapses to one number when the ends are within 0.05, so 4 and 4.01 give "4".
        /// </summary>
        private static string Range(float low, float high)
        {
            return Mathf.Abs(high - low) < 0.05f ? Number(low) : Number(low) + "–" + Number(high);
        }

        private static void Header(string key)
        {
            Entries.Add(new Entry { Header = true, Label = Localization.instance.Localize(key) });
        }

        /// <summary>
        /// Labels are localized unless raw is set for text that is already localized. The value
        /// colour defaults to ValueColor.
        /// </summary>
        private static void Line(string label, string value, Color? color = null, bool raw = false)
        {
            Entries.Add(new Entry { Label = raw ? label : Localization.instance.Localize(label), Value = value, Color = color ?? ValueColor });
        }

        /// <summary>
        /// Lays entries out top to bottom from y = 0, creating rows only when the pool is short.
        /// Every header except the first gets 4 extra units above it. The running y becomes the
        /// content height.
        /// </summary>
        private static void Draw()
        {
            float y = 0f;
            float width = s_viewport.rect.width;
            for (int i = 0; i < Entries.Count; i++)
            {
                Entry entry = Entries[i];
                Row row = i < Rows.Count ? Rows[i] : NewRow();
                if (!row.Go.activeSelf)
                {
                    row.Go.SetActive(true);
                }
                if (entry.Header && i > 0)
                {
                    y += 4f;
                }
                float height = entry.Header ? HeaderHeight : RowHeight;
                RectTransform rect = (RectTransform)row.Go.transform;
                rect.anchoredPosition = new Vector2(0f, -y);
                rect.sizeDelta = new Vector2(width, height);

                Set(row.Label, entry.Label);
                float labelSize = entry.Header ? HeaderSize : TextSize;
                // Labels auto-size between LabelSizeMin and this maximum, so headers may grow up
                // to HeaderSize while long labels shrink.
                if (row.Label.fontSizeMax != labelSize)
                {
                    row.Label.fontSizeMax = labelSize;
                }
                row.Label.color = entry.Header ? s_headerColor : LabelColor;
                row.Label.alignment = entry.Header ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.Left;
                Set(row.Value, entry.Header ? "" : entry.Value);
                row.Value.color = entry.Color;
                // The value width is its preferred text width plus 2, capped at 60% of the row.
                // The short-circuit on Header keeps a header's null Value from being read. For
                // example, a row width of 300 and a preferred width of 50 give 52: the value
                // starts at x = 248, and the label ends 60 units from the right.
                float valueWidth = entry.Header || entry.Value.Length == 0 ? 0f : Mathf.Min(row.Value.GetPreferredValues(entry.Value).x + 2f, width * 0.6f);
                row.Value.rectTransform.offsetMin = new Vector2(width - valueWidth, 0f);
                row.Label.rectTransform.offsetMax = new Vector2(-(valueWidth > 0f ? valueWidth + 8f : 0f), 0f);

                y += height;
            }
            // Surplus rows from an earlier, longer refresh are hidden, not destroyed, so a later
            // refresh can reuse them.
            for (int i = Entries.Count; i < Rows.Count; i++)
            {
                if (Rows[i].Go.activeSelf)
                {
                    Rows[i].Go.SetActive(false);
                }
            }

            // The content is resized only on a real change, so the ScrollRect isn't re-laid out
            // every refresh.
            if (Mathf.Abs(s_content.sizeDelta.y - y) > 0.5f)
            {
                s_content.sizeDelta = new Vector2(0f, y);
            }
        }

        /// <summary>
        /// Skips the assignment when the text is unchanged, so identical refreshes don't trigger
        /// text rebuilds.
        /// </summary>
        private static void Set(TMP_Text text, string value)
        {
            if (text.text != value)
            {
                text.text = value;
            }
        }

        /// <summary>
        /// New rows hang from the content's top-left corner and are appended to the pool; Draw sets
        /// their position and size. Only the label auto-sizes, and the value keeps the fixed
        /// TextSize.
        /// </summary>
        private static Row NewRow()
        {
            Row row = new Row();
            row.Go = new GameObject("Row", typeof(RectTransform));
            RectTransform rect = (RectTransform)row.Go.transform;
            rect.SetParent(s_content, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            row.Label = Text(rect, "Label", TextAlignmentOptions.Left);
            row.Label.enableAutoSizing = true;
            row.Label.fontSizeMin = LabelSizeMin;
            row.Label.fontSizeMax = TextSize;
            row.Value = Text(rect, "Value", TextAlignmentOptions.Right);
            Rows.Add(row);
            return row;
        }

        /// <summary>
        /// Clones the template text into the row and forces it active. It stretches over the whole
        /// row with no raycasts, rich text on, no wrapping and an ellipsis on overflow; Draw then
        /// trims each side through its offsets.
        /// </summary>
        private static TMP_Text Text(RectTransform parent, string name, TextAlignmentOptions alignment)
        {
            TMP_Text text = UnityEngine.Object.Instantiate(s_template, parent, false);
            text.name = name;
            text.gameObject.SetActive(true);
            text.raycastTarget = false;
            text.enableAutoSizing = false;
            text.fontSize = TextSize;
            text.richText = true;
            text.alignment = alignment;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            RectTransform rect = text.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return text;
        }
    }
}
