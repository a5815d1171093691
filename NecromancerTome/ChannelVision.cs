namespace NecromancerTome
{
    /// <summary>Видение канала портального камня: мир плывёт, пока идёт таймер, и отпускает в
    /// конце.</summary>
    public static class ChannelVision
    {
        public const string Effect = "Drunk";
        public const float Intensity = 0.5f;
        static bool _on;

        public static void Begin(EntityPlayerLocal _player)
        {
            if (_player?.ScreenEffectManager == null) return;
            _on = true;
            // нарастает весь канал
            _player.ScreenEffectManager.SetScreenEffect(Effect, Intensity,
                Patch_ItemActionEat_ExecuteAction_PortalStones.ChannelSeconds);
        }

        public static void End(EntityPlayerLocal _player)
        {
            // The cancel and the completion both call End; only the first fades the effect out.
            if (!_on) return;
            _on = false;
            _player?.ScreenEffectManager?.SetScreenEffect(Effect, 0f, 0.5f);
        }
    }
}
