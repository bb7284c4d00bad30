/*
 * Drives the build menu, the trader store, the room comfort panel and a cooking station through
 * the test game, and checks what the PerfectUI additions show. The constructor starts the game
 * before every test, but builds the hammer table and its six pieces only once, in static fields
 * that every test of the class shares. Each test opens windows and spawns objects, and it records
 * what it made in a list. Dispose then undoes player state, pins, windows and every placed clone,
 * and steps frames so that Unity's deferred Destroy calls finish before the next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALVATOR.PerfectUI;
using JALVATOR.PerfectUI.Pins;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static JALVATOR.Tests.Game;

namespace JALVATOR.Tests
{
    // Part 001: the trader's new goods, the hammer menu (new dots, comfort, pins and calculator), the room comfort
    // panel and the cooking window.
    public class PerfectUIBuildTests : IDisposable
    {
        /// <summary>
        /// Name of the child that the UI turns on to mark something as new; Has counts it only
        /// while it is itself active.
        /// </summary>
        private const string NewDot = "JALVATOR_PerfectUI_New";
        /// <summary>
        /// Pieces keyed by display name, filled by Prefab and kept across tests because the prefabs
        /// are built only once.
        /// </summary>
        private static readonly Dictionary<string, Piece> s_pieces = new Dictionary<string, Piece>();
        /// <summary>
        /// Null until the first constructor run; a non-null value is what makes later constructors
        /// skip building the prefabs again.
        /// </summary>
        private static PieceTable s_hammer;
        /// <summary>
        /// The local player at construction, restored in Dispose because one test swaps in another
        /// player.
        /// </summary>
        private readonly Player _me;
        private readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// Wood that this test added and still holds; Dispose removes this many, so a test that
        /// spends some must lower it to what is left.
        /// </summary>
        private int _wood;

        public PerfectUIBuildTests()
        {
            Game.Start();
            _me = Player.m_localPlayer;
            // Later tests reuse the table and pieces made by the first one.
            if (s_hammer != null) return;
            // The hammer and its pieces, as the game's prefabs: inactive, known to the network scene.
            var prefabs = new GameObject("_PiecePrefabs");
            // The parent is inactive before any child is added, so the prefabs themselves never
            // run as live objects; clones made from them are active because each child is active
            // itself.
            prefabs.SetActive(false);
            s_hammer = prefabs.AddComponent<PieceTable>();
            // Each piece has one requirement; Campfire and Bonfire share the Fire comfort group,
            // while Bed and Chair each have their own group.
            Prefab(prefabs, "woodwall", "Wood wall", Piece.UsageTagFlags.Building, 0, Piece.ComfortGroup.None, "Wood", 4);
            Prefab(prefabs, "stone_floor", "Stone floor", Piece.UsageTagFlags.Building, 0, Piece.ComfortGroup.None, "Stone", 2);
            Prefab(prefabs, "fire_pit", "Campfire", Piece.UsageTagFlags.Misc, 1, Piece.ComfortGroup.Fire, "Stone", 5);
            Prefab(prefabs, "bonfire", "Bonfire", Piece.UsageTagFlags.Misc, 2, Piece.ComfortGroup.Fire, "Stone", 10);
            Prefab(prefabs, "bed", "Bed", Piece.UsageTagFlags.Furniture, 2, Piece.ComfortGroup.Bed, "Wood", 8);
            Prefab(prefabs, "piece_chair", "Chair", Piece.UsageTagFlags.Furniture, 1, Piece.ComfortGroup.Chair, "Wood", 2);
        }

        /// <summary>
        /// Adds one piece prefab under the inactive parent and registers it in three places: the
        /// hammer table, the name lookup and the network scene, so it can be shown, found and
        /// placed.
        /// </summary>
        private static void Prefab(GameObject parent, string prefab, string name, Piece.UsageTagFlags tags, int comfort, Piece.ComfortGroup group, string item, int amount)
        {
            var go = new GameObject(prefab);
            go.transform.SetParent(parent.transform, false);
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = name;
            piece.m_usageTags = tags;
            piece.m_comfort = comfort;
            piece.m_comfortGroup = group;
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = amount } };
            s_hammer.m_pieces.Add(go);
            // Keyed by the display name, which is what the tests pass to Button and Room.
            s_pieces[name] = piece;
            ZNetScene.instance.AddPrefab(go);
        }

        public void Dispose()
        {
            // Undoes every change a test may have made, even one whose assertions failed partway
            // through.
            Player.m_localPlayer = _me;
            Input.SetKey(KeyCode.E, false);
            _me.m_hovering = null;
            _me.m_buildPieces = null;
            _me.m_inShelter = false;
            // Only the wood this test added is removed, which leaves the amount the player had
            // before.
            if (_wood > 0) _me.GetInventory().RemoveItem("$item_wood", _wood);
            Pinned.ClearBuilds();
            GameStandIn.Frame();
            Menu.SelectPieceList(0, false);
            Menu.Hide();
            InventoryGui.instance.Hide();
            StoreGui.instance.Hide();
            // The count prompt from the pin test is its own object under the GUI root, so it is
            // destroyed by name if a test left it open.
            Transform ask = GameStandIn.Gui.Find(JALVATOR.PerfectUI.Windows.WindowKit.AskName);
            if (ask != null) UnityEngine.Object.Destroy(ask.gameObject);
            foreach (GameObject go in _made) UnityEngine.Object.Destroy(go);
            // Placed pieces are clones of the prefabs, and the (Clone) suffix picks them out while
            // the inactive prefabs stay.
            foreach (Piece built in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
                if (built.name.EndsWith("(Clone)")) UnityEngine.Object.Destroy(built.gameObject);
            // Destroy takes effect at the end of a frame, so this step completes the removals
            // before the next test starts.
            GameStandIn.Frame();
        }

        private static BuildUi Menu => Hud.instance.m_buildUi;
        private static Player Me => Player.m_localPlayer;

        private static void Hover(BuildUiPieceButton button)
        {
            // Sends a pointer-enter event straight to the button, as the mouse would, then steps a
            // frame so the hover handling has run.
            ExecuteEvents.Execute(button.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
            GameStandIn.Frame();
        }

        // The hammer taken out and its menu opened.
        private static void OpenHammer()
        {
            Me.m_buildPieces = s_hammer;
            Menu.Show(s_hammer);
            // The frame lets the menu update its buttons and markers before a test reads them.
            GameStandIn.Frame();
        }

        /// <summary>
        /// Finds the button for the piece with that display name, and throws if the current tab
        /// does not show it.
        /// </summary>
        private static BuildUiPieceButton Button(string piece) => Menu.m_pieceButtons.First(b => b.Piece == s_pieces[piece]);
        /// <summary>
        /// Display names of the buttons in menu order, for checking filtering and sorting.
        /// </summary>
        private static string[] Shown => Menu.m_pieceButtons.Select(b => b.Piece.m_name).ToArray();
        private static bool Has(Component on, string child) => Has(on.gameObject, child);
        /// <summary>
        /// True only when the named direct child exists and is itself active; a hidden marker or a
        /// deeper one counts as absent.
        /// </summary>
        private static bool Has(GameObject on, string child) => on.transform.Find(child) is Transform t && t.gameObject.activeSelf;

        // A sheltered room with these pieces standing within reach, after a moment there.
        private void Room(params string[] pieces)
        {
            Me.m_inShelter = true;
            // Pieces stand 2, 3 and 4 metres along x from the player for three names; one second
            // of engine time then lets shelter and comfort update.
            for (int i = 0; i < pieces.Length; i++)
                _made.Add(UnityEngine.Object.Instantiate(s_pieces[pieces[i]].gameObject, Me.transform.position + new Vector3(2f + i, 0f, 0f), Quaternion.identity));
            EngineLoop.Step(1f);
        }

        [Fact]
        public void TraderMarksGoodsNewSinceTheFirstVisitUntilSelected()
        {
            Trader trader = new GameObject("Haldor").AddComponent<Trader>();
            _made.Add(trader.gameObject);
            // The helmet needs no global key and the Ruby needs one, so the first visit can show
            // only the helmet.
            foreach (var (item, key) in new[] { ("HelmetBronze", ""), ("Ruby", "defeated_gdking") })
                trader.m_items.Add(new Trader.TradeItem { m_prefab = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>(), m_requiredGlobalKey = key });
            StoreGui store = StoreGui.instance;
            store.Show(trader);
            Assert.False(Has(store.m_itemList[0], NewDot));
            store.Hide();

            // Setting the key makes the Ruby available, so it is the only good not seen on the
            // first visit and is the one dotted.
            Trader.s_globalKeys.Add("defeated_gdking");
            // The key is global, so the finally removes it even when an assertion fails; otherwise
            // later tests would see the Ruby.
            try
            {
                store.Show(trader);
                Assert.False(Has(store.m_itemList[0], NewDot));
                Assert.True(Has(store.m_itemList[1], NewDot));

                // Selecting the row clears its dot.
                Click(store.m_itemList[1].GetComponent<Button>());
                Assert.False(Has(store.m_itemList[1], NewDot));
            }
            finally { Trader.s_globalKeys.Remove("defeated_gdking"); }
        }

        [Fact]
        public void BuildMenuDotsANewlyLearnedPieceItsTagAndTabUntilHovered()
        {
            // A separate player learns the recipe, so the shared local player's recipes stay
            // untouched; Dispose restores the original player.
            Player builder = GameStandIn.SpawnPlayer("Builder", 2L);
            _made.Add(builder.gameObject);
            Player.m_localPlayer = builder;
            OpenHammer();
            Assert.DoesNotContain(Menu.GetComponentsInChildren<Transform>(), t => t.name == NewDot && t.gameObject.activeSelf);

            // Learning the Bonfire makes it the only new piece, and its dot spreads to its Misc
            // tag, the show-all tag button and the first tab.
            builder.m_knownRecipes.Add("Bonfire");
            OpenHammer();
            BuildUiTagButton Tag(string name) => Menu.m_tagButtons.First(b => b.m_text.text == name);
            Assert.True(Has(Button("Bonfire"), NewDot));
            Assert.False(Has(Button("Campfire"), NewDot));
            Assert.True(Has(Tag("Misc"), NewDot));
            Assert.False(Has(Tag("Building"), NewDot));
            Assert.True(Has(Menu.m_showAllTagsButton, NewDot));
            Assert.True(Has(Menu.m_tabButtons[0], NewDot));

            // Hovering the one new piece clears every dot, including those on its tag and its tab.
            Hover(Button("Bonfire"));
            Assert.DoesNotContain(Menu.GetComponentsInChildren<Transform>(), t => t.name == NewDot && t.gameObject.activeSelf);
        }

        [Fact]
        public void ComfortTabListsComfortPiecesWithChipsAndLightsTheHoveredGroup()
        {
            Room("Campfire");
            OpenHammer();
            string comfort = Translations.Get(Translations.Key.ComfortTag);
            // With a campfire in the room, the comfort tag sits between Furniture and Misc.
            Assert.Equal(new[] { "Building", "Furniture", comfort, "Misc" }, Menu.m_tagButtons.Select(b => b.m_text.text));

            // Index 2 is the comfort tag in the order asserted just above.
            Click(Menu.m_tagButtons[2].m_button);
            Assert.Equal(new[] { "Bonfire", "Bed", "Chair", "Campfire" }, Shown);
            TMP_Text Chip(string piece) => Button(piece).transform.Find("JALVATOR_PerfectUI_Comfort").GetComponentInChildren<TMP_Text>();
            // Each comfort piece carries a chip with its comfort value; the Bonfire and the
            // Campfire chips must differ in colour.
            Assert.Equal("+2", Chip("Bonfire").text);
            Assert.Equal(new Color(0.45f, 0.9f, 0.40f), Chip("Bonfire").color);
            Assert.Equal("+1", Chip("Campfire").text);
            Assert.Equal(new Color(0.72f, 0.72f, 0.72f), Chip("Campfire").color);

            Hover(Button("Bonfire"));
            // Hovering the Bonfire lights the other member of its Fire group, not the hovered
            // button itself.
            string[] lit = Menu.m_pieceButtons.Where(b => Has(b, "JALVATOR_PerfectUI_GroupGlow")).Select(b => b.Piece.m_name).ToArray();
            Assert.Equal(new[] { "Campfire" }, lit);
        }

        [Fact]
        public void RoomPanelShowsTheComfortOfTheRoomWhileBuilding()
        {
            Room("Campfire", "Bonfire", "Chair");
            // The bed stands 30 metres away, outside the room, so the panel must not list it.
            _made.Add(UnityEngine.Object.Instantiate(s_pieces["Bed"].gameObject, Me.transform.position + new Vector3(30f, 0f, 0f), Quaternion.identity));
            // Holding the hammer table is enough for the panel to show, without opening the menu.
            Me.m_buildPieces = s_hammer;
            GameStandIn.Frame();

            Transform panel = PinHost.Root.Find("JALVATOR_PerfectUI_RoomComfort");
            Assert.Equal(1f, panel.GetComponent<CanvasGroup>().alpha);
            string text = panel.GetComponentInChildren<TMP_Text>().text;
            Assert.Contains(Translations.Get(Translations.Key.ComfortRoom).Replace("{0}", "5"), text);
            // The campfire shares the Fire group with the bonfire and is left off the list, so
            // only the Bonfire and Chair lines appear.
            Assert.Contains("\nBonfire  <color=#BDBDBD>+2</color>\nChair  <color=#BDBDBD>+1</color>", text);
            Assert.DoesNotContain("Campfire", text);
            Assert.DoesNotContain("Bed", text);

            // Putting the hammer away fades the panel to zero alpha, and the panel itself stays in
            // the tree.
            Me.m_buildPieces = null;
            GameStandIn.Frame();
            Assert.Equal(0f, panel.GetComponent<CanvasGroup>().alpha);
        }

        [Fact]
        public void PieceMarkPinsACountThatTheCalculatorTabTotalsAndPlacingCountsDown()
        {
            // The wood held before is counted, so the expected totals hold whatever the starting
            // inventory is.
            int had = Me.GetInventory().CountItems("$item_wood");
            Me.GetInventory().AddItem(GameStandIn.CreateItem("Wood", _wood = 10));
            OpenHammer();
            Hover(Button("Wood wall"));
            Transform mark = Button("Wood wall").transform.Find("JALVATOR_PerfectUI_BuildPin");
            // Hovering the wall's button shows its pin mark on the button.
            Assert.True(Has(Button("Wood wall"), "JALVATOR_PerfectUI_BuildPinHud"));

            // Clicking the mark opens a count prompt; entering 3 and pressing Ok pins three walls
            // and tints the mark.
            Click(mark);
            Transform ask = GameStandIn.Gui.Find(JALVATOR.PerfectUI.Windows.WindowKit.AskName);
            ask.GetComponentInChildren<TMP_InputField>().text = "3";
            Click(ask.GetComponentsInChildren<Transform>().First(t => t.name == "Ok"));
            Assert.Equal(new Color(1f, 0.718f, 0.361f, 1f), mark.GetComponent<Image>().color);

            Button tab = Menu.m_tabButtons.Last();
            // Pinning adds a second tab, the calculator, which lists only the pinned piece.
            Assert.Equal(2, Menu.m_tabButtons.Count);
            Click(tab);
            GameStandIn.Frame();
            Assert.Equal(new[] { "Wood wall" }, Shown);
            TMP_Text count = Button("Wood wall").transform.Find("JALVATOR_PerfectUI_BuildCount").GetComponent<TMP_Text>();
            Assert.Equal("×3", count.text);
            Transform total = Menu.transform.Find("JALVATOR_PerfectUI_CalculatorTotal/Area/Cells/Res0");
            // Three walls at 4 wood each need 12, and the held side is the earlier wood plus the
            // 10 added.
            Assert.Equal($"{had + 10}/12", total.Find("amount").GetComponent<TMP_Text>().text);

            // Placing one wall spends 4 wood and lowers the pin to 2, so the need falls to 8 and
            // the held amount to had + 6.
            Assert.True(Me.PlacePiece(s_pieces["Wood wall"], Me.transform.position + Vector3.forward * 3f, Quaternion.identity, false));
            EngineLoop.Step(0.5f);
            Assert.Equal("×2", count.text);
            Assert.Equal($"{had + 6}/8", total.Find("amount").GetComponent<TMP_Text>().text);
            // Four of the ten added were spent, so Dispose must remove only six.
            _wood = 6;
        }

        [Fact]
        public void HoldingUseOpensTheCookingWindowWhereNoBurnKeepsFoodFromBurningAndATapStillCooks()
        {
            var go = new GameObject("piece_cookingstation");
            // The object is inactive while its ZNetView and station are added and set up, and only
            // then activated.
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            CookingStation station = go.AddComponent<CookingStation>();
            ItemDrop Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();
            // Raw meat cooks in 2 seconds, and coal is the overcooked result.
            station.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item("RawMeat"), m_to = Item("CookedMeat"), m_cookTime = 2f });
            station.m_overCookedItem = Item("Coal");
            go.transform.position = Me.transform.position + Vector3.forward;
            go.SetActive(true);
            _made.Add(go);
            Me.GetInventory().AddItem(GameStandIn.CreateItem("RawMeat", 1));

            // Holds E while hovering the object for the given number of frames, then releases the
            // key and steps one more frame so the release is seen.
            void Use(GameObject on, int frames)
            {
                Me.m_hovering = on;
                Input.SetKey(KeyCode.E, true);
                GameStandIn.Frame(frames);
                Input.SetKey(KeyCode.E, false);
                GameStandIn.Frame();
            }
            // A one-frame tap on the add-food switch still adds the raw meat and opens no window.
            Use(station.m_addFoodSwitch.gameObject, 1);
            station.GetSlot(0, out string raw, out _, out _, out _);
            Assert.Equal("RawMeat", raw);
            Assert.False(InventoryGui.IsVisible());

            // Holding for 30 frames on the station itself opens the cooking window under the
            // inventory GUI, with the raw meat in slot 0.
            Use(go, 30);
            Transform window = InventoryGui.instance.transform.GetComponentsInChildren<Transform>().First(t => t.name == "JALVATOR_PerfectUI_Cooking");
            Assert.True(window.gameObject.activeInHierarchy);
            Assert.Equal("RawMeat", window.Find("Cells/Slot0/icon").GetComponent<Image>().sprite.name);

            // With no-burn on, eight seconds, far past the 2-second cook time, leave the meat
            // cooked and done instead of turning it to coal.
            Click(window.Find("JALVATOR_PerfectUI_NoBurn").GetComponent<Toggle>());
            for (int i = 0; i < 8; i++) EngineLoop.Step(1f);
            station.GetSlot(0, out string cooked, out _, out CookingStation.Status status, out _);
            Assert.Equal(("CookedMeat", CookingStation.Status.Done), (cooked, status));
            Assert.Equal("CookedMeat", window.Find("Cells/Slot0/icon").GetComponent<Image>().sprite.name);
        }
    }
}
