// Part of the stand-in for the host game: the console, its commands found by reflection, and help.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Globalization;
using System.Text;
using UnityEngine;

public class ClientInfo
{
    public int entityId = -1;
}

public struct CommandSenderInfo
{
    public ClientInfo RemoteClientInfo;
    public bool IsLocalGame;
}

public abstract class ConsoleCmdAbstract
{
    public abstract string[] getCommands();
    public abstract string getDescription();
    public virtual string getHelp() { return null; }
    public virtual bool AllowedInMainMenu { get { return true; } }
    public virtual bool IsExecuteOnClient { get { return false; } }
    public abstract void Execute(List<string> _params, CommandSenderInfo _senderInfo);
}

public class SdtdConsole : SingletonMonoBehaviour<SdtdConsole>
{
    private List<ConsoleCmdAbstract> commands;
    /// <summary>Every line the console has printed, in order.</summary>
    public readonly List<string> Lines = new List<string>();
    public event Action<string> OnOutput;

    public void Output(string _line)
    {
        Lines.Add(_line);
        OnOutput?.Invoke(_line);
    }
    public void Output(string _format, params object[] _args) { Output(string.Format(_format, _args)); }

    public IList<ConsoleCmdAbstract> GetCommands()
    {
        if (commands == null) RegisterCommands();
        return commands;
    }

    /// <summary>Finds every console command of the game and of the loaded mods.</summary>
    public void RegisterCommands()
    {
        commands = new List<ConsoleCmdAbstract>();
        foreach (Assembly asm in new[] { typeof(SdtdConsole).Assembly }.Concat(ModManager.Assemblies))
            foreach (Type t in asm.GetTypes().Where(t => typeof(ConsoleCmdAbstract).IsAssignableFrom(t) && !t.IsAbstract))
                commands.Add((ConsoleCmdAbstract)Activator.CreateInstance(t, true));
        commands.Sort((a, b) => string.CompareOrdinal(a.getCommands()[0], b.getCommands()[0]));
    }

    public ConsoleCmdAbstract GetCommand(string _name)
    {
        return GetCommands().FirstOrDefault(c => c.getCommands().Any(n => string.Equals(n, _name, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Runs one console line; returns what it printed.</summary>
    public List<string> ExecuteSync(string _line, ClientInfo _client = null)
    {
        int start = Lines.Count;
        List<string> words = Split(_line);
        if (words.Count == 0) return new List<string>();
        ConsoleCmdAbstract cmd = GetCommand(words[0]);
        // No admin permission level is checked for a remote client here, unlike the game's
        // console.
        if (cmd == null)
            Output("*** ERROR: unknown command '" + words[0] + "'");
        else if (GameManager.Instance.World == null && !cmd.AllowedInMainMenu)
            Output("*** ERROR: Command '" + words[0] + "' can only be executed when a game is started.");
        else
        {
            try { cmd.Execute(words.Skip(1).ToList(), new CommandSenderInfo { RemoteClientInfo = _client, IsLocalGame = _client == null }); }
            catch (Exception e) { Output("*** ERROR: Executing command '" + words[0] + "' failed: " + e.Message); Debug.LogException(e); }
        }
        return Lines.GetRange(start, Lines.Count - start);
    }

    private static List<string> Split(string _line)
    {
        List<string> words = new List<string>();
        StringBuilder w = new StringBuilder();
        bool quoted = false, any = false;
        foreach (char c in _line.Trim())
        {
            if (c == '"') { quoted = !quoted; any = true; continue; }
            if (char.IsWhiteSpace(c) && !quoted) { if (any) words.Add(w.ToString()); w.Clear(); any = false; continue; }
            w.Append(c); any = true;
        }
        if (any) words.Add(w.ToString());
        return words;
    }
}

[UnityEngine.Scripting.Preserve]
public class ConsoleCmdHelp : ConsoleCmdAbstract
{
    public override string[] getCommands() { return new[] { "help" }; }
    public override string getDescription() { return "Help on console and specific commands"; }
    public override string getHelp() { return "Usage:\n  help\n  help <command name>"; }

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
        SdtdConsole con = SdtdConsole.Instance;
        if (_params.Count > 0)
        {
            ConsoleCmdAbstract cmd = con.GetCommand(_params[0]);
            if (cmd == null) { con.Output("*** ERROR: unknown command '" + _params[0] + "'"); return; }
            con.Output("*** Command: " + string.Join(" ", cmd.getCommands()) + " ***");
            con.Output(string.IsNullOrEmpty(cmd.getHelp()) ? cmd.getDescription() : cmd.getHelp());
            return;
        }
        con.Output("*** List of Commands ***");
        foreach (ConsoleCmdAbstract cmd in con.GetCommands())
            con.Output(" " + string.Join(" ", cmd.getCommands()) + " => " + cmd.getDescription());
    }
}

/// <summary>spawnentity class [dx dy dz]: an entity at the offset from the local player (3 m ahead by default).</summary>
public class ConsoleCmdSpawnEntity : ConsoleCmdAbstract
{
    public override string[] getCommands() { return new[] { "spawnentity", "se" }; }
    public override string getDescription() { return "Spawns an entity near the player"; }
    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
        EntityPlayerLocal p = GameManager.Instance.World?.GetPrimaryPlayer();
        int cls = _params.Count > 0 ? EntityClass.GetId(_params[0]) : -1;
        if (p == null || cls == -1) { SdtdConsole.Instance.Output("spawnentity: unknown entity class"); return; }
        Vector3 off = _params.Count > 3 ? new Vector3(float.Parse(_params[1], CultureInfo.InvariantCulture), float.Parse(_params[2], CultureInfo.InvariantCulture), float.Parse(_params[3], CultureInfo.InvariantCulture)) : p.GetForwardVector() * 3f;
        Entity e = EntityFactory.CreateEntity(cls, p.position + off);
        p.world.SpawnEntityInWorld(e);
        SdtdConsole.Instance.Output("spawnentity: " + _params[0] + " " + e.entityId + " at " + e.position.ToString("F1"));
    }
}
