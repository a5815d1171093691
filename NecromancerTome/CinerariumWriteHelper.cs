/*
 * Writes the version byte, then both flags, in fixed order; WriteInts length-prefixes an int
 * array.
 */
namespace NecromancerTome;

public static class CinerariumWriteHelper
{
    public static void Write(PooledBinaryWriter _bw, byte _version, bool _hasSkull, bool _zoneShown)
    {
        _bw.Write(_version);
        _bw.Write(_hasSkull);
        _bw.Write(_zoneShown);
    }

    public static void WriteInts(PooledBinaryWriter _bw, int[] _values)
    {
        // The count goes first so a reader knows how many ints follow.
        _bw.Write(_values.Length);
        foreach (int value in _values)
        {
            _bw.Write(value);
        }
    }
}
