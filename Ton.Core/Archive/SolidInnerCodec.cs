using Ton.Core.Preprocessing;

namespace Ton.Core.Archive;

/// <summary>
/// Inner layout of a continuous solid record: frames of int32 length + a prepared block
/// (<see cref="CompressPreprocess.PrepareBlock"/> output), one after another.
/// </summary>
public static class SolidInnerCodec
{
    public static void WriteFrame(Stream output, byte[] preparedBlock)
    {
        Span<byte> len = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(len, preparedBlock.Length);
        output.Write(len);
        output.Write(preparedBlock);
    }

    /// <summary>Undoes each frame's preprocessing and joins the results.</summary>
    public static byte[] DecodeFramesToRaw(byte[] frames)
    {
        using var raw = new MemoryStream();
        int pos = 0;
        while (pos < frames.Length)
        {
            if (frames.Length - pos < 4)
                throw new InvalidDataException("Truncated continuous solid frame header.");
            int len = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(frames.AsSpan(pos));
            pos += 4;
            if (len < 0 || len > frames.Length - pos)
                throw new InvalidDataException("Continuous solid frame length is out of range.");
            raw.Write(PreprocessPipeline.Reverse(frames.AsSpan(pos, len)));
            pos += len;
        }
        return raw.ToArray();
    }
}
