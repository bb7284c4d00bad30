/*
 * Opens a single item stand as a 1x1 chest in the standard inventory window and keeps that cell in
 * step with the stand's ZDO. RequestOpen starts a coroutine on the stand that checks ward access
 * and the shared stand lock, and waits up to three seconds for ZDO ownership. Create then builds a
 * hidden child object with a Container whose inventory is filled from the ZDO. While the window
 * shows that container, Update does three things: it closes the session if ownership or the window
 * is lost, flushes user edits (Normalize then Write), and reloads when the ZDO changed from
 * elsewhere. Only one session exists at a time through Current, and End is the single idempotent
 * teardown that flushes, releases the lock and destroys the object.
 */
using System.Collections;
using UnityEngine;

namespace JALVATOR.AdvancedArmorStand
{
    /// <summary>
    /// Open session of a Valheim item stand: 1x1 inventory of the stand's item.
    /// Same pattern as StandSession for armor stands.
    /// </summary>
    internal sealed class ItemStandSession : MonoBehaviour
    {
        /// <summary>
        /// Seconds OpenRoutine waits for an ownership request to succeed before it shows the busy
        /// message.
        /// </summary>
        private const float OwnershipTimeout = 3f;

        /// <summary>
        /// The only cell of the 1x1 inventory. Every item stored by this session is given this grid
        /// position.
        /// </summary>
        private static readonly Vector2i CellPos = new Vector2i(0, 0);

        /// <summary>
        /// Static, so at most one item stand session is tracked. OpenRoutine closes any armor stand
        /// session and any previous item stand session before creating a new one.
        /// </summary>
        internal static ItemStandSession Current { get; private set; }
        internal ItemStand Stand { get; private set; }
        internal Container Container { get; private set; }
        internal Inventory Inventory { get; private set; }

        private ZNetView _nview;
        /// <summary>
        /// Item object last loaded from or written to the ZDO. Normalize lets another placeable
        /// item replace it, and Write uses it to skip rewriting an unchanged item.
        /// </summary>
        private ItemDrop.ItemData _written;
        /// <summary>
        /// ZDO DataRevision as of this session's last read or write. Update compares against it to
        /// spot changes it did not make.
        /// </summary>
        private uint _lastRevision;
        /// <summary>
        /// True while the session edits the inventory itself, so that OnInventoryChanged does not
        /// treat those edits as user changes.
        /// </summary>
        private bool _suspendSync;
        /// <summary>
        /// Set by user edits to the inventory and cleared by Flush when it writes them to the ZDO.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Set once by End. Afterwards flushes, dirty marking and button refreshes stop.
        /// </summary>
        private bool _ended;

        internal static bool Handles(ItemStand stand)
        {
            // Only removable stands that do not auto attach and hold no guardian power qualify.
            // They also need a valid net view and a Piece component.
            return stand != null && stand.m_canBeRemoved && !stand.m_autoAttach
                && stand.m_guardianPower == null && stand.m_nview != null
                && stand.m_nview.IsValid() && stand.GetComponent<Piece>() != null;
        }

        internal static bool IsOpenOn(ItemStand stand)
        {
            return Current != null && Current.Stand == stand;
        }

        internal bool HasItem => Inventory.m_inventory.Count > 0;

        // ----------------------------------------------------------------------
        //  Open sequence (mirrors StandSession.OpenRoutine)
        // ----------------------------------------------------------------------

        internal static void RequestOpen(ItemStand stand, Player player)
        {
            // Stops a second open of the stand that is already shown.
            if (stand == null || player == null || IsOpenOn(stand))
            {
                return;
            }

            // Runs on the stand itself, so Unity stops the coroutine if the stand's object is
            // destroyed during the wait.
            stand.StartCoroutine(OpenRoutine(stand, player));
        }

        private static IEnumerator OpenRoutine(ItemStand stand, Player player)
        {
            ZNetView nview = stand.m_nview;
            if (nview == null || !nview.IsValid() || InventoryGui.instance == null)
            {
                yield break;
            }

            // Ward check at the stand's position. On failure the routine just ends and shows no
            // message of its own.
            if (!PrivateArea.CheckAccess(stand.transform.position, 0f, true))
            {
                yield break;
            }

            // cheap pre-check like Container: held by another player
            if (StandLock.IsHeldByOther(nview.GetZDO()))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_inuse");
                yield break;
            }

