// Part of the stand-in for the host game: binary streams of saves and packages, and entity locks.
using System.IO;
using System.Text;

public enum StreamModeRead { Persistency, FromServer, FromClient }
public enum StreamModeWrite { Persistency, ToServer, ToClient }

public class PooledBinaryWriter : BinaryWriter
{
    public PooledBinaryWriter(Stream _s) : base(_s, Encoding.UTF8, true) { }
}

public class PooledBinaryReader : BinaryReader
{
    public PooledBinaryReader(Stream _s) : base(_s, Encoding.UTF8, true) { }
}



/// <summary>Something a player locks for exclusive use (a loot bag, a corpse).</summary>
public interface ILockTarget
{
    bool OnLockRequestServer(int _lockingPlayerID);
    void WriteLockContext(PooledBinaryWriter _bw);
    bool OnLockResponseLocal(bool _success, PooledBinaryReader _brServerContext);
}

public class LockManager
{
    public static readonly LockManager Instance = new LockManager();
    private readonly System.Collections.Generic.Dictionary<ILockTarget, int> locks = new System.Collections.Generic.Dictionary<ILockTarget, int>();
    private ILockTarget localLock;

    /// <summary>The local player asks for a lock; the server (this process) grants it and answers with its context.</summary>
    public void LockRequestLocal(ILockTarget _target, int _lockId)
    {
        int player = GameManager.Instance.World?.GetPrimaryPlayerId() ?? -1;
        bool ok = (!locks.TryGetValue(_target, out int holder) || holder == player) && _target.OnLockRequestServer(player);
        MemoryStream ms = new MemoryStream();
        if (ok)
        {
            locks[_target] = player;
            localLock = _target;
            using (PooledBinaryWriter bw = new PooledBinaryWriter(ms)) _target.WriteLockContext(bw);
            ms.Position = 0;
        }
        using (PooledBinaryReader br = new PooledBinaryReader(ms)) _target.OnLockResponseLocal(ok, br);
    }

    public void UnlockRequestLocal()
    {
        if (localLock != null) locks.Remove(localLock);
        localLock = null;
    }

    public bool IsLockedServer(ILockTarget _target, int _lockId) { return _target != null && locks.ContainsKey(_target); }
}
