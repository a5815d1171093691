using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace NecromancerTome
{
    // Хранилище сумки в байтах: блок SpatialVaultBlobIO (метка, длина), внутри - число ячеек и
    // сами стаки. Нечитаемый, обрезанный или чужой блок даёт null.
    public static class SpatialVaultPersistence
    {
        private const byte PayloadVersion = 1;

        /// <summary>
        /// Entity ids whose vault could not be read; cleared on every main menu open so they are
        /// tried again.
        /// </summary>
        public static readonly HashSet<int> UnreadableByEntity = new HashSet<int>();

        public static byte[] BuildPayload(Bag _bag)
        {
            MemoryStream inner = new MemoryStream();
            using (PooledBinaryWriter bw = new PooledBinaryWriter(inner))
            {
                bw.Write(PayloadVersion);
                ItemStack.WriteArray(bw, _bag.ItemGrid.items);
            }
            MemoryStream framed = new MemoryStream();
            using (PooledBinaryWriter bw = new PooledBinaryWriter(framed))
                SpatialVaultBlobIO.Write(bw, inner.ToArray());
            return framed.ToArray();
        }

        // null, если блок не наш, обрезан или внутри не то
        public static Bag ParsePayload(byte[] _bytes)
        {
            if (_bytes == null)
                return null;
            using (PooledBinaryReader br = new PooledBinaryReader(new MemoryStream(_bytes)))
            {
                byte[] payload = SpatialVaultBlobIO.TryRead(br);
                if (payload == null)
                    return null;
                try
                {
                    using (PooledBinaryReader pr = new PooledBinaryReader(new MemoryStream(payload)))
                    {
                        if (pr.ReadByte() != PayloadVersion)
                            return null;
                        ItemStack[] items = ItemStack.ReadArray(pr);
                        Bag bag = new Bag(new Vector2i(items.Length, 1), XUiC_ItemStack.StackLocationTypes.Equipment, null);
                        bag.SetSlots(items);
                        return bag;
                    }
                }
                catch (EndOfStreamException)
                {
                    Debug.LogWarning("[NecromancerTome] SpatialVault: хранилище обрезано");
                    return null;
                }
            }
        }
    }
}
