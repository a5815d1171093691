/*
 * Shows an urn's contents in the bag storage window and keeps the urn in line with them. Open
 * builds a bag with one slot, or two for worker and prospector urns, fills it from the urn and
 * opens the window with two callbacks. The first callback queues Check for the next frame. The
 * second runs Check and then clears the static fields. Check enforces the slot layout, writes the
 * skull flag and the sample back into the urn, and returns rejected items through GiveBack. Since
 * all state is static, only one urn is shown at a time.
 */
using System.Collections;

namespace NecromancerTome
{
    /// <summary>
    /// «Содержимое» урны: клетка для черепа, а у работника и рудознатца ещё вторая клетка
    /// для образца. Раскладка проверяется здесь и запоминается в урне.
    /// </summary>
    public static class CinerariumContents
    {
        public const string LootTemplate = "roboticDrone";

        private static TEFeatureCinerarium _urn;
        private static Bag _bag;
        private static EntityPlayerLocal _player;
        /// <summary>
        /// Set while a next-frame check is pending, so a burst of change signals starts a single
        /// coroutine.
        /// </summary>
        private static bool _checkQueued;

        /// <summary>Чья урна сейчас открыта, чтобы закрытие чужой урны не трогало окно.</summary>
        public static TEFeatureCinerarium Urn { get { return _urn; } }

        public static void Open(EntityPlayerLocal _p, TEFeatureCinerarium _u)
        {
            LocalPlayerUI ui = _p != null ? LocalPlayerUI.GetUIForPlayer(_p) : null;
            if (ui == null || _u == null)
                return;
            ItemValue skull = ItemClass.GetItem("necroSkull", false);
            _urn = _u;
            _player = _p;
            // Slot 0 holds the skull, and slot 1 exists only for worker and prospector urns and
            // holds the sample.
            _bag = new Bag(new Vector2i((_u.IsWorker || _u.IsProspector) ? 2 : 1, 1), XUiC_ItemStack.StackLocationTypes.Equipment, null);
            if (_u.HasSkull && skull != null && skull.type > 0)
                _bag.SetSlot(0, new ItemStack(skull, 1));
            if ((_u.IsWorker || _u.IsProspector) && _u.Sample != null && !_u.Sample.IsEmpty())
                _bag.SetSlot(1, _u.Sample.Clone());
            // The closing callback runs Check before clearing the fields, because Check returns
            // early once the bag or the urn is null.
            XUiC_BagStorageWindowGroup.Open(ui.xui, _p, _bag, LootContainer.GetLootContainer(LootTemplate),
                                            Localization.Get("necroCinerariumTrunk", false), new System.Action(CheckLater),
                                            () => { Check(); _urn = null; _bag = null; _player = null; }, null, false);
            UnityEngine.Debug.LogFormat("[NecromancerTome] Cinerarium: «Содержимое» урны {0} открыто, череп {1}",
                                        _u.ToWorldPos(), _u.HasSkull ? "есть" : "нет");
        }

        private static void CheckLater()
        {
            if (_checkQueued)
                return;
            _checkQueued = true;
            GameManager.Instance.StartCoroutine(CheckNextFrame());
        }

        /// <summary>Проверка следующим кадром, а не прямо из сигнала окна.</summary>
        private static IEnumerator CheckNextFrame()
        {
            yield return null;
            _checkQueued = false;
            Check();
        }

        /// <summary>Закрыть окно «Содержимое», если в нём открыта эта урна.</summary>
        public static void CloseIfShowing(TEFeatureCinerarium _u)
        {
            if (_urn == null || _urn != _u)
                return;
            Check();                       // последнее внесённое запомнить
            LocalPlayerUI ui = _player != null ? LocalPlayerUI.GetUIForPlayer(_player) : null;
            // With _urn cleared first, Check returns early if the window's closing callback runs,
            // so the layout is processed only once.
            _urn = null;
            if (ui != null && ui.windowManager.IsWindowOpen(XUiC_BagStorageWindowGroup.ID))
                ui.windowManager.Close(XUiC_BagStorageWindowGroup.ID);
        }

