/*
 * xUnit tests that pin the pure rule helpers to worked numbers: bone-break thresholds and joint
 * classes, strain and neck-turn accumulation, exit-spray budgeting, blood colours, stain slots,
 * impact size and clamped settings. Each test feeds literal inputs to a static helper and checks
 * the result, except the spray test, whose calls share one burst and so must run in order. The
 * assembly attribute turns off parallel test runs.
 */
using System;
using BoneyCam;
using MelonLoader;
using UnityEngine;
using Xunit;
using Group = Il2CppSLZ.Marrow.PuppetMasta.Muscle.Group;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BoneyCam.Tests;

public class RuleTests
{
    [Fact]
    public void BluntBreaksNeedABluntHitAtTheThreshold()
    {
        // The threshold is inclusive: 25 against 25 passes and 24.9 fails. A non-blunt hit, a NaN
        // force or a zero threshold never qualifies.
        Assert.True(BoneInjuryPolicy.BluntQualifies(true, 25f, 25f));
        Assert.False(BoneInjuryPolicy.BluntQualifies(true, 24.9f, 25f));
        Assert.False(BoneInjuryPolicy.BluntQualifies(false, 100f, 25f));
        Assert.False(BoneInjuryPolicy.BluntQualifies(true, float.NaN, 25f));
        Assert.False(BoneInjuryPolicy.BluntQualifies(true, 100f, 0f));
    }

    /// <summary>
    /// Arm-arm and leg-leg give Limb and mixed pairs give None. Head as the lower group gives Neck,
    /// and Spine below Hips or Spine gives Spine. Both sides are compared boxed, so the enum type
    /// and value must match.
    /// </summary>
    [Theory]
    [InlineData(Group.Arm, Group.Arm, BoneInjury.Limb)]
    [InlineData(Group.Leg, Group.Leg, BoneInjury.Limb)]
    [InlineData(Group.Arm, Group.Hand, BoneInjury.None)]
    [InlineData(Group.Arm, Group.Leg, BoneInjury.None)]
    [InlineData(Group.Spine, Group.Head, BoneInjury.Neck)]
    [InlineData(Group.Head, Group.Head, BoneInjury.Neck)]
    [InlineData(Group.Head, Group.Spine, BoneInjury.None)]
    [InlineData(Group.Hips, Group.Spine, BoneInjury.Spine)]
    [InlineData(Group.Spine, Group.Spine, BoneInjury.Spine)]
    [InlineData(Group.Hips, Group.Hips, BoneInjury.None)]
    public void JointsAreClassifiedByTheirTwoGroups(Group upper, Group lower, object expected) =>
        Assert.Equal(expected, (object)BoneInjuryPolicy.Classify(upper, lower));

    [Fact]
    public void StrainAccumulatesOnlyWhileBothDeviationAndTorqueHold()
    {
        // The fourth and sixth arguments (50 against 20) and the third and fifth (40 against 35)
        // must both clear their minimum. If either fails, or either is NaN, strain resets to 0
        // rather than holding.
        Assert.Equal(0.02f, BoneStrainPolicy.Accumulate(0f, 0.02f, 40f, 50f, 35f, 20f), 5);
        // The step is capped at 0.05, so 0.02 plus min(0.2, 0.05) gives 0.07.
        Assert.Equal(0.07f, BoneStrainPolicy.Accumulate(0.02f, 0.2f, 40f, 50f, 35f, 20f), 5); // a long frame counts as 0.05
        Assert.Equal(0f, BoneStrainPolicy.Accumulate(0.2f, 0.02f, 30f, 50f, 35f, 20f));
        Assert.Equal(0f, BoneStrainPolicy.Accumulate(0.2f, 0.02f, 40f, 10f, 35f, 20f));
        Assert.Equal(0f, BoneStrainPolicy.Accumulate(0.2f, 0.02f, 40f, float.NaN, 35f, 20f));
        // A zero step gives 0, and a NaN prior strain is treated as 0, so the next call simply
        // adds the step.
        Assert.Equal(0f, BoneStrainPolicy.Accumulate(0.2f, 0f, 40f, 50f, 35f, 20f));
        Assert.Equal(0.02f, BoneStrainPolicy.Accumulate(float.NaN, 0.02f, 40f, 50f, 35f, 20f), 5);
    }

    [Fact]
    public void NeckTravelNeedsAFastTurnInOneDirection()
    {
        // 5 degrees in 0.02 s is 250 deg/s, which meets 240, so travel grows from 10 to 15.
        Assert.Equal(15f, NeckTurnPolicy.Accumulate(10f, 5f, 0.02f, 240f));
        Assert.Equal(-5f, NeckTurnPolicy.Accumulate(10f, -5f, 0.02f, 240f)); // reversing starts over
        // Too slow, too large a jump, too long a frame or a NaN delta all reset travel to 0, while
        // a NaN prior travel restarts it from the delta.
        Assert.Equal(0f, NeckTurnPolicy.Accumulate(10f, 4f, 0.02f, 240f)); // 200 deg/s is too slow
        Assert.Equal(0f, NeckTurnPolicy.Accumulate(10f, 50f, 0.02f, 240f)); // a jump, not a turn
        Assert.Equal(0f, NeckTurnPolicy.Accumulate(10f, 20f, 0.06f, 240f)); // frame too long to trust
        Assert.Equal(0f, NeckTurnPolicy.Accumulate(10f, float.NaN, 0.02f, 240f));
        Assert.Equal(5f, NeckTurnPolicy.Accumulate(float.NaN, 5f, 0.02f, 240f));
    }

