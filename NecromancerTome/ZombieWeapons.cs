/*
 * Decides whether a possessed body may use the item in the selected belt slot, and performs its
 * melee strike. Groups sorts an item class into weapon groups by name prefix and tags, caching by
 * class id. Knows matches the body's skill list, chosen by class-name prefix from Skills, against
 * those groups or against the item name's ending. Check turns this into a Fit verdict, and Current
 * and Strike go ahead only on Fit.Ok. Strike casts a sphere ray past the body's own model, refuses
 * hits on itself, players and necro entities, applies the item's damage through
 * ItemActionAttack.Hit, wears the item down and saves the bag. Hint and Dump report the verdicts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NecromancerTome
{
    // Оружие одержимого: предмет из выбранной ячейки пояса сумки, если тело по своему классу
    // умеет им владеть.
    public static class ZombieWeapons
    {
        private const string Knife = "Knife";
        private const string SmallKnife = "SmallKnife";
        private const string Club = "Club";
        private const string Baton = "Baton";
        private const string Knuckles = "Knuckles";
        private const string Spear = "Spear";
        private const string Sledge = "Sledge";
        private const string Axe = "Axe";
        private const string Hammer = "Hammer";
        private const string Pick = "Pick";
        private const string Shovel = "Shovel";
        private const string Wrench = "Wrench";
        private const string Light = "Light";

        /// <summary>
        /// When false, Current returns null and Hint treats every item as fists.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Fists means no item; Unknown means the item is not a dynamic melee action or the body
        /// lacks the skill; Broken means uses are exhausted.
        /// </summary>
        public enum Fit
        {
            Fists,
            Ok,
            Unknown,
            Broken
        }

        private static bool Tag(ItemClass _ic, string _tag)
        {
            // Parses the tag name on every call; Groups caches the combined result per class.
            return _ic.ItemTags.Test_AnySet(FastTags<TagGroup.Global>.Parse(_tag));
        }

        // группы оружия; прочие умения сравниваются с концом имени предмета
        private static readonly HashSet<string> GroupNames = new HashSet<string> { Knife, SmallKnife, Club, Baton, Knuckles, Spear, Sledge, Axe, Hammer, Pick, Shovel, Wrench, Light };
        /// <summary>
        /// Cache from item class id to its groups; it is filled once per class and never cleared.
        /// </summary>
        private static readonly Dictionary<int, HashSet<string>> _groups = new Dictionary<int, HashSet<string>>();

        private static HashSet<string> Groups(ItemClass _ic)
        {
            if (_groups.TryGetValue(_ic.Id, out HashSet<string> known))
                return known;
            HashSet<string> set = new HashSet<string>();
            string name = _ic.Name ?? "";
            // Power tools (motorTool or nailgun tags) never get Axe, Pick or tag-based Hammer, so
            // they match only skills compared against the item name's ending.
            bool power = Tag(_ic, "motorTool") || Tag(_ic, "nailgun");
            if (name.StartsWith("meleeWpnBlade") || Tag(_ic, "knife") || Tag(_ic, "machete"))
            {
                set.Add(Knife);
                // A machete gets Knife but not SmallKnife, so a body whose skills name only
                // SmallKnife cannot use it while one with Knife can.
                if (!name.Contains("Machete") && !Tag(_ic, "machete"))
                    set.Add(SmallKnife);
            }
            if (name.StartsWith("meleeWpnClub") || Tag(_ic, "club"))
                set.Add(Club);
            if (name.StartsWith("meleeWpnBaton") || Tag(_ic, "batonJunkie") || Tag(_ic, "stunBaton"))
                set.Add(Baton);
            if (name.StartsWith("meleeWpnKnuckles") || Tag(_ic, "knuckleSkill"))
                set.Add(Knuckles);
            if (name.StartsWith("meleeWpnSpear") || Tag(_ic, "spearSkill"))
                set.Add(Spear);
            if (name.StartsWith("meleeWpnSledge") || Tag(_ic, "sledge"))
                set.Add(Sledge);
            if (!power && (name.StartsWith("meleeToolAxe") || Tag(_ic, "axe")))
                set.Add(Axe);
            // Hammer comes from a name containing ClawHammer, or from a non-power repairTool that
            // is not also tagged axe.
            if (name.Contains("ClawHammer") || (!power && Tag(_ic, "repairTool") && !Tag(_ic, "axe")))
                set.Add(Hammer);
            // Shovel takes precedence: a shovel that is also a mining tool gets Shovel only, never
            // Pick.
            if (name.StartsWith("meleeToolShovel") || Tag(_ic, "shovel"))
                set.Add(Shovel);
            else if (!power && (name.StartsWith("meleeToolPick") || (Tag(_ic, "miningTool") && !Tag(_ic, "axe"))))
                set.Add(Pick);
            // Names containing ImpactDriver are excluded from Wrench even with the salvage tag.
            if (!name.Contains("ImpactDriver") && (name.StartsWith("meleeToolSalvage") || Tag(_ic, "salvageTool")))
                set.Add(Wrench);
            if (name.Contains("Flashlight") || name.Contains("Torch") || Tag(_ic, "heldTorch"))
                set.Add(Light);
            _groups[_ic.Id] = set;
            return set;
        }

        /// <summary>
        /// Each entry mixes group names from GroupNames, matched through Groups, with plain strings
        /// matched against the end of the item name. SkillsOf returns the first key that prefixes
        /// the body's class name, so order matters when keys overlap.
        /// </summary>
        private static readonly Dictionary<string, string[]> Skills = new Dictionary<string, string[]>
        {
            { "zombieUtilityWorker", new[] { Hammer, Pick, Shovel, Axe, Sledge, Wrench, "ImpactDriver", "Auger", "Nailgun" } },
            { "zombieLumberjack", new[] { Axe, "Chainsaw", Sledge } },
            { "zombieTomClark", new[] { Shovel, Axe, Spear } },
            { "zombieJanitor", new[] { Wrench, Shovel, Light, Club } },
            { "zombieNurse", new[] { Knife } },
            { "zombieLab", new[] { Knife, "StunBaton", "PlasmaBaton" } },
            { "zombieMaleHazmat", new[] { Shovel, Light, Wrench } },
            { "zombieSoldier", new[] { Knife, Baton, Spear } },
            { "zombieBiker", new[] { Knuckles, Club, "PipeBaton", Wrench } },
            { "zombieInmate", new[] { "BoneKnife", Knuckles, "PipeBaton" } },
            { "zombieYo", new[] { Knuckles, "BaseballBat", "PipeBaton" } },
            { "zombieSkateboarder", new[] { "BaseballBat", "PipeBaton" } },
            { "zombieBowler", new[] { Club, Sledge } },
            { "zombieBoe", new[] { Club, Knuckles, "StoneAxe", "StoneShovel" } },
            { "zombieJoe", new[] { Club, Knuckles, "StoneAxe", "StoneShovel" } },
            { "zombieMoe", new[] { Sledge, Club } },
            { "zombieSteve", new[] { Club, "StoneAxe", "StoneShovel" } },
            { "zombieBusinessMan", new[] { "BaseballBat", SmallKnife } },
            { "zombieBurnt", new[] { "Torch", Club } },
            { "zombieDarlene", new[] { Knife, "WoodenClub" } },
            { "zombieArlene", new[] { Knife, "BaseballBat" } },
            { "zombieMarlene", new[] { Knife, "BaseballBat" } },
            { "zombiePartyGirl", new[] { "CandyKnife", "CandyClub", "BaseballBat" } }
        };

        // первый класс в порядке словаря, чьим префиксом начинается имя класса тела
        private static string[] SkillsOf(EntityAlive _z)
        {
            // Null for an unknown class, which makes Knows false and Check return Unknown.
            if (_z == null || !EntityClass.list.TryGetValue(_z.entityClass, out EntityClass ec) || ec == null || ec.entityClassName == null)
                return null;
            foreach (KeyValuePair<string, string[]> kv in Skills)
                if (ec.entityClassName.StartsWith(kv.Key))
                    return kv.Value;
            return null;
        }

        public static bool Knows(EntityAlive _z, ItemClass _ic)
        {
            string[] skills = SkillsOf(_z);
            if (skills == null || _ic == null)
                return false;
            HashSet<string> have = Groups(_ic);
            string name = _ic.Name ?? "";
            foreach (string s in skills)
                if (GroupNames.Contains(s) ? have.Contains(s) : name.EndsWith(s))
                    return true;
            return false;
        }

        public static Fit Check(EntityAlive _z, ItemValue _iv)
        {
            // The checks run in order: no item gives Fists; a first action that is not
            // ItemActionDynamic gives Unknown; no skill gives Unknown; exhausted uses give Broken.
            if (_iv == null || _iv.IsEmpty() || _iv.ItemClass == null)
                return Fit.Fists;
            ItemClass ic = _iv.ItemClass;
            if (ic.Actions == null || ic.Actions.Length == 0 || !(ic.Actions[0] is ItemActionDynamic))
                return Fit.Unknown;
            if (!Knows(_z, ic))
                return Fit.Unknown;
            // MaxUseTimes 0 means no durability; a worn-out item the body cannot use still reports
            // Unknown, since the skill check comes first.
            if (_iv.MaxUseTimes > 0 && _iv.UseTimes >= _iv.MaxUseTimes)
                return Fit.Broken;
            return Fit.Ok;
        }

        public static ItemValue Current(EntityAlive _z)
        {
            // Null means the body fights with fists, whether weapons are off, there is no bag, the
            // slot is empty, or the item does not fit.
            if (!Enabled || !ZombieBag.Active)
                return null;
            ItemStack s = ZombieBag.Belt(Possession.BeltSlot);
            return s != null && Check(_z, s.itemValue) == Fit.Ok ? s.itemValue : null;
        }

        public static float SwingTime(ItemValue _iv)
        {
            float perMinute = EffectManager.GetValue(PassiveEffects.AttacksPerMinute, _iv, 60f, null, null, _iv.ItemClass.ItemTags);
            // A base of 60 attacks per minute gives 1 s per swing and 120 gives 0.5 s; a value of
            // 1 or less falls back to 1 s.
            return perMinute > 1f ? 60f / perMinute : 1f;
        }

        // удар оружием из пояса по лучу: своя модель на время луча убрана со слоя попаданий,
        // попадание в себя пропускается (до 4 попыток), своих не бьём
        public static bool Strike(World _world, EntityAlive _z, Ray _ray)
        {
            ItemValue iv = ZombieBag.Belt(Possession.BeltSlot)?.itemValue;
            if (iv == null || Check(_z, iv) != Fit.Ok || !(iv.ItemClass.Actions[0] is ItemActionDynamic ad))
                return false;
            FastTags<TagGroup.Global> tags = ItemActionAttack.PrimaryTag | iv.ItemClass.ItemTags;
            float range = EffectManager.GetValue(PassiveEffects.MaxRange, iv, ad.RangeDefault, null, null, tags);
            float blockRange = EffectManager.GetValue(PassiveEffects.BlockRange, iv, range, null, null, tags);
            float sphere = ad.SphereRadius;
            // Example: range 2.4, block range 3 and sphere 0.3 give a reach of 3.3.
            float reach = Mathf.Max(range, blockRange) + sphere;
            // The origin is pulled back by the sphere radius, matching the radius added to reach.
            _ray.origin -= sphere * _ray.direction;
            int modelLayer = _z.GetModelLayer();
            // The finally block restores the model layer even if a raycast throws.
            _z.SetModelLayer(2, false, null);
            WorldRayHitInfo hitInfo = null;
            float skipped = 0f;
            try
            {
                // Each self-hit moves the start past that hit plus 0.05 m and shortens the
                // remaining reach. Example: self-hits at 0.4 and then 0.2 give skipped = 0.45,
                // then 0.70.
                for (int attempt = 0; attempt < 4 && hitInfo == null; attempt++)
                {
                    Ray ray = new Ray(_ray.origin + _ray.direction * skipped, _ray.direction);
                    EntityAlive hitEntity = null;
                    bool hit = global::Voxel.Raycast(_world, ray, reach - skipped, -538767389, 128, sphere);
                    if (hit)
                        hitEntity = ItemActionAttack.GetEntityFromHit(global::Voxel.voxelRayHitInfo) as EntityAlive;
                    if (hitEntity == null)
                    {
                        // The second layer mask is tried only when the first finds no living
                        // entity.
                        hit = global::Voxel.Raycast(_world, ray, reach - skipped, -538488845, 128, sphere);
                        hitEntity = hit ? ItemActionAttack.GetEntityFromHit(global::Voxel.voxelRayHitInfo) as EntityAlive : null;
                    }
                    // No hit at all ends the attempts, leaving hitInfo null.
                    if (!hit)
                        break;
                    if (hitEntity == _z)
                        skipped += Mathf.Sqrt(global::Voxel.voxelRayHitInfo.hit.distanceSq) + 0.05f;
                    else
                        hitInfo = global::Voxel.voxelRayHitInfo.Clone();
                }
            }
            finally
            {
                _z.SetModelLayer(modelLayer, false, null);
            }
            if (hitInfo == null || hitInfo.tag == null)
            {
                string phys = "ничего";
                // Diagnostic only: a physics ray up to 5 m, with Origin.position subtracted, to
                // log what the voxel ray missed.
                if (Physics.Raycast(_ray.origin - Origin.position, _ray.direction, out RaycastHit rh, 5f, -5, QueryTriggerInteraction.Ignore))
                    phys = rh.transform.name + " слой " + LayerMask.LayerToName(rh.transform.gameObject.layer) + " в " + rh.distance.ToString("F2");
                Debug.Log("[NecromancerTome] ZombieWeapons: луч ничего не задел (дальность " + reach.ToString("F1") + (skipped > 0f ? ", сквозь себя " + skipped.ToString("F1") : "") + "), луч " + _ray.origin.ToString("F2") + " -> " + _ray.direction.ToString("F2") + ", голова " + _z.getHeadPosition().ToString("F2") + ", физика: " + phys);
                return false;
            }
            bool isEntityHit = hitInfo.tag.StartsWith("E_");
            float dist = Vector3.Distance(_ray.origin, hitInfo.hit.pos);
            // Entity hits are limited by range and block hits by block range, each plus the sphere
            // radius. With range 2.4 and sphere 0.3, an entity up to 2.7 m from the pulled-back
            // origin is hit.
            float distLimit = isEntityHit ? range : blockRange;
            if (dist > distLimit + sphere)
            {
                Debug.Log("[NecromancerTome] ZombieWeapons: далеко - " + hitInfo.tag + " в " + dist.ToString("F1") + " м, достаёт " + distLimit.ToString("F1"));
                return false;
            }
            if (isEntityHit)
            {
                EntityAlive victim = ItemActionAttack.GetEntityFromHit(hitInfo) as EntityAlive;
                // The body itself, any player and necro entities are not struck; the strike
                // returns false.
                if (victim != null && (victim == _z || victim is EntityPlayer || SnakeControl.IsNecroEntity(victim)))
                {
                    Debug.Log("[NecromancerTome] ZombieWeapons: под ударом свой - " + victim.EntityName);
                    return false;
                }
            }
            BlockValue block = ItemActionAttack.GetBlockHit(_world, hitInfo);
            // Block damage is zero for entity hits and for air.
            float blockDamage = isEntityHit || block.isair ? 0f : ad.GetDamageBlock(iv, block, null, 0);
            float entityDamage = ad.GetDamageEntity(iv, null, 0);
            string hitTag = hitInfo.tag;
            FastTags<TagGroup.Global> hitTags = tags;
            // A head hit adds the head tag, so the dismember chance is evaluated for the head.
            if (hitTag == "E_BP_Head")
                hitTags |= FastTags<TagGroup.Global>.Parse("head");
            float dismember = EffectManager.GetValue(PassiveEffects.DismemberChance, iv, 0f, null, null, hitTags);
            ItemActionAttack.AttackHitInfo ev = new ItemActionAttack.AttackHitInfo
            {
                WeaponTypeTag = ItemActionAttack.MeleeTag
            };
            // The zombie's entity id is passed as the attacker.
            ItemActionAttack.Hit(hitInfo, _z.entityId, ad.DamageType, blockDamage, entityDamage, 1f, 1f, 0f, dismember, iv.ItemClass.MadeOfMaterial.SurfaceCategory, new DamageMultiplier(), new List<string>(), ev, 1, 0, 0f, null, ad.ToolBonuses, ItemActionAttack.EnumAttackMode.RealNoHarvesting, ad.HitSoundOverrides, -1, iv, false, false, true, null);
            if (iv.MaxUseTimes > 0)
            {
                // Wear is DegradationPerUse times the global degradation modifier. It is applied
                // to the belt stack's own item value, so the bag holds the new use count.
                iv.UseTimes += EffectManager.GetValue(PassiveEffects.DegradationPerUse, iv, 1f, null, null, tags) * ItemAction.ItemDegradationModifier;
                // The breaking hit still lands; after it, Check returns Broken and the item stops
                // striking.
                if (iv.UseTimes >= iv.MaxUseTimes)
                {
                    Audio.Manager.BroadcastPlay(_z, "itembreak");
                    Debug.Log("[NecromancerTome] ZombieWeapons: " + iv.ItemClass.Name + " сломалось");
                }
                // Saves the bag, since the belt stack was changed in place.
                ZombieBag.BeltChanged();
            }
            Debug.Log("[NecromancerTome] ZombieWeapons: удар " + iv.ItemClass.Name + " по " + (isEntityHit ? hitTag : block.Block?.GetBlockName()) + ", урон " + (isEntityHit ? entityDamage : blockDamage).ToString("F0") + (ev.bKilled ? ", убит" : ""));
            return true;
        }

        public static void Hint(EntityPlayerLocal _player, EntityAlive _z, ItemValue _iv)
        {
            // Tooltips appear only for Unknown and Broken; with weapons disabled, nothing is
            // shown.
            Fit fit = Enabled ? Check(_z, _iv) : Fit.Fists;
            if (fit == Fit.Unknown)
                GameManager.ShowTooltip(_player, string.Format(Localization.Get("necroZombieWeaponUnknown"), _iv.ItemClass.GetLocalizedItemName()), false);
            else if (fit == Fit.Broken)
                GameManager.ShowTooltip(_player, string.Format(Localization.Get("necroZombieWeaponBroken"), _iv.ItemClass.GetLocalizedItemName()), false);
        }

        // Отладка: состав пояса и умения тела
        public static string Dump(EntityAlive _z)
        {
            // Lists the body's skills, then each belt slot numbered from 1 with its groups and
            // verdict, marking the slot selected in Possession.BeltSlot.
            string line = "оружие " + (Enabled ? "вкл" : "ВЫКЛ") + ", умения: " + (SkillsOf(_z) != null ? string.Join(", ", SkillsOf(_z)) : "нет");
            for (int i = 0; i < ZombieBag.DefaultSlots; i++)
            {
                ItemStack s = ZombieBag.Belt(i);
                line += "\n  ячейка " + (i + 1) + (i == Possession.BeltSlot ? " (выбрана)" : "") + ": " + (s == null || s.IsEmpty() ? "пусто" : s.itemValue.ItemClass.Name + " [" + string.Join(",", Groups(s.itemValue.ItemClass)) + "] - " + Check(_z, s.itemValue));
            }
            return line;
        }
    }
}
