using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI;

/// The words in the middle of the screen. Here: a braid under them, a gem holding the message's icon,
/// and a skill-up level that lands five times the normal size and settles.
///
/// Every vanilla method still runs; the patches only add, arrange, and delay. The centre text's
/// original look is kept, so it can be put back when the theme stops.
internal static class CenterMessage
{
    /// The braid grows from the heading it belongs to, not from the screen's middle.
    private const string BraidName = "JALVATOR_Braid";

    /// The last text object this mod styled, so it is styled once per message rather than per frame.
    private static MessageHud _done;

    /// The gem holding the message's icon, sitting just above the heading.
    private const string IconName = "JALVATOR_PerfectUI_CenterIcon";

    /// The level the current skill-up message is for, set by the skill-up patch and used by the next
    /// centre message.
    private static string _level;

    /// Restyles the current center text. Idempotent.
    internal static void Ensure()
    {
        MessageHud hud = MessageHud.instance;
        if (hud == null || hud == _done || !ModConfig.CenterMessages.Value)
        {
            return;
        }
        // Marked as done before any check or styling, so a hud whose text is missing, or whose
        // restyle threw, is not retried every frame; only a new hud instance or Remove lets it run
        // again.
        _done = hud;
        TMP_Text t = hud.m_messageCenterText;
        // A braid already under the text means this text was styled before, so nothing is added
        // twice.
        if (t == null || t.transform.Find(BraidName) != null)
        {
            return;
        }
        try
        {
            // Remembered once, so the original look can be restored.
            Look.Revert.Keep(t);
            Text(t, Look.Fonts.Heading, 38, Look.Palette.Ink);
            t.characterSpacing = 8;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            // Anchored to the top centre of the text and sitting 26 above it; FollowAlpha may lift
            // it higher when tall glyphs overflow the rect.
            RectTransform braid = Look.Ui.Place(Look.Ui.Rect(BraidName, t.transform), new Vector2(0.5f, 1), new Vector2(0, 26), new Vector2(420, 16));
            // Alpha-only: Image.color tints the braid and follows the text's fade.
            FollowAlpha watch = braid.gameObject.AddComponent<FollowAlpha>();
            watch.Source = t;
            watch.Target = Look.Skin.Tex(braid, "BraidLineHorisontalMedium", Look.Palette.Accent, false, null, Look.Sprites.Pixel, Look.Palette.Accent);
            watch.Lift = 22;
        }
        catch (System.Exception ex)
        {
            PerfectUIPlugin.Log.LogError("Centre message restyle failed: " + ex);
        }
    }

    /// Takes the mod's layer back down. Called when the whole theme stops.
    internal static void Remove()
    {
        Transform t = MessageHud.instance?.m_messageCenterText?.transform;
        Transform braid = t?.Find(BraidName);
        // The FollowAlpha check confirms the child is the braid this mod built before it is
        // destroyed.
        if (braid != null && braid.GetComponent<FollowAlpha>() != null)
        {
            Object.Destroy(braid.gameObject);
        }
        Transform icon = t?.Find(IconName);
        if (icon != null)
        {
            Object.Destroy(icon.gameObject);
        }
        // Cleared so the next Ensure styles the text again, and the held skill-ups are dropped
        // with the theme.
        _done = null;
        Calm.Clear();
    }

    private static void Text(TMP_Text t, TMP_FontAsset font, float size, Color color)
    {
        if (font == null)
        {
            return;
        }
        t.font = font;
        Material mat = Look.Fonts.Shadow(font);
        // Falls back to the font's own material when no shadow material exists for it.
        t.fontSharedMaterial = mat != null ? mat : font.material;
        t.fontStyle = FontStyles.UpperCase;
        t.fontSize = size;
        t.color = new Color(color.r, color.g, color.b, t.color.a); // keep Valheim's alpha; take this colour
        foreach (Outline o in t.GetComponents<Outline>())
        {
            o.enabled = false;
        }
    }

    /// Progresses the calm-wait queue.
    internal static void Tick()
    {
        Calm.Tick();
    }

