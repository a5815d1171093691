using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// The extra drop of a searched corpse or bag: now and then a zombie's bag holds a necro skull.
    /// </summary>
    public static class NecroSkull
    {
        // Шанс черепа на один обысканный труп зомби.
        private const float Chance = 0.05f;
        private static GameRandom _rnd;

        /// <summary>
        /// Rolls once for a freshly opened bag of a zombie; on success one necroSkull is added to
        /// the bag. Callers roll only on the first open, so a bag is never rolled twice.
        /// </summary>
        public static void Roll(EntityAlive _entity, Bag _bag)
        {
            if (_bag == null || !(_entity is EntityZombie))
                return;
            if (_rnd == null)
                _rnd = GameRandomManager.Instance.CreateGameRandom();
            if (_rnd.RandomFloat >= Chance)
                return;
            ItemValue skull = ItemClass.GetItem(TEFeatureCinerarium.SkullItemName, false);
            if (skull == null || skull.IsEmpty())
                return;
            if (_bag.AddItem(new ItemStack(skull, 1)))
                Debug.Log("[NecromancerTome] NecroSkull: в мешке " + _entity.entityId + " нашёлся череп");
        }
    }
}
