/*
 * These tests check the mod's start-up and console layer. They cover every Harmony patch class
 * being applied, the help text, the count and bare runs of the mod's commands, a screenshot
 * series, the command mailbox file, respawning with necrospawn, and leaving to the menu and
 * quitting. They share the GameFixture. The test that leaves the world starts it again at the end,
 * so later tests still find a running game.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace NecromancerTome.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        private readonly GameFixture g;
        public StartTests(GameFixture _g) { g = _g; }

        [Fact]
        public void LoadAppliesEveryPatchClassOfTheMod()
        {
            Assert.Equal(Path.Combine(GameFixture.ModsDir, "NecromancerTome"), ModEntry.Instance.Path);
            Assert.Equal("1.0.0", ModEntry.Instance.VersionString);
            var patchClasses = typeof(ModEntry).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToHashSet();
            var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
                .Where(p => p.owner == ModEntry.HarmonyId).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
            Assert.Equal(patchClasses.OrderBy(t => t.FullName), applied.OrderBy(t => t.FullName));
        }

        [Fact]
        public void HelpListsTheModCommandsAndTheirHelp()
        {
            g.Frames(0.1f);
            string all = g.RunText("help");
            // The full help lists each command as " name => text", and "help necroexit" shows the
            // quit option.
            Assert.Contains(" necroexit => NecromancerTome: выйти из мира", all);
            Assert.Contains(" necrospawn => ", all);
            Assert.Contains("[quit - и закрыть игру]", g.RunText("help necroexit"));
        }

        [Fact]
        public void EveryModCommandIsListedAndRunsItsBareFormWithoutError()
        {
            // The discard only evaluates g.Player before the commands run.
            _ = g.Player;
            var mod = SdtdConsole.Instance.GetCommands().Where(c => c.GetType().Assembly == typeof(ModEntry).Assembly).ToList();
            // The mod assembly registers 45 commands, so adding or removing one changes this
            // count.
            Assert.Equal(45, mod.Count);
            string help = g.RunText("help");
            foreach (var c in mod)
            {
                Assert.Contains(" " + string.Join(" ", c.getCommands()) + " => ", help);
                // necroexit is skipped because its bare form leaves the world.
                if (c.getCommands()[0] == "necroexit") continue;
                Assert.DoesNotContain("*** ERROR", g.RunText(c.getCommands()[0]));
            }
        }

        [Fact]
        public void ShotSeriesWritesOneImagePerFrame()
        {
            _ = g.Player;
            // Two frames 0.5 s apart. 1.2 s of frames covers both, which are written as a1.png and
            // a2.png under the user data mailbox.
            Assert.Equal("серия: 2 кадров через 0.5 с", g.RunText("necroshot a 2 0.5"));
            g.Frames(1.2f);
            string dir = Path.Combine(GameFixture.UserData, "NecroMailbox", "shots");
            Assert.True(File.Exists(Path.Combine(dir, "a1.png")) && File.Exists(Path.Combine(dir, "a2.png")));
        }

        [Fact]
        public void MailboxRunsTheLinesOfCmdFileAndRemovesIt()
        {
            // A world just entered shows the spawn window: the first necrospawn presses it, the second finds it closed.
            EntityPlayerLocal p = g.Game.StartWorld();
            // Within 1.2 s of frames, each line of cmd.txt is run as a command and the file is
            // deleted. Only output lines starting with "necrospawn" are compared, in order.
            string cmd = Path.Combine(NecroMailbox.Dir, "cmd.txt");
            Directory.CreateDirectory(NecroMailbox.Dir);
            File.WriteAllText(cmd, "necrospawn\nnecrospawn\n");
            int before = SdtdConsole.Instance.Lines.Count;
            g.Frames(1.2f);
            Assert.False(File.Exists(cmd));
            Assert.Equal(new[] { "necrospawn: нажато «Появиться»", "necrospawn: окно появления не открыто" },
                SdtdConsole.Instance.Lines.Skip(before).Where(l => l.StartsWith("necrospawn")));
            Assert.False(p.PlayerUI.windowManager.IsWindowOpen(XUiC_SpawnSelectionWindow.ID));
        }

        [Fact]
        public void NecrospawnAfterDeathRespawnsThePlayerAliveWhereItEnteredTheWorld()
        {
            EntityPlayerLocal p = g.Player;
            // The first necrospawn closes any spawn window. The player is then moved 5 along x and
            // killed, so the spawn window opens.
            g.Run("necrospawn");
            p.TeleportToPosition(p.position + new UnityEngine.Vector3(5f, 0f, 0f));
            p.DamageEntity(new DamageSource(EnumDamageSource.External, EnumDamageTypes.Piercing), 99999, false);
            Assert.True(p.IsDead() && p.PlayerUI.windowManager.IsWindowOpen(XUiC_SpawnSelectionWindow.ID));
            Assert.Equal("necrospawn: нажато «Появиться»", g.RunText("necrospawn"));
            Assert.False(p.IsDead());
            Assert.Equal(p.GetMaxHealth(), p.Health);
            // The respawn puts the player at full health on the cell where it entered the world,
            // not where it died.
            Assert.Equal(new UnityEngine.Vector3(0.5f, World.GroundY + 1, 0.5f), p.position);
            Assert.False(p.PlayerUI.windowManager.IsWindowOpen(XUiC_SpawnSelectionWindow.ID));
        }

        [Fact]
        public void ExitReturnsToMenuWhereWorldCommandsAreRefusedAndQuitEndsTheGame()
        {
            _ = g.Player;
            // necroexit leaves World null within 0.2 s, and commands that need a world are refused
            // from the menu.
            g.Run("necroexit");
            g.Frames(0.2f);
            Assert.Null(g.Game.World);
            Assert.Contains("can only be executed when a game is started", g.RunText("necrospawn"));
            g.Run("necroexit quit");
            g.Frames(2.5f);
            Assert.True(UnityEngine.Application.isQuitting);
            // The quitting flag is cleared and a world started again, so later tests run in a
            // game.
            UnityEngine.Application.isQuitting = false;
            g.Game.StartWorld();
        }
    }
}
