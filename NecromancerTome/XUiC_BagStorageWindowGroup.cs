using System;
using UnityEngine;
using UnityEngine.Scripting;

namespace NecromancerTome
{
    // Окно хранилища над любой сумкой (Bag): содержимое урны, сумка одержимого, труп.
    // Ячейки окна показывают сумку, правки игрока в ячейках пишутся в сумку.
    // Правки сумки сообщаются владельцу, закрытие - тоже.
    [Preserve]
    public class XUiC_BagStorageWindowGroup : XUiController
    {
        public static string ID = "necroBagStorage";

        private Entity _owner;
        private Bag _storage;
        private string _caption;
        private Action _changeCb;
        private Action _closeCb;
        private Func<bool> _keepCb;
        private bool _changed;
        private XUiV_Label _titleLabel;
        private XUiC_ItemStackGrid _grid;

        public override void Init()
        {
            base.Init();
            _titleLabel = GetChildById("title")?.ViewComponent as XUiV_Label;
            _grid = GetChildByType<XUiC_ItemStackGrid>();
            if (_grid != null)
                _grid.SlotChanged += OnSlotChanged;
        }

        /// <summary>
        /// Opens the window over the bag; an open window over another bag is closed first, so its
        /// owner gets its close callback. Without a title the container's name is shown.
        /// </summary>
        public static void Open(XUi _xui, Entity _entity, Bag _bag, LootContainer _container, string _title,
            Action _onChange, Action _onClose, Func<bool> _keepOpen = null, bool _allowCreativeExpand = false)
        {
            XUiC_BagStorageWindowGroup w = _xui?.GetWindowByType<XUiC_BagStorageWindowGroup>();
            if (w == null || _bag == null)
            {
                Debug.LogWarning("[NecromancerTome] BagStorage: нет окна " + ID + " или сумки");
                return;
            }
            GUIWindowManager wm = _xui.playerUI.windowManager;
            if (wm.IsWindowOpen(ID))
                wm.Close(ID);
            w._owner = _entity;
            w._storage = _bag;
            w._caption = !string.IsNullOrEmpty(_title) ? _title : (_container != null ? Localization.Get(_container.Name) : "");
            w._changeCb = _onChange;
            w._closeCb = _onClose;
            w._keepCb = _keepOpen;
            wm.Open(ID, true);
        }

        public override void OnOpen()
        {
            base.OnOpen();
            if (_titleLabel != null)
                _titleLabel.Text = _caption ?? "";
            _changed = false;
            if (_storage != null)
                _storage.ItemGrid.OnChanged += OnGridChanged;
            ShowSlots();
        }

        public override void Update(float _dt)
        {
            base.Update(_dt);
            if (!IsOpen || _storage == null)
                return;
            // хозяин ушёл из мира или условие окна не держится - закрыть
            if ((_owner != null && _owner.IsDespawned) || (_keepCb != null && !_keepCb()))
            {
                xui.playerUI.windowManager.Close(ID);
                return;
            }
            // изменения за кадр - одним сигналом
            if (_changed)
            {
                _changed = false;
                _changeCb?.Invoke();
            }
        }

        public override void OnClose()
        {
            base.OnClose();
            if (_storage != null)
                _storage.ItemGrid.OnChanged -= OnGridChanged;
            bool changed = _changed;
            Action change = _changeCb;
            Action close = _closeCb;
            // состояние сброшено до сигналов, чтобы из них можно было открыть окно снова
            _owner = null;
            _storage = null;
            _changeCb = _closeCb = null;
            _keepCb = null;
            _changed = false;
            if (changed)
                change?.Invoke();
            close?.Invoke();
        }

        private void OnGridChanged()
        {
            _changed = true;
            ShowSlots();
        }

        // стаки сумки - в ячейки окна, ячейки сверх размера сумки скрыты
        private void ShowSlots()
        {
            if (_grid == null || _storage == null)
                return;
            _grid.SetStacks(_storage.GetSlots());
            for (int i = 0; i < _grid.itemControllers.Length; i++)
                _grid.itemControllers[i].ViewComponent.IsVisible = i < _storage.SlotCount;
        }

        // игрок положил или взял стак - он идёт в сумку, её событие изменения сообщит владельцу
        private void OnSlotChanged(int _slot, ItemStack _stack)
        {
            if (_storage != null && _slot >= 0 && _slot < _storage.SlotCount)
                _storage.SetSlot(_slot, _stack.Clone());
        }
    }
}
