/*
 * Lets console commands be fed in through a cmd.txt file in a NecroMailbox folder under the user
 * game data directory. A per-frame update handler reads the file, deletes it, and runs each
 * non-blank line through the game console. The same file defines development commands that use
 * this folder or work without a mouse: single or timed screenshots into a shots subfolder,
 * pressing the spawn button, and leaving the world with an optional game quit. Polling starts only
 * after Init has been called.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace NecromancerTome
{
    // Почтовый ящик для разработки: команды консоли игры приходят файлом cmd.txt,
    // который обрабатывается в потоке игры.
    public static partial class NecroMailbox
    {
        /// <summary>
        /// This is a realtimeSinceStartup stamp; it starts at 0, so the first check happens
        /// immediately.
        /// </summary>
        private static float _next;

        public static string Dir
        {
            get { return Path.Combine(GameIO.GetUserGameDataDir(), "NecroMailbox"); }
        }

        private static string CmdFile { get { return Path.Combine(Dir, "cmd.txt"); } }

        public static void Init()
        {
            ModEvents.UnityUpdate.RegisterHandler(OnUnityUpdate);
        }

        // Раз в секунду реального времени: строки cmd.txt выполняются как команды консоли,
        // файл удаляется до выполнения, чтобы команда не повторилась.
        private static void OnUnityUpdate(ref ModEvents.SUnityUpdateData _data)
        {
            // _next only moves forward after a file is found. The file check runs every frame
            // until cmd.txt appears, and after a read the next read waits at least one second.
            if (Time.realtimeSinceStartup < _next || !File.Exists(CmdFile))
                return;
            _next = Time.realtimeSinceStartup + 1f;
            string[] lines;
            try
            {
                // If reading or deleting throws an IOException, no line runs. If the read worked
                // but the delete failed, the file remains and is read again on a later check.
                lines = File.ReadAllLines(CmdFile);
                File.Delete(CmdFile);
            }
            catch (IOException e)
            {
                Debug.LogWarning("[NecromancerTome] mailbox: " + e.Message);
                return;
            }
            foreach (string line in lines)
            {
                // Blank lines are skipped, and each remaining line is trimmed before it is logged
                // and run.
                if (line.Trim().Length == 0)
                    continue;
                Debug.Log("[NecromancerTome] mailbox: " + line.Trim());
                // ExecuteSync runs the command right away inside this update, with a null sender.
                SdtdConsole.Instance.ExecuteSync(line.Trim(), null);
            }
        }
    }

    // Снимок экрана или серия снимков
    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroShot : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necroshot" }; }
        public override string getDescription() { return "NecromancerTome: снимок экрана в NecroMailbox/shots/<имя>.png"; }

        public override void Execute(System.Collections.Generic.List<string> _params, CommandSenderInfo _senderInfo)
        {
            string dir = Path.Combine(NecroMailbox.Dir, "shots");
            Directory.CreateDirectory(dir);
            // Without arguments, the file name is the current time as HHmmss.
            string name = _params.Count > 0 ? _params[0] : DateTime.Now.ToString("HHmmss");
            // A burst needs both a count and an interval that parse; the interval uses the
            // invariant culture, so "0.5" works in any locale. With only two arguments, the
            // command falls back to a single shot named after the first argument.
            if (_params.Count >= 3 && int.TryParse(_params[1], out int n) && float.TryParse(_params[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float dt))
            {
                ThreadManager.StartCoroutine(Burst(dir, name, n, dt));
                SdtdConsole.Instance.Output("серия: " + n + " кадров через " + dt + " с");
                return;
            }
            string shot = Path.Combine(dir, name + ".png");
            // Unity writes the file later, so it may not exist yet when its path is printed.
            ScreenCapture.CaptureScreenshot(shot);
            SdtdConsole.Instance.Output("снимок: " + shot);
        }

        // Серия кадров через заданный интервал реального времени
        private static IEnumerator Burst(string _dir, string _name, int _n, float _dt)
        {
            // Numbering starts at 1: "necroshot run 3 0.5" writes run1.png to run3.png. A count of
            // zero or less writes nothing but still logs that the burst is done.
            for (int i = 1; i <= _n; i++)
            {
                ScreenCapture.CaptureScreenshot(Path.Combine(_dir, _name + i + ".png"));
                // The wait uses real time, so a paused game or a changed time scale does not
                // stretch the interval.
                yield return new WaitForSecondsRealtime(_dt);
            }
            Debug.Log("[NecromancerTome] mailbox: серия " + _name + " готова");
        }
    }

    // Кнопка «Появиться» в окне выбора без мыши
    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroSpawn : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necrospawn" }; }
        public override string getDescription() { return "NecromancerTome: нажать «Появиться» (разработка, почтовый ящик)"; }
        public override bool AllowedInMainMenu { get { return false; } }

        public override void Execute(System.Collections.Generic.List<string> _params, CommandSenderInfo _senderInfo)
        {
            // Every local player UI is checked, and the first open spawn window is the one whose
            // button is pressed.
            foreach (LocalPlayerUI ui in LocalPlayerUI.PlayerUIs)
            {
                XUiC_SpawnSelectionWindow spawn = ui?.xui?.GetWindowByType<XUiC_SpawnSelectionWindow>();
                if (spawn != null && spawn.IsOpen)
                {
                    spawn.SpawnButtonPressed(SpawnMethod.Respawn, -1);
                    SdtdConsole.Instance.Output("necrospawn: нажато «Появиться»");
                    return;
                }
            }
            SdtdConsole.Instance.Output("necrospawn: окно появления не открыто");
        }
    }

    // Выход из мира с сохранением и, по желанию, закрытие игры
    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroExit : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necroexit" }; }
        public override string getDescription() { return "NecromancerTome: выйти из мира с сохранением [quit - и закрыть игру] (разработка)"; }
        /// <summary>
        /// The command is allowed in the main menu; there World is null, so the disconnect is
        /// skipped and only the optional quit happens.
        /// </summary>
        public override bool AllowedInMainMenu { get { return true; } }

        public override void Execute(System.Collections.Generic.List<string> _params, CommandSenderInfo _senderInfo)
        {
            // Only the exact lowercase word quit closes the game; any other argument just returns
            // to the menu.
            bool quit = _params.Count > 0 && _params[0] == "quit";
            SdtdConsole.Instance.Output("necroexit: выход" + (quit ? " и закрытие игры" : " в меню"));
            ThreadManager.StartCoroutine(ExitCo(quit));
        }

        private static IEnumerator ExitCo(bool _quit)
        {
            if (GameManager.Instance.World != null)
            {
                GameManager.Instance.Disconnect();
                // The loop waits frame by frame until Disconnect has cleared World, which happens
                // only after the world has been saved and unloaded.
                while (GameManager.Instance.World != null)
                    yield return null;
                Debug.Log("[NecromancerTome] necroexit: мир сохранён и закрыт");
            }
            if (_quit)
            {
                // There is a two-second real-time pause before Application.Quit.
                yield return new WaitForSecondsRealtime(2f);
                Debug.Log("[NecromancerTome] necroexit: закрываю игру");
                Application.Quit();
            }
        }
    }
}