    /// Runs after vanilla has shown a centre message: puts its icon in the gem and, for a skill-up
    /// level, takes the text's fade over from vanilla.
    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
    private static class CenterIcon
    {
        private static void Postfix(MessageHud __instance, MessageHud.MessageType type, Sprite icon)
        {
            if (type != MessageHud.MessageType.Center || !ModConfig.CenterMessages.Value)
            {
                return;
            }
            try
            {
                TMP_Text t = __instance.m_messageCenterText;
                if (t == null)
                {
                    return;
                }
                Transform found = t.transform.Find(IconName);
                if (found == null)
                {
                    // Built only once per text object; later messages reuse it and only swap the
                    // sprite and level.
                    RectTransform holder = Look.Ui.Place(Look.Ui.Rect(IconName, t.transform), new Vector2(0.5f, 1), new Vector2(0, 122), new Vector2(88, 88));
                    // Invisible to clicks; its alpha carries the fade of the gem, icon and level together.
                    CanvasGroup gr = holder.gameObject.AddComponent<CanvasGroup>();
                    gr.blocksRaycasts = false;
                    gr.interactable = false;
                    RectTransform gem = Look.Gems.Gem(holder, "Gem", Vector2.zero, 88, 0.95f, false);
                    gem.anchorMin = gem.anchorMax = new Vector2(0.5f, 0.5f);
                    gem.anchoredPosition = Vector2.zero;
                    Image icn = Look.Ui.Image(Look.Ui.Place(Look.Ui.Rect("Icon", gem), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(52, 52)), null, Color.white, false);
                    icn.preserveAspect = true;
                    holder.gameObject.AddComponent<LevelSlam>().Build(holder, gem, icn);
                    FollowAlpha fade = holder.gameObject.AddComponent<FollowAlpha>();
                    fade.Source = t;
                    fade.Group = gr; // Group, not Target: this one carries the icon and the level as well.
                    fade.Lift = 118;
                    found = holder;
                }
                found.Find("Gem/Icon").GetComponent<Image>().sprite = icon;
                // Hidden when the message has no icon or the icon option is off, which also hides
                // the level and burst.
                found.gameObject.SetActive(icon != null && ModConfig.CenterIcon.Value);
                // Only a skill-up sets a level; every other centre message shows none.
                found.GetComponent<LevelSlam>().Show(_level);
                // A level-up keeps the text at full alpha; LevelSlam fades it once its own hold is done.
                if (!string.IsNullOrEmpty(_level) && found.gameObject.activeSelf)
                {
                    // Removes vanilla's queued fade for this text so it cannot hide the text while
                    // the level is still landing.
                    __instance._crossFadeTextBuffer?.RemoveAll(f => f.text == t);
                    // A zero duration sets full alpha at once, undoing any fade vanilla already
                    // started.
                    t.CrossFadeAlpha(1, 0, true);
                }
            }
            catch (System.Exception ex)
            {
                PerfectUIPlugin.Log.LogError("Centre message icon failed: " + ex);
            }
            finally
            {
                // Cleared even after a failure, so a level never carries over to a later,
                // unrelated centre message.
                _level = null;
            }
        }
    }

    /// The level: it lands five times the normal size, settles, and jolts the gem with a burst.
    private sealed class LevelSlam : MonoBehaviour
    {
        private RectTransform _gem;
        private RectTransform _flash;
        private Image _icon;
        private Image _flashImage;
        private TMP_Text _number;
        private float _start = -100;
        private bool _on;
        private bool _fading;

        /// How long the icon shows before the level falls in. Read live from the config.
        private static float Wait => ModConfig.SkillUpIconSeconds.Value;
        /// <summary>
        /// With Wait 1, Fall 0.28 and Jolt 0.35, the minimum is 1.63; a configured 3 seconds stays
        /// 3, a configured 1 becomes 1.63.
        /// </summary>
        private static float Hold => Mathf.Max(ModConfig.SkillUpSeconds.Value, Wait + Fall + Jolt); // Always long enough for the fall and the jolt.
        private const float Fall = 0.28f;
        private const float Jolt = 0.35f;
        private const float Burst = 0.45f;
        private const float From = 5;
        private const float FadeOut = 1.2f;

        internal void Build(RectTransform holder, RectTransform gem, Image icon)
        {
            _gem = gem;
            _icon = icon;
            _flash = Look.Ui.Place(Look.Ui.Rect("Burst", holder), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(88, 88));
            _flashImage = Look.Ui.Image(_flash, Look.Sprites.DiamondEdge, new Color(1, 0.85f, 0.55f, 0), false);
            _number = Look.Ui.Label("Level", holder, "", Look.Fonts.Heading, 40, Look.Palette.Accent, TextAlignmentOptions.Center, 0);
            Look.Ui.Place(_number.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 1), new Vector2(88, 88));
            _number.overflowMode = TextOverflowModes.Overflow;
            Material mat = Look.Fonts.Shadow(Look.Fonts.Heading);
            if (mat != null)
            {
                _number.fontSharedMaterial = mat;
            }
            Show(null);
        }

