/*
 * Writes the effect flag before the zone flag; readers must keep this order.
 */
namespace NecromancerTome;

public static class PyramidWardWriteHelper
{
    public static void Write(PooledBinaryWriter _bw, bool _effectOn, bool _zoneShown)
    {
        _bw.Write(_effectOn);
        _bw.Write(_zoneShown);
    }
}