        /// <summary>
        /// Проверка раскладки:
        ///  — череп, положенный в клетку образца при пустой первой, переезжает в первую;
        ///  — у рудознатца не руда возвращается игроку, от стопки руды в клетке остаётся один;
        ///  — в первой клетке остаётся один череп, прочее возвращается игроку;
        ///  — образец и наличие черепа запоминаются в урне.
        /// </summary>
        private static void Check()
        {
            if (_bag == null || _urn == null)
                return;
            bool skull;
            if (_urn.IsWorker || _urn.IsProspector)
            {
                // Guards against a bag with fewer than two slots; in that case the sample is
                // neither read nor written.
                if (_bag.ItemGrid.items.Length > 1)
                {
                    ItemStack s = _bag.ItemGrid.items[1];
                    // череп в клетке образца при пустой клетке черепа — переложить на место
                    ItemStack skullSlot = _bag.ItemGrid.items[0];
                    if (s != null && !s.IsEmpty() && s.itemValue.ItemClass?.GetItemName() == "necroSkull"
                        && (skullSlot == null || skullSlot.IsEmpty()))
                    {
                        // The stack in slot 1 moves into slot 0 as a clone and slot 1 is emptied.
                        // s is then reread so the prospector step below sees the empty slot.
                        _bag.SetSlot(0, s.Clone());
                        _bag.SetSlot(1, ItemStack.Empty.Clone());
                        s = _bag.ItemGrid.items[1];
                    }
                    if (_urn.IsProspector && s != null && !s.IsEmpty())
                    {
                        if (!TEFeatureCinerarium.IsOreSample(s))
                        {
                            GiveBack(s.Clone());                       // не руда — назад на руки
                            _bag.SetSlot(1, ItemStack.Empty.Clone());
                            if (_player != null)
                                GameManager.ShowTooltip(_player, Localization.Get("necroProspectorBadSample", false));
                        }
                        else if (s.count > 1)
                        {
                            // A stack of 5 ore keeps 1 in the slot and returns 4 to the player.
                            ItemStack extra = s.Clone();
                            extra.count = s.count - 1;
                            GiveBack(extra);
                            ItemStack one = s.Clone();
                            one.count = 1;
                            _bag.SetSlot(1, one);
                        }
                        s = _bag.ItemGrid.items[1];
                    }
                    // Every check of a worker or prospector urn overwrites the sample, using an
                    // empty stack when the slot is empty. A worker's sample keeps any item at any
                    // count.
                    _urn.SetSample(s != null && !s.IsEmpty() ? s.Clone() : ItemStack.Empty.Clone());
                }
            }
            ItemStack skullStack = _bag.ItemGrid.items[0];
            skull = false;
            if (skullStack != null && !skullStack.IsEmpty())
            {
                ItemStack surplus = null;
                // Anything but a skull is removed whole. A stack of 3 skulls keeps 1 and returns
                // 2.
                if (skullStack.itemValue.ItemClass?.GetItemName() != "necroSkull")
                {
                    surplus = skullStack.Clone();
                    _bag.SetSlot(0, ItemStack.Empty.Clone());
                }
                else
                {
                    skull = true;
                    if (skullStack.count > 1)
                    {
                        surplus = skullStack.Clone();
                        surplus.count = skullStack.count - 1;
                        ItemStack one = skullStack.Clone();
                        one.count = 1;
                        _bag.SetSlot(0, one);
                    }
                }
                if (surplus != null)
                    GiveBack(surplus);
            }
            // The flag is true only when slot 0 ends up holding a skull.
            _urn.SetSkull(skull);
        }

        /// <summary>
        /// Returns a stack to the player: first the bag, then the inventory, and only if both
        /// refuse is it dropped in the world at the player's position. With no player, nothing is
        /// done.
        /// </summary>
        private static void GiveBack(ItemStack _s)
        {
            if (_player == null)
                return;
            if (_player.bag != null && _player.bag.AddItem(_s))
                return;
            if (_player.inventory != null && _player.inventory.AddItem(_s))
                return;
            _player.world.gameManager.ItemDropServer(_s, _player.GetPosition(), UnityEngine.Vector3.zero, -1, 60f, false);
        }
    }
}