        internal void Show(string level)
        {
            // Without a level the number has to clear, or a leftover would show on the next message.
            _on = !string.IsNullOrEmpty(level);
            _fading = false;
            _number.text = level ?? "";
            _start = Time.unscaledTime;
            // A pose time of -1 puts the number at zero alpha and normal scale, with the icon
            // fully shown and the burst clear.
            Pose(_on ? 0 : -1);
        }

        private void LateUpdate()
        {
            // Without a level the text keeps vanilla's own fade, because the buffer was left
            // alone.
            if (!_on)
            {
                return;
            }
            float t = Time.unscaledTime - _start;
            Pose(t);
            // The fade is started once; _fading stops it being restarted every frame after the
            // hold.
            if (!_fading && t >= Hold)
            {
                _fading = true;
                // The centre text's fade, held back while the level showed.
                TMP_Text center = MessageHud.instance != null ? MessageHud.instance.m_messageCenterText : null;
                if (center != null)
                {
                    center.CrossFadeAlpha(0, FadeOut, true);
                }
            }
        }

        /// Steps the level-up's beats: the icon, the fall, then the jolt and the burst.
        private void Pose(float t)
        {
            // With Wait 1, at t 1.14 the fall is 0.5; it reaches 1, and the level lands, at t
            // 1.28.
            float fall = t < 0 ? -1 : (t - Wait) / Fall; // Negative until the icon has had its own moment.
            bool landed = fall >= 1;
            if (fall < 0)
            {
                SetAlpha(_number, 0);
            }
            else
            {
                float f = Mathf.Clamp01(fall);
                // At f 0.5 the eased value is 0.25, giving scale 5 - 4 × 0.25 = 4.
                float s = Mathf.Lerp(From, 1, f * f); // Ease-in: the number is huge the instant it arrives.
                _number.rectTransform.localScale = new Vector3(s, s, 1);
                SetAlpha(_number, Mathf.Clamp01(f * 3)); // Visible within the first third of the fall.
            }
            if (fall < 0)
            {
                _number.rectTransform.localScale = Vector3.one;
            }
            // The icon shows until the level lands, then gets out of its way.
            Color ic = _icon.color;
            _icon.color = new Color(ic.r, ic.g, ic.b, landed ? 0 : 1);
            // The jolt, on the gem and the number together.
            float jt = landed ? t - Wait - Fall : -1;
            float js = 1;
            if (jt >= 0 && jt < Jolt)
            {
                float g = jt / Jolt;
                // A damped sine over one full cycle: at g 0.25 the scale is 1 - 0.16 × 1 × 0.75 =
                // 0.88, and it returns to 1 at g 1.
                js = 1 - 0.16f * Mathf.Sin(g * Mathf.PI * 2) * (1 - g);
            }
            _gem.localScale = new Vector3(js, js, 1);
            if (landed)
            {
                _number.rectTransform.localScale = new Vector3(js, js, 1);
            }
            if (jt >= 0 && jt < Burst)
            {
                float g = jt / Burst;
                // Ease-out growth from 1 to 1.9: at g 0.5 the eased value is 0.75, giving scale
                // 1.675, while alpha falls to 0.45.
                float s = Mathf.Lerp(1, 1.9f, 1 - (1 - g) * (1 - g));
                _flash.localScale = new Vector3(s, s, 1);
                _flashImage.color = new Color(1, 0.85f, 0.55f, 0.9f * (1 - g));
            }
            else
            {
                _flashImage.color = new Color(1, 0.85f, 0.55f, 0);
            }
        }

