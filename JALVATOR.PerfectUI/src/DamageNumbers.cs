/*
 * Harmony patches on the game's damage text that keep each number above the character it landed on
 * and colour damage from status effects and surroundings by element. While a status effect updates
 * or an environmental hit is applied, ShowText is replaced by a routed RPC whose packet carries a
 * marker, a kind and an element after the game's own fields. The receive prefix reads these into
 * static fields, which the AddInworldText postfix uses to colour the new text and bind it to the
 * character at its position. Every UpdateWorldTexts pass, bound texts are moved over their owner,
 * hidden off screen, lifted clear of the character's bars and stacked so they don't overlap. Any
 * exception sets _failed, and from then on Send, Add and Layout return early and leave the game's
 * behaviour in place.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI
{
    // Damage numbers are shown above the character they belong to, and only while that character is visible on screen.
    internal static class DamageNumbers
    {
        private const float Reach = 1f;
        /// <summary>
        /// Pixels above the owner's top point, multiplied by the text's scale.
        /// </summary>
        private const float Lift = 14f;
        /// <summary>
        /// Pixels a number climbs per unit of its timer, so it drifts upward as the timer grows.
        /// </summary>
        private const float Rise = 45f;
        /// <summary>
        /// Smallest vertical space between two stacked numbers, also added to the height in
        /// Overlap.
        /// </summary>
        private const float Gap = 2f;
        /// <summary>
        /// Horizontal offset in pixels: heals go this far left of the anchor and effect numbers
        /// this far right, while hits stay centred.
        /// </summary>
        private const float Column = 56f;

        /// <summary>
        /// Binds each on-screen text to the character it belongs to. Entries are dropped once their
        /// gui is destroyed, and all are cleared on Reset, on failure or when the option is turned
        /// off.
        /// </summary>
        private static readonly Dictionary<DamageText.WorldTextInstance, Bound> Bounds = new Dictionary<DamageText.WorldTextInstance, Bound>();
        /// <summary>
        /// Reused by Place on every pass so that each frame doesn't allocate a new list.
        /// </summary>
        private static readonly List<Item> Items = new List<Item>();
        private const int Marker = 0x43444D47; // "CDMG", the tag appended to the game's damage text packet.

        /// <summary>
        /// Counts status effect updates now on the stack; above zero, any damage applied counts as
        /// an effect hit.
        /// </summary>
        private static int _effectDepth;
        /// <summary>
        /// Set by the ApplyDamage prefix for the length of that call and read by Send.
        /// </summary>
        private static bool _applyingEffect;
        private static Element _applyingElement;
        /// <summary>
        /// Element read from the incoming packet, valid only while RPC_DamageText runs.
        /// </summary>
        private static Element _incomingElement;
        // The kind read from the incoming packet, used by AddInworldText while the RPC is being handled.
        private static Kind _incoming = Kind.Hit;
        /// <summary>
        /// Once set it is never cleared here, so the mod stays out of the way until it is reloaded.
        /// </summary>
        private static bool _failed;

        /// <summary>
        /// A measured text box. Left and Below are the distances from Pos to the box's left and
        /// bottom edges, so the box spans Pos.x-Left to Pos.x-Left+Width.
        /// </summary>
        private struct Item
        {
            internal DamageText.WorldTextInstance Text;
            internal Vector3 Pos;
            internal float Left, Width, Below, Height;
        }

        /// <summary>
        /// Sent over the network as its int value, so the order of members must match on every
        /// client that reads it.
        /// </summary>
        internal enum Element { None, Fire, Frost, Poison, Lightning, Spirit, Water, Smoke, Lava }

        /// <summary>
        /// None and any unlisted value fall back to white, but Add only calls this for a set
        /// element.
        /// </summary>
        private static Color ColorOf(Element e) => e switch
        {
            Element.Fire => new Color(0.78f, 0.10f, 0.06f),
            Element.Lava => new Color(1f, 0.47f, 0.10f),
            Element.Frost => new Color(0.50f, 0.82f, 1f),
            Element.Water => new Color(0.30f, 0.55f, 1f),
            Element.Poison => new Color(0.16f, 0.52f, 0.10f),
            Element.Lightning => new Color(0.78f, 0.62f, 1f),
            Element.Spirit => new Color(0.82f, 1f, 0.96f),
            Element.Smoke => new Color(0.66f, 0.66f, 0.66f),
            _ => Color.white,
        };

        // The element of a hit: by its hit type where that says it, otherwise by the largest elemental damage it deals.
        private static Element ElementOf(HitData hit)
        {
            // A null hit gives None, so the text keeps the game's colour.
            if (hit == null) return Element.None;
            switch (hit.m_hitType)
            {
                case HitData.HitType.Burning: return Element.Fire;
                case HitData.HitType.Freezing: return Element.Frost;
                case HitData.HitType.Poisoned: return Element.Poison;
                case HitData.HitType.Drowning:
                case HitData.HitType.Water:
                    return Element.Water;
                case HitData.HitType.Smoke: return Element.Smoke;
                case HitData.HitType.CinderFire:
                case HitData.HitType.AshlandsOcean:
                case HitData.HitType.Lava:
                    return Element.Lava;
                default:
                    {
                        HitData.DamageTypes d = hit.m_damage;
                        // Strict comparison means ties go to the first type checked. With fire 10
                        // and frost 10 the result is Fire, and when every elemental damage is zero
                        // it stays None.
                        Element best = Element.None; float most = 0f;
                        void Take(float v, Element e) { if (v > most) { most = v; best = e; } }
                        Take(d.m_fire, Element.Fire); Take(d.m_frost, Element.Frost); Take(d.m_poison, Element.Poison);
                        Take(d.m_lightning, Element.Lightning); Take(d.m_spirit, Element.Spirit);
                        return best;
                    }
            }
        }

        // Hit types that come from status effects or the environment rather than from an attack.
        private static bool EffectHitType(HitData.HitType type) => type switch
        {
            HitData.HitType.Drowning or HitData.HitType.Burning or HitData.HitType.Freezing or
            HitData.HitType.Poisoned or HitData.HitType.Water or HitData.HitType.Smoke or
            HitData.HitType.CinderFire or HitData.HitType.AshlandsOcean or HitData.HitType.Lava => true,
            _ => false,
        };

        /// <summary>
        /// Anchor holds the last known top point, so a number stays where its owner was once that
        /// owner dies or is destroyed.
        /// </summary>
        private sealed class Bound
        {
            internal Character Owner;
            internal Vector3 Anchor;
            internal Kind Kind;
        }
        /// <summary>
        /// Decides the column in Place: Heal goes left, Effect goes right, Hit stays centred.
        /// </summary>
        internal enum Kind { Hit, Heal, Effect }

        /// <summary>
        /// No target is given in the attribute, so Harmony patches every method yielded by
        /// TargetMethods.
        /// </summary>
        [HarmonyPatch]
        private static class InEffect
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // DeclaredMethod finds only an override declared on that exact type, and a null
                // result is skipped. A subclass override that calls its base raises the depth
                // twice, which the counter allows for.
                foreach (Type type in new[] { typeof(SE_Stats), typeof(SE_Burning), typeof(SE_Poison), typeof(SE_Smoke), typeof(SE_Wet) })
                {
                    MethodInfo method = AccessTools.DeclaredMethod(type, nameof(SE_Stats.UpdateStatusEffect));
                    if (method != null) yield return method;
                }
            }

            /// <summary>
            /// A counter rather than a flag, so the end of a nested call doesn't clear the mark
            /// while an outer one is still running.
            /// </summary>
            private static void Prefix() => _effectDepth++;
            // A finalizer runs however the method exits, so the depth is never left raised.
            private static void Finalizer() => _effectDepth = Math.Max(0, _effectDepth - 1);
        }

        // The living character whose (slightly expanded) collider bounds contain the point, closest to its centre.
        private static Character OwnerAt(Vector3 pos)
        {
            // Returns null when no collider box holds the point, and on equal distances the first
            // character found wins.
            Character best = null; float bestDist = float.MaxValue;
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == null || other.IsDead() || other.m_collider == null) continue;
                Bounds b = other.m_collider.bounds;
                // The box grows by two units in each axis, so a point just off the collider still
                // matches its character.
                b.Expand(2f);
                if (!b.Contains(pos)) continue;
                float d = (b.center - pos).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = other; }
            }
            return best;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class Apply
        {
            /// <summary>
            /// Saves the enclosing call's values so that a nested ApplyDamage can't leave them
            /// changed.
            /// </summary>
            private static void Prefix(HitData hit, out (bool, Element) __state)
            {
                __state = (_applyingEffect, _applyingElement);
                _applyingEffect = _effectDepth > 0 || (hit != null && EffectHitType(hit.m_hitType));
                // Ordinary hits stay None, so only effect hits are ever coloured.
                _applyingElement = _applyingEffect ? ElementOf(hit) : Element.None;
            }

            // Restores the state of an enclosing call, also when the method throws.
            private static void Finalizer((bool restore, Element element) __state)
            {
                _applyingEffect = __state.restore; _applyingElement = __state.element;
            }
        }

        [HarmonyPatch(typeof(DamageText), nameof(DamageText.ShowText),
            new[] { typeof(DamageText.TextType), typeof(Vector3), typeof(string), typeof(bool) })]
        private static class Send
        {
            // Returning false skips the game's ShowText. The text then appears when RPC_DamageText
            // handles this packet and Receive reads the added fields.
            private static bool Prefix(DamageText.TextType type, Vector3 pos, string text, bool player)
            {
                // Ordinary hits, a disabled option, a failure or a missing RPC instance all fall
                // through to the game's own path.
                if (!_applyingEffect || _failed || !ModConfig.DamageNumbersFollow.Value || ZRoutedRpc.instance == null)
                    return true;

                ZPackage pkg = new ZPackage();
                // These must be written in the same order Receive reads them: int, Vector3,
                // string, bool.
                pkg.Write((int)type); pkg.Write(pos); pkg.Write(text); pkg.Write(player);
                // Appended after the game's own fields, so clients without the mod read the packet unchanged.
                pkg.Write(Marker); pkg.Write((int)Kind.Effect); pkg.Write((int)_applyingElement);
                ZRoutedRpc.instance.InvokeRoutedRPC(0, "RPC_DamageText", pkg);
                return false;
            }
        }

        [HarmonyPatch(typeof(DamageText), nameof(DamageText.RPC_DamageText))]
        private static class Receive
        {
            /// <summary>
            /// Reads ahead of the game's handler and then puts the read position back, so the
            /// handler still reads the packet from its start.
            /// </summary>
            private static void Prefix(ZPackage pkg)
            {
                // The defaults are set first, so a packet without the marker, such as one from an
                // unmodded sender, counts as a plain hit.
                _incoming = Kind.Hit;
                _incomingElement = Element.None;
                if (pkg == null) return;
                int at = pkg.GetPos();
                try
                {
                    pkg.ReadInt(); pkg.ReadVector3(); pkg.ReadString(); pkg.ReadBool();
                    // Eight bytes cover the marker and the kind, four bytes each. The element
                    // needs four more bytes, and without them it stays None.
                    if (pkg.Size() - pkg.GetPos() >= 8 && pkg.ReadInt() == Marker)
                    {
                        _incoming = (Kind)pkg.ReadInt();
                        if (pkg.Size() - pkg.GetPos() >= 4) _incomingElement = (Element)pkg.ReadInt();
                    }
                }
                catch (Exception) { _incoming = Kind.Hit; }
                finally { pkg.SetPos(at); }
            }
            /// <summary>
            /// Clears the values after the handler, so texts added outside an RPC never take a
            /// stale kind or element.
            /// </summary>
            private static void Finalizer() { _incoming = Kind.Hit; _incomingElement = Element.None; }
        }

        [HarmonyPatch(typeof(DamageText), nameof(DamageText.AddInworldText))]
        private static class Add
        {
            /// <summary>
            /// The count before the call tells Postfix whether the game really added a text; if the
            /// count didn't grow, nothing is done.
            /// </summary>
            private static void Prefix(DamageText __instance, out int __state) => __state = __instance.m_worldTexts.Count;
            private static void Postfix(DamageText __instance, DamageText.TextType type, Vector3 pos, int __state)
            {
                if (_failed || !ModConfig.DamageNumbersFollow.Value || __instance.m_worldTexts.Count <= __state) return;
                try
                {
                    // Takes the newest text to be the one appended at the end of the list.
                    DamageText.WorldTextInstance text = __instance.m_worldTexts[__instance.m_worldTexts.Count - 1];
                    // Heals keep the game's own colour even when they came from an effect.
                    if (_incoming == Kind.Effect && _incomingElement != Element.None && type != DamageText.TextType.Heal &&
                        text.m_textField != null)
                        text.m_textField.color = ColorOf(_incomingElement);

                    // Without an owner the text stays unbound and keeps the game's position,
                    // though it still takes part in stacking.
                    Character owner = OwnerAt(pos);
                    if (owner == null) return;

                    Kind kind = type == DamageText.TextType.Heal ? Kind.Heal
                        : _incoming == Kind.Effect ? Kind.Effect : Kind.Hit;
                    Bounds[text] = new Bound { Owner = owner, Anchor = owner.GetTopPoint(), Kind = kind };
                }
                catch (Exception e) { Fail(e); }
            }
        }

        [HarmonyPatch(typeof(DamageText), nameof(DamageText.UpdateWorldTexts))]
        private static class Layout
        {
            /// <summary>
            /// Turning the option off drops every binding, so turning it on again starts with no
            /// stale owners.
            /// </summary>
            private static void Postfix(DamageText __instance)
            {
                if (_failed) return;
                if (!ModConfig.DamageNumbersFollow.Value)
                {
                    if (Bounds.Count > 0) Bounds.Clear();
                    return;
                }
                try { Place(__instance); }
                catch (Exception e) { Fail(e); }
            }
        }

        /// <summary>
        /// Only clears the bindings; a failure set earlier stays in effect.
        /// </summary>
        internal static void Reset() => Bounds.Clear();

        /// <summary>
        /// Send, Add and Layout check the flag first, so this normally logs once and then hands
        /// everything back to the game.
        /// </summary>
        private static void Fail(Exception e)
        {
            _failed = true;
            Bounds.Clear();
            PerfectUIPlugin.Log.LogWarning($"Damage numbers over their character failed, the game's way from now on: {e.Message}");
        }

        // A field so the corners array is not allocated every frame.
        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// Collected apart from Bounds because a Dictionary can't be changed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<DamageText.WorldTextInstance> _gone = new List<DamageText.WorldTextInstance>();

        /// <summary>
        /// Runs after the game's update. It refreshes each bound text's anchor, shows or hides it,
        /// offsets and lifts it, measures everything that is visible, then stacks the results.
        /// </summary>
        private static void Place(DamageText damage)
        {
            Camera camera = Utils.GetMainCamera();
            if (camera == null) return;

            // Drop entries for numbers the game has already destroyed.
            _gone.Clear();
            foreach (KeyValuePair<DamageText.WorldTextInstance, Bound> kv in Bounds)
                if (kv.Key.m_gui == null) _gone.Add(kv.Key);
            foreach (DamageText.WorldTextInstance gone in _gone) Bounds.Remove(gone);

            Items.Clear();
            foreach (DamageText.WorldTextInstance t in damage.m_worldTexts)
            {
                if (t.m_gui == null) continue;
                Transform tr = t.m_gui.transform;

                if (Bounds.TryGetValue(t, out Bound b))
                {
                    // A dead or destroyed owner leaves the anchor frozen at its last top point.
                    if (b.Owner != null && !b.Owner.IsDead()) b.Anchor = b.Owner.GetTopPoint();
                    Vector3 p = Utils.WorldToScreenPointScaled(camera, b.Anchor);
                    // A z above zero means the point is in front of the camera. The SetActive
                    // below also shows a hidden number again once its owner comes back on screen.
                    bool visible = p.z > 0f && p.x >= 0f && p.x <= Screen.width && p.y >= 0f && p.y <= Screen.height;
                    if (t.m_gui.activeSelf != visible) t.m_gui.SetActive(visible);
                    if (!visible) continue;

                    // The scale converts the pixel constants to the text's size, and a zero or
                    // negative scale counts as 1.
                    float s = tr.lossyScale.y > 0f ? tr.lossyScale.y : 1f;
                    p.y += Lift * s;
                    // With s = 1 a heal sits 56 pixels left of the anchor and an effect 56 pixels
                    // right.
                    if (b.Kind == Kind.Heal) p.x -= Column * s;
                    else if (b.Kind == Kind.Effect) p.x += Column * s;

                    Item it = Measure(t, p);
                    // Keep the number above the character's bars.
                    if (BarTop(b.Owner, out float bar))
                    {
                        float clear = bar + 4f * s;
                        // With bar = 300 and s = 1, clear is 304. A number whose bottom edge is at
                        // 290 is pushed up 14 so that its bottom sits at 304.
                        if (it.Pos.y - it.Below < clear) it.Pos.y += clear - (it.Pos.y - it.Below);
                    }
                    // With a timer of 0.5 and s = 1, this lifts the number 22.5 pixels.
                    it.Pos.y += Rise * t.m_timer * s;
                    Items.Add(it);
                }
                else if (t.m_gui.activeSelf)
                {
                    // No owner found: the number stays at the game's own position.
                    Items.Add(Measure(t, tr.position));
                }
            }

            // Nothing visible means there is nothing to stack and no transform to write.
            if (Items.Count == 0) return;

            // Oldest first, so newer numbers are pushed up above them.
            Items.Sort((a, b) => a.Text.m_timer.CompareTo(b.Text.m_timer));
            Placed.Clear();
            for (int i = 0; i < Items.Count; i++)
            {
                Item it = Items[i];
                // Each pass moves the number above every placed box it touches, and the loop
                // repeats because a move can cause a new overlap. After 64 passes the number stays
                // where it is.
                for (int guard = 0; guard < 64; guard++)
                {
                    bool clash = false;
                    foreach (Item p in Placed)
                    {
                        if (!Overlap(it, p)) continue;
                        // With a placed box whose bottom is at 100 and height is 20, top is 122. A
                        // number whose bottom is at 110 moves up 12.
                        float top = p.Pos.y - p.Below + p.Height + Gap;
                        it.Pos.y += top - (it.Pos.y - it.Below);
                        clash = true;
                    }
                    if (!clash) break;
                }
                Placed.Add(it);
                // Unbound texts are also written back here, so they move only when they clash with
                // another number.
                it.Text.m_gui.transform.position = it.Pos;
            }
        }

        // The top of what is shown over a character: the enemy bar's board, otherwise the name and health bar of the game's
        // enemy hud, and the alerted and aware icons.
        private static readonly List<Item> Placed = new List<Item>();
        /// <summary>
        /// Gives false for a null character, the local player, or when nothing is shown over the
        /// character. The enemy bar's board replaces the name and health, while the alerted and
        /// aware icons always count.
        /// </summary>
        private static bool BarTop(Character c, out float top)
        {
            top = float.MinValue;
            if (c == null || c == Player.m_localPlayer) return false;
            if (EnemyBars.TopOf(c, out Vector3 board)) top = board.y;
            if (EnemyHud.instance != null && EnemyHud.instance.m_huds.TryGetValue(c, out EnemyHud.HudData h) && h?.m_gui != null && h.m_gui.activeInHierarchy)
            {
                if (top == float.MinValue)
                {
                    if (h.m_name != null && h.m_name.gameObject.activeInHierarchy && !string.IsNullOrEmpty(h.m_name.text))
                        top = Mathf.Max(top, h.m_name.rectTransform.TransformPoint(h.m_name.textBounds.max).y);
                    if (h.m_healthFast != null) top = Mathf.Max(top, Top(h.m_healthFast.transform as RectTransform));
                }
                if (h.m_alerted != null && h.m_alerted.gameObject.activeInHierarchy) top = Mathf.Max(top, Top(h.m_alerted));
                if (h.m_aware != null && h.m_aware.gameObject.activeInHierarchy) top = Mathf.Max(top, Top(h.m_aware));
            }
            return top > float.MinValue;
        }

        private static float Top(RectTransform rt)
        {
            // Inactive or missing, it gives MinValue, so Mathf.Max in BarTop ignores it.
            if (rt == null || !rt.gameObject.activeInHierarchy) return float.MinValue;
            rt.GetWorldCorners(Corners);
            // Unity returns world corners in the order bottom-left, top-left, top-right,
            // bottom-right, so index 1 is a top corner.
            return Corners[1].y;
        }

        /// <summary>
        /// The text is taken as centred in its rect. With a rect 100 wide, text 80 wide and pivot.x
        /// 0, px is 50 and Left is -10, so the text starts 10 to the right of Pos.
        /// </summary>
        private static Item Measure(DamageText.WorldTextInstance text, Vector3 pos)
        {
            Item item = new Item { Text = text, Pos = pos };
            RectTransform rt = text.m_textField != null ? text.m_textField.rectTransform : text.m_gui.transform as RectTransform;
            Vector3 scale = rt != null ? rt.lossyScale : Vector3.one;

            float w = text.m_textField != null ? text.m_textField.preferredWidth : 40f;
            float h = text.m_textField != null ? text.m_textField.preferredHeight : 20f;
            // The width is capped at the rect's width, since the text never shows wider than its
            // rect.
            if (rt != null && rt.rect.width > 0f) w = Mathf.Min(w, rt.rect.width);
            w *= scale.x;
            h *= scale.y;

            Vector2 pivot = rt != null ? rt.pivot : new Vector2(0.5f, 0.5f);
            float box = (rt != null ? rt.rect.width * scale.x : w);
            float height = (rt != null ? rt.rect.height * scale.y : h);
            float px = (0.5f - pivot.x) * box; // Where the pivot is relative to the centre, in world units.
            float py = (0.5f - pivot.y) * height;

            item.Width = w;
            item.Height = h;
            item.Left = w / 2f - px;
            item.Below = h / 2f - py;
            return item;
        }

        /// <summary>
        /// A plain axis-aligned box test, with Gap added only on the vertical axis so stacked
        /// numbers keep a space between them.
        /// </summary>
        private static bool Overlap(in Item a, in Item b)
        {
            float al = a.Pos.x - a.Left, bl = b.Pos.x - b.Left;
            float ab = a.Pos.y - a.Below, bb = b.Pos.y - b.Below;
            return al < bl + b.Width && bl < al + a.Width && ab < bb + b.Height + Gap && bb < ab + a.Height + Gap;
        }
    }
}
