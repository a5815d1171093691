/*
 * Checks two helpers used elsewhere in the mod: a bag turned into a vault payload and parsed back,
 * and MpGate.Blocked, which should block only when this process is not the server.
 */
using Xunit;

namespace NecromancerTome.Tests
{
    [Collection("Game")]
    public class MissingClassTests
    {
        private readonly GameFixture g;
        public MissingClassTests(GameFixture _g) { g = _g; }

        [Fact]
        public void VaultPayloadRoundTripsABagAndRefusesForeignBytes()
        {
            // Slots 0 and 2 stay empty, so the round trip must keep slot positions and the slot
            // count, not just item totals.
            Bag bag = new Bag(new Vector2i(4, 1));
            bag.SetSlot(1, new ItemStack(ItemClass.GetItem("resourceBone"), 7));
            bag.SetSlot(3, new ItemStack(ItemClass.GetItem("necroSkull"), 1));
            Bag back = SpatialVaultPersistence.ParsePayload(SpatialVaultPersistence.BuildPayload(bag));
            Assert.Equal(4, back.SlotCount);
            Assert.Equal(7, back.GetItemCount(ItemClass.GetItem("resourceBone")));
            Assert.Equal("necroSkull", back.GetSlot(3).itemValue.ItemClass.Name);
            // Bytes that BuildPayload did not produce must parse to null rather than throw.
            Assert.Null(SpatialVaultPersistence.ParsePayload(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13 }));
        }

        [Fact]
        public void MpGateBlocksOnlyARemoteWorld()
        {
            World w = g.Player.world;
            Assert.False(MpGate.Blocked(w));
            ConnectionManager.Instance.IsServer = false;
            // The finally puts the server flag back even when the assert fails, because the next
            // test shares it.
            try { Assert.True(MpGate.Blocked(w)); }
            finally { ConnectionManager.Instance.IsServer = true; }
        }
    }
}
