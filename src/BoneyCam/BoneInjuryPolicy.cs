/*
 * Pure rules for blunt-hit thresholds, for mapping a muscle-group pair to an injury kind, and for
 * timing strain while angle and torque stay above their minimums.
 */
using System;
using Group = Il2CppSLZ.Marrow.PuppetMasta.Muscle.Group;

namespace BoneyCam
{
    internal enum BoneInjury { None, Spine, Neck, Limb }

    internal static class BoneInjuryPolicy
    {
        internal static bool BluntQualifies(bool blunt, float damage, float threshold)
        {
            // Non-finite inputs or a non-positive threshold never qualify.
            return blunt && float.IsFinite(damage) && float.IsFinite(threshold) && threshold > 0f && damage >= threshold;
        }

        internal static BoneInjury Classify(Group upper, Group lower)
        {
            // The rules are checked in order, and a pair that matches none of them gives None.
            if (upper == lower && (upper == Group.Arm || upper == Group.Leg)) return BoneInjury.Limb;
            if (lower == Group.Head && (upper == Group.Spine || upper == Group.Head)) return BoneInjury.Neck;
            if (lower == Group.Spine && (upper == Group.Spine || upper == Group.Hips)) return BoneInjury.Spine;
            return BoneInjury.None;
        }
    }

    internal static class BoneStrainPolicy
    {
        internal static float Accumulate(float previous, float dt, float degrees, float torque, float minDegrees, float minTorque)
        {
            if (!float.IsFinite(degrees) || !float.IsFinite(torque) || !float.IsFinite(dt) || dt <= 0f || degrees < minDegrees || torque < minTorque) return 0f;
            // Any failing step resets the total to 0, and each passing step adds at most 0.05, so
            // a dt of 0.2 adds only 0.05.
            return (float.IsFinite(previous) ? Math.Max(0f, previous) : 0f) + Math.Min(dt, 0.05f);
        }
    }
}
