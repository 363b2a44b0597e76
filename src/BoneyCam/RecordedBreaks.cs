using System;

namespace BoneyCam;

/// <summary>
/// The library of recorded break voice clips, each stored as base64-encoded
/// 16-bit little-endian PCM with two samples per 32-bit word.
/// </summary>
internal static partial class RecordedBreaks
{
    // ---- BEGIN GENERATED BREAK DATA ----
    private static readonly string[] Pcm = {
        "AAAAAA==",
        "AAAAAA==",
    };
    // ---- END GENERATED BREAK DATA ----

    internal static int Count => Pcm.Length;

    /// <summary>One recorded variant as floats in [-1, 1].</summary>
    internal static float[] Samples(int variant)
    {
        byte[] bytes = Convert.FromBase64String(Pcm[variant]);
        // One output sample per 4-byte word; any trailing one to three bytes are dropped.
        var output = new float[bytes.Length / 4];
        for (int i = 0; i < output.Length; i++)
        {
            int offset = i * 4;
            short left = (short)(bytes[offset] | (bytes[offset + 1] << 8));
            short right = (short)(bytes[offset + 2] | (bytes[offset + 3] << 8));
            // Averages the pair and scales by 32768, so two -32768 samples give exactly -1 and two
            // 32767 give about 0.99997.
            output[i] = (left + right) / 65536f;
        }
        return output;
    }
}
