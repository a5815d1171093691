namespace NecromancerTome
{
    /// <summary>
    /// Ворота мультиплеера: клиент не действует сам, а шлёт сигнал серверу; сервер исполняет
    /// сигналы клиентов, пока ворота открыты.
    /// </summary>
    public static class MpGate
    {
        /// <summary>The server honours clients' signals only while this is on; turning it off also ends guest scouting.</summary>
        public static bool Enabled = true;

        /// <summary>True on a multiplayer client: the action must go through the server.</summary>
        public static bool Blocked(World _world)
        {
            return _world != null ? _world.IsRemote() : !ConnectionManager.Instance.IsServer;
        }
    }
}
