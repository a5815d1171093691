namespace NecromancerTome
{
    /// <summary>
    /// Which model a held skull decoration is placed as: on the top of a block it stands in the
    /// middle of the cell, against a wall it sits at the back of the cell.
    /// </summary>
    public static class SkullDecorPlace
    {
        private const string ItemName = "necroSkullDecor";

        /// <summary>True for the skull decoration items (the plain one and its two models).</summary>
        public static bool IsSkull(ItemClass _item)
        {
            return _item != null && _item.Name != null && _item.Name.StartsWith(ItemName);
        }

        /// <summary>
        /// 1 (middle) when the player looks at the top of a block, 2 (back) when at its side,
        /// 0 when there is nothing to stand the skull on (no block, an entity, or a ceiling).
        /// </summary>
        public static int Mode(EntityAlive _entity)
        {
            WorldRayHitInfo hit = (_entity as EntityPlayerLocal)?.HitInfo;
            if (hit == null || !hit.bHitValid || !GameUtils.IsBlockOrTerrain(hit.tag))
                return 0;
            // Грань, на которую смотрит игрок: клетка перед блоком минус сам блок.
            Vector3i face = hit.lastBlockPos - hit.hit.blockPos;
            if (face.y > 0)
                return 1;
            if (face.y == 0 && (face.x != 0 || face.z != 0))
                return 2;
            return 0;
        }
    }
}
