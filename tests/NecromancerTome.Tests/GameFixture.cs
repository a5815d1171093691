using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NecromancerTome.Tests
{
    /// <summary>One process-wide load of the mod, the way the host loads it, with a world and a local player.</summary>
    public class GameFixture
    {
        public static readonly string UserData = Path.Combine(Path.GetTempPath(), "necro-tests-" + Environment.ProcessId);
        public static readonly string ModsDir = typeof(GameFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ModsDir").Value;
        public GameManager Game { get; }

        public GameFixture()
        {
            // The mod assembly referenced by the tests is the one the loader hands to the game.
            _ = typeof(ModEntry).Assembly;
            if (Directory.Exists(UserData)) Directory.Delete(UserData, true);
            Game = GameManager.StartGame(UserData, ModsDir);
        }

        public EntityPlayerLocal Player { get { return Game.World?.GetPrimaryPlayer() ?? Game.StartWorld(); } }

        /// <summary>Runs a console line as the game does and returns what it printed.</summary>
        public List<string> Run(string _line) { return SdtdConsole.Instance.ExecuteSync(_line); }

        public string RunText(string _line) { return string.Join("\n", Run(_line)); }

        public void Frames(float _seconds) { Game.RunFor(_seconds); }

        /// <summary>Spawns an entity of the class at the offset from the player (the player looks along +z).</summary>
        public T Spawn<T>(string _class, Vector3 _offset) where T : Entity
        {
            Entity e = EntityFactory.CreateEntity(EntityClass.GetId(_class), Player.position + _offset);
            Game.World.SpawnEntityInWorld(e);
            return (T)e;
        }

        /// <summary>A block position on the ground at the offset from the player's feet.</summary>
        public Vector3i Cell(int _dx, int _dz) { return World.worldToBlockPos(Player.position) + new Vector3i(_dx, 0, _dz); }

        /// <summary>The shown item slots of the mod's storage window.</summary>
        public XUiC_ItemStack[] StorageSlots() { return Player.PlayerUI.xui.GetWindowByType<XUiC_BagStorageWindowGroup>().GetChildByType<XUiC_ItemStackGrid>().itemControllers.Where(c => c.ViewComponent.IsVisible).ToArray(); }

        public void Place(string _block, Vector3i _pos) { Game.World.SetBlockRPC(_pos, Block.GetBlockValue(_block), Player.entityId); }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }
}
