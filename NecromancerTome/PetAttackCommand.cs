/*
 * Turns the player's crosshair into an attack order for a summoned pet, and tints the crosshair to
 * show when such an order would land. TryOrderAttack takes the entity under the local player's
 * crosshair through TargetFromHit's filters and hands it to OrderTarget. OrderTarget sets the
 * pet's attack target and records it through PetFollowPatch.NoteOrder, so the guard logic there
 * leaves that target alone. The crosshair prefix runs the same filter on every repaint while an
 * item that summons an attack-commanding pet is held, and turns red only when a pet of that class
 * is out.
 */
using HarmonyLib;
using UnityEngine;
namespace NecromancerTome
{
    // Кнопка PetAttack - «атакуй вот это».
    public static class PetAttackCommand
    {
        /// <summary>
        /// Duration argument passed to SetAttackTarget for an order; Guard in PetFollowPatch passes
        /// the same 6000 as a literal for its own picks.
        /// </summary>
        public const int OrderTicks = 6000;
        public static EntityAlive TargetUnderCrosshair(EntityPlayerLocal _local) => TargetFromHit(_local, _local.HitInfo);
        internal static EntityAlive TargetFromHit(EntityAlive owner, WorldRayHitInfo hit)
        {
            // Rejects misses and hits without a transform before asking which entity was hit.
            if (hit == null || !hit.bHitValid || hit.transform == null) return null;
            // Only a living entity other than the owner itself can be a target.
            if (!(ItemActionAttack.GetEntityFromHit(hit) is EntityAlive alive)
                || alive.IsDead() || alive == owner) return null;
            if (alive is EntityPlayer || alive is EntityTrader) return null;
            // Any pet in PetFollowPatch.TrackedPets is rejected, whoever owns it, so a tracked pet
            // is never offered as a target.
            if (PetFollowPatch.FindOwnerOfPet(alive.entityId) != null) return null;
            // When MpGate.Blocked holds, an entity of a limited pet class is also rejected if any
            // player in the world owns it, which covers pets that are not in TrackedPets.
            if (MpGate.Blocked(owner.world) &&
                Patch_ItemActionSpawnEntity_Spawn_PetLimit.LimitedPets
                    .ContainsKey(alive.EntityClass.entityClassName))
                foreach (EntityPlayer player in owner.world.Players.list)
                    if (player != null && player.HasOwnedEntity(alive.entityId)) return null;
            return alive;
        }
        /// <summary>
        /// Fails for a non-local owner, a null or dead pet, or when nothing valid is under the
        /// crosshair; returns true only after the order is given.
        /// </summary>
        public static bool TryOrderAttack(EntityAlive _owner, EntityAlive _pet)
            => _owner is EntityPlayerLocal local
               && _pet != null && !_pet.IsDead()
               && OrderTarget(_pet, TargetUnderCrosshair(local));
        internal static bool OrderTarget(EntityAlive _pet, EntityAlive target)
        {
            // A pet is never ordered to attack itself.
            if (target == null || target == _pet) return false;
            _pet.SetRevengeTarget(null);
            _pet.SetAttackTarget(target, OrderTicks);
            // Recording the order sets the tracked entry's OrderedTargetId and clears Returning,
            // so Guard keeps this target instead of swapping it for the nearest foe.
            PetFollowPatch.NoteOrder(_pet.entityId, target.entityId);
            Debug.Log($"[NecromancerTome] PetAttackCommand: pet {_pet.entityId} ordered to attack {target.entityId} ({target.EntityClass.entityClassName})");
            return true;
        }
    }
    // Свой прицел для управляемого призыва: красный, когда прицел наведён на
    // что-то атакуемое; иначе обычного цвета.
    [HarmonyPatch(typeof(EntityPlayerLocal), "guiDrawCrosshair")]
    public static class Patch_EntityPlayerLocal_guiDrawCrosshair_PetCrosshair
    {
        /// <summary>
        /// Replaces the whole tint, alpha included, so an on-target crosshair is drawn fully
        /// opaque.
        /// </summary>
        static readonly Color OnTarget = new Color(1f, 0.15f, 0.1f, 1f);
        /// <summary>
        /// Harmony prefix: returning true lets the game's own crosshair drawing run, and returning
        /// false skips it. The original runs when there is no inventory, a possession is active, or
        /// the held item's first action does not spawn a limited pet class that commands attacks.
        /// </summary>
        public static bool Prefix(EntityPlayerLocal __instance, NGuiWdwInGameHUD _guiInGame, bool bModalWindowOpen)
        {
            if (__instance.inventory == null || Possession.Active) return true;
            ItemClass item = __instance.inventory.holdingItem;
            ItemActionSpawnEntity action = item != null && item.Actions != null && item.Actions.Length > 0
                ? item.Actions[0] as ItemActionSpawnEntity : null;
            if (action == null
                || !Patch_ItemActionSpawnEntity_Spawn_PetLimit.LimitedPets.TryGetValue(action.entityToSpawn, out Patch_ItemActionSpawnEntity_Spawn_PetLimit.PetInfo info)
                || !info.CommandsAttack) return true;
            // With such an item held, every case where no crosshair should appear returns false
            // without drawing anything. Drawing happens only on the Repaint event.
            if (!_guiInGame.showCrosshair || Event.current.type != EventType.Repaint
                || __instance.IsDead() || __instance.emodel.IsRagdollActive
                || __instance.AttachedToEntity != null
                || !GamePrefs.GetBool(EnumGamePrefs.ShowCrosshair)
                || bModalWindowOpen || _guiInGame.CrosshairTexture == null)
                return false;
            float alpha = GamePrefs.GetFloat(EnumGamePrefs.CrosshairScale);
            int colorIndex = GamePrefs.GetInt(EnumGamePrefs.CrosshairColor);
            // An out-of-range colour preference falls back to the first colour; for example, index
            // 7 with 5 colours uses index 0.
            if (colorIndex < 0 || colorIndex >= EntityPlayerLocal.crosshairColors.Count)
                colorIndex = 0;
            Color tint = EntityPlayerLocal.crosshairColors[colorIndex];
            tint.a = alpha;
            // Red only when a pet of the held item's class is out and TargetFromHit accepts what
            // is under the crosshair. Otherwise the tint is the player's chosen colour with its
            // alpha taken from CrosshairScale.
            if (PetIsOut(__instance, action.entityToSpawn)
                && PetAttackCommand.TargetUnderCrosshair(__instance) != null)
                tint = OnTarget;
            Vector2 c = __instance.GetCrosshairPosition2D();
            // The y value is mirrored against the screen height before drawing; for example, at
            // 1080 px a y of 400 becomes 680.
            c.y = Screen.height - c.y;
            // The size scales with screen height. At 1080 px and scale 1, size ≈ 63.7, the inner
            // size ≈ 14.0 and the third ≈ 21.2.
            float size = Screen.height * 0.059f * GamePrefs.GetFloat(EnumGamePrefs.CrosshairSize);
            EntityPlayerLocal.DrawDynamicCrosshair(
                c.x, c.y, size * 0.22f, size * 0.22f, size / 3f,
                GamePrefs.GetFloat(EnumGamePrefs.CrosshairScale), tint.a, tint);
            return false;
        }
        /// <summary>
        /// Checks whether the player has a pet of the given class. With MpGate.Blocked it only
        /// looks at the player's owned-entity records by class id. Otherwise it needs a TrackedPets
        /// entry for this player whose entity still exists, matches the class and is alive. An
        /// unknown class name (id -1) or a missing world gives false.
        /// </summary>
        static bool PetIsOut(EntityPlayerLocal _player, string _entityClassName)
        {
            int classId = EntityClass.GetId(_entityClassName);
            World world = _player.world;
            if (classId == -1 || world == null) return false;
            if (MpGate.Blocked(world))
            {
                foreach (OwnedEntityData ownedData in _player.ownedEntities)
                    if (ownedData.ClassId == classId) return true;
                return false;
            }
            for (int i = 0; i < PetFollowPatch.TrackedPets.Count; i++)
            {
                PetFollowPatch.TrackedPet tracked = PetFollowPatch.TrackedPets[i];
                if (tracked.OwnerEntityId != _player.entityId) continue;
                Entity pet = world.GetEntity(tracked.PetEntityId);
                if (pet != null && pet.entityClass == classId && !pet.IsDead()) return true;
            }
            return false;
        }
    }
}