        private static void SetAlpha(TMP_Text t, float a)
        {
            Color c = t.color;
            t.color = new Color(c.r, c.g, c.b, a);
        }
    }

    /// Moves the local player's skill-up messages to the centre of the screen: the skill's name under
    /// a small heading, and the level either handed to the gem or appended in the accent colour.
    /// While a fight is on, or another skill-up is still showing, the message is held for later.
    [HarmonyPatch(typeof(Player), nameof(Player.Message))]
    private static class SkillUp
    {
        private const string Head = "$msg_skillup ";

        private static bool Prefix(Player __instance, ref MessageHud.MessageType type, ref string msg, int amount, Sprite icon, bool log)
        {
            // Only the local player's messages that begin with the skill-up token are touched;
            // everything else passes to vanilla unchanged.
            if (!ModConfig.SkillUpInCenter.Value || __instance != Player.m_localPlayer || msg == null || !msg.StartsWith(Head, System.StringComparison.Ordinal))
            {
                return true;
            }
            // The last ": " splits the skill from its level.
            int colon = msg.LastIndexOf(": ", System.StringComparison.Ordinal);
            // Also covers a message with no ": " at all, where the index is -1, and an empty skill
            // name.
            if (colon <= Head.Length)
            {
                return true;
            }
            // The held line keeps the raw, unformatted message and is keyed by the unlocalized
            // skill token; when it is released, it comes back through this prefix and is formatted
            // then.
            if (Calm.Hold(__instance, msg.Substring(Head.Length, colon - Head.Length), type, msg, amount, icon, log))
            {
                return false;
            }
            type = MessageHud.MessageType.Center;
            string skill = Localization.instance.Localize(msg.Substring(Head.Length, colon - Head.Length));
            string lvl = msg.Substring(colon + 2);
            // The heading comes from the same token, localized, with the trailing colon and spaces
            // removed.
            string name = Localization.instance.Localize(Head.Trim()).Trim().TrimEnd(':', ' ');
            msg = "<size=50%><color=#A99A84>" + name + "</color></size>\n" + skill;
            // The gem only shows the level when the icon, the slam, the centre restyle and an
            // actual sprite are all present; otherwise the level stays in the text.
            if (ModConfig.CenterIcon.Value && ModConfig.SkillUpLevelSlam.Value && icon != null && ModConfig.CenterMessages.Value)
            {
                // The level lands over the icon; only ShowMessage can see the icon, so it is used there.
                _level = lvl;
            }
            else
            {
                msg = msg + "  <color=#E9A53C>" + lvl + "</color>";
            }
            // Counted only once the message is actually going through.
            Calm.Shown();
            return true;
        }
    }

    /// Skill-ups hold for a calm moment rather than talking over a fight, and one at a time: a held
    /// line is released only once the world is quiet and the previous one has had its time on screen.
    private static class Calm
    {
        private sealed class Held
        {
            internal string Skill;
            internal string Msg;
            internal MessageHud.MessageType Type;
            internal int Amount;
            internal Sprite Icon;
            internal bool Log;
        }

        private static readonly List<Held> Waiting = new List<Held>();
        private static Player _owner;
        private static float _shownAt = -100;
        private static float _quietSince = -1;
        private static bool _releasing; // Set while a held line is sent again, so it is not held twice.
        private static bool _fight;
        private static float _checkAt;

        /// How long it must stay quiet before a held line is released.
        private const float QuietFor = 1.5f;

        /// The fight check scans every character, so its answer is reused for a quarter second.
        private const float Check = 0.25f;

        /// The skill-up line's whole lifetime: its hold, then the fade.
        private static float Showing => Mathf.Max(ModConfig.SkillUpSeconds.Value, ModConfig.SkillUpIconSeconds.Value + 0.63f) + 1.2f;

        /// Returns false when this line may show now; holds it (and returns true) when the world is
        /// still busy, a line is still showing, or something is already waiting.
        internal static bool Hold(Player p, string skill, MessageHud.MessageType type, string msg, int amount, Sprite icon, bool log)
        {
            if (_releasing || !ModConfig.SkillUpWaitForCalm.Value)
            {
                return false;
            }
            // A new line shows at once only when nothing is already queued, so it cannot jump
            // ahead of older held lines.
            if (Waiting.Count == 0 && Time.unscaledTime - _shownAt >= Showing && !InFight(p))
            {
                return false;
            }
            // Lines held for another player are dropped.
            if (_owner != p)
            {
                Waiting.Clear();
            }
            _owner = p;
            // Keyed on the skill: a newer line for the same skill replaces the held one.
            Held held = Waiting.Find(h => h.Skill == skill);
            if (held == null)
            {
                Waiting.Add(held = new Held { Skill = skill });
            }
            held.Type = type;
            held.Msg = msg;
            held.Amount = amount;
            held.Icon = icon;
            held.Log = log;
            return true;
        }

        /// When the last skill-up line actually went through.
        internal static void Shown()
        {
            _shownAt = Time.unscaledTime;
        }

        /// Releases the oldest held skill-up once the world is calm again.
        internal static void Tick()
        {
            if (Waiting.Count == 0)
            {
                return;
            }
            Player p = Player.m_localPlayer;
            if (p == null || p != _owner || !ModConfig.SkillUpInCenter.Value)
            {
                Waiting.Clear();
                return;
            }
            float now = Time.unscaledTime;
            // A death or a fight restarts the quiet period from zero.
            if (p.IsDead() || (ModConfig.SkillUpWaitForCalm.Value && InFight(p)))
            {
                _quietSince = -1;
                return;
            }
            // The quiet period starts on the first calm tick after the queue was last blocked.
            if (_quietSince < 0)
            {
                _quietSince = now;
            }
            // Both conditions must hold: 1.5 seconds of quiet, and the previous skill-up has
            // finished its whole lifetime.
            if (now - _quietSince < QuietFor || now - _shownAt < Showing)
            {
                return;
            }
            // Oldest first. Only one line is released per tick, and its Shown call then blocks the
            // next one for the Showing time.
            Held h = Waiting[0];
            Waiting.RemoveAt(0);
            // While this flag is set, Hold lets the line through, so the re-sent message is not
            // queued again.
            _releasing = true;
            try
            {
                p.Message(h.Type, h.Msg, h.Amount, h.Icon, h.Log);
            }
            catch (System.Exception ex)
            {
                PerfectUIPlugin.Log.LogError("Held skill-up failed: " + ex);
            }
            finally
            {
                _releasing = false;
            }
        }

        internal static void Clear()
        {
            Waiting.Clear();
        }

        /// Any living, untamed, non-player character within the calm range whose AI is alerted and
        /// counts the player as an enemy.
        private static bool InFight(Player p)
        {
            float now = Time.unscaledTime;
            // The cached answer is used until the quarter-second check interval has passed.
            if (now < _checkAt)
            {
                return _fight; // The last answer serves until the clock says look again.
            }
            _checkAt = now + Check;
            _fight = false;
            float range = ModConfig.SkillUpCalmRange.Value;
            Vector3 here = p.transform.position;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsPlayer() || c.IsDead() || c.IsTamed())
                {
                    continue;
                }
                // Compared squared to avoid a square root; a range of 20 means any creature beyond
                // 400 squared units is skipped.
                if ((c.transform.position - here).sqrMagnitude > range * range)
                {
                    continue;
                }
                BaseAI ai = c.GetBaseAI();
                if (ai != null && ai.IsAlerted() && ai.IsEnemy(p))
                {
                    _fight = true;
                    break;
                }
            }
            return _fight;
        }
    }

    /// Fades a graphic or a group with the centre text, and lifts it above the text when the text's
    /// glyphs reach past the top of its rect.
    internal sealed class FollowAlpha : MonoBehaviour
    {
        internal TMP_Text Source;
        internal UnityEngine.UI.Graphic Target;
        internal CanvasGroup Group; // Used instead of Target when several objects fade together.
        internal float Lift;
        private float _base = float.NaN;

        private void LateUpdate()
        {
            if (Source == null || (Target == null && Group == null))
            {
                return;
            }
            // Empty or inactive text counts as fully faded. Otherwise the colour alpha is
            // multiplied by the CrossFadeAlpha value, so both kinds of fade are followed.
            float alpha = string.IsNullOrEmpty(Source.text) || !Source.isActiveAndEnabled
                ? 0
                : Source.color.a * Source.canvasRenderer.GetAlpha();
            if (Lift > 0 && alpha > 0)
            {
                RectTransform rt = (RectTransform)transform;
                if (float.IsNaN(_base)) // The first frame's own position is the lowest it may sit.
                {
                    _base = rt.anchoredPosition.y;
                }
                // How far the glyphs rise above the rect's top. For example, a bounds top of 60
                // over a rect top of 40 with a Lift of 22 places the object at 42, but never below
                // its starting position.
                float over = Source.textBounds.max.y - Source.rectTransform.rect.yMax;
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, Mathf.Max(_base, over + Lift));
            }
            if (Group != null)
            {
                Group.alpha = alpha;
                return;
            }
            // Tints the shape: the braid's sprite is white, and Image.color is what colours it.
            Color c = Target.color;
            // Only writes the colour when the alpha has actually changed, so the graphic is not
            // rebuilt every frame.
            if (!Mathf.Approximately(c.a, alpha))
            {
                Target.color = new Color(c.r, c.g, c.b, alpha);
            }
        }
    }
}
