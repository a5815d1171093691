/*
 * When the patched Hit throws, the finalizer builds one text line describing the ray hit, the
 * entity for E_ tags, the attacker and the item, then logs it with the stack trace. A failure
 * while describing logs only its own message, and the exception still goes back to Harmony.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Диагностика: финалайзер Harmony для ItemActionAttack.Hit записывает в журнал стек исключения
    /// и описание попадания (цель, атакующий, предмет). Исключение возвращается без изменений.
    /// Журнал ограничен: не более 5 записей за сессию.
    /// </summary>
    [HarmonyPatch(typeof(ItemActionAttack), "Hit")]
    public static class Patch_ItemActionAttack_Hit_Diag
    {
        private const int MaxLogs = 5;
        /// <summary>
        /// Static and only ever incremented, so the cap covers every patched call for the whole
        /// process.
        /// </summary>
        private static int _logged;

        public static Exception Finalizer(Exception __exception, WorldRayHitInfo hitInfo, int _attackerEntityId, ItemValue damagingItemValue)
        {
            if (__exception == null || _logged >= MaxLogs) { return __exception; }
            // Counted before describing, so a failed description still uses up one of the five
            // slots.
            _logged++;
            try
            {
                string hit = "tag=" + (hitInfo?.tag ?? "null") + ", transform=" + (hitInfo?.transform != null ? hitInfo.transform.name : "NULL") + ", collider=" + (hitInfo?.hitCollider != null ? hitInfo.hitCollider.name : "NULL");
                // The null check on tag must come first, since StartsWith would throw on null.
                if (hitInfo != null && hitInfo.tag != null && hitInfo.tag.StartsWith("E_"))
                {
                    Entity entity = ItemActionAttack.FindHitEntityNoTagCheck(hitInfo, out string part);
                    hit += ", entity=" + (entity == null ? "NULL" : entity.GetType().Name + " " + EntityClass.list[entity.entityClass].entityClassName + " " + entity.entityId + (entity is EntityAlive alive ? (alive.IsDead() ? " dead" : " alive") + ", emodel " + (alive.emodel != null) : "")) + ", part=" + (part ?? "null");
                }
                // If the game manager or world is absent, attacker stays null and the raw id is
                // logged instead.
                Entity attacker = GameManager.Instance?.World?.GetEntity(_attackerEntityId);
                hit += ", attacker=" + (attacker == null ? "NULL " + _attackerEntityId : attacker.GetType().Name + " " + attacker.entityId) + ", item=" + (damagingItemValue?.ItemClass?.Name ?? "null");
                Debug.Log($"[NecromancerTome] HitDiag: исключение в ItemActionAttack.Hit ({__exception.GetType().Name}): {hit}\n{__exception.StackTrace}");
            }
            catch (Exception e)
            {
                Debug.Log($"[NecromancerTome] HitDiag: не удалось описать попадание - {e.Message}");
            }
            // Returning the same exception makes Harmony rethrow it to the caller; returning null
            // would suppress it.
            return __exception;
        }
    }
}
