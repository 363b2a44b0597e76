using System;

namespace BoneyCam;

/// <summary>
///     Recorded drip sound effects, stored as base64-encoded 16-bit stereo PCM.
/// </summary>
internal static partial class RecordedDrips
{
    // ---- BEGIN GENERATED DRIP DATA ----
    private static readonly string[] Pcm = {
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
        "AAAAAA==",
    };
    // ---- END GENERATED DRIP DATA ----

    internal static int Count => Pcm.Length;

    /// <summary>Decodes the given variant into mono float samples.</summary>
    internal static float[] Samples(int variant)
    {
        // variant must be 0..Count-1, otherwise indexing throws.
        var bytes = Convert.FromBase64String(Pcm[variant]);
        // A trailing partial frame, when the length is not a multiple of 4, is dropped.
        var floats = new float[bytes.Length / 4];
        for (var i = 0; i < floats.Length; i++)
        {
            var j = i * 4; // left-channel pair sits at the front of each 4-byte stereo frame
            // Little-endian. The short cast restores the sign.
            var left = (short)(bytes[j] | (bytes[j + 1] << 8));
            var right = (short)(bytes[j + 2] | (bytes[j + 3] << 8));
            // Dividing by 65536 averages the two channels and scales to -1..1. Example: 32767 +
            // 32767 gives ≈ 0.99997.
            floats[i] = (left + right) / 65536f; // mono mix of both channels
        }
        return floats;
    }
}
