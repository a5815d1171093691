/*
 * Recalls a summoned pet that has wandered too far from its owner, and provides a console command
 * to set or disable that distance. TryRecall hands the pet to
 * Patch_ItemActionSpawnEntity_Spawn_PetLimit.RecallPet, but only for classes listed there that
 * have a RecalledKey. The command writes the static Distance that every later TryRecall reads.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
namespace NecromancerTome
{
    public static class PetFarRecall
    {
        /// <summary>
        /// Shared by all calls; zero or less disables recall.
        /// </summary>
        public static float Distance = 100f;
        public static bool TryRecall(EntityPlayer _owner, EntityAlive _pet)
        {
            if (Distance <= 0 || _owner == null || _pet == null || _pet.IsDead()) return false;
            float distance = Vector3.Distance(_owner.position, _pet.position);
            string className = EntityClass.list.TryGetValue(_pet.entityClass, out EntityClass ec)
                ? ec.entityClassName : null;
            // The comparison is strict: at exactly 100 blocks the pet stays, and at 100.5 it is
            // recalled.
            if (distance <= Distance || className == null
                || !Patch_ItemActionSpawnEntity_Spawn_PetLimit.LimitedPets.TryGetValue(className, out Patch_ItemActionSpawnEntity_Spawn_PetLimit.PetInfo info)
                || info.RecalledKey == null) return false;
            Debug.Log($"[NecromancerTome] PetFarRecall: {className} {_pet.entityId} в {Mathf.RoundToInt(distance)} блоках от хозяина - отозван");
            // The summon item name is passed only for pet classes that consume the book; otherwise
            // null is passed.
            Patch_ItemActionSpawnEntity_Spawn_PetLimit.RecallPet(
                _owner, _pet.entityId, info.RecalledKey, info.ConsumesBook ? info.SummonItemName : null);
            return true;
        }
    }
    public class ConsoleCmdNecroPetFar : ConsoleCmdAbstract
    {
        public override bool IsExecuteOnClient => true;
        public override bool AllowedInMainMenu => false;
        public override string[] getCommands() => new string[] { "necropetfar" };
        public override string getDescription()
            => "Necromancer's Tome: recall a far pet when leaving possession - distance.";
        public override string getHelp()
            => "necropetfar          - status\n" +
               "necropetfar <blocks> - recall the pet if it is farther than this from you\n" +
               "necropetfar off      - never recall, the pet always walks back";
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            SdtdConsole console = SingletonMonoBehaviour<SdtdConsole>.Instance;
            // Only the first argument is read; without one the command just prints the status.
            if (_params.Count >= 1)
            {
                // "off" must match exactly, so "OFF" is tried as a number, fails and leaves
                // Distance unchanged. The invariant culture makes "150.5" parse the same in any
                // locale. Negative or unparsable values change nothing, and 0 disables recall just
                // like off.
                if (_params[0] == "off") PetFarRecall.Distance = 0f;
                else if (float.TryParse(_params[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float distance)
                         && distance >= 0f) PetFarRecall.Distance = distance;
            }
            console.Output("necropetfar: " + (PetFarRecall.Distance > 0
                ? $"recall farther than {PetFarRecall.Distance} blocks"
                : "off - the pet always walks back"));
        }
    }
}
