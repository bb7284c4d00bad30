/*
 * Adapts the things a panel can display to one interface of grid shape, items, title key and dirty
 * flags. Subclasses raise the flags through MarkDirty, and the consumer reads and clears them with
 * the Consume methods. ContainerSource follows a container inventory through its change event.
 * ArmorStandSource polls the stand's network data revision and rebuilds a single row of cloned
 * items in display order. Unbind on either one also marks it dirty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALVATOR.ChestItemsHoverDisplay
{
    internal abstract class HoverSource
    {
        public abstract string TitleKey { get; }
        public abstract int Width { get; }
        public abstract int Height { get; }
        public abstract int ItemCount { get; }

        // Full-grid denominator; 0 when there is no grid to speak of.
        public abstract int Capacity { get; }
        public abstract ItemDrop.ItemData GetItemAt(int x, int y);
        public abstract void Unbind();

        /// <summary>
        /// Both flags start set, so the first consumer draws everything.
        /// </summary>
        private bool _dirty = true;
        private bool _titleDirty = true;

        public virtual void Poll()
        {
        }

        /// <summary>
        /// The title flag is OR-ed, so a content-only mark cannot clear a pending title change.
        /// </summary>
        protected void MarkDirty(bool titleToo)
        {
            _dirty = true;
            _titleDirty |= titleToo;
        }

        /// <summary>
        /// Reading clears the flag, so each change is reported once, to whichever consumer asks
        /// first.
        /// </summary>
        public bool ConsumeDirty()
        {
            var d = _dirty;
            _dirty = false;
            return d;
        }

        public bool ConsumeTitleDirty()
        {
            var d = _titleDirty;
            _titleDirty = false;
            return d;
        }
    }

    internal sealed class ContainerSource : HoverSource
    {
        private Container _container;
        private Inventory _inventory;
        private string _titleKey;

        public Container Target => _container;
        public override string TitleKey => _titleKey;
        /// <summary>
        /// Width and height never drop below 1, which keeps grid arithmetic defined, while Capacity
        /// stays 0 when unbound so the fill count is hidden.
        /// </summary>
        public override int Width => _inventory == null ? 1 : Mathf.Max(1, _inventory.GetWidth());
        public override int Height => _inventory == null ? 1 : Mathf.Max(1, _inventory.GetHeight());
        public override int ItemCount => _inventory == null ? 0 : _inventory.NrOfItems();
        public override int Capacity => _inventory == null ? 0 : _inventory.GetWidth() * _inventory.GetHeight();

        /// <summary>
        /// Rebinding the same container does not subscribe again, and a changed title key alone
        /// only marks the title dirty. Returns whether the container supplied an inventory.
        /// </summary>
        public bool Bind(Container container, string titleKey)
        {
            if (container != _container)
            {
                Unbind();
                _container = container;
                _inventory = container.GetInventory();
                // Change events mark only content dirty; Unbind removes this handler.
                if (_inventory != null) _inventory.m_onChanged += OnInventoryChanged;
                MarkDirty(true);
            }

            if (_titleKey != titleKey)
            {
                _titleKey = titleKey;
                MarkDirty(true);
            }
            return _inventory != null;
        }

        public override ItemDrop.ItemData GetItemAt(int x, int y)
        {
            return _inventory == null ? null : _inventory.GetItemAt(x, y);
        }

        public override void Unbind()
        {
            // Unsubscribes before dropping the reference so the inventory keeps no handler to this
            // source.
            if (_inventory != null) _inventory.m_onChanged -= OnInventoryChanged;
            _inventory = null;
            _container = null;
            MarkDirty(true);
        }

        private void OnInventoryChanged()
        {
            MarkDirty(false);
        }
    }

    // Repaints whenever the stand's ZDO DataRevision changes.
    internal sealed class ArmorStandSource : HoverSource
    {
        private ArmorStand _stand;
        private ZNetView _nview;
        /// <summary>
        /// Unbind sets this to uint.MaxValue. Binding a new stand always calls Unbind first, so the
        /// next Poll sees a different revision and reloads.
        /// </summary>
        private uint _revision;
        private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>(16);
        /// <summary>
        /// Occupied slot indices sorted by Priority, so the row reads head to feet, then hands and
        /// back.
        /// </summary>
        private readonly List<int> _order = new List<int>(16);

        public ArmorStand Target => _stand;
        public override string TitleKey => _stand == null ? string.Empty : _stand.m_name;
        /// <summary>
        /// One column per loaded item in a single row; an empty stand still reports a width of 1.
        /// </summary>
        public override int Width => Mathf.Max(1, _items.Count);
        public override int Height => 1;
        public override int ItemCount => _items.Count;
        public override int Capacity => _stand == null ? 0 : _stand.m_slots.Count;

        public bool Bind(ArmorStand stand)
        {
            if (stand != _stand)
            {
                Unbind();
                _stand = stand;
                _nview = stand.m_netViewOverride != null ? stand.m_netViewOverride : stand.GetComponent<ZNetView>();
                MarkDirty(true);
            }
            // True only when a network view was found and is valid; Poll does nothing otherwise.
            return _nview != null && _nview.IsValid();
        }

        public override void Poll()
        {
            if (_nview == null || !_nview.IsValid()) return;
            var revision = _nview.GetZDO().DataRevision;
            // An unchanged revision means nothing to reload, so Poll is cheap on most calls.
            if (revision == _revision) return;
            _revision = revision;
            Reload();
            MarkDirty(false);
        }

        public override ItemDrop.ItemData GetItemAt(int x, int y)
        {
            // Only row 0 holds items; every other position returns null.
            return y == 0 && x >= 0 && x < _items.Count ? _items[x] : null;
        }

        public override void Unbind()
        {
            _stand = null;
            _nview = null;
            _revision = uint.MaxValue;
            _items.Clear();
            _order.Clear();
            MarkDirty(true);
        }

        // Item data is cloned from the attached item's prefab, then filled with quality/variant/durability off the ZDO.
        private void Reload()
        {
            _items.Clear();
            _order.Clear();

            var zdo = _nview.GetZDO();

            // Occupied slot indices, ordered for display.
            for (int n = _stand.m_slots.Count, i = 0; i < n; i++)
            {
                // A non-zero attached item value counts as occupied.
                if (_stand.GetAttachedItem(i) != 0) InsertByPriority(i);
            }

            // Without the object database the order is built but no items load, so the row shows
            // empty.
            if (ObjectDB.instance == null) return;
            for (var i = 0; i < _order.Count; i++)
            {
                var slot = _order[i];
                var prefab = ObjectDB.instance.GetItemPrefab(_stand.GetAttachedItem(slot));
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Slots whose prefab has no ItemDrop are skipped, so _items can be shorter than
                // _order and is packed with no gaps.
                if (drop == null) continue;

                var item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                // The slot index selects that slot's stored quality, variant and durability in the
                // stand's data.
                ItemDrop.LoadFromZDO(item, zdo, slot);
                _items.Add(item);
            }
        }

        /// <summary>
        /// A stable insertion sort that steps back past entries with a higher priority, so equal
        /// priorities keep slot order. Inserting Chest (1) into [Helmet (0), HandRight (5)] moves
        /// past HandRight and lands at index 1.
        /// </summary>
        private void InsertByPriority(int slot)
        {
            var p = Priority(_stand.m_slots[slot].m_slot);
            var at = _order.Count;
            while (at > 0 && Priority(_stand.m_slots[_order[at - 1]].m_slot) > p) at--;
            _order.Insert(at, slot);
        }

        // Helmet, chest, legs, shoulder, utility, then hands and back slots.
        private static int Priority(VisSlot slot)
        {
            switch (slot)
            {
                case VisSlot.Helmet: return 0;
                case VisSlot.Chest: return 1;
                case VisSlot.Legs: return 2;
                case VisSlot.Shoulder: return 3;
                case VisSlot.Utility: return 4;
                case VisSlot.HandRight: return 5;
                case VisSlot.HandLeft: return 6;
                case VisSlot.BackRight: return 7;
                case VisSlot.BackLeft: return 8;
                // Unlisted slots share priority 9, after all the named slots, and keep their slot
                // order.
                default: return 9;
            }
        }
    }
}