            // claim ZDO ownership first, like Container does when a chest is opened
            if (!nview.IsOwner())
            {
                // Asks the current owner to hand over the ZDO, then polls once per frame until
                // ownership arrives, the stand or view goes away, or 3 seconds pass.
                nview.InvokeRPC("RPC_RequestOwn");
                float deadline = Time.time + OwnershipTimeout;
                while (stand != null && nview.IsValid() && !nview.IsOwner() && Time.time < deadline)
                {
                    yield return null;
                }

                // The stand, its view or the player can disappear during the waiting frames.
                if (stand == null || !nview.IsValid() || player == null)
                {
                    yield break;
                }

                if (!nview.IsOwner())
                {
                    player.Message(MessageHud.MessageType.Center, "$jalvator_aas_busy_item");
                    yield break;
                }
            }

            // Rechecked after the wait, because another player may have taken the lock or another
            // open may have finished in the meantime.
            if (StandLock.IsHeldByOther(nview.GetZDO()) || IsOpenOn(stand) || InventoryGui.instance == null)
            {
                yield break;
            }

            // Any open armor stand or item stand session is closed first, so only one stand
            // container is shown.
            StandSession.Current?.Close();
            Current?.Close();
            Create(stand);
        }

        private static void Create(ItemStand stand)
        {
            GameObject go = new GameObject("JALVATOR_AdvancedArmorStand_ItemStandInventory");
            // Created inactive, so Unity defers the Container's Awake until the fields below are
            // set.
            go.SetActive(false);
            go.transform.SetParent(stand.transform, false);
            ItemStandSession session = go.AddComponent<ItemStandSession>();

            Container container = go.AddComponent<Container>();
            // Added to the shared container list here and removed again in End.
            StandSession.Containers.Add(container);
            container.m_name = stand.m_name;
            // The window shows a single cell, which matches the 1x1 inventory Init creates.
            container.m_width = 1;
            container.m_height = 1;
            container.m_rootObjectOverride = stand.m_nview;
            container.m_privacy = Container.PrivacySetting.Public;
            container.m_checkGuardStone = false;

            go.SetActive(true);
            // Init runs after activation and replaces the container's view and inventory with the
            // stand's view and a fresh 1x1 inventory.
            session.Init(stand, container);
            Current = session;

            InventoryGui.instance.Show(container);
            // The take button is shown with the stand's own take text. LateUpdate refreshes it
            // every frame after this.
            StandButtons.Show("$piece_itemstand_take");
        }

        private void Init(ItemStand stand, Container container)
        {
            Stand = stand;
            Container = container;
            _nview = stand.m_nview;

            // Starts empty, and Reload fills it from the ZDO.
            Inventory = new Inventory(stand.m_name, null, 1, 1);
            container.m_nview = _nview;
            container.m_inventory = Inventory;

            // The lock is taken before the window shows any content. End releases it on every way
            // out.
            StandLock.Take(_nview.GetZDO());

            Reload();
            // Subscribed after the first Reload, so loading the stored item does not mark the
            // session dirty.
            Inventory.m_onChanged += OnInventoryChanged;
        }