    [Fact]
    public void ExitSprayBurstKeepsAFloorForTheFirstHitAndACapForAll()
    {
        // One burst carries a running total across calls. The first take is raised to at least 3
        // and each take is clipped to the third argument and to 32. Negative inputs give 0.
        var burst = new ExitSprayBurst();
        Assert.Equal(3, burst.Take(1, 4, 100)); // the first exit takes at least 3
        Assert.Equal(4, burst.Take(6, 4, 100));
        Assert.Equal(0, burst.Take(6, -5, 100));
        Assert.Equal(2, burst.Take(6, 10, 2)); // never more than the droplet budget
        Assert.Equal(0, burst.Take(6, 10, -3));
        Assert.Equal(32, burst.Take(6, 99, 100));
        // After 3+4+0+2+0+32 = 41 are emitted, only 23 remain under the 64 total.
        Assert.Equal(64 - 41, burst.Take(6, 32, 100)); // the whole burst stops at 64
        Assert.Equal(64, burst.Emitted);
        Assert.Equal(0, burst.Take(6, 32, 100));
    }

    [Fact]
    public void BloodPaletteRecognisesSurfacesAndNormalisesColours()
    {
        foreach (var id in new[] { "SLZ.Backlot.SurfaceDataCard.Blood", "SLZ.Backlot.SurfaceDataCard.Bioluminescent",
            "SLZ.BONELAB.Content.SurfaceDataCard.ZapperOrange", "SLZ.BONELAB.Content.SurfaceDataCard.ZapperGreen", "SLZ.BONELAB.Content.SurfaceDataCard.ZapperPurple" })
            Assert.True(BloodPalette.IsBloodSurface(id), id);
        Assert.False(BloodPalette.IsBloodSurface("SLZ.Backlot.SurfaceDataCard.Hydraulic"));
        Assert.False(BloodPalette.IsBloodSurface(null));
        Assert.True(BloodPalette.IsHydraulic("SLZ.Backlot.SurfaceDataCard.Hydraulic"));

        var fallback = new Color(0.3f, 0.012f, 0.018f);
        // Channels are scaled by the largest one, so (2, 1, -0.5) becomes (1, 0.5, 0), not a plain
        // clamp to (1, 1, 0).
        var hdr = BloodPalette.Normalize(new Color(2f, 1f, -0.5f), fallback);
        Assert.Equal((1f, 0.5f, 0f, 1f), (hdr.r, hdr.g, hdr.b, hdr.a));
        Assert.Equal(fallback, BloodPalette.Normalize(new Color(float.NaN, 0f, 0f), fallback));
        // A NaN channel returns the fallback, but an all-zero or negative colour becomes opaque
        // black.
        Assert.Equal(new Color(0f, 0f, 0f, 1f), BloodPalette.Normalize(new Color(0f, -1f, 0f), fallback));
        Assert.Equal(fallback, BloodPalette.Fallback("unknown", fallback));
        Assert.Equal(1f, BloodPalette.Fallback("SLZ.BONELAB.Content.SurfaceDataCard.ZapperGreen", fallback).g, 4);
        Assert.Equal(0.03773582f, BloodPalette.Fallback("SLZ.Backlot.SurfaceDataCard.Hydraulic", fallback).r, 5);

        // Weights 3 and 1 give red 0.75 and blue 0.25.
        var mixed = BloodPalette.Mix(Color.red, 3f, new Color(0f, 0f, 1f), 1f);
        Assert.Equal((0.75f, 0.25f), (mixed.r, mixed.b));
    }

    [Fact]
    public void StainLayersTakeTheLowestFreeSlot()
    {
        Assert.Equal(0, BloodLayers.FindFree(0));
        // Bits 0, 1 and 3 are set, so the lowest clear bit is 2. With all sixteen low bits set it
        // returns -1.
        Assert.Equal(2, BloodLayers.FindFree(0b1011));
        Assert.Equal(-1, BloodLayers.FindFree(0xFFFF));
        Assert.True(BloodLayers.Offset(1) > BloodLayers.Offset(0));
    }

    [Fact]
    public void ImpactFootprintGrowsWithSpeedWithinItsBounds()
    {
        // A NaN speed acts as 2 and speed stops adding at 12. A zero second argument gives exactly
        // 1.
        Assert.True(BloodImpact.Footprint(10f, 1f) > BloodImpact.Footprint(1f, 1f));
        Assert.Equal(BloodImpact.Footprint(2f, 1f), BloodImpact.Footprint(float.NaN, 1f));
        Assert.Equal(1f, BloodImpact.Footprint(50f, 0f));
        Assert.Equal(BloodImpact.Footprint(12f, 1f), BloodImpact.Footprint(1000f, 1f));
        Assert.InRange(BloodImpact.Footprint(12f, 2f), 0.5f, 3f);
    }

    [Fact]
    public void SettingValuesAreClampedAndNonFiniteOnesFallBack()
    {
        // V clamps the entry to the second and third arguments. A NaN or infinite value returns
        // the fourth argument instead.
        var entry = MelonPreferences.CreateCategory("RuleTests").CreateEntry("Value", 5f);
        Assert.Equal(5f, Settings.V(entry, 0f, 10f, 1f));
        entry.Value = 50f;
        Assert.Equal(10f, Settings.V(entry, 0f, 10f, 1f));
        entry.Value = -50f;
        Assert.Equal(0f, Settings.V(entry, 0f, 10f, 1f));
        entry.Value = float.NaN;
        Assert.Equal(1f, Settings.V(entry, 0f, 10f, 1f));
        entry.Value = float.PositiveInfinity;
        Assert.Equal(1f, Settings.V(entry, 0f, 10f, 1f));
    }
}
