/*
 * Harmony patches and small helpers for the mod's blood effects. A prefix on
 * ImpactProperties.ReceiveAttack skips the game's own handling for blood-like surfaces when the
 * mod's Enabled and ReplaceVanilla settings are on. Prefixes on AIBrain pool de-initialization and
 * resurrection make the mod's Bones and Blood trackers forget that puppet. The other helpers pick
 * free layer bits, normalize and mix colors, size impact footprints and share out a burst's spray
 * count.
 */
using System;
using HarmonyLib;
using Il2CppSLZ.Data;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace BoneyCam;

internal sealed class ExitSprayBurst
{
    internal float Until;
    internal bool Passed;
    internal int Attempts;
    /// <summary>
    /// Running total for the whole burst; Take keeps it at or below 64.
    /// </summary>
    internal int Emitted;
    /// <summary>
    /// Counts every Take call, including calls that return zero.
    /// </summary>
    internal int Qualified;
    // First qualified exit keeps a floor; later ones stay inside the remaining burst budget.
    internal int Take(int first, int extra, int available)
    {
        // Example: first=10, extra=5, available=100, Emitted=0 gives 10. The next call gives
        // min(5, min(100, 54)) = 5. Once Emitted reaches 64, Take returns 0, and a negative
        // available also gives 0.
        int count = Math.Min(Qualified++ == 0
            ? Math.Clamp(first, 3, 64)
            : Math.Clamp(extra, 0, 32),
            Math.Min(Math.Max(0, available),
                64 - Emitted));
        Emitted += count;
        return count;
    }
}

[HarmonyPatch(typeof(ImpactProperties), nameof(ImpactProperties.ReceiveAttack))]
internal static class NativeBloodHook
{
    private static int suppressed;
    /// <summary>
    /// Returning false skips the original ReceiveAttack. Returning true lets it run.
    /// </summary>
    private static bool Prefix(ImpactProperties __instance)
    {
        var mod = Mod.Instance;
        if (mod == null || !mod.S.Enabled.Value || !mod.S.ReplaceVanilla.Value || !__instance) return true;
        try
        {
            string id = __instance.SurfaceDataCard?.Barcode?.ID;
            var surface = __instance.surfaceData;
            // Hydraulic surfaces are replaced only under a PuppetMaster, while the blood ids and
            // the surface named "Blood Surface" are always replaced.
            bool replacement = (BloodPalette.IsHydraulic(id) && __instance.GetComponentInParent<PuppetMaster>())
                || BloodPalette.IsBloodSurface(id)
                || (surface && surface.name == "Blood Surface");
            if (!replacement) return true;
            // Only the first six suppressions are logged, to limit log spam.
            if (suppressed++ < 6) mod.Log("Suppressed native Blood surface impact VFX; BoneyCam damage hook remains separate.");
            return false;
        }
        catch (Exception e)
        {
            mod.Error(e);
            // On any error, the game's original handling still runs.
            return true;
        }
    }
}

internal static class BloodLayers
{
    /// <summary>
    /// Returns the lowest clear bit among the low 16, so occupied=0b0111 gives 3, and a full mask
    /// gives -1.
    /// </summary>
    internal static int FindFree(int occupied)
    {
        for (int i = 0; i < 16; i++) if ((occupied & (1 << i)) == 0) return i;
        return -1;
    }
    /// <summary>
    /// Layer 3 gives 0.002 + 0.0015 = 0.0035.
    /// </summary>
    internal static float Offset(int layer) => 0.002f + layer * 0.0005f;
}

internal static class BloodPalette
{
    internal static bool IsHydraulic(string id) => id == "SLZ.Backlot.SurfaceDataCard.Hydraulic";
    internal static bool IsBloodSurface(string id) =>
        id == "SLZ.Backlot.SurfaceDataCard.Blood" ||
        id == "SLZ.Backlot.SurfaceDataCard.Bioluminescent" ||
        id == "SLZ.BONELAB.Content.SurfaceDataCard.ZapperOrange" ||
        id == "SLZ.BONELAB.Content.SurfaceDataCard.ZapperGreen" ||
        id == "SLZ.BONELAB.Content.SurfaceDataCard.ZapperPurple";
    internal static Color Normalize(Color c, Color fallback)
    {
        if (!float.IsFinite(c.r) || !float.IsFinite(c.g) || !float.IsFinite(c.b)) return fallback;
        float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        if (m <= 0f) return new Color(0f, 0f, 0f, 1f);
        float s = m > 1f ? 1f / m : 1f; // Authored values may be emissive/HDR.
        // Example: (2, 1, 0) has max 2, so it scales to (1, 0.5, 0). Negative channels clamp to 0,
        // and alpha is always 1.
        return new Color(Mathf.Max(0, c.r) * s, Mathf.Max(0, c.g) * s, Mathf.Max(0, c.b) * s, 1f);
    }
    internal static Color Fallback(string id, Color fallback) => id switch
    {
        "SLZ.Backlot.SurfaceDataCard.Hydraulic" => new Color(0.03773582f, 0.03773582f, 0.03773582f, 1),
        "SLZ.BONELAB.Content.SurfaceDataCard.ZapperOrange" => Normalize(new Color(2.251858f, 0.643388f, 0.266229f), fallback),
        "SLZ.BONELAB.Content.SurfaceDataCard.ZapperGreen" => Normalize(new Color(0.700217f, 2.065593f, 0.14615f), fallback),
        "SLZ.BONELAB.Content.SurfaceDataCard.ZapperPurple" => Normalize(new Color(0.3f, 0f, 1.584314f), fallback),
        "SLZ.Backlot.SurfaceDataCard.Bioluminescent" => Normalize(new Color(0f, 0.707035f, 2.113208f), fallback),
        _ => fallback
    };
    internal static Color Mix(Color a, float areaA, Color b, float areaB)
        => Color.Lerp(a, b, areaB / Mathf.Max(1e-6f, areaA + areaB));
}

[HarmonyPatch(typeof(AIBrain), nameof(AIBrain.OnPoolDeInitialize))]
internal static class DespawnHook
{
    private static void Prefix(AIBrain __instance)
    {
        Mod.Instance?.Bones.Forget(__instance.puppetMaster);
        // Despawn and revive both clear the puppet's tracked bones and blood state.
        Mod.Instance?.Blood.Forget(__instance.puppetMaster);
    }
}

[HarmonyPatch(typeof(AIBrain), nameof(AIBrain.OnResurrection))]
internal static class ReviveHook
{
    private static void Prefix(AIBrain __instance)
    {
        Mod.Instance?.Bones.Forget(__instance.puppetMaster);
        Mod.Instance?.Blood.Forget(__instance.puppetMaster);
    }
}

internal static class BloodImpact
{
    internal static float Footprint(float speed, float strength)
    {
        if (!float.IsFinite(speed)) speed = 2f;
        if (!float.IsFinite(strength)) strength = 1f;
        float unit = 0.8f + 0.1f * Math.Clamp(speed, 0f, 12f);
        // Speed 2 and strength 1 give unit 1.0 and result 1.0. Speed 12 and strength 2 give 1 +
        // 1.0×2 = 3, which is the cap. Speed 0 and strength 2 give 0.6.
        return Math.Clamp(1f + (unit - 1f) * Math.Clamp(strength, 0f, 2f), 0.5f, 3f);
    }
}
