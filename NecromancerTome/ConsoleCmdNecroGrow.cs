/*
 * Speeds up growing plants near the calling player by forcing their next growth stage over and
 * over and writing each new block back to the world. The player is found from the sender, then
 * every block in a box is scanned: radius blocks on each side horizontally and four up and down.
 * Each growing plant is stepped until the requested stage count runs out, it has no next stage, or
 * the forced stage stops changing its type.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NecromancerTome
{
    // Ускорение роста растений вокруг игрока для проверки урожая.
    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroGrow : ConsoleCmdAbstract
    {
        /// <summary>
        /// Returning false makes the command execute where the world lives rather than on the
        /// sending client.
        /// </summary>
        public override bool IsExecuteOnClient { get { return false; } }
        public override bool AllowedInMainMenu { get { return false; } }
        public override string[] getCommands() { return new[] { "necrogrow" }; }
        public override string getDescription() { return "Necromancer's Tome: grow the plants around you by one or more stages (testing)."; }
        public override string getHelp() { return "necrogrow [radius] [stages] - advance every growing plant within radius (default 8) by stages (default 9 = ripe)"; }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            SdtdConsole console = SdtdConsole.Instance;
            World world = GameManager.Instance.World;
            EntityPlayer player = null;
            // A remote sender is looked up by its entity id; the local console uses the primary
            // player. Either branch can leave player null.
            if (_senderInfo.RemoteClientInfo != null)
                world.Players.dict.TryGetValue(_senderInfo.RemoteClientInfo.entityId, out player);
            else
                player = world.GetPrimaryPlayer();
            if (player == null)
            {
                console.Output("necrogrow: no player");
                return;
            }

            // int.TryParse writes 0 when it fails. So "necrogrow abc" yields radius 0, which the
            // clamp raises to 1, and an unparsable stages value becomes 0, which advances nothing.
            int radius = 8;
            int stages = 9;
            if (_params.Count >= 1)
                int.TryParse(_params[0], out radius);
            if (_params.Count >= 2)
                int.TryParse(_params[1], out stages);
            // Only the radius is clamped. A radius of 100 becomes 32, which scans 65 x 65 x 9 =
            // 38025 blocks. A zero or negative stages value simply skips the inner loop.
            radius = Mathf.Clamp(radius, 1, 32);

            Vector3i center = World.worldToBlockPos(player.GetPosition());
            int plants = 0;
            int advanced = 0;
            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dz = -radius; dz <= radius; dz++)
                {
                    // The vertical range stays at plus or minus 4 whatever the radius is.
                    for (int dy = -4; dy <= 4; dy++)
                    {
                        Vector3i pos = new Vector3i(center.x + dx, center.y + dy, center.z + dz);
                        BlockValue block = world.GetBlock(pos);
                        // Child blocks of multi-block plants are skipped, so each plant is counted
                        // once at its parent position.
                        if (block.ischild || !(block.Block is BlockPlantGrowing))
                            continue;
                        // Plants already at their final stage are counted here as well, even
                        // though none of their stages advance.
                        plants++;
                        for (int stage = 0; stage < stages; stage++)
                        {
                            BlockPlantGrowing plant = block.Block as BlockPlantGrowing;
                            // A next plant of air marks the final stage. For example, with stages
                            // 9 and only two stages left, advanced grows by 2 and the loop stops
                            // here.
                            if (plant == null || plant.nextPlant.isair)
                                break;
                            BlockValue next = plant.ForceNextGrowStage(world, pos, block);
                            // If the forced stage keeps the same type, nothing changed, and the
                            // loop stops instead of writing the same block again.
                            if (next.type == block.type)
                                break;
                            world.SetBlockRPC(pos, next);
                            // Keeping the new value means the next pass reads the new stage's
                            // Block and its nextPlant.
                            block = next;
                            advanced++;
                        }
                    }
                }
            }
            // Both counters total the whole scan, so advanced can be larger than plants when
            // plants move several stages.
            console.Output("necrogrow: " + plants + " growing plant(s) within " + radius + ", " + advanced + " stage(s) advanced");
        }
    }
}
