namespace NecromancerTome
{
    public static class NecroCharmSide
    {
        private const string CharmBuff = "buffNecroDeviatorCharm";

        /// <summary>
        /// True for an entity charmed by the necromancer (it carries the deviator charm
        /// buff), so it fights on the necromancer's side.
        /// </summary>
        public static bool IsCharmed(EntityAlive _entity)
        {
            return _entity != null && _entity.Buffs != null && _entity.Buffs.HasBuff(CharmBuff);
        }
    }
}
