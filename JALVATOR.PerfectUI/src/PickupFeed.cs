/*
 * Turns the local player's pick-up messages, top-left HUD messages and new-item unlock messages
 * into rows of a list drawn under the top-left message text, in place of the game's own display.
 * Each patch first calls Ensure, which builds the list's root lazily under the message text's
 * parent, with its own sorting canvas and a Mover component. New-item rows and pick-up rows are
 * kept in two lists, newest first; a repeat of a key merges into its row and moves it back to the
 * top, and the oldest row is dropped when a list is full. Each frame, Mover keeps the root under
 * the message text and lays out the new-item rows and then the pick-up rows. It also plays each
 * row's fade-in, countdown bar and wind-up exit, and destroys rows whose time is up. Remove tears
 * the root down and resets the shared state, so the next Ensure builds it again.
 */
using System;
using System.Collections.Generic;
using JALVATOR.PerfectUI.Look;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI
{
    /// <summary>Pick-up and new-item messages as a list under the top-left ones. Each row holds
    /// on the list, then falls away with a small wind-up and speeds off. New-item rows sit on top;
    /// the two kinds have separate hold times.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.ShowPickupMessage))]
    internal static class PickupFeed
    {
        /// <summary>
        /// Ensure looks for this name under the parent, so a root left from an earlier build is
        /// destroyed before a new one is made.
        /// </summary>
        private const string Name = "JALVATOR_PerfectUI_Pickups";
        private const float RowW = 280f;
        private const float RowH = 30f;
        private const float Gap = 2f;
        /// <summary>
        /// Exit tuning: a row leans Nudge pixels right over Wind seconds, then flies off; Wind plus
        /// the 0.34 s fly-off in Lay makes 0.5, which equals Leave.
        /// </summary>
        private const float Nudge = 16f;
        private const float Wind = 0.16f;
        private const float Leave = 0.5f;
        /// <summary>
        /// Entry tuning: the fade starts EnterWait seconds after Born, lasts EnterTime, and slides
        /// in from EnterSlide pixels to the left.
        /// </summary>
        private const float EnterWait = 0.12f;
        private const float EnterTime = 0.18f;
        private const float EnterSlide = 24f;
        private const float NewsW = 320f;
        private const float NewsH = 48f;
        private const float NewsIcon = 38f;
        private const float NewsGap = 6f;
        private static RectTransform _root;
        private static float _below; // how far below the top-left text the list sits
        private const float LineGap = 6f;
        private const float Icon = 24f;
        private static Sprite _shade;
        private static Sprite _timer;
        private static readonly List<Row> Rows = new();
        private static readonly List<Row> News = new();
        /// <summary>
        /// Reused buffer for GetWorldCorners in Follow.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// While true, the next Follow jumps _below straight to its target instead of easing; it is
        /// set again whenever both lists are empty and on Remove.
        /// </summary>
        private static bool _snap = true;

        /// <summary>
        /// Config values are read on every use, so changes apply to rows already on screen.
        /// </summary>
        private static int MaxRows => ModConfig.PickupRows.Value;
        private static int MaxNews => ModConfig.NewItemRows.Value;
        private static float Hold => ModConfig.PickupSeconds.Value;
        private static float NewsHold => ModConfig.NewItemSeconds.Value;

        /// <summary>
        /// Returning false skips the game's own pick-up message. Returning true lets it run when
        /// the list is off, the item has no shared data, the character isn't the local player, the
        /// root can't be built, or adding fails.
        /// </summary>
        private static bool Prefix(Character __instance, ItemDrop.ItemData item, int amount)
        {
            if (!ModConfig.PickupList.Value || item?.m_shared == null || __instance == null ||
                __instance != Player.m_localPlayer) return true;
            try
            {
                if (!Ensure()) return true;
                Add(item, amount);
                return false;
            }
            catch (System.Exception error)
            {
                PerfectUIPlugin.Log.LogError("Pickup list failed: " + error);
                return true;
            }
        }

        /// <summary>
        /// Returns false only when the message HUD or its text isn't there yet, so callers fall
        /// back to the stock message. Both lists are cleared before a rebuild, since their rows
        /// belonged to a root that is gone.
        /// </summary>
        private static bool Ensure()
        {
            if (_root != null) return true;
            Rows.Clear(); News.Clear();
            var parent = MessageHud.instance != null && MessageHud.instance.m_messageText != null
                ? MessageHud.instance.m_messageText.transform.parent : null;
            if (parent == null) return false;
            var stale = parent.Find(Name);
            // DestroyImmediate removes the old root at once, so it never sits beside the new one
            // under the same name.
            if (stale != null) UnityEngine.Object.DestroyImmediate(stale.gameObject);
            _root = Ui.Rect(Name, parent);
            // The message text has no canvas, so the rows sort with their own.
            var origin = InventoryGui.instance != null ? InventoryGui.instance.GetComponentInParent<Canvas>() : null;
            var canvas = _root.gameObject.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            // Sorts one above the inventory's canvas, or at 601 when none is found.
            canvas.sortingOrder = (origin != null ? origin.sortingOrder : 600) + 1;
            _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0f, 1f);
            _root.sizeDelta = new Vector2(RowW, NewsW);
            _root.gameObject.AddComponent<Mover>();
            Follow();
            return true;
        }

        /// <summary>
        /// Pins the root's top-left to the text's top-left world corner, then pushes it down by the
        /// text's height while the text shows. Example: at 60 fps the ease factor is 1 - exp(-14 ×
        /// 0.0167) ≈ 0.21, so _below covers about a fifth of the remaining gap each frame.
        /// </summary>
        private static void Follow()
        {
            var text = MessageHud.instance != null ? MessageHud.instance.m_messageText : null;
            if (text == null) return;
            text.rectTransform.GetWorldCorners(Corners);
            _root.position = Corners[1]; // top-left, so it sits under the text's own corner
            var showing = text.canvasRenderer.GetAlpha() > 0.05f && !string.IsNullOrEmpty(text.text);
            var target = showing ? text.preferredHeight + 6f : 0f;
            _below = _snap ? target : Mathf.Lerp(_below, target, 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime));
            _snap = false;
            var extra = _below + (AmmoBelow.Shown ? AmmoBelow.Room : 0f);
            // TransformVector turns the local offset into world units, so a scaled canvas moves
            // the root by the right distance.
            if (extra > 0f) _root.position -= _root.TransformVector(new Vector3(0f, extra, 0f));
        }

        /// <summary>
        /// Amounts of zero or less count as one, so picking up 3 wood and then 2 wood within the
        /// hold time reads "+5".
        /// </summary>
        private static void Add(ItemDrop.ItemData item, int amount)
        {
            var row = Take(item.m_shared.m_name + "|" + item.m_quality + "|" + item.m_variant,
                item.GetIcon(), Localization.instance.Localize(item.m_shared.m_name));
            // A different quality or style is a different row.
            row.Count += Math.Max(1, amount);
            var total = "";
            if (ModConfig.PickupTotal.Value)
            {
                var player = Player.m_localPlayer;
                if (player != null)
                    total = "  <color=#7FD36A>(" + player.GetInventory().CountItems(item.m_shared.m_name, -1, true) + ")</color>";
            }
            // The whole label is rebuilt each time, so the count and the inventory total are
            // always current.
            row.Label.text = row.Name + "  <color=#E9A53CD0>+" + row.Count + "</color>" + total;
            Fit(row);
        }

        /// <summary>Top-left text onto the list, so several of them don't pile onto one another.</summary>
        private static void AddMessage(string text, Sprite icon, int amount)
        {
            // Identical texts share a key and merge; the "x" count shows only once the row has
            // been hit more than once.
            var row = Take("msg|" + text, icon, text);
            row.Count += Math.Max(1, amount);
            row.Label.text = row.Count > 1 ? row.Name + "  <color=#E9A53CD0>x" + row.Count + "</color>" : row.Name;
            Fit(row);
        }

        /// <summary>
        /// A matching row moves to index 0 and gets a fresh Last, which restarts its hold. It
        /// replays its entry only if it was below the top, so a repeat on the top row just
        /// refreshes its timer. A new row displaces the last (oldest) row when the list already
        /// holds MaxRows.
        /// </summary>
        private static Row Take(string key, Sprite icon, string name)
        {
            var row = Rows.Find(r => r.Key == key);
            if (row != null)
            {
                if (Rows.IndexOf(row) > 0) row.Enter();
                Rows.Remove(row);
            }
            else
            {
                row = new Row(_root, key, icon, name);
                if (Rows.Count >= MaxRows)
                {
                    var spare = Rows[Rows.Count - 1];
                    Rows.RemoveAt(Rows.Count - 1);
                    UnityEngine.Object.Destroy(spare.Root.gameObject);
                }
            }
            Rows.Insert(0, row);
            row.Last = Time.unscaledTime;
            return row;
        }

        [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
        private static class TopLeft
        {
            /// <summary>
            /// Records the queue length before the call, so the Postfix can tell whether this call
            /// added exactly one entry.
            /// </summary>
            private static void Prefix(MessageHud __instance, out int __state) { __state = __instance.m_msgQeue?.Count ?? 0; }

            private static void Postfix(MessageHud __instance, MessageHud.MessageType type, int __state)
            {
                // Top-left only. Raid start, hit warnings and the like come higher and stay.
                if (type != MessageHud.MessageType.TopLeft || !ModConfig.PickupList.Value ||
                    !ModConfig.PickupOtherMessages.Value) return;
                try
                {
                    var queue = __instance.m_msgQeue;
                    // Only a call that grew the queue by exactly one has its entry taken; anything
                    // else leaves the queue untouched.
                    if (queue == null || queue.Count != __state + 1 || !Ensure()) return;
                    // A Queue can't drop its last item, so it is copied, cleared and refilled with
                    // all but the last. Example: 3 entries before and 4 after means the first 3 go
                    // back and the 4th becomes a row.
                    var items = queue.ToArray();
                    queue.Clear();
                    for (int i = 0; i < items.Length - 1; i++) queue.Enqueue(items[i]);
                    var added = items[items.Length - 1];
                    AddMessage(added.m_text, added.m_icon, added.m_amount);
                }
                catch (System.Exception error)
                {
                    PerfectUIPlugin.Log.LogError("Top-left message into the list failed: " + error);
                }
            }
        }

        /// <summary>
        /// Afterwards the next Ensure builds a fresh root, and its first Follow snaps instead of
        /// easing.
        /// </summary>
        internal static void Remove()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            _root = null;
            _snap = true;
            Rows.Clear();
            News.Clear();
        }

        /// <summary>New-item messages, with the category that unlocked them.</summary>
        [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.QueueUnlockMsg))]
        private static class Unlock
        {
            /// <summary>
            /// Same length check as TopLeft, on the unlock queue.
            /// </summary>
            private static void Prefix(MessageHud __instance, out int __state) { __state = __instance.m_unlockMsgQueue?.Count ?? 0; }

            private static void Postfix(MessageHud __instance, int __state)
            {
                if (!ModConfig.PickupList.Value || !ModConfig.PickupNewItems.Value) return;
                try
                {
                    // Pull it out so the stock popup never plays.
                    var queue = __instance.m_unlockMsgQueue;
                    if (queue == null || queue.Count != __state + 1 || !Ensure()) return;
                    var items = queue.ToArray();
                    queue.Clear();
                    for (int i = 0; i < items.Length - 1; i++) queue.Enqueue(items[i]);
                    // Lowers the unlock counter for the entry that was removed, never below zero.
                    __instance.m_unlockMsgCount = Math.Max(0, __instance.m_unlockMsgCount - 1);
                    var added = items[items.Length - 1];
                    AddNews(added.m_icon, added.m_topic, added.m_description);
                }
                catch (System.Exception error)
                {
                    PerfectUIPlugin.Log.LogError("New-item message into the list failed: " + error);
                }
            }
        }

        /// <summary>
        /// Works the same way as Take, on the new-item list with its own cap, and then sizes the
        /// row to the wider of its two lines.
        /// </summary>
        private static void AddNews(Sprite icon, string topic, string name)
        {
            var key = "new|" + topic + "|" + name;
            var row = News.Find(r => r.Key == key);
            if (row != null)
            {
                if (News.IndexOf(row) > 0) row.Enter();
                News.Remove(row);
            }
            else
            {
                row = new Row(_root, key, icon, name, topic);
                if (News.Count >= MaxNews)
                {
                    var spare = News[News.Count - 1];
                    News.RemoveAt(News.Count - 1);
                    UnityEngine.Object.Destroy(spare.Root.gameObject);
                }
            }
            News.Insert(0, row);
            row.Last = Time.unscaledTime;
            var width = Mathf.Max(row.Label.GetPreferredValues(row.Label.text).x, row.Topic.GetPreferredValues(row.Topic.text).x);
            // The fixed part is 38 + 6 + 10 + 28 = 82 px. Text 200 px wide gives 282, which is
            // raised to 320; text 400 px wide gives 482.
            row.Root.sizeDelta = new Vector2(Mathf.Clamp(NewsIcon + NewsGap + 10f + width + 28f, NewsW, 560f), NewsH);
        }

        private static void Fit(Row row)
        {
            var width = row.Label.GetPreferredValues(row.Label.text).x;
            // The fixed part is 24 + 12 + 24 = 60 px. Text 300 px wide gives 360, kept within
            // 280–520.
            row.Root.sizeDelta = new Vector2(Mathf.Clamp(Icon + 12f + width + 24f, RowW, 520f), RowH);
        }

        /// <summary>
        /// One row on screen. Last is the time of its latest hit and drives the hold. Born starts
        /// the entry animation. Y is the eased vertical offset, and -1 means not yet placed, so the
        /// first layout snaps.
        /// </summary>
        private sealed class Row
        {
            internal readonly string Key;
            internal readonly RectTransform Root;
            internal readonly RectTransform Timer;
            internal readonly CanvasGroup Group;
            internal readonly TMP_Text Label;
            internal readonly TMP_Text Topic;
            internal readonly string Name;
            internal int Count;
            internal float Last;
            internal float Y = -1f;
            internal float Born = Time.unscaledTime;

            /// <summary>
            /// Restarts the fade-in and the vertical snap for a row that moves to the top from
            /// lower down.
            /// </summary>
            internal void Enter()
            {
                Y = -1f;
                Born = Time.unscaledTime;
                Group.alpha = 0f;
            }

            /// <summary>
            /// Rows start at alpha zero and Mover fades them in. They block no raycasts, so clicks
            /// pass through. The icon is hidden when none is given.
            /// </summary>
            internal Row(RectTransform parent, string key, Sprite icon, string name)
            {
                Key = key;
                Name = name;
                Root = Ui.Rect("Pickup", parent);
                Root.anchorMin = Root.anchorMax = Root.pivot = new Vector2(0f, 1f);
                Root.sizeDelta = new Vector2(RowW, RowH);
                Group = Root.gameObject.AddComponent<CanvasGroup>();
                Group.blocksRaycasts = false;
                Group.interactable = false;
                Group.alpha = 0f;

                Ui.Image(Root, PickupFeed.Shade(), Color.white);
                Timer = TimerBar(Root);
                var image = Ui.Image(Ui.Place(Ui.Rect("Icon", Root), new Vector2(0f, 0.5f), new Vector2(4f, 0f), new Vector2(Icon, Icon)), icon, Color.white);
                image.preserveAspect = true;
                image.enabled = icon != null;

                Label = Ui.Label("Name", Root, name, Fonts.BodyMedium, 15f, Palette.Ink, TextAlignmentOptions.Left);
                Ui.Stretch(Label.rectTransform, 36f, 8f, 0f, 0f);
                Label.richText = true;
                Windows.WindowKit.Shadowed(Label);
            }

            // New item: the category above the name, the icon on the side.
            internal Row(RectTransform parent, string key, Sprite icon, string name, string topic)
            {
                Key = key;
                Name = name;
                Root = Ui.Rect("New", parent);
                Root.anchorMin = Root.anchorMax = Root.pivot = new Vector2(0f, 1f);
                Root.sizeDelta = new Vector2(NewsW, NewsH);
                Group = Root.gameObject.AddComponent<CanvasGroup>();
                Group.blocksRaycasts = false;
                Group.interactable = false;
                Group.alpha = 0f;

                Ui.Image(Root, PickupFeed.Shade(), Color.white);
                Timer = TimerBar(Root);
                var image = Ui.Image(Ui.Place(Ui.Rect("Icon", Root), new Vector2(0f, 0.5f), new Vector2(6f, 0f), new Vector2(NewsIcon, NewsIcon)), icon, Color.white);
                image.preserveAspect = true;
                image.enabled = icon != null;

                var indent = NewsIcon + NewsGap + 10f;
                Topic = Ui.Label("Topic", Root, topic, Fonts.BodyMedium, 12f, Palette.WithAlpha(Palette.Accent, 0.85f), TextAlignmentOptions.BottomLeft, 1f);
                Ui.Stretch(Topic.rectTransform, indent, 8f, 4f, 26f);
                Topic.fontStyle = FontStyles.UpperCase;
                Label = Ui.Label("Name", Root, name, Fonts.Heading, 19f, Palette.Ink, TextAlignmentOptions.TopLeft);
                Ui.Stretch(Label.rectTransform, indent, 8f, 20f, 2f);
                Label.richText = true;
                Windows.WindowKit.Shadowed(Topic);
                Windows.WindowKit.Shadowed(Label);
            }
        }

        /// <summary>The countdown bar along the bottom edge.</summary>
        private static RectTransform TimerBar(RectTransform row)
        {
            var bar = Ui.Rect("Timer", row);
            bar.anchorMin = bar.anchorMax = bar.pivot = Vector2.zero;
            bar.sizeDelta = new Vector2(0f, 2f);
            if (_timer == null) _timer = Sprites.Gradient(Palette.WithAlpha(Palette.Accent, 0.95f), Palette.WithAlpha(Palette.Accent, 0.25f));
            Ui.Image(bar, _timer, Color.white);
            return bar;
        }

        // Wood in a vignette, so a light meadow doesn't wash the words out.
        private static Sprite Shade()
        {
            return _shade != null ? _shade : _shade = Sprites.Gradient(
                new Color(0.06f, 0.045f, 0.035f, 0.62f), new Color(0.06f, 0.045f, 0.035f, 0f));
        }

        /// <summary>
        /// Lives on the root, so it is destroyed along with it.
        /// </summary>
        private sealed class Mover : MonoBehaviour
        {
            private void Update()
            {
                // With no rows left, _snap makes the next row appear at the text's current height
                // instead of easing from an old value.
                if (Rows.Count > 0 || News.Count > 0) Follow(); else _snap = true;
                // News first, so the new items sit above the pick-ups.
                var below = Lay(News, NewsH + Gap, NewsHold, 0f);
                if (News.Count > 0) below += NewsGap;
                Lay(Rows, RowH + Gap, Hold, below);
            }

            /// <summary>
            /// Walks backwards so that RemoveAt doesn't skip rows. A row whose Root is gone is
            /// dropped.
            /// </summary>
            private static float Lay(List<Row> rows, float step, float hold, float top)
            {
                var now = Time.unscaledTime;
                for (int i = rows.Count - 1; i >= 0; i--)
                {
                    var row = rows[i];
                    if (row.Root == null) { rows.RemoveAt(i); continue; }
                    var age = now - row.Last;
                    // A row lives hold + Leave seconds after its last hit; with a 4 s hold it is
                    // destroyed after 4.5 s.
                    if (age > hold + Leave)
                    {
                        UnityEngine.Object.Destroy(row.Root.gameObject);
                        rows.RemoveAt(i);
                        continue;
                    }
                    var width = row.Root.sizeDelta.x;
                    if (row.Timer.gameObject.activeSelf != ModConfig.PickupTimerLine.Value)
                        row.Timer.gameObject.SetActive(ModConfig.PickupTimerLine.Value);
                    // The bar shrinks with the hold: at age 1 s of a 4 s hold it is 75% of the
                    // row's width.
                    row.Timer.sizeDelta = new Vector2(width * Mathf.Clamp01(1f - age / hold), row.Timer.sizeDelta.y);
                    var lean = 0f;
                    if (age > hold)
                    {
                        var left = age - hold;
                        // The wind-up eases out: halfway (w = 0.5) the lean is 16 × 0.75 = 12 px.
                        if (left < Wind)
                        {
                            var w = left / Wind;
                            lean = Nudge * (1f - (1f - w) * (1f - w));
                        }
                        else
                        {
                            // The wind-up presses against the wall, then away it goes.
                            var f = (left - Wind) / 0.34f;
                            // f runs from 0 to 1 over 0.34 s, so the lean falls cubically to
                            // -(width + 120); a 280 px row ends 400 px to the left.
                            lean = Nudge - (width + 120f + Nudge) * f * f * f;
                        }
                    }
                    // strength stays zero until EnterWait after Born, then rises quadratically to
                    // 1 over EnterTime. It stays at 1 through the exit, so rows leave fully
                    // opaque.
                    var ease = Mathf.Clamp01((now - row.Born - EnterWait) / EnterTime);
                    var strength = 1f - (1f - ease) * (1f - ease);
                    row.Group.alpha = strength;
                    if (age <= hold) lean = -EnterSlide * (1f - strength); // the new one's wind-up, reversed
                    // Index 0, the newest row, sits at top. Y eases by 1 - exp(-22 dt) per frame,
                    // and snaps on a row's first layout.
                    var target = top + i * step;
                    row.Y = row.Y < 0f ? target : Mathf.Lerp(row.Y, target, 1f - Mathf.Exp(-22f * Time.unscaledDeltaTime));
                    // Y is negated because the pivot is the top-left corner and the rows stack
                    // downward.
                    row.Root.anchoredPosition = new Vector2(lean, -row.Y);
                }
                // Counted after the removals, so rows that expired this frame no longer take up
                // space.
                return rows.Count * step;
            }
        }
    }
}
