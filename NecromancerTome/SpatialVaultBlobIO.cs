namespace NecromancerTome;

public static class SpatialVaultBlobIO
{
    // File-order framing: identifiable and skippable on read, so a
    // mid-stream payload change strands only this block instead of
    // cascading into every TE below it.
    public const long Magic = 5639988129148849236L;
    /// <summary>
    /// Eight bytes of long magic plus four bytes of int length: 8 + 4 = 12.
    /// </summary>
    public const int HeaderSize = 12;

    public static void Write(PooledBinaryWriter _bw, byte[] _payload)
    {
        // Null writer or payload writes nothing, so the reader later finds no magic and returns
        // null.
        if (_bw == null || _payload == null)
        {
            return;
        }

        _bw.Write(Magic);
        _bw.Write(_payload.Length);
        _bw.Write(_payload);
    }

    // Null when the next bytes aren't a well-formed block, with the
    // stream position restored so a caller can treat "absent" and
    // "corrupt" identically (both are survivable, both look the same).
    // Catch-all deliberately: a malformed byte[] is the entire failure
    // surface here, and a mod exception during 7DtD's own save-read
    // would be far worse than a lost cosmetic.
    public static byte[] TryRead(PooledBinaryReader _br)
    {
        if (_br == null)
        {
            return null;
        }

        System.IO.Stream stream = _br.BaseStream;
        if (stream == null || !stream.CanSeek)
        {
            return null;
        }

        long startPosition = stream.Position;
        try
        {
            // Fewer than 12 bytes left cannot hold a header, and nothing has been consumed yet.
            if (stream.Length - startPosition < HeaderSize)
            {
                return null;
            }

            if (_br.ReadInt64() != Magic)
            {
                stream.Position = startPosition;
                return null;
            }

            int length = _br.ReadInt32();
            // Guards against negative or truncated lengths before ReadBytes allocates or reads
            // past the end.
            if (length < 0 || stream.Length - stream.Position < length)
            {
                stream.Position = startPosition;
                return null;
            }

            return _br.ReadBytes(length);
        }
        catch
        {
            // Rewind so later reads start where this block would have begun.
            stream.Position = startPosition;
            return null;
        }
    }
}