        private void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_currentContainer != Container)
            {
                // No window, or a window showing another container, means the player closed it
                // some other way.
                End();  // external close: Esc, dead body, object destroyed
                return;
            }

            // ZDO ownership can move mid-session (distance transfer); close instead of fighting
            if (Stand == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner() || Player.m_localPlayer == null)
            {
                // Ownership can move during a session, for example through distance handover. The
                // session closes rather than writing to a ZDO it does not own.
                gui.CloseContainer();
                End();
                return;
            }

            // Own edits are written first. Write then updates _lastRevision, so they are not
            // mistaken for an outside change below.
            Flush();

            uint revision = _nview.GetZDO().DataRevision;
            if (revision != _lastRevision)
            {
                // external state change
                if (StoredHash() != HashOf(Inventory.GetItemAt(CellPos.x, CellPos.y)))
                {
                    if (gui.m_dragInventory == Inventory)
                    {
                        // A drag from this inventory is cancelled, because Reload replaces the
                        // item objects it refers to.
                        gui.SetupDragItem(null, null, 1);
                    }

                    Reload();
                }

                // Recorded even when no reload was needed, so the same revision is not checked
                // again.
                _lastRevision = _nview.GetZDO().DataRevision;
            }
        }

        private void LateUpdate()
        {
            if (!_ended && Current == this)
            {
                // Refreshes the shared stand buttons after each frame's inventory changes, with no
                // exchange mode and with whether the cell holds an item.
                StandButtons.Refresh(Container, ExchangeMode.None, HasItem);
            }
        }

        private void OnDestroy()
        {
            // Destroying the object by any route still runs the teardown. End returns at once if
            // it already ran.
            End();
        }

        internal void Close()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui != null && gui.m_currentContainer == Container)
            {
                // Closes the window only while it still shows this container, so another open
                // container is left alone.
                gui.CloseContainer();
            }

            End();
        }

        private void End()
        {
            if (_ended)
            {
                return;
            }

            // Flush must run before _ended is set, because Flush does nothing once the session has
            // ended.
            Flush();
            _ended = true;

            // Only the current session clears Current and hides the buttons, so a stale session
            // ending late does not hide a newer session's buttons.
            if (Current == this)
            {
                Current = null;
                StandButtons.Hide();
            }

            if (_nview != null && _nview.IsValid())
            {
                StandLock.Release(_nview.GetZDO());
            }

            StandSession.Containers.Remove(Container);

            // Unity's overloaded null check is false once the component is destroyed, for example
            // when End runs from OnDestroy.
            if (this != null && gameObject != null)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        // ----------------------------------------------------------------------
        //  State sync: the stored item is written to the ZDO by the owner and
        //  shown to everybody through the SetVisualItem RPC.
        // ----------------------------------------------------------------------

        internal bool CanPlace(ItemDrop.ItemData item)
        {
            // The stand's CanAttach decides what fits. A drop prefab is required because the
            // stored hash is taken from the prefab name.
            return item != null && item.m_dropPrefab != null && Stand != null && Stand.CanAttach(item);
        }

        private int StoredHash()
        {
            // Zero means the stand is empty.
            return _nview.GetZDO().GetInt(ZDOVars.s_item, 0);
        }

        private static int HashOf(ItemDrop.ItemData item)
        {
            // Stable hash of the drop prefab name, or 0 for no item. Load resolves the same value
            // through ObjectDB.GetItemPrefab.
            return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
        }

        // rebuild inventory content from ZDO
        private void Reload()
        {
            // Suppresses the Changed event below, so that loading does not mark the session dirty
            // and write the same data back.
            _suspendSync = true;
            try
            {
                Inventory.m_inventory.Clear();
                _written = null;

                ItemDrop.ItemData item = Load();
                if (item != null)
                {
                    item.m_gridPos = CellPos;
                    Inventory.m_inventory.Add(item);
                    _written = item;
                }

                Inventory.Changed(false, false);
            }
            finally
            {
                _suspendSync = false;
            }

            // The state just read becomes the known revision for Update's comparison.
            _lastRevision = _nview.GetZDO().DataRevision;
        }

        private ItemDrop.ItemData Load()
        {
            int hash = StoredHash();
            // A zero hash, a missing ObjectDB or an unknown prefab all give an empty cell.
            GameObject prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return null;
            }

            // Starts from the prefab's default data, lets the ZDO fill in the saved item fields,
            // then forces a single unequipped item.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            ItemDrop.LoadFromZDO(item, _nview.GetZDO());
            item.m_stack = 1;
            item.m_equipped = false;
            return item;
        }

        private void OnInventoryChanged()
        {
            // Only changes made while sync is not suspended count as user edits.
            if (!_suspendSync && !_ended)
            {
                _dirty = true;
            }
        }

        private void Flush()
        {
            // Only the owner writes. A non-owner leaves the dirty flag set, and Update closes such
            // a session anyway.
            if (!_dirty || _ended || Stand == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            // Cleared before writing, so a failing write is logged once instead of being retried
            // every frame.
            _dirty = false;
            _suspendSync = true;
            try
            {
                Write(Normalize());
                // Raised with sync suspended, so the window shows what Normalize moved without
                // re-marking the session dirty.
                Inventory.Changed(false, false);
            }
            catch (System.Exception e)
            {
                AdvancedArmorStandPlugin.Log.LogError("Item stand sync failed: " + e);
            }
            finally
            {
                _suspendSync = false;
            }
        }

        // keep at most one placeable item; return anything else to the player
        private ItemDrop.ItemData Normalize()
        {
            ItemDrop.ItemData keep = null;
            foreach (ItemDrop.ItemData item in Inventory.m_inventory)
            {
                // A later placeable item replaces the kept one only while the kept one is the item
                // already written. Example: written sword A, then axe B dropped in. A is kept
                // first, then B replaces it because keep is _written, and A is returned. If
                // neither is _written, the first stays.
                if (CanPlace(item) && (keep == null || keep == _written))
                {
                    keep = item;
                }
            }

            // The list is copied because items are removed while iterating.
            foreach (ItemDrop.ItemData item in Inventory.m_inventory.ToArray())
            {
                if (item != keep)
                {
                    Inventory.m_inventory.Remove(item);
                    ReturnToPlayer(item);
                }
            }

            if (keep == null)
            {
                return null;
            }

            keep.m_equipped = false;
            keep.m_gridPos = CellPos;
            // Example: a stack of 3 keeps 1 on the stand and returns a clone with 2 to the player.
            if (keep.m_stack > 1)
            {
                ItemDrop.ItemData rest = keep.Clone();
                rest.m_stack = keep.m_stack - 1;
                keep.m_stack = 1;
                ReturnToPlayer(rest);
            }

            return keep;
        }

        private void Write(ItemDrop.ItemData item)
        {
            ZDO zdo = _nview.GetZDO();
            int hash = StoredHash();

            if (item == null)
            {
                // Only clears a stand that holds something, which avoids an extra RPC for an empty
                // stand.
                if (hash != 0)
                {
                    zdo.Set(ZDOVars.s_item, 0);
                    zdo.Set(ZDOVars.s_type, 0);
                    // The zero arguments tell every client to clear the shown model.
                    _nview.InvokeRPC(ZNetView.Everybody, "SetVisualItem", 0, 0, 0, 0);
                }
            }
            else if (_written != item || hash != HashOf(item))
            {
                // Reached when the kept item is a new object or the stored hash no longer matches
                // it. A single unequipped clone is saved, so stack and equipped state never reach
                // the ZDO.
                int newHash = HashOf(item);
                ItemDrop.ItemData data = item.Clone();
                data.m_stack = 1;
                data.m_equipped = false;

                zdo.Set(ZDOVars.s_item, newHash);
                ItemDrop.SaveToZDO(data, zdo);
                // Every client gets the hash, variant, quality and orientation to rebuild the
                // shown model.
                _nview.InvokeRPC(ZNetView.Everybody, "SetVisualItem", newHash, data.m_variant, data.m_quality, Stand.GetOrientation());

                if (Game.instance != null)
                {
                    // Counts one stand use per newly written item.
                    Game.instance.IncrementPlayerStat(PlayerStatType.ItemStandUses);
                }
            }

            _written = item;
            // The revision after this session's own write, so Update does not treat the write as
            // an outside change.
            _lastRevision = zdo.DataRevision;
        }

        private void ReturnToPlayer(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            // Goes to the local inventory when possible. Otherwise, with no local player or a full
            // inventory, the item is dropped into the world.
            if (player != null && player.GetInventory().AddItem(item))
            {
                return;
            }

            // Dropped 1 unit up and 1 unit forward from the player, or from the stand when there
            // is no local player.
            Transform anchor = player != null ? player.transform : Stand.transform;
            ItemDrop.DropItem(item, item.m_stack, anchor.position + anchor.forward + Vector3.up, Quaternion.identity);
        }

        // ----------------------------------------------------------------------
        //  Row actions
        // ----------------------------------------------------------------------

        // take the item back, to its remembered slot when that is free
        internal void TakeAll()
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData item = Inventory.GetItemAt(CellPos.x, CellPos.y);
            // Only the current, live, owning session may move the item.
            if (player == null || item == null || Current != this || _ended || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            Inventory playerInventory = player.GetInventory();
            // Checked before removal, so a full inventory leaves the item on the stand.
            if (!playerInventory.CanAddItem(item, item.m_stack))
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return;
            }

            Inventory.m_inventory.Remove(item);

            // The remembered slot is used only if it lies inside the grid and is free. The bounds
            // test also rejects negative coordinates.
            Vector2i spot = StandMemory.Take(item);
            bool placed = spot.x >= 0 && spot.y >= 0 && spot.x < playerInventory.m_width && spot.y < playerInventory.m_height
                && playerInventory.GetItemAt(spot.x, spot.y) == null
                && playerInventory.AddItem(item, spot);
            // Falls back to any free slot, and finally to a drop through ReturnToPlayer.
            if (!placed && !playerInventory.AddItem(item))
            {
                ReturnToPlayer(item);   // drop
            }

            // Flushed at once, so the ZDO and the shown model are cleared straight away rather
            // than on the next Update.
            _dirty = true;
            Flush();
            Inventory.Changed(false, false);
        }

        // place one of the player's items: remember its slot, unequip it and store a single copy
        internal bool PlaceFromPlayer(Player player, ItemDrop.ItemData item)
        {
            // The item must still be in the player's inventory, so a stale reference cannot create
            // a copy.
            if (!CanPlace(item) || !player.GetInventory().ContainsItem(item))
            {
                return false;
            }

            // Only one unit moves even from a stack. The original grid position is remembered, so
            // TakeAll can put it back there.
            ItemDrop.ItemData placed = item.Clone();
            placed.m_stack = 1;
            placed.m_equipped = false;
            placed.m_gridPos = CellPos;
            StandMemory.Remember(placed, item.m_gridPos);

            // Unequipped before the unit is removed.
            player.UnequipItem(item, true);
            player.GetInventory().RemoveItem(item, 1);

            Inventory.m_inventory.Add(placed);
            Inventory.Changed(false, false);
            // With the new item in the cell, Normalize keeps it over the previously written item
            // and returns the old one to the player.
            Flush();
            return true;
        }
    }
}
