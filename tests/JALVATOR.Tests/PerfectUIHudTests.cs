/*
 * Checks the HUD additions through live game objects. Each test sets up world or player state,
 * advances the engine with Step or GameStandIn.Frame, and then reads the HUD's text, transforms
 * and components by their JALVATOR_ object names. xUnit builds a new instance for every test, so
 * the constructor's Game.Start and Dispose bracket each test. Dispose undoes each piece of shared
 * state a test may change, and objects made through Spawn are recorded so they can be destroyed
 * there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace JALVATOR.Tests
{
    // Part 001 on the HUD: centre messages, compass, ammo, crosshair, damage numbers, creature bars, effects, pickups,
    // teleport and portals, driven by the game stand-in's frames.
    public class PerfectUIHudTests : IDisposable
    {
        /// <summary>
        /// Passed first to every Game.Setting call, ahead of the section, the key and the value.
        /// </summary>
        private const string Guid = "jalvator.perfectui";
        /// <summary>
        /// Every object made through Spawn is added here, so Dispose can destroy creatures and
        /// players that a test leaves in the world.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();

        public PerfectUIHudTests() => Game.Start();

        public void Dispose()
        {
            foreach (GameObject go in _spawned) UnityEngine.Object.Destroy(go);
            // Clears the hover target, the teleport flag, items, the Alt key and the camera turn.
            // Tests rely on each of these, so a test that fails halfway still leaves the player
            // plain for the next one.
            Player me = Player.m_localPlayer;
            me.m_hoveringCreature = null;
            me.m_teleporting = false;
            me.UnequipAllItems();
            me.GetInventory().RemoveAll();
            Input.SetKey(KeyCode.LeftAlt, false);
            GameCamera.instance.transform.rotation = Quaternion.identity;
            // Dropping the Swords skill data means the next test's RaiseSkill starts from no
            // Swords entry, so the level it shows is predictable.
            me.GetSkills().m_skillData.Remove(Skills.SkillType.Swords);
            Minimap.instance.m_pins.RemoveAll(pin => pin.m_name == "Camp");
            // Eight seconds is 32 quarter-second frames. That lets any queued centre message or
            // animation run out before the next test starts.
            Step(8f);
        }

        private static Transform HudRoot => Hud.instance.m_rootObject.transform;

        // Runs frames of a quarter second for the given time.
        private static void Step(float seconds)
        {
            // A quarter is exact in binary floating point, so t does not drift. Step(5f) runs 20
            // frames and Step(0.5f) runs 2. A length that is not a multiple still rounds up:
            // Step(0.3f) runs frames at t = 0 and 0.25. Zero or a negative length runs none.
            for (float t = 0f; t < seconds; t += 0.25f) EngineLoop.Step(0.25f);
        }

        /// <summary>
        /// Registers the component's GameObject for destruction in Dispose and hands back the same
        /// component, so a spawn call can be used inline.
        /// </summary>
        private T Spawn<T>(T thing) where T : Component
        {
            _spawned.Add(thing.gameObject);
            return thing;
        }

        private Character Wolf(Vector3 at) => Spawn(GameStandIn.SpawnCreature("Wolf", at));

        [Fact]
        public void SkillUpWaitsOutAFightThenShowsInTheCentreWithItsLevel()
        {
            Step(5f); // a skill-up from before has had its time on screen
            Character wolf = Wolf(new Vector3(0f, 0f, 15f));
            // An alerted wolf 15 m away puts the player in a fight, and the skill-up message must
            // wait that out.
            wolf.GetBaseAI().m_alerted = true;
            TMP_Text centre = MessageHud.instance.m_messageCenterText;

            Player me = Player.m_localPlayer;
            me.RaiseSkill(Skills.SkillType.Swords, 5f);
            // Three seconds is twelve frames with the wolf still alerted. None of the messages
            // shown so far may name Swords.
            Step(3f);
            Assert.DoesNotContain(MessageHud.instance.m_shown, m => m.Contains("Swords"));

            wolf.GetBaseAI().m_alerted = false;
            // Once the alert is cleared, two seconds (eight frames) are enough for the held
            // message to reach the centre text.
            Step(2f);
            Assert.Equal("<size=50%><color=#A99A84>Skill improved</color></size>\nSwords", centre.text);
            Transform gem = centre.transform.Find("JALVATOR_PerfectUI_CenterIcon");
            Assert.True(gem.gameObject.activeSelf);
            Assert.Equal("Swords", gem.Find("Gem/Icon").GetComponent<Image>().sprite.name);
            // The level label must read the skill level as it stands after the raise, converted
            // with ToString.
            Assert.Equal(me.GetSkillLevel(Skills.SkillType.Swords).ToString(), gem.Find("Level").GetComponent<TMP_Text>().text);
            Assert.NotNull(centre.transform.Find("JALVATOR_Braid"));
        }

        [Fact]
        public void CompassTurnsWithTheViewAndShowsAPinAhead()
        {
            Minimap.instance.AddPin(new Vector3(100f, 0f, 0f), Minimap.PinType.Icon0, "Camp", true, false);
            // Turning the camera 90 degrees about the vertical axis faces it along positive x,
            // which is where the Camp pin was placed.
            GameCamera.instance.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            GameStandIn.Frame();

            var strip = (RectTransform)HudRoot.Find("JALVATOR_PerfectUI_Compass/Marks");
            // The strip's width covers 180 degrees, so perDegree turns an angle off the view's
            // centre into a horizontal offset in strip units.
            float perDegree = strip.rect.width / 180f;
            Assert.Equal(0f, ((RectTransform)strip.Find("M6")).anchoredPosition.x, 2);
            // With the view turned 90 degrees, mark M6 sits at the centre and M0 sits 90 degrees
            // to the left. That is minus 90 times perDegree.
            Assert.Equal(-90f * perDegree, ((RectTransform)strip.Find("M0")).anchoredPosition.x, 2);
            Assert.Equal(0f, ((RectTransform)strip.Find("Pins/Pin")).anchoredPosition.x, 2);
            // The distance label must begin with the pin's 100 m offset along x.
            Assert.StartsWith("100", HudRoot.Find("JALVATOR_PerfectUI_Compass/PinDistance").GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void AmmoStripGoesUnderTheWeaponCellWhileTheCompassShows()
        {
            Inventory pack = Player.m_localPlayer.GetInventory();
            pack.AddItem(GameStandIn.CreateItem("Bow"));
            pack.AddItem(GameStandIn.CreateItem("ArrowWood", 40));
            // Two frames let the hotbar build its cells and the ammo strip under the bow's cell.
            Step(0.5f);

            HotkeyBar bar = Hud.instance.GetComponentInChildren<HotkeyBar>();
            var box = (RectTransform)bar.m_elements[0].m_go.transform.Find("JALVATOR_Ammo/Box");
            // While the compass shows, the ammo box hangs from the cell's bottom edge, 3 units
            // lower. With the compass off it moves to the top edge, 3 units higher.
            Assert.Equal(0f, box.anchorMin.y);
            Assert.Equal(-3f, box.anchoredPosition.y);
            using (Game.Setting(Guid, "Hud", "Compass", "false"))
            {
                Step(0.5f);
                Assert.Equal(1f, box.anchorMin.y);
                Assert.Equal(3f, box.anchoredPosition.y);
            }
        }

        [Fact]
        public void CrosshairIsTurnedByItsSetting()
        {
            Transform crosshair = Hud.instance.m_crosshair.transform;
            GameStandIn.Frame();
            // The rotation setting defaults to 45 degrees. Precision 2 in xUnit compares to two
            // decimal places.
            Assert.Equal(45f, crosshair.localEulerAngles.z, 2);
            using (Game.Setting(Guid, "Hud", "CrosshairRotation", "-90"))
            {
                GameStandIn.Frame();
                // A setting of -90 reads back as 270, because Unity reports localEulerAngles in
                // the range 0 to 360.
                Assert.Equal(270f, crosshair.localEulerAngles.z, 2);
            }
        }

        [Fact]
        public void DamageNumberFollowsTheCharacterItHit()
        {
            Character boar = Spawn(GameStandIn.SpawnCreature("Boar", new Vector3(0f, 0f, 10f)));
            Character player = Spawn(GameStandIn.SpawnPlayer("Other", 2L));
            player.transform.position = new Vector3(-3f, 0f, 10f);
            // The same checks run for a creature and for another player, so the damage number must
            // work for both kinds of character.
            foreach (Character hit in new[] { boar, player })
            {
                hit.ApplyDamage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 12f } }, true, true);
                GameStandIn.Frame();
                // The last world text is the one this hit just made. It must show the 12 slash
                // damage as a whole number.
                DamageText.WorldTextInstance number = DamageText.instance.m_worldTexts.Last();
                Assert.Equal("12", number.m_textField.text);

                hit.transform.position += new Vector3(3f, 0f, 0f);
                GameStandIn.Frame();
                // After the target moves 3 m along x, the number's screen x must match the
                // projected top point to one decimal place. That shows it tracks the character
                // instead of staying where it was made.
                Assert.Equal(Camera.main.WorldToScreenPoint(hit.GetTopPoint()).x, number.m_gui.transform.position.x, 1);
            }
        }

        [Fact]
        public void HoveredCreatureGetsOurBarAndItsWeaknessesWhileTheKeyIsHeld()
        {
            Character wolf = Wolf(new Vector3(0f, 0f, 6f));
            wolf.ApplyDamage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 20f } }, false, false);
            Player.m_localPlayer.m_hoveringCreature = wolf;
            // Two frames let EnemyHud create its entry for the hovered wolf and add the extra bar.
            GameStandIn.Frame(2);

            EnemyHud.HudData hud = EnemyHud.instance.m_huds[wolf];
            Transform bar = hud.m_gui.transform.Find("JALVATOR_PerfectUI_EnemyBar");
            Assert.Equal("Wolf", bar.Find("Name").GetComponent<TMP_Text>().text);
            // The bulb shows health left after the 20-point slash hit.
            Assert.Equal("60", bar.Find("Bulb/Health").GetComponent<TMP_Text>().text);
            // An alpha of 0 hides the game's own health bar while the added bar is present.
            Assert.Equal(0f, hud.m_gui.transform.Find("Health").GetComponent<CanvasGroup>().alpha);
            Assert.False(bar.Find("Weaknesses").gameObject.activeSelf);

            Input.SetKey(KeyCode.LeftAlt, true);
            // Holding LeftAlt for ten frames opens the weakness plate.
            GameStandIn.Frame(10);
            Transform plate = bar.Find("Weaknesses");
            Assert.True(plate.gameObject.activeSelf);
            // GetComponentsInChildren returns texts in hierarchy order, so rows[0] is the plate's
            // first row.
            string[] rows = plate.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();
            Assert.Equal("Weak  <color=#9A8C78>×1.5</color>", rows[0]);
            Assert.Equal("Fire", rows[1]);
        }

        [Fact]
        public void EffectTooltipListsItsSkillGainBeforeItsTime()
        {
            var effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.m_raiseSkill = Skills.SkillType.Swords;
            effect.m_raiseSkillModifier = 0.5f;
            effect.m_ttl = 300f;
            // A modifier of 0.5 is listed as +50%, and that skill line must come before the
            // untranslated $se_ttl line that gives the effect's time.
            Assert.Matches(@"Swords.*: <color=orange>\+50%</color>\n\$se_ttl", effect.GetTooltipString());
        }

        [Fact]
        public void EquipmentEffectIsLeftOutOfTheStatusListWhenSwitchedOff()
        {
            Player me = Player.m_localPlayer;
            ItemDrop.ItemData belt = GameStandIn.CreateItem("BeltStrength");
            me.GetInventory().AddItem(belt);
            me.EquipItem(belt);
            GameStandIn.Frame();
            // Status icons are named after the item that grants them, so the belt's effect is
            // found by the name BeltStrength.
            Assert.Contains(Hud.instance.m_statusEffects, icon => icon.name == "BeltStrength");

            using (Game.Setting(Guid, "EquipmentEffects", "BeltStrength", "false"))
            {
                GameStandIn.Frame();
                Assert.DoesNotContain(Hud.instance.m_statusEffects, icon => icon.name == "BeltStrength");
            }
        }

        [Fact]
        public void PickupsGoToTheFeedOneRowPerItemInsteadOfTheMessage()
        {
            Player me = Player.m_localPlayer;
            foreach (int amount in new[] { 12, 3 })
                me.Pickup(ItemDrop.DropItem(GameStandIn.CreateItem("Wood"), amount, me.transform.position, Quaternion.identity).gameObject);
            GameStandIn.Frame();

            Transform feed = MessageHud.instance.transform.Find("JALVATOR_PerfectUI_Pickups");
            Transform row = feed.Find("Pickup");
            // Both pickups of the same item merge into one row, so the feed has a single child.
            Assert.Equal(1, feed.childCount);
            // The gained amount is 12 + 3 = 15, and the amount in brackets is the 15 now carried.
            Assert.Equal("Wood  <color=#E9A53CD0>+15</color>  <color=#7FD36A>(15)</color>", row.Find("Name").GetComponent<TMP_Text>().text);
            // The game's usual pickup message is replaced by the feed, so no shown message may
            // contain msg_added.
            Assert.DoesNotContain(MessageHud.instance.m_shown, m => m.Contains("msg_added"));
            Step(6f);
            // After six seconds the row has been destroyed. Unity's overloaded == reports a
            // destroyed object as null, which Assert.Null on the C# reference would not.
            Assert.True(row == null);
        }

        [Fact]
        public void TeleportZoomsTheLoadingScreenThenOpensOntoTheArrival()
        {
            Player me = Player.m_localPlayer;
            Transform screen = Hud.instance.m_loadingScreen.transform;
            me.m_teleporting = true;
            // Three seconds with the teleport flag set must zoom the loading screen past 1.1 times
            // its size.
            Step(3f);
            Assert.True(screen.localScale.x > 1.1f);

            me.m_teleporting = false;
            // Thirty frames after arrival, the hole is open, the background image is off and the
            // zoom has passed 1.3.
            GameStandIn.Frame(30);
            Transform hole = screen.Find("JALVATOR_PerfectUI_TeleportHole");
            Assert.True(hole.gameObject.activeSelf);
            Assert.False(screen.Find("Bkg").GetComponent<Image>().enabled);
            Assert.True(screen.localScale.x > 1.3f);

            // Seventy frames later the hole and the screen are hidden and the scale is back to
            // exactly 1.
            GameStandIn.Frame(70);
            Assert.False(hole.gameObject.activeSelf);
            Assert.False(screen.gameObject.activeSelf);
            Assert.Equal(1f, screen.localScale.x);
        }

        [Fact]
        public void PortalPhotographsItsViewAndTheLinkedPortalShowsItInItsOpening()
        {
            TeleportWorld here = Spawn(GameStandIn.SpawnPortal(new Vector3(0f, 0f, 5f), Quaternion.identity));
            TeleportWorld there = Spawn(GameStandIn.SpawnPortal(new Vector3(300f, 0f, 300f), Quaternion.identity));
            ZDO hereZdo = here.m_nview.GetZDO(), thereZdo = there.m_nview.GetZDO();
            // The portals are linked in both directions, as a connected pair's ZDOs would be.
            hereZdo.SetConnection(ZDOExtraData.ConnectionType.Portal, thereZdo.m_uid);
            thereZdo.SetConnection(ZDOExtraData.ConnectionType.Portal, hereZdo.m_uid);
            // Five seconds is 20 frames, enough for the near portal to take its picture and for
            // the far one to load it.
            Step(5f);

            // The near portal's picture is stored as bytes in its own ZDO under this key.
            Assert.NotNull(hereZdo.GetByteArray("jalvator.perfectui.portalview"));
            var view = there.transform.Find("JALVATOR_PerfectUI_PortalView").GetComponent<MeshRenderer>();
            Assert.True(view.enabled);
            var picture = (Texture2D)view.sharedMaterial.mainTexture;
            Color middle = picture.GetPixel(picture.width / 2, picture.height / 2);
            // The middle pixel must match the camera's background colour in blue, and its alpha
            // must be fully opaque.
            Assert.Equal(Camera.main.backgroundColor.b, middle.b, 2);
            Assert.Equal(1f, middle.a);
            // The picture keeps a 1.4 by 2.4 opening shape. 1.4 / 2.4 is about 0.583, which
            // compares at one decimal place as 0.6.
            Assert.Equal(1.4f / 2.4f, (float)picture.width / picture.height, 1);
        }
    }
}
