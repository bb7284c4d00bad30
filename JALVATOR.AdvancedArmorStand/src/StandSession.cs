/*
 * Shows a vanilla armor stand's slots as an ordinary Container in the inventory GUI and keeps the
 * two in step. RequestOpen starts a coroutine that waits for ZDO ownership and the stand lock.
 * Create then builds a session and Container on an inactive child object, and Init loads the
 * stand's slots into a private Inventory. Each frame, Update flushes grid edits back to the stand
 * through Normalize and WriteSlots, and reloads when the stand's ZDO revision changes under it.
 * LateUpdate rebuilds the quick-exchange plan for the buttons, and Exchange, TakeAll and
 * PlaceFromPlayer use the same flush path. End runs at most once, releases the lock and destroys
 * the object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace JALVATOR.AdvancedArmorStand
{
    /// <summary>
    /// The GUI layer over a vanilla armor stand. It shows the stand's slots through one
    /// private <see cref="Container"/>, whose cells come from <see cref="StandLayout"/>.
    /// <para>
    /// The armor inventory is an ordinary <see cref="Inventory"/>, filled from the stand's
    /// slots. Every change to it is synchronized back to the stand.
    /// </para>
    /// </summary>
    internal sealed class StandSession : MonoBehaviour
    {
        /// <summary>
        /// The one open session. Create sets it and End clears it, and OpenRoutine closes any
        /// previous session first, so at most one is live.
        /// </summary>
        internal static StandSession Current { get; private set; }

        /// <summary>
        /// Set once in Init and never changed; the session object is a child of this stand and is
        /// destroyed with it.
        /// </summary>
        internal ArmorStand Stand { get; private set; }
        /// <summary>
        /// The Container shown by InventoryGui; Update compares it with gui.m_currentContainer to
        /// notice that the player closed or switched containers.
        /// </summary>
        internal Container Container { get; private set; }
        /// <summary>
        /// The grid the player edits. Cells are found by grid position through _cells[i].GridPos,
        /// and edits reach the stand only through Flush.
        /// </summary>
        internal Inventory Inventory { get; private set; }

        // ---- Quick exchange -------------------------------------------------------
        //
        // Quick exchange trades the items on the stand against what the player wears,
        // one stand cell at a time, and applies the whole plan at once or not at all.

        private enum HotbarPick
        {
            /// <summary>
            /// Selects which class of hotbar item FindInHotbar matches; Bow is the switch's default
            /// branch.
            /// </summary>
            OneHandedMelee,
            AnyMelee,
            Shield,
            Bow,
        }

        /// <summary>One paired change. Either side may be empty, but never both.</summary>
        private struct Move
        {
            /// <summary>
            /// Index into _cells, that is, a logical grid cell rather than a physical stand slot.
            /// </summary>
            internal int Cell;
            internal ItemDrop.ItemData OnStand;
            internal ItemDrop.ItemData FromPlayer;
            // Saved so that the stand's item goes back where the player's item was rather
            // than into the first free cell.
            internal Vector2i PlayerPos;
        }

        /// <summary>
        /// Rebuilt from scratch by each BuildPlan pass, with at most one move per cell.
        /// </summary>
        private readonly List<Move> _plan = new List<Move>(9);
        /// <summary>
        /// Scratch copy used only inside FreeSlotsAfterRemoving to restore the bag's item list
        /// afterwards.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _inventorySnapshot = new List<ItemDrop.ItemData>(64);
        /// <summary>
        /// Hand choices made by SelectHands and then consumed by BuildPlan for the Weapon and
        /// Offhand cells. BuildPlan may clear both.
        /// </summary>
        private ItemDrop.ItemData _giveWeapon;
        private ItemDrop.ItemData _giveOffhand;
        /// <summary>
        /// Moves whose OnStand is set, meaning items arriving at the player, and moves whose
        /// FromPlayer is set, meaning items leaving the player. BuildPlan picks Mode from these two
        /// counts.
        /// </summary>
        private int _planArriving;
        private int _planLeaving;
        /// <summary>
        /// True when the off-hand cell is excluded and still holds an item. Placeable then refuses
        /// two-handers for the weapon cell, so an exchange never hangs a two-hander next to the
        /// kept off-hand item.
        /// </summary>
        private bool _oneHandedOnly;

        /// <summary>
        /// Seconds OpenRoutine waits for the ownership transfer before giving up with a busy
        /// message.
        /// </summary>
        private const float OwnershipTimeout = 3f;

        private ZNetView _nview;
        /// <summary>
        /// Logical cells from StandLayout.Get. Each cell has a Kind, a GridPos in the container and
        /// a Physical stand slot index.
        /// </summary>
        private StandCell[] _cells;
        private int _slotCount;
        /// <summary>
        /// Cells whose stored item is missing or not accepted. The plan, WriteSlots,
        /// SlotsDifferFromView and CanPlace all skip them, so their slots are never rewritten.
        /// </summary>
        private bool[] _foreign;
        /// <summary>
        /// The item object and stack count last loaded into or written from each cell. WriteSlots
        /// compares against them to skip unchanged cells, and IsOld uses the object identity to
        /// tell items already on the stand from ones just placed.
        /// </summary>
        private ItemDrop.ItemData[] _written;
        private int[] _writtenStack;
        /// <summary>
        /// The ZDO DataRevision after this session's own reads and writes. Update reloads only when
        /// the revision moves past it, which means something else changed the stand.
        /// </summary>
        private uint _lastRevision;
        /// <summary>
        /// Raised while the session itself rewrites Inventory, so OnInventoryChanged does not
        /// mistake that for a player edit.
        /// </summary>
        private bool _suspendSync;
        private bool _dirty;
        /// <summary>
        /// Makes End run once, and stops Flush, CanAct and ToggleExcluded once the session has
        /// closed.
        /// </summary>
        private bool _ended;

        /// <summary>
        /// Counts strays as well as grid items, so Take All still has work when only hidden
        /// physical slots hold something.
        /// </summary>
        internal bool HasItems { get { return Inventory.m_inventory.Count > 0 || _strays.Count > 0; } }

        /// <summary>
        /// Called every LateUpdate so the button labels follow the player's current equipment.
        /// Without a local player, the plan is emptied and Mode becomes None, which offers nothing.
        /// </summary>
        internal void RefreshPlan()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                _plan.Clear();
                Mode = ExchangeMode.None;
                return;
            }
            BuildPlan(player);
        }

        /// <summary>
        /// Works in three passes so that no item is in two places at once: take the player's items
        /// out of the bag, swap the grid contents, then hand the stand's items to the player. The
        /// plan is rebuilt here rather than trusting the last LateUpdate.
        /// </summary>
        internal void Exchange()
        {
            Player player = Player.m_localPlayer;
            if (!CanAct(player))
            {
                return;
            }
            BuildPlan(player);
            if (Mode == ExchangeMode.None)
            {
                return;
            }

            Inventory bag = player.GetInventory();
            // Paired moves reuse the freed cell, so only unpaired items need room. For example,
            // the stand holds a helmet and a chest piece and the player wears only a helmet: one
            // pair and one lone arrival, so at least one free cell is needed after removing
            // unpaired leaving items.
            if (FreeSlotsAfterRemoving(bag) < ArrivingWithoutPartner())
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return;
            }

            // Grid positions have to be saved before RemoveItem empties those cells. A move with
            // no player item gets (-1,-1), which AddAt rejects, so that arrival falls back to the
            // bag's first free cell.
            for (int i = 0; i < _plan.Count; i++)
            {
                Move move = _plan[i];
                move.PlayerPos = move.FromPlayer != null ? move.FromPlayer.m_gridPos : new Vector2i(-1, -1);
                _plan[i] = move;
            }

            // Each item is unequipped before it is removed, so the player never keeps an equipped
            // reference to an item that has left the bag.
            foreach (Move move in _plan)
            {
                if (move.FromPlayer == null)
                {
                    continue;
                }
                if (player.IsItemEquiped(move.FromPlayer))
                {
                    player.UnequipItem(move.FromPlayer, false);
                }
                bag.RemoveItem(move.FromPlayer);
            }
            // The grid list is edited directly, and nothing is signalled until FinishAction.
            // m_equipped is cleared because a stand item counts as worn only in the player's bag.
            foreach (Move move in _plan)
            {
                if (move.OnStand != null)
                {
                    Inventory.m_inventory.Remove(move.OnStand);
                }
                if (move.FromPlayer != null)
                {
                    move.FromPlayer.m_equipped = false;
                    move.FromPlayer.m_gridPos = PosOf(move.Cell);
                    Inventory.m_inventory.Add(move.FromPlayer);
                }
            }
            // Each stand item goes to its partner's old cell if that is in bounds and free,
            // otherwise anywhere in the bag, and is then equipped. If the bag refuses it,
            // ReturnToPlayer tries again and drops it on failure.
            foreach (Move move in _plan)
            {
                if (move.OnStand != null)
                {
                    if (AddAt(bag, move.OnStand, move.PlayerPos) || bag.AddItem(move.OnStand))
                    {
                        player.EquipItem(move.OnStand, true);
                    }
                    else
                    {
                        ReturnToPlayer(move.OnStand);
                    }
                }
            }
            // The Changed call inside FinishAction reaches OnInventoryChanged, which marks the
            // session dirty, so the Flush that follows writes the swapped grid to the stand.
            FinishAction();
        }

        /// <summary>
        /// Needs one free bag cell per grid item and per stray; stacking into existing bag stacks
        /// is not counted. Grid items are taken from the list, and strays are read from and cleared
        /// in their physical slots.
        /// </summary>
        internal void TakeAll()
        {
            Player player = Player.m_localPlayer;
            if (!CanAct(player) || !HasItems)
            {
                return;
            }
            Inventory bag = player.GetInventory();
            // The bag has to hold as many free cells as there are items to come back.
            if (bag.GetEmptySlots() < Inventory.m_inventory.Count + _strays.Count)
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return;
            }
            foreach (ItemDrop.ItemData item in Inventory.m_inventory.ToArray())
            {
                Inventory.m_inventory.Remove(item);
                if (!bag.AddItem(item))
                {
                    ReturnToPlayer(item);
                }
            }
            foreach (int index in _strays.ToArray())
            {
                ItemDrop.ItemData item = StandSlots.Load(Stand, index);
                if (item == null)
                {
                    continue;
                }
                StandSlots.Clear(Stand, index);
                if (!bag.AddItem(item))
                {
                    ReturnToPlayer(item);
                }
            }
            // The flush writes the now-empty grid to the stand before Reload reads it back. Reload
            // is needed because the stray slots were cleared outside the grid.
            FinishAction();
            Reload();
        }

        /// <summary>
        /// Which exchange the stand offers, by how many items would change hands each way.
        /// </summary>
        internal ExchangeMode Mode { get; private set; }

        /// <summary>
        /// First a pass without the hotbar. If nothing arrives, a hotbar pass decides between Hang
        /// and None. If items arrive and none leave, the mode is Equip and the first-pass plan
        /// stands, so hotbar items are not pulled in. Otherwise a hotbar pass builds a Swap.
        /// </summary>
        private void BuildPlan(Player player)
        {
            BuildPlan(player, false);
            // With nothing to take from the stand, a second pass that also looks in the hotbar
            // decides whether anything can be equipped. Its leaving count picks Hang over None.
            if (_planArriving == 0)
            {
                BuildPlan(player, true);
                Mode = _planLeaving > 0 ? ExchangeMode.Hang : ExchangeMode.None;
            }
            else if (_planLeaving == 0)
            {
                Mode = ExchangeMode.Equip;
            }
            else
            {
                BuildPlan(player, true);
                Mode = ExchangeMode.Swap;
            }
        }

        /// <summary>
        /// Each pass resets the plan and counters, picks the hand items, then adds one move per
        /// usable cell in _cells order. PickAmmo sees a bow in the plan only if the weapon cell
        /// comes before the ammo cell in that order.
        /// </summary>
        private void BuildPlan(Player player, bool includeHotbar)
        {
            _plan.Clear();
            _planArriving = 0;
            _planLeaving = 0;
            SelectHands(player, includeHotbar);
            // When the stand has something elsewhere but nothing for the hands, the player's
            // weapons stay put, so an equip does not also hang them. When the stand is empty, the
            // hands stay in play for Hang.
            if (!StandOffersHands() && StandOffersAnything())
            {
                // Nothing on the stand for the hands, so neither side does anything there.
                _giveWeapon = null;
                _giveOffhand = null;
            }
            for (int index = 0; index < _slotCount; index++)
            {
                if (_foreign[index] || IsExcluded(index))
                {
                    continue;
                }
                CellKind kind = _cells[index].Kind;
                ItemDrop.ItemData onStand = ItemIn(index);
                ItemDrop.ItemData fromPlayer;
                if (kind == CellKind.Weapon)
                {
                    fromPlayer = _giveWeapon;
                }
                else if (kind == CellKind.Offhand)
                {
                    fromPlayer = _giveOffhand;
                }
                else if (kind == CellKind.Ammo)
                {
                    fromPlayer = PickAmmo(player, index, onStand != null);
                }
                else
                {
                    fromPlayer = PickWorn(StandLayout.WornFor(player, kind), index);
                }
                // Cells with nothing going either way add no move, which keeps the rule that a
                // move is never empty on both sides.
                if (onStand == null && fromPlayer == null)
                {
                    continue;
                }
                _plan.Add(new Move { Cell = index, OnStand = onStand, FromPlayer = fromPlayer });
                if (onStand != null)
                {
                    _planArriving++;
                }
                if (fromPlayer != null)
                {
                    _planLeaving++;
                }
            }
        }

        /// <summary>
        /// Returns null when no bow is being hung and the stand has no ammo. Otherwise it returns
        /// the equipped ammo if that fits. With no usable equipped ammo and a committed bow, it
        /// takes the bag's first ammo of the bow's ammo type in reading order.
        /// </summary>
        private ItemDrop.ItemData PickAmmo(Player player, int cell, bool standHasAmmo)
        {
            // The bow the plan already puts on the stand, whose ammunition the cell should get.
            ItemDrop.ItemData committed = null;
            for (int i = 0; i < _plan.Count && committed == null; i++)
            {
                ItemDrop.ItemData chosen = _plan[i].FromPlayer;
                if (chosen != null && chosen.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                {
                    committed = chosen;
                }
            }
            if (committed == null && !standHasAmmo)
            {
                return null;
            }

            ItemDrop.ItemData worn = PickWorn(player.m_ammoItem, cell);
            if (worn != null || committed == null)
            {
                return worn;
            }
            // Otherwise the first matching ammunition in the bag.
            ItemDrop.ItemData pick = null;
            List<ItemDrop.ItemData> items = player.GetInventory().m_inventory;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo)
                {
                    continue;
                }
                if (item.m_shared.m_ammoType != committed.m_shared.m_ammoType)
                {
                    continue;
                }
                // Reading order is row first, then column. Ammo at (3,1) beats ammo at (0,2)
                // because of its lower y. A better candidate is taken only if it also fits the
                // cell and is not already planned.
                bool better = pick == null
                              || item.m_gridPos.y < pick.m_gridPos.y
                              || (item.m_gridPos.y == pick.m_gridPos.y
                                  && item.m_gridPos.x < pick.m_gridPos.x);
                if (better && CanPlace(cell, item) && !IsPlanned(item))
                {
                    pick = item;
                }
            }
            return pick;
        }

        /// <summary>
        /// Rejects null, items the cell will not accept and items already chosen for another cell,
        /// so one item never fills two cells.
        /// </summary>
        private ItemDrop.ItemData PickWorn(ItemDrop.ItemData worn, int cell)
        {
            if (worn == null || !CanPlace(cell, worn) || IsPlanned(worn))
            {
                return null;
            }
            return worn;
        }

        /// <summary>
        /// Priority order: a worn bow in either hand goes alone and ends the choice. After that, a
        /// shield from the left hand or the hotbar, then melee from the right hand, the left hand,
        /// then the hotbar. With a shield, one-handed hotbar melee is tried first. A hotbar bow is
        /// tried only when nothing else was found.
        /// </summary>
        private void SelectHands(Player player, bool includeHotbar)
        {
            _giveWeapon = null;
            _giveOffhand = null;

            int weaponCell = CellOf(CellKind.Weapon);
            int offhandCell = CellOf(CellKind.Offhand);
            // Both flags are read before excluded cells are turned into -1 below, because they
            // test the exclusion and contents of those cells.
            bool handsExcluded = offhandCell >= 0 && IsExcluded(offhandCell) && ItemIn(offhandCell) != null;
            // A two-hander kept in an excluded weapon cell keeps the off-hand empty as well.
            bool bigStripped = weaponCell >= 0 && IsExcluded(weaponCell) && TwoHanderInWeaponCell() != null;
            // A cell index of -1 makes Placeable, and so every pick for that hand, return null.
            if (weaponCell >= 0 && IsExcluded(weaponCell))
            {
                weaponCell = -1;
            }
            // && binds tighter than ||, so this reads: the off-hand cell is excluded, or a
            // two-hander stays in an excluded weapon cell.
            if (offhandCell >= 0 && IsExcluded(offhandCell) || bigStripped)
            {
                offhandCell = -1;
            }
            _oneHandedOnly = handsExcluded;

            ItemDrop.ItemData right = player.m_rightItem;
            ItemDrop.ItemData left = player.m_leftItem;

            // The left hand is checked first, so a bow in the left hand is the one chosen when
            // both hands qualify.
            ItemDrop.ItemData wornBow = StandLayout.IsBow(left) ? left : StandLayout.IsBow(right) ? right : null;
            if (wornBow != null)
            {
                _giveWeapon = Placeable(weaponCell, wornBow);
                return;
            }

            ItemDrop.ItemData shield = null;
            if (offhandCell >= 0)
            {
                shield = StandLayout.IsShield(left) ? Placeable(offhandCell, left) : null;
                if (shield == null && includeHotbar)
                {
                    shield = FindInHotbar(player, offhandCell, HotbarPick.Shield);
                }
            }

            ItemDrop.ItemData melee = null;
            if (weaponCell >= 0)
            {
                melee = StandLayout.IsMelee(right) ? Placeable(weaponCell, right) : null;
                if (melee == null && StandLayout.IsMelee(left))
                {
                    melee = Placeable(weaponCell, left);
                }
                if (melee == null && includeHotbar)
                {
                    if (shield != null)
                    {
                        melee = FindInHotbar(player, weaponCell, HotbarPick.OneHandedMelee);
                    }
                    if (melee == null)
                    {
                        melee = FindInHotbar(player, weaponCell, HotbarPick.AnyMelee);
                    }
                }
            }

            if (melee == null && shield == null && includeHotbar && weaponCell >= 0)
            {
                melee = FindInHotbar(player, weaponCell, HotbarPick.Bow);
            }

            _giveWeapon = melee;
            // A two-handed melee choice leaves no off-hand move even if a shield was found.
            _giveOffhand = melee != null && melee.IsTwoHanded() ? null : shield;
        }

        /// <summary>The item itself if it belongs in the cell and is not itself chosen.</summary>
        private ItemDrop.ItemData Placeable(int cell, ItemDrop.ItemData item)
        {
            // A cell index of -1 from SelectHands makes every item unplaceable.
            if (cell < 0 || item == null || !CanPlace(cell, item) || IsPlanned(item))
            {
                return null;
            }
            if (_oneHandedOnly && _cells[cell].Kind == CellKind.Weapon && item.IsTwoHanded())
            {
                return null;
            }
            return item;
        }

        /// <summary>
        /// Only row 0 counts as the hotbar, and equipped items are skipped. The leftmost match
        /// wins: with matches at x=4 and then x=1, the second replaces the first, and a later match
        /// at x=6 is skipped before it is tested.
        /// </summary>
        private ItemDrop.ItemData FindInHotbar(Player player, int cell, HotbarPick pick)
        {
            ItemDrop.ItemData best = null;
            List<ItemDrop.ItemData> items = player.GetInventory().m_inventory;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item.m_gridPos.y != 0 || item.m_equipped)
                {
                    continue;
                }
                if (best != null && best.m_gridPos.x <= item.m_gridPos.x)
                {
                    continue;
                }
                bool matches;
                switch (pick)
                {
                    case HotbarPick.OneHandedMelee:
                        matches = StandLayout.IsMelee(item) && !item.IsTwoHanded();
                        break;
                    case HotbarPick.AnyMelee:
                        matches = StandLayout.IsMelee(item);
                        break;
                    case HotbarPick.Shield:
                        matches = StandLayout.IsShield(item);
                        break;
                    default:
                        matches = StandLayout.IsBow(item);
                        break;
                }
                if (matches && Placeable(cell, item) != null)
                {
                    best = item;
                }
            }
            return best;
        }

        /// <summary>True when the cell has an item that may change hands.</summary>
        private bool Offers(int cell)
        {
            // A cell of -1 from CellOf offers nothing.
            return cell >= 0 && !_foreign[cell] && !IsExcluded(cell) && ItemIn(cell) != null;
        }

        private bool StandOffersHands()
        {
            return Offers(CellOf(CellKind.Weapon)) || Offers(CellOf(CellKind.Offhand));
        }

        private bool StandOffersAnything()
        {
            for (int index = 0; index < _slotCount; index++)
            {
                if (Offers(index))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares by reference against the player side of the plan built so far.
        /// </summary>
        private bool IsPlanned(ItemDrop.ItemData item)
        {
            for (int i = 0; i < _plan.Count; i++)
            {
                if (_plan[i].FromPlayer == item)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Empty bag cells after the plan's removals. The list is put back exactly as it was.
        /// </summary>
        private int FreeSlotsAfterRemoving(Inventory inventory)
        {
            // Unpaired leaving items are removed from the real list for a moment so that
            // GetEmptySlots counts their cells. The finally block restores the list even if
            // counting throws.
            List<ItemDrop.ItemData> items = inventory.m_inventory;
            _inventorySnapshot.Clear();
            _inventorySnapshot.AddRange(items);
            try
            {
                foreach (Move move in _plan)
                {
                    if (move.FromPlayer != null && move.OnStand == null)
                    {
                        items.Remove(move.FromPlayer);
                    }
                }
                return inventory.GetEmptySlots();
            }
            finally
            {
                items.Clear();
                items.AddRange(_inventorySnapshot);
                _inventorySnapshot.Clear();
            }
        }

        /// <summary>
        /// Stand items with no player item going back the other way; each needs its own free bag
        /// cell.
        /// </summary>
        private int ArrivingWithoutPartner()
        {
            int count = 0;
            foreach (Move move in _plan)
            {
                if (move.OnStand != null && move.FromPlayer == null)
                {
                    count++;
                }
            }
            return count;
        }

        private static bool AddAt(Inventory inventory, ItemDrop.ItemData item, Vector2i pos)
        {
            // Bounds and occupancy are checked first, so the positioned AddItem is only asked to
            // place into an empty in-grid cell; the (-1,-1) marker fails here.
            if (pos.x < 0 || pos.y < 0 || pos.x >= inventory.m_width || pos.y >= inventory.m_height
                || inventory.GetItemAt(pos.x, pos.y) != null)
            {
                return false;
            }
            return inventory.AddItem(item, pos);
        }

        private bool CanAct(Player player)
        {
            // Only the current, still-open session of a stand this client owns may move items.
            return player != null && Current == this && !_ended && _nview != null && _nview.IsValid()
                   && _nview.IsOwner();
        }

        private void FinishAction()
        {
            // Signals the grid change so that Flush has a dirty flag to act on, writes to the
            // stand, then plays the stand's effect.
            Inventory.Changed(false, false);
            Flush();
            PlayEffect();
        }

        private void PlayEffect()
        {
            // m_effects may be null, in which case nothing is played.
            if (Stand.m_effects != null)
            {
                Stand.m_effects.Create(Stand.transform.position, Quaternion.identity);
            }
        }

        // ---- Stand handoff ---------------------------------------------------------

        /// <summary>Containers this plugin shows.</summary>
        internal static readonly HashSet<Container> Containers = new HashSet<Container>();

        /// <summary>
        /// Compares with the current session only, so a stand counts as open only while its session
        /// is Current.
        /// </summary>
        internal static bool IsOpenOn(ArmorStand stand)
        {
            return Current != null && Current.Stand == stand;
        }

        /// <summary>
        /// Takes ownership of the stand and shows its armor as a container. The ownership
        /// request is asynchronous, so this waits for it to arrive rather than opening with
        /// a stand another player may already have.
        /// </summary>
        internal static void RequestOpen(ArmorStand stand, Player player)
        {
            // The coroutine runs on the stand's own component, so Unity stops it if the stand
            // object is destroyed mid-wait.
            if (stand == null || player == null || IsOpenOn(stand))
            {
                return;
            }
            stand.StartCoroutine(OpenRoutine(stand, player));
        }

        private static IEnumerator OpenRoutine(ArmorStand stand, Player player)
        {
            // Gives up at once without a live view, an inventory GUI, or a layout with at least
            // one cell.
            ZNetView nview = stand.m_nview;
            if (nview == null || !nview.IsValid() || InventoryGui.instance == null
                || StandLayout.Get(stand).Length == 0)
            {
                yield break;
            }
            // The ward check runs before anything else is requested.
            if (!PrivateArea.CheckAccess(stand.transform.position, 0f, true, false))
            {
                yield break;
            }
            if (StandLock.IsHeldByOther(nview.GetZDO()))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_inuse");
                yield break;
            }
            if (!nview.IsOwner())
            {
                // Asks the stand's current owner to hand over ownership, then polls once per frame
                // until it arrives, the view dies or the deadline passes.
                nview.InvokeRPC("RPC_RequestOwn");
                float deadline = Time.time + OwnershipTimeout;
                while (stand != null && nview.IsValid() && !nview.IsOwner() && Time.time < deadline)
                {
                    yield return null;
                }
                // If the stand, its view or the player vanished during the wait, the routine stops
                // without a message.
                if (stand == null || !nview.IsValid() || player == null)
                {
                    yield break;
                }
                if (!nview.IsOwner())
                {
                    player.Message(MessageHud.MessageType.Center, "$jalvator_aas_busy");
                    yield break;
                }
            }
            // Another player may have claimed it while the request was in flight, or this
            // one opened it some other way.
            if (StandLock.IsHeldByOther(nview.GetZDO()) || IsOpenOn(stand) || InventoryGui.instance == null)
            {
                yield break;
            }
            // Any open armor stand session and item stand session are closed first, so only one of
            // this plugin's containers is shown.
            Current?.Close();
            ItemStandSession.Current?.Close();
            Create(stand);
        }

        private static void Create(ArmorStand stand)
        {
            // Built inactive so that the container is configured before it wakes.
            GameObject go = new GameObject("JALVATOR_AdvancedArmorStand_Inventory");
            go.SetActive(false);
            go.transform.SetParent(stand.transform, false);

            StandSession session = go.AddComponent<StandSession>();
            Container container = go.AddComponent<Container>();
            // Registered before the GUI shows it; End removes it again.
            Containers.Add(container);
            container.m_name = stand.m_name;
            container.m_width = StandLayout.Width;
            container.m_height = StandLayout.Height;
            container.m_rootObjectOverride = stand.m_nview;
            container.m_privacy = Container.PrivacySetting.Public;
            container.m_checkGuardStone = false;
            // Init runs after activation and then sets m_nview and m_inventory itself, so whatever
            // the container set up on waking does not decide them.
            go.SetActive(true);

            session.Init(stand, container);
            // Current is set before Show, so the session counts as open from the first frame.
            Current = session;
            InventoryGui.instance.Show(container);
            StandButtons.Show("$jalvator_aas_takeall");
        }

        /// <summary>
        /// The order matters: take the lock, load the grid, adopt strays (which may rewrite slots
        /// and reload), then subscribe. Subscribing last means none of the initial loading counts
        /// as a player edit.
        /// </summary>
        private void Init(ArmorStand stand, Container container)
        {
            Stand = stand;
            Container = container;
            _nview = stand.m_nview;
            _cells = StandLayout.Get(stand);
            _slotCount = _cells.Length;
            _foreign = new bool[_slotCount];
            _written = new ItemDrop.ItemData[_slotCount];
            _writtenStack = new int[_slotCount];

            Inventory = new Inventory(stand.m_name, null, container.m_width, container.m_height);
            container.m_nview = _nview;
            container.m_inventory = Inventory;

            StandLock.Take(_nview.GetZDO());
            Reload();
            AdoptStrays();
            Inventory.m_onChanged += OnInventoryChanged;
        }

        /// <summary>
        /// Ends quietly when the GUI shows another container. Closes the GUI when the stand, its
        /// view, ownership or the local player is lost.
        /// </summary>
        private void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_currentContainer != Container)
            {
                End();
                return;
            }
            if (Stand == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner()
                || Player.m_localPlayer == null)
            {
                gui.CloseContainer();
                End();
                return;
            }

            // Pending edits are written first, so this session's own writes advance _lastRevision
            // before the revision check below.
            Flush();

            uint revision = _nview.GetZDO().DataRevision;
            // On an outside change, strays and the exclusion mask are always refreshed. The grid
            // is reloaded only if slot contents differ, and a drag from this grid is cancelled
            // first because Reload replaces the item objects.
            if (revision != _lastRevision)
            {
                RefreshStrays();
                _excludedMask = _nview.GetZDO().GetInt(ExcludedKey);
                if (SlotsDifferFromView())
                {
                    if (gui.m_dragInventory == Inventory)
                    {
                        gui.SetupDragItem(null, null, 1);
                    }
                    Reload();
                }
                _lastRevision = _nview.GetZDO().DataRevision;
            }
        }

        private void LateUpdate()
        {
            // Runs after Update, so the plan is built from the grid as flushed this frame.
            if (!_ended && Current == this)
            {
                RefreshPlan();
                StandButtons.Refresh(Container, Mode, HasItems);
            }
        }

        private void OnDestroy()
        {
            // Covers the stand being destroyed with its child, so the lock is still released.
            End();
        }

        /// <summary>Hides the container the way its X button and hover close do.</summary>
        internal void Close()
        {
            // Closes the GUI only if it still shows this container, so another open container is
            // left alone.
            InventoryGui gui = InventoryGui.instance;
            if (gui != null && gui.m_currentContainer == Container)
            {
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
            // Flushes while _ended is still false, because Flush does nothing once it is set.
            Flush();
            _ended = true;
            if (Current == this)
            {
                Current = null;
                StandButtons.Hide();
            }
            if (_nview != null && _nview.IsValid())
            {
                StandLock.Release(_nview.GetZDO());
            }
            Containers.Remove(Container);
            // Uses Unity's overloaded null check, since End can be reached from OnDestroy after
            // the object is already being torn down.
            if (this != null && gameObject != null)
            {
                Destroy(gameObject);
            }
        }

        // ---- Mapping between the grid and the armor cells -------------------------

        /// <summary>Whether this cell would hold the item, ignoring what is already in it.</summary>
        internal bool CanPlace(int index, ItemDrop.ItemData item)
        {
            // Out-of-range and foreign cells refuse every item; the index check also covers the -1
            // returned by CellOf and SlotAt.
            return index >= 0 && index < _slotCount && !_foreign[index]
                   && StandLayout.Accepts(Stand, _cells[index], item);
        }

        internal int StrayCount { get { return _strays.Count; } }

        /// <summary>
        /// Maps a logical cell to its Kind; Phys below maps it to its physical stand slot.
        /// </summary>
        internal CellKind KindOf(int index) { return _cells[index].Kind; }
        private int Phys(int index) { return _cells[index].Physical; }

        /// <summary>
        /// Returns the first cell of that kind, or -1 when the layout has none; callers treat -1 as
        /// no such cell.
        /// </summary>
        internal int CellOf(CellKind kind)
        {
            for (int i = 0; i < _slotCount; i++)
            {
                if (_cells[i].Kind == kind)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>The item in the weapon cell when it is two-handed.</summary>
        internal ItemDrop.ItemData TwoHanderInWeaponCell()
        {
            // Reads the grid, so it reflects edits not yet flushed.
            int weapon = CellOf(CellKind.Weapon);
            ItemDrop.ItemData item = weapon >= 0 ? ItemIn(weapon) : null;
            return item != null && item.IsTwoHanded() ? item : null;
        }
        internal Vector2i PosOf(int index) { return _cells[index].GridPos; }

        /// <summary>
        /// Linear scan over the cells; returns -1 for grid positions that belong to no cell.
        /// </summary>
        internal int SlotAt(Vector2i pos)
        {
            for (int i = 0; i < _slotCount; i++)
            {
                if (_cells[i].GridPos.x == pos.x && _cells[i].GridPos.y == pos.y)
                {
                    return i;
                }
            }
            return -1;
        }

        private int MaxStack(int index, ItemDrop.ItemData item)
        {
            return StandLayout.MaxStack(_cells[index], item);
        }

        /// <summary>
        /// Reads the grid rather than the stand, so the result includes unsaved edits.
        /// </summary>
        private ItemDrop.ItemData ItemIn(int index)
        {
            Vector2i pos = PosOf(index);
            return Inventory.GetItemAt(pos.x, pos.y);
        }

        // ---- Loading the stand ----------------------------------------------------

        private void Reload()
        {
            // Rebuilds the grid from the stand. A zero stored hash means an empty slot, and an
            // item that cannot be loaded or accepted marks the cell foreign.
            _suspendSync = true;
            try
            {
                // Resyncing must not rewrite the stand.
                Inventory.m_inventory.Clear();
                for (int index = 0; index < _slotCount; index++)
                {
                    _written[index] = null;
                    _foreign[index] = false;
                    if (StandSlots.StoredHash(Stand, Phys(index)) == 0)
                    {
                        continue;
                    }
                    ItemDrop.ItemData item = StandSlots.Load(Stand, Phys(index));
                    if (item == null || !StandLayout.Accepts(Stand, _cells[index], item))
                    {
                        // A different kind, written by something else. Shown as-is and
                        // untouchable so that nothing is lost or overwritten.
                        _foreign[index] = true;
                        continue;
                    }
                    // Stacks above the cell's limit are shown clamped to it.
                    item.m_stack = Mathf.Min(item.m_stack, MaxStack(index, item));
                    item.m_gridPos = PosOf(index);
                    Inventory.m_inventory.Add(item);
                    // Recording each loaded item as written keeps WriteSlots from writing back
                    // what was just read, and makes IsOld treat it as already on the stand.
                    _written[index] = item;
                    _writtenStack[index] = item.m_stack;
                }
                Inventory.Changed(false, false);
            }
            finally
            {
                _suspendSync = false;
            }
            // Strays are recomputed after _foreign is rebuilt because IsShown depends on it.
            // Recording the revision stops Update from treating this load as an outside change.
            RefreshStrays();
            _excludedMask = _nview.GetZDO().GetInt(ExcludedKey);
            _lastRevision = _nview.GetZDO().DataRevision;
        }

        // ---- Per-kind exclusion ---------------------------------------------------

        private int _excludedMask;

        /// <summary>
        /// One int on the stand's ZDO, used as a bitmask over CellKind values: the kind whose enum
        /// value is 3 owns bit 1 &lt;&lt; 3 = 8.
        /// </summary>
        private static readonly int ExcludedKey = "jalvator.advancedarmorstand.excluded".GetStableHashCode();

        /// <summary>
        /// Exclusion belongs to a cell's kind, so all cells of one kind are excluded together.
        /// </summary>
        internal bool IsExcluded(int index) { return (_excludedMask & (1 << (int)_cells[index].Kind)) != 0; }

        /// <summary>
        /// Flips a kind's exclusion and publishes it through the stand's own ZDO. Owner-only.
        /// </summary>
        internal void ToggleExcluded(int index)
        {
            // Only the owner of a live view may publish the mask.
            if (index < 0 || index >= _slotCount || _ended || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            // XOR flips the one bit; for example, a mask of 8 toggled for kind 3 becomes 0.
            _excludedMask ^= 1 << (int)_cells[index].Kind;
            _nview.GetZDO().Set(ExcludedKey, _excludedMask);
            // The session's own write advances the revision; recording it keeps Update from
            // handling it as an outside change.
            _lastRevision = _nview.GetZDO().DataRevision;
        }

        // ---- Strays: stand slots the grid does not show ----------------------------

        /// Physical slots that hold a known item which no grid cell shows.
        private readonly List<int> _strays = new List<int>();

        /// <summary>
        /// Scans every physical slot of the stand, not just the mapped ones. A slot counts as a
        /// stray only if it holds something that no shown cell covers and its hash resolves to a
        /// prefab in ObjectDB.
        /// </summary>
        private void RefreshStrays()
        {
            _strays.Clear();
            for (int count = Stand.m_slots.Count, index = 0; index < count; index++)
            {
                if (StandSlots.StoredHash(Stand, index) == 0 || IsShown(index))
                {
                    continue;
                }
                if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(StandSlots.StoredHash(Stand, index)) != null)
                {
                    _strays.Add(index);
                }
            }
        }

        /// <summary>
        /// A foreign cell does not count as shown, so its slot can be listed as a stray when its
        /// prefab is known.
        /// </summary>
        private bool IsShown(int physical)
        {
            for (int index = 0; index < _slotCount; index++)
            {
                if (_cells[index].Physical == physical)
                {
                    return !_foreign[index];
                }
            }
            return false;
        }

        /// <summary>
        /// Moves each stray into the first cell whose physical slot is empty and that accepts it,
        /// clamping the stack to the cell's limit. Strays with no such cell stay where they are.
        /// After any move, the stand's supports are updated and the grid is reloaded.
        /// </summary>
        private void AdoptStrays()
        {
            bool changed = false;
            foreach (int index in _strays.ToArray())
            {
                ItemDrop.ItemData item = StandSlots.Load(Stand, index);
                if (item == null)
                {
                    continue;
                }
                for (int cell = 0; cell < _slotCount; cell++)
                {
                    if (_cells[cell].Physical != index && StandSlots.StoredHash(Stand, Phys(cell)) == 0 && StandLayout.Accepts(Stand, _cells[cell], item))
                    {
                        StandSlots.Store(Stand, Phys(cell), item, Mathf.Min(item.m_stack, MaxStack(cell, item)));
                        StandSlots.Clear(Stand, index);
                        changed = true;
                        break;
                    }
                }
            }
            if (changed)
            {
                Stand.UpdateSupports();
                Reload();
            }
        }

        /// <summary>
        /// Compares prefab-name hashes only, so an outside change to a stack count alone does not
        /// force a reload.
        /// </summary>
        private bool SlotsDifferFromView()
        {
            for (int index = 0; index < _slotCount; index++)
            {
                if (_foreign[index])
                {
                    continue;
                }
                ItemDrop.ItemData item = ItemIn(index);
                int stored = StandSlots.StoredHash(Stand, Phys(index));
                int expected = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
                if (stored != expected)
                {
                    return true;
                }
            }
            return false;
        }

        // ---- Grid changes go back to the stand ------------------------------------

        private void OnInventoryChanged()
        {
            // Edits made while sync is suspended, or after End, never set the dirty flag.
            if (!_suspendSync && !_ended)
            {
                _dirty = true;
            }
        }

        /// <summary>
        /// Applies grid changes to the armor cells, once per change.
        /// </summary>
        private void Flush()
        {
            // Only the owner of a live view writes. The dirty flag is cleared before the work, so
            // a failing write is logged once instead of being retried every frame.
            if (!_dirty || _ended || Stand == null || _nview == null || !_nview.IsValid()
                || !_nview.IsOwner())
            {
                return;
            }
            _dirty = false;
            _suspendSync = true;
            try
            {
                // Normalize runs before WriteSlots so that only legal contents reach the stand;
                // the closing Changed refreshes the GUI without re-dirtying, because sync is
                // suspended.
                Normalize();
                WriteSlots();
                Inventory.Changed(false, false);
            }
            catch (Exception e)
            {
                AdvancedArmorStandPlugin.Log.LogError("Armor stand sync failed: " + e);
            }
            finally
            {
                _suspendSync = false;
            }
        }

        /// <summary>
        /// Keeps the grid legal against the armor cells. Items that landed in a cell
        /// they may not be in move to a legal cell, or fall back to the bag if there
        /// is none. Between kinds that compete for the same hands, the one the player
        /// put in most recently wins and the other goes back.
        /// </summary>
        private void Normalize()
        {
            // First pass: in list order, the first legal item in each cell stays, and every other
            // item is displaced; m_equipped is cleared on all of them. Displaced items then take
            // the first free legal cell, else bump an old item from a cell that accepts them, else
            // go back to the player. For example, a new helmet dropped on the chest cell moves to
            // the helmet cell, and if the stand's old helmet is there, that one goes to the
            // player.
            List<ItemDrop.ItemData> items = Inventory.m_inventory;
            ItemDrop.ItemData[] placed = new ItemDrop.ItemData[_slotCount];
            List<ItemDrop.ItemData> displaced = new List<ItemDrop.ItemData>();

            foreach (ItemDrop.ItemData item in items.ToArray())
            {
                int cell = SlotAt(item.m_gridPos);
                bool legal = cell >= 0 && placed[cell] == null && CanPlace(cell, item);
                item.m_equipped = false;
                if (legal)
                {
                    placed[cell] = item;
                }
                else
                {
                    displaced.Add(item);
                }
            }
            // Stacks are trimmed before displaced items are placed, and each placed displaced item
            // is trimmed again.
            for (int index = 0; index < _slotCount; index++)
            {
                TrimStack(index, placed[index]);
            }

            foreach (ItemDrop.ItemData item in displaced)
            {
                int target = -1;
                for (int index = 0; index < _slotCount && target < 0; index++)
                {
                    if (placed[index] == null && CanPlace(index, item))
                    {
                        target = index;
                    }
                }
                if (target < 0)
                {
                    target = ReplaceableCell(placed, item);
                    if (target >= 0)
                    {
                        items.Remove(placed[target]);
                        ReturnToPlayer(placed[target]);
                        placed[target] = null;
                    }
                }
                if (target < 0)
                {
                    items.Remove(item);
                    ReturnToPlayer(item);
                    continue;
                }
                TrimStack(target, item);
                item.m_gridPos = PosOf(target);
                placed[target] = item;
            }

            ResolveHands(items, placed);
        }

        /// <summary>
        /// Only items unchanged since the last load or write can be bumped, so items the player
        /// places within one flush do not evict each other.
        /// </summary>
        private int ReplaceableCell(ItemDrop.ItemData[] placed, ItemDrop.ItemData item)
        {
            for (int index = 0; index < _slotCount; index++)
            {
                if (placed[index] != null && IsOld(index, placed[index]) && CanPlace(index, item))
                {
                    return index;
                }
            }
            return -1;
        }

        private bool IsOld(int index, ItemDrop.ItemData item)
        {
            // True when the cell still holds the exact object last loaded or written there.
            return _written[index] == item;
        }

        /// <summary>Two-handed weapons exclude a shield, whichever cell came first.</summary>
        private void ResolveHands(List<ItemDrop.ItemData> items, ItemDrop.ItemData[] placed)
        {
            // Acts only when a two-hander and an off-hand item both sit in their cells. The
            // off-hand item survives only if it is new and the weapon is old; if both are new or
            // both are old, the off-hand item goes back.
            int weaponCell = CellOf(CellKind.Weapon);
            int offhandCell = CellOf(CellKind.Offhand);
            if (weaponCell < 0 || offhandCell < 0
                || placed[weaponCell] == null || placed[offhandCell] == null
                || !placed[weaponCell].IsTwoHanded())
            {
                return;
            }
            bool keepOffhand = !IsOld(offhandCell, placed[offhandCell])
                               && IsOld(weaponCell, placed[weaponCell]);
            int losing = keepOffhand ? weaponCell : offhandCell;
            items.Remove(placed[losing]);
            ReturnToPlayer(placed[losing]);
            placed[losing] = null;
        }

        /// <summary>
        /// The excess is split into a clone and returned to the player, so the stack of 80 in a
        /// cell limited to 50 keeps 50 and returns 30.
        /// </summary>
        private void TrimStack(int index, ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return;
            }
            int max = MaxStack(index, item);
            if (item.m_stack <= max)
            {
                return;
            }
            ItemDrop.ItemData spare = item.Clone();
            spare.m_stack = item.m_stack - max;
            item.m_stack = max;
            ReturnToPlayer(spare);
        }

        /// <summary>Writes only the cells whose contents the grid changed.</summary>
        private void WriteSlots()
        {
            // Empty cells are cleared on the stand. An occupied cell is stored when its item
            // object, its stack or the stored hash differs from what was last written. Supports
            // are updated only if some slot changed.
            bool changed = false;
            for (int index = 0; index < _slotCount; index++)
            {
                if (_foreign[index])
                {
                    continue;
                }
                ItemDrop.ItemData item = ItemIn(index);
                int stored = StandSlots.StoredHash(Stand, Phys(index));
                if (item == null)
                {
                    if (stored != 0)
                    {
                        StandSlots.Clear(Stand, Phys(index));
                        changed = true;
                    }
                    _written[index] = null;
                }
                else if (_written[index] != item || _writtenStack[index] != item.m_stack
                         || stored != item.m_dropPrefab.name.GetStableHashCode())
                {
                    StandSlots.Store(Stand, Phys(index), item, item.m_stack);
                    _written[index] = item;
                    _writtenStack[index] = item.m_stack;
                    changed = true;
                }
            }
            if (changed)
            {
                Stand.UpdateSupports();
            }
            // Recorded after this session's own writes so that Update does not reload in response
            // to them.
            _lastRevision = _nview.GetZDO().DataRevision;
        }

        /// <summary>Returns an item to the player, dropping it at their feet when the bag is full.</summary>
        private void ReturnToPlayer(ItemDrop.ItemData item)
        {
            // Tries the bag first. Otherwise the item is dropped one unit in front of and above
            // the player, or of the stand when there is no player.
            Player player = Player.m_localPlayer;
            if (player != null && player.GetInventory().AddItem(item))
            {
                return;
            }
            Transform at = player != null ? player.transform : Stand.transform;
            ItemDrop.DropItem(item, item.m_stack, at.position + at.forward + Vector3.up, Quaternion.identity);
        }

        /// <summary>
        /// Puts a player item into a stand cell: the preferred cell if it is free and
        /// accepts the item, else the first free cell that does, else any cell that does.
        /// Up to the cell's stack limit is taken from the bag.
        /// </summary>
        internal bool PlaceFromPlayer(Player player, ItemDrop.ItemData item, int preferredSlot)
        {
            // The fallback pass can pick an occupied cell. Normalize then sorts it out: the
            // existing item comes first in the list and stays in the first pass, and the clone is
            // displaced. With no free cell, ReplaceableCell finds the old item, which goes back to
            // the player while the clone takes its cell.
            int target = -1;
            if (preferredSlot >= 0 && preferredSlot < _slotCount && ItemIn(preferredSlot) == null
                && CanPlace(preferredSlot, item))
            {
                target = preferredSlot;
            }
            for (int index = 0; index < _slotCount && target < 0; index++)
            {
                if (ItemIn(index) == null && CanPlace(index, item))
                {
                    target = index;
                }
            }
            for (int index = 0; index < _slotCount && target < 0; index++)
            {
                if (CanPlace(index, item))
                {
                    target = index;
                }
            }
            // Checked after choosing a cell, so an item that has already left the bag is not
            // duplicated.
            if (target < 0 || !player.GetInventory().ContainsItem(item))
            {
                return false;
            }
            // Only up to the cell's limit moves: from a stack of 100 with a limit of 50, the clone
            // holds 50 and the bag keeps the other 50.
            int amount = Mathf.Min(item.m_stack, MaxStack(target, item));
            ItemDrop.ItemData clone = item.Clone();
            clone.m_stack = amount;
            clone.m_equipped = false;
            clone.m_gridPos = PosOf(target);
            // Unequipping before removal keeps the player from holding an equipped reference to a
            // removed item.
            player.UnequipItem(item, true);
            player.GetInventory().RemoveItem(item, amount);
            Inventory.m_inventory.Add(clone);
            Inventory.Changed(false, false);
            Flush();
            PlayEffect();
            return true;
        }

        public StandSession()
        {
        }
    }
}
