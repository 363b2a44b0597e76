/*
 * Sums yaw across fast frames that turn the same way, to measure a continued neck turn.
 */
using System;

namespace BoneyCam
{
    internal static class NeckTurnPolicy
    {
        internal static float Accumulate(float travel, float yaw, float dt, float minSpeed)
        {
            if (!float.IsFinite(yaw) || !float.IsFinite(dt) || dt <= 0f || dt > 0.05f ||
                !float.IsFinite(minSpeed) || minSpeed <= 0f || Math.Abs(yaw) > 45f ||
                Math.Abs(yaw) / dt < minSpeed) return 0f;
            // A reversal restarts from this yaw, so yaw 5 after travel -10 returns 5.
            if (!float.IsFinite(travel) || Math.Sign(travel) != Math.Sign(yaw)) travel = 0f;
            return travel + yaw;
        }
    }
}
