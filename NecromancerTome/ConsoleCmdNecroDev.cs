/*
 * Declares the developer console commands, each as its own ConsoleCmdAbstract subclass that holds
 * only a command name, a one-line usage text and a main-menu flag. No Execute parses anything
 * itself. Each one hands its own name and the untouched argument list to NecroDev.Run, so all
 * argument checking, behaviour and output for these commands come from that one call. None of the
 * classes keeps state, so the console can run them in any order and any number of times.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NecromancerTome
{
    // Диагностические команды консоли для разработки.
    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroLook : ConsoleCmdAbstract
    {
        /// <summary>
        /// This single name is what gets typed at the console. The same literal is repeated in
        /// Execute, so renaming the command means changing both places.
        /// </summary>
        public override string[] getCommands() { return new[] { "necrolook" }; }
        /// <summary>
        /// The description doubles as the usage line, listing the arguments in the order they reach
        /// NecroDev.Run: a yaw angle with an optional pitch, or the word at followed by three block
        /// coordinates.
        /// </summary>
        public override string getDescription() { return "NecromancerTome (разработка): повернуть взгляд: yaw [pitch] | at x y z"; }
        /// <summary>
        /// Returning false keeps the command out of the main menu, so it can only run while a world
        /// is loaded.
        /// </summary>
        public override bool AllowedInMainMenu { get { return false; } }
        /// <summary>
        /// The sender info is dropped here, so the forwarded call has no way to tell a remote
        /// client from the local console.
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { NecroDev.Run("necrolook", _params); }
    }

    /// <summary>
    /// The Preserve attribute stops Unity's code stripping from removing the class, since nothing
    /// in this code creates it directly.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroAim : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necroaim" }; }
        /// <summary>
        /// The usage text lists no arguments, but whatever is typed is still forwarded unchanged.
        /// </summary>
        public override string getDescription() { return "NecromancerTome (разработка): позиция игрока и блок под прицелом"; }
        public override bool AllowedInMainMenu { get { return false; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { NecroDev.Run("necroaim", _params); }
    }

    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroPlace : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necroplace" }; }
        /// <summary>
        /// The arguments are a block name, its x y z position and an optional rotation value.
        /// </summary>
        public override string getDescription() { return "NecromancerTome (разработка): поставить блок: имя x y z [поворот]"; }
        public override bool AllowedInMainMenu { get { return false; } }
        /// <summary>
        /// The parameters stay strings exactly as typed; turning them into numbers is left to
        /// NecroDev.Run.
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { NecroDev.Run("necroplace", _params); }
    }

    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroHold : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necrohold" }; }
        /// <summary>
        /// The arguments are an item name and an optional count.
        /// </summary>
        public override string getDescription() { return "NecromancerTome (разработка): предмет в руку: имя [число]"; }
        public override bool AllowedInMainMenu { get { return false; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { NecroDev.Run("necrohold", _params); }
    }

    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroFire : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necrofire" }; }
        /// <summary>
        /// The usage allows one of two words, press or release, which are forwarded as given.
        /// </summary>
        public override string getDescription() { return "NecromancerTome (разработка): ЛКМ предметом в руке: press|release"; }
        public override bool AllowedInMainMenu { get { return false; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { NecroDev.Run("necrofire", _params); }
    }

    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroSlot : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necroslot" }; }
        /// <summary>
        /// The belt slot index N is optional; with no arguments an empty list is forwarded.
        /// </summary>
        public override string getDescription() { return "NecromancerTome (разработка): ячейка пояса в руке: [N]"; }
        public override bool AllowedInMainMenu { get { return false; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { NecroDev.Run("necroslot", _params); }
    }

    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroBox : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necrobox" }; }
        /// <summary>
        /// The usage takes three coordinates first, then a subcommand word; only add is followed by
        /// an item and a count.
        /// </summary>
        public override string getDescription() { return "NecromancerTome (разработка): хранилище: x y z list|clear|add предмет число"; }
        public override bool AllowedInMainMenu { get { return false; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { NecroDev.Run("necrobox", _params); }
    }

    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroUrn : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necrourn" }; }
        /// <summary>
        /// The usage takes three coordinates followed by one of the listed subcommand words.
        /// </summary>
        public override string getDescription() { return "NecromancerTome (разработка): урна: x y z info|skull|from|to|out|clear|sample|group"; }
        public override bool AllowedInMainMenu { get { return false; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { NecroDev.Run("necrourn", _params); }
    }

    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroClick : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necroclick" }; }
        /// <summary>
        /// The usage takes a single numeric choice: 0 selects the left-button action and 1 the
        /// right-button action on the block under the crosshair.
        /// </summary>
        public override string getDescription() { return "NecromancerTome (разработка): нож для нитей: 0 - ЛКМ, 1 - ПКМ по блоку под прицелом"; }
        public override bool AllowedInMainMenu { get { return false; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { NecroDev.Run("necroclick", _params); }
    }

    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroPossess : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necropossess" }; }
        /// <summary>
        /// This command has the widest usage in the file. Its first word picks a subcommand, and
        /// some subcommands take further values such as a slot number, an item name or a quality.
        /// </summary>
        public override string getDescription() { return "NecromancerTome (разработка): одержимость без мыши - near [класс] | fp | hit | slot N | belt N предмет [качество] | info | exit"; }
        public override bool AllowedInMainMenu { get { return false; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { NecroDev.Run("necropossess", _params); }
    }

    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroGod : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necrogod" }; }
        /// <summary>
        /// The only optional argument is the word off.
        /// </summary>
        public override string getDescription() { return "NecromancerTome (разработка): режим бога и невидимость для ИИ [off]"; }
        public override bool AllowedInMainMenu { get { return false; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { NecroDev.Run("necrogod", _params); }
    }

    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroDamage : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necrodamage" }; }
        /// <summary>
        /// The usage takes block coordinates followed by a damage amount.
        /// </summary>
        public override string getDescription() { return "NecromancerTome (разработка): повредить блок x y z урон"; }
        public override bool AllowedInMainMenu { get { return false; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { NecroDev.Run("necrodamage", _params); }
    }

    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroDrop : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necrodrop" }; }
        /// <summary>
        /// Note the argument order: item name and count come before the coordinates.
        /// </summary>
        public override string getDescription() { return "NecromancerTome (разработка): бросить предмет: имя число x y z"; }
        public override bool AllowedInMainMenu { get { return false; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { NecroDev.Run("necrodrop", _params); }
    }

    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroBag : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necrobag" }; }
        /// <summary>
        /// The usage takes only block coordinates.
        /// </summary>
        public override string getDescription() { return "NecromancerTome (разработка): мешок с зомби x y z"; }
        public override bool AllowedInMainMenu { get { return false; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { NecroDev.Run("necrobag", _params); }
    }

    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroCorpse : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necrocorpse" }; }
        /// <summary>
        /// The usage takes coordinates plus an optional class name.
        /// </summary>
        public override string getDescription() { return "NecromancerTome (разработка): красный труп x y z [класс]"; }
        public override bool AllowedInMainMenu { get { return false; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { NecroDev.Run("necrocorpse", _params); }
    }

    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroClear : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necroclear" }; }
        /// <summary>
        /// The area is given by two x z corners, with an optional vertical range y0 y1 after them.
        /// </summary>
        public override string getDescription() { return "NecromancerTome (разработка): убрать растения x0 z0 x1 z1 [y0 y1]"; }
        public override bool AllowedInMainMenu { get { return false; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { NecroDev.Run("necroclear", _params); }
    }

    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroStation : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necrostation" }; }
        public override string getDescription() { return "NecromancerTome (разработка): станция текстом x y z"; }
        public override bool AllowedInMainMenu { get { return false; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { NecroDev.Run("necrostation", _params); }
    }

    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroFill : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necrofill" }; }
        /// <summary>
        /// The usage takes the same corner pair as necroclear, then a single height y and an
        /// optional block name.
        /// </summary>
        public override string getDescription() { return "NecromancerTome (разработка): засыпать ямы x0 z0 x1 z1 y [блок]"; }
        public override bool AllowedInMainMenu { get { return false; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { NecroDev.Run("necrofill", _params); }
    }

    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroSmooth : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necrosmooth" }; }
        /// <summary>
        /// The usage takes the same rectangle and height as necrofill, with an optional density as
        /// the last argument.
        /// </summary>
        public override string getDescription() { return "NecromancerTome (разработка): край насыпи скатом x0 z0 x1 z1 y [плотность]"; }
        public override bool AllowedInMainMenu { get { return false; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { NecroDev.Run("necrosmooth", _params); }
    }

    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroCanPlace : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necrocanplace" }; }
        /// <summary>
        /// The usage takes a block name followed by the position to test.
        /// </summary>
        public override string getDescription() { return "NecromancerTome (разработка): почему урну нельзя поставить: блок x y z"; }
        public override bool AllowedInMainMenu { get { return false; } }
        /// <summary>
        /// This Execute follows the same forwarding pattern as every other command in the file.
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { NecroDev.Run("necrocanplace", _params); }
    }
}
