/*
 * Hooks blood, bone-injury, sound and bodycam features into the game through MelonLoader callbacks
 * and Harmony patches. The mod class builds the settings and feature objects once, then drives
 * them from the update, late-update, fixed-update and rig late-update callbacks. Each call is
 * wrapped so an exception is logged at a throttled rate, and for some features it also clears that
 * feature's state. Settings creates the saved preference entries, applies one-time migrations
 * guarded by flag entries, and builds the menu once the menu root exists. The patches forward
 * player and NPC damage to the blood and bone features, and the projectile patch records the
 * current shot per thread so later damage can be matched to it.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using System;
using System.Linq;
using System.Collections.Generic;
using BoneLib;
using BoneLib.BoneMenu;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;
[assembly: MelonInfo(typeof(BoneyCam.Mod), "BoneyCam", "0.4.31", "Sam Rivers")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]
namespace BoneyCam {
   /// <summary>
   /// Owns one instance of each feature and exposes itself through the static Instance, which is
   /// set at initialization and nulled at deinitialization so the patches can skip work when it is
   /// absent.
   /// </summary>
   public sealed class Mod : MelonMod { internal static Mod Instance; internal Settings S; internal Blood Blood; internal SoundEffects Sounds; internal BoneBreaking Bones; internal ParticleWounds WoundParticles; ChestCamera bodycam; bool menuReady; float nextMenu, nextError;
      /// <summary>
      /// Raised by ShareDroplet for any subscriber that wants copies of emitted droplets.
      /// </summary>
      public static event Action<Vector3, Vector3, Color> DropletEmitted;
      /// <summary>
      /// Public entry that lets outside code inject a droplet; it is ignored when no instance
      /// exists or the blood-enabled setting is off, and a failure inside Blood is only logged.
      /// </summary>
      public static void ReceiveDroplet(Vector3 position, Vector3 velocity, Color color) { var mod = Instance; if (mod != null && mod.S.Enabled.Value) try { mod.Blood.Receive(position, velocity, color); } catch (Exception e) { mod.Error(e); } }
      /// <summary>
      /// A throwing subscriber is caught here so it cannot break the caller; the null-conditional
      /// Instance allows this to run even after deinitialization.
      /// </summary>
      internal static void ShareDroplet(Vector3 position, Vector3 velocity, Color color) { try { DropletEmitted?.Invoke(position, velocity, color); } catch (Exception e) { Instance?.Error(e); } }
      /// <summary>
      /// Construction order matters only in that every feature receives this instance, and the
      /// settings object is created first so features can read S.
      /// </summary>
      public override void OnInitializeMelon() { Instance = this; S = new(); Blood = new(this); bodycam = new(this); Sounds = new(this); Bones = new(this); WoundParticles = new(this); LoggerInstance.Msg("BoneyCam 0.4.31 [authored URP Particle Lit, stereo GPU particle instancing, uncapped particles]: 5 drops per second; static-surface blood; 31 recorded blood drips. Author: Sam Rivers."); }
      public override void OnUpdate() {
         // Unlike the other calls here, WoundParticles.Tick is outside a try block.
         WoundParticles.Tick();
         // A sound failure clears all sound state so a broken entry is not ticked again every
         // frame.
         try { Sounds.Tick(); } catch (Exception e) { Sounds.Clear(); Error(e); }
         // Page.Root is polled at most every 2 unscaled seconds until it exists; the menu is then
         // built once and menuReady stops further polling. The bodycam is released whenever both
         // the bodycam and helmetcam settings are off.
         try { if (!menuReady && Time.unscaledTime >= nextMenu) { nextMenu = Time.unscaledTime + 2; if (Page.Root != null) { S.Menu(this); menuReady = true; } } if (!S.Camera.Value && !S.Headcam.Value) bodycam.Release(); } catch (Exception e) { Error(e); }
      }
      /// <summary>
      /// Called from the RigManager.LateUpdate postfix for every rig, but only the local player's
      /// rig advances the camera; a failure releases the camera.
      /// </summary>
      internal void AfterRigLateUpdate(RigManager rig) { if (rig != Player.RigManager) return; try { bodycam.Tick(); } catch (Exception e) { bodycam.Release(); Error(e); } }
      /// <summary>
      /// The frame time is capped at 0.05 s, so a 0.2 s hitch advances blood by only 0.05 s instead
      /// of jumping.
      /// </summary>
      public override void OnLateUpdate() { try { Blood.Tick(Mathf.Min(Time.deltaTime, .05f)); } catch (Exception e) { Error(e); } }
      /// <summary>
      /// Nose impact checks and bone updates run at the physics rate; each has its own try so one
      /// failing does not skip the other, and a bone failure clears bone state.
      /// </summary>
      public override void OnFixedUpdate() { try { Blood.CheckNoseImpact(); } catch (Exception e) { Error(e); } try { Bones.Tick(); } catch (Exception e) { Bones.Clear(); Error(e); } }
      /// <summary>
      /// Clears per-scene state so nothing refers to objects from the unloaded scene.
      /// </summary>
      public override void OnSceneWasUnloaded(int index, string name) { Bones.Clear(); Sounds.Clear(); Blood.Clear(); bodycam.Release(); }
      /// <summary>
      /// Blood is disposed rather than cleared here, and settings are saved before Instance is
      /// dropped.
      /// </summary>
      public override void OnDeinitializeMelon() { Bones.Clear(); Sounds.Clear(); Blood.Dispose(); bodycam.Release(); S.Category.SaveToFile(false); Instance = null; }
      /// <summary>
      /// Throttles warnings to at most one per 5 unscaled seconds; any exception inside that window
      /// is dropped without a log.
      /// </summary>
      internal void Error(Exception e) { if (Time.unscaledTime < nextError) return; nextError = Time.unscaledTime + 5; LoggerInstance.Warning(e.ToString()); }
      internal void Log(string text) => LoggerInstance.Msg(text);
   }

   /// <summary>
   /// Holds every saved preference entry in one category, applies one-time value migrations, and
   /// builds the menu pages whose controls edit and save those entries.
   /// </summary>
   internal sealed class Settings {
      internal MelonPreferences_Entry<bool> Enabled, Drips, Pools, Melee, DeadOnly, Camera, Shine, ReplaceVanilla, NpcColors, VariedShapes, SurfaceTrails, Headcam,
         BloodStreaking, Ringing, DripSounds, Nosebleeds, BreakableBones, NeckSnaps, SpineParalysis, BluntBoneBreaks, CeilingDrips,
         ExitSpray, PlayerBleeding;
      internal MelonPreferences_Entry<float> SurfaceTrailLength, SurfaceTrailChance, HeadFov, HeadX, HeadY, HeadZ, HeadPitch, HeadYaw, HeadRoll, HeadSmooth, BloodStreakLength, RingVolume, RingDuration, RingRange, DripVolume, RingDelayMs, RingFadeDownMs, NoseSpeed, NoseDuration, BoneBluntDamage, NeckTurn, NeckSpeed, BoneStrain, BoneHold, BoneVolume, WallStainScale, Duration, Rate, DropSize, PoolGrowth, PoolRadius, Lifetime, Red, Green, Blue, Opacity, Fov, X, Y, Z, Pitch, Yaw, Roll, Smooth, WetGloss, DryGloss, DryTime, SprayChance, SpraySpeed, SpraySpread, SprayFloorShare;
      internal MelonPreferences_Entry<int> Wounds, Drops, Stains, SplashStains, SprayDrops, SprayExtraDrops;
      /// <summary>
      /// Every entry below is created in this single category, which is what SaveToFile writes.
      /// </summary>
      internal readonly MelonPreferences_Category Category = MelonPreferences.CreateCategory("BoneyCam");
      /// <summary>
      /// One closure per menu control that restores its entry to default and refreshes the
      /// control's shown value; filled by Toggle, Slider and Integer.
      /// </summary>
      readonly List<Action> resetControls = new();
      internal Settings() {
         BreakableBones = B("NpcBreakableBones", false); NeckSnaps = B("NpcNeckSnaps", true); SpineParalysis = B("NpcSpineParalysis", false); BluntBoneBreaks = B("NpcBluntBoneBreaks", true); BoneBluntDamage = F("BoneBreakBluntDamage", 25f); NeckTurn = F("NeckSnapTurnDegrees", 25f); NeckSpeed = F("NeckSnapTurnSpeed", 240f); BoneStrain = F("BoneBreakStrainDegrees", 35f); BoneHold = F("BoneBreakHoldSeconds", .25f); BoneVolume = F("BoneBreakVolume", .7f);
         Ringing = B("ExplosionRinging", true); DripSounds = B("BloodImpactSounds", true); RingVolume = F("RingingVolume", .15f); RingDuration = F("RingingSeconds", 12f); RingRange = F("RingingDistance", 12f);
         RingDelayMs = F("RingingDelayMilliseconds", 25f); RingFadeDownMs = F("RingingFadeDownMilliseconds", 40f);
         // One-time flag: on the first run without it, both ringing timings are forced to 25 and
         // 40 regardless of saved values, then the flag is stored so later edits survive.
         var fastRinging = B("FastRingingApplied", false);
         if (!fastRinging.Value) { RingDelayMs.Value = 25f; RingFadeDownMs.Value = 40f; fastRinging.Value = true; Category.SaveToFile(false); } DripVolume = F("BloodImpactVolume", .35f);
         SurfaceTrails = B("SurfaceBloodTrails", true); SurfaceTrailLength = F("SurfaceBloodTrailLength", 1f); SurfaceTrailChance = F("SurfaceBloodTailChance", .5f);
         BloodStreaking = B("BloodStreaking", true); BloodStreakLength = F("BloodStreakLength", .25f); WallStainScale = F("WallStainScale", .6f);
         CeilingDrips = B("CeilingBloodDrips", true);
         // The nosebleed toggle takes its initial value from two older entries, so a fresh install
         // with both at their defaults gets false OR true, which is true.
         var legacyWallNosebleeds = B("WallImpactNosebleeds", false).Value;
         var legacyNPCNosebleeds = B("NpcBluntFaceNosebleeds", true).Value;
         Nosebleeds = B("NosebleedsEnabled", legacyWallNosebleeds || legacyNPCNosebleeds);
         // Setting DefaultValue means a reset goes to true even when the initial value came from
         // the older entries.
         Nosebleeds.DefaultValue = true;
         NoseSpeed = F("NosebleedMinimumSpeed", 2.5f); NoseDuration = F("NosebleedSeconds", 8f); PlayerBleeding = B("PlayerBleeding", true); Enabled = B("BloodEnabled", true); Drips = B("DripsEnabled", true); Pools = B("PoolsEnabled", true); ReplaceVanilla = B("SuppressVanillaBloodImpacts", true);
         NpcColors = B("UseNpcBloodColors", true); VariedShapes = B("VariedStainShapes", true); ExitSpray = B("GunshotExitSpray", true);
         SprayChance = F("ExitSprayChance", .8f); SprayDrops = I("ExitSprayDroplets", 6); SpraySpeed = F("ExitSpraySpeed", 4f); SpraySpread = F("ExitSprayConeDegrees", 18f); SprayFloorShare = F("ExitSprayFloorShare", .5f); SprayExtraDrops = I("ExitSprayExtraHitDroplets", 4);
         Melee = B("SharpMeleeBleeding", true); DeadOnly = B("BleedOnlyWhenDead", false); Camera = B("BodycamEnabled", false); Duration = F("BleedSeconds", 15f); Rate = F("DropsPerSecond", 5f);
         DropSize = F("DropDiameter", .009f); PoolGrowth = F("AreaPerDrop", .005f); PoolRadius = F("MaximumPoolRadius", .35f);
         // Two migrations run in order on a fresh install: Rate starts at 5, the first raises it
         // to 10, then the second lowers 10 back to 5. A user-chosen rate other than these exact
         // values is left alone.
         var fasterParticleBlood = B("FasterParticleBloodApplied", false);
         if (!fasterParticleBlood.Value) {
            if (Mathf.Approximately(Rate.Value, 5f)) Rate.Value = 10f;
            if (Mathf.Approximately(PoolGrowth.Value, .0018f)) PoolGrowth.Value = .005f;
            fasterParticleBlood.Value = true; Category.SaveToFile(false);
         }
         var restoreFiveDrops = B("RestoreFiveDropRateApplied", false);
         if (!restoreFiveDrops.Value) {
            if (Mathf.Approximately(Rate.Value, 10f)) Rate.Value = 5f;
            restoreFiveDrops.Value = true; Category.SaveToFile(false);
         }
         Lifetime = F("StainLifetimeSeconds", 300f);
         DryTime = F("DryingSeconds", 60f);
         // One-time flag that forces the stain lifetime to 300 seconds once, overwriting any saved
         // value.
         var fiveMinuteBlood = B("FiveMinuteLifetimeApplied", false);
         if (!fiveMinuteBlood.Value) { Lifetime.Value = 300f; fiveMinuteBlood.Value = true; Category.SaveToFile(false); }
         Red = F("BloodRed", .3f); Green = F("BloodGreen", .012f); Blue = F("BloodBlue", .018f);
         Opacity = F("Opacity", 1f); Shine = B("WetBloodShine", true); WetGloss = F("WetSmoothness", .95f); DryGloss = F("DrySmoothness", .15f);
         Wounds = I("MaxWounds", 32); Drops = I("MaxDrops", 96); Stains = I("MaxStains", 200); SplashStains = I("MaxSmallSplashMarks", 256);
         Fov = F("BodycamFov", 100f); X = F("CameraRight", 0f); Y = F("CameraUp", .11f); Z = F("CameraForward", .2f); Pitch = F("CameraPitch", 12f); Yaw = F("CameraYaw", 0f); Roll = F("CameraRoll", 0f); Smooth = F("CameraSmoothing", 0f);
         Headcam = B("HeadcamEnabled", false); HeadFov = F("HeadcamFov", 100f); HeadX = F("HeadcamRight", .19f); HeadY = F("HeadcamUp", .16f); HeadZ = F("HeadcamForward", .17f); HeadPitch = F("HeadcamPitch", 0f); HeadYaw = F("HeadcamYaw", 0f); HeadRoll = F("HeadcamRoll", 0f); HeadSmooth = F("HeadcamSmoothing", 0f);
      }
      /// <summary>
      /// CreateEntry returns the saved value when the name exists in the file, otherwise the given
      /// default.
      /// </summary>
      MelonPreferences_Entry<bool> B(string n, bool v) => Category.CreateEntry(n, v);
      MelonPreferences_Entry<float> F(string n, float v) => Category.CreateEntry(n, v);
      MelonPreferences_Entry<int> I(string n, int v) => Category.CreateEntry(n, v);
      /// <summary>
      /// Clamps a finite value into the range and substitutes the fallback for NaN or infinity,
      /// without writing back; for example a saved rate of 20 shows as 12 on a slider capped at 12.
      /// </summary>
      internal static float V(MelonPreferences_Entry<float> e, float min, float max, float fallback) => float.IsFinite(e.Value) ? Math.Clamp(e.Value, min, max) : fallback;
      internal void Menu(Mod mod) {
         // Clearing first keeps resets from piling up duplicate closures if the menu is built more
         // than once.
         resetControls.Clear();
         var r = Page.Root.CreatePage("BoneyCam", new(0.8f, .12f, .16f), 10, true); var bc = r.CreatePage("Blood & Appearance", Color.red, 12, true);
         // The two function buttons on this and the legacy page switch WoundParticles between its
         // particle and mesh modes.
         bc.CreateFunction("Use Particle Blood", Color.yellow, () => mod.WoundParticles.SetEnabled(true));
         Slider(bc, "Blood drying time (seconds)", DryTime, 5f, 5f, 300f);
         Toggle(bc, "Blood enabled", Enabled); Toggle(bc, "Player bleeding", PlayerBleeding); Toggle(bc, "Visible droplets", Drips); Toggle(bc, "Pools grow and merge", Pools); Toggle(bc, "Sharp melee bleeding", Melee); Toggle(bc, "Only bleed after death", DeadOnly); Toggle(bc, "Suppress vanilla blood impacts", ReplaceVanilla);
         Slider(bc, "Bleed duration (seconds)", Duration, 1, 2, 120); Slider(bc, "Drops per second", Rate, .5f, .5f, 12); Slider(bc, "Drop diameter (m)", DropSize, .002f, .003f, .03f);
         Toggle(bc, "Nosebleeds", Nosebleeds); Slider(bc, "Minimum head impact speed (m/s)", NoseSpeed, .25f, .5f, 10); Slider(bc, "Nosebleed duration (seconds)", NoseDuration, 1f, 1f, 30f);
         Toggle(bc, "Use NPC blood colours", NpcColors); Toggle(bc, "Scattered splash droplets", SurfaceTrails); Slider(bc, "Splash spread multiplier", SurfaceTrailLength, 0.1f, 0.2f, 2f); Slider(bc, "Splash chance (0 to 1)", SurfaceTrailChance, 0.050f, 0f, 1f); Toggle(bc, "Streak blood when dragging a body", BloodStreaking); Slider(bc, "Body drag streak length (m)", BloodStreakLength, .05f, .05f, 1); Toggle(bc, "Ceiling drips", CeilingDrips);
         Slider(bc, "Pool area per drop", PoolGrowth, .0003f, .0003f, .008f); Slider(bc, "Maximum pool radius (m)", PoolRadius, .05f, .05f, 1f);
         // The reset button runs every registered reset closure, so only settings that have a menu
         // control are reset.
         Slider(bc, "Blood red", Red, .025f, 0, 1); Slider(bc, "Blood green", Green, .01f, 0, 1); Slider(bc, "Blood blue", Blue, .01f, 0, 1); bc.CreateFunction("Clear all BoneyCam blood", Color.white, mod.Blood.Clear); bc.CreateFunction("Reset all settings to defaults", Color.yellow, () => ResetDefaults(mod));
         var legacy = r.CreatePage("Legacy Blood", new(.55f, .12f, .12f), 12, true); legacy.CreateFunction("Use Legacy Blood (mesh)", Color.yellow, () => mod.WoundParticles.SetEnabled(false)); Integer(legacy, "Maximum wounds", Wounds, 4, 4, 64); Integer(legacy, "Maximum droplets", Drops, 16, 16, 256); Integer(legacy, "Maximum surface stains", Stains, 20, 20, 400); Integer(legacy, "Maximum small splash marks", SplashStains, 32, 32, 1024);
         Toggle(legacy, "Varied stain shapes", VariedShapes); Slider(legacy, "Wall stain scale (relative to floor)", WallStainScale, 0.100f, 0.200f, 1f);
         Slider(legacy, "Stain lifetime (seconds)", Lifetime, 30, 10, 900); Slider(legacy, "Legacy opacity", Opacity, .05f, .1f, 1); Toggle(legacy, "Wet blood shine", Shine); Slider(legacy, "Wet smoothness", WetGloss, .05f, 0, 1); Slider(legacy, "Dry smoothness", DryGloss, .05f, 0, 1);
         var gunshot = r.CreatePage("Gunshot Exit Spray", Color.red, 8, true); Toggle(gunshot, "Exit spray enabled", ExitSpray); Slider(gunshot, "Chance (0 to 1)", SprayChance, .1f, 0, 1); Integer(gunshot, "Spray amount (droplets)", SprayDrops, 1, 3, 64); Slider(gunshot, "Speed (m/s)", SpraySpeed, .5f, 1, 8); Slider(gunshot, "Cone angle (degrees)", SpraySpread, 2, 2, 35); Slider(gunshot, "Floor share (0 to 1)", SprayFloorShare, .1f, 0, 1); Integer(gunshot, "Extra droplets per additional hit", SprayExtraDrops, 1, 0, 32);
         var cam = r.CreatePage("Bodycam", Color.cyan, 10, true); Toggle(cam, "Enable bodycam", Camera); Slider(cam, "Field of view", Fov, 5, 50, 130); Slider(cam, "Right offset (m)", X, .01f, -.5f, .5f); Slider(cam, "Up offset (m)", Y, .01f, -.5f, .5f); Slider(cam, "Forward offset (m)", Z, .01f, .05f, .6f); Slider(cam, "Pitch down (degrees)", Pitch, 2, -60, 60); Slider(cam, "Yaw (degrees)", Yaw, 2, -90, 90); Slider(cam, "Roll (degrees)", Roll, 2, -45, 45); Slider(cam, "Smoothing (seconds)", Smooth, 0.010f, 0f, 0.500f);
         var head = r.CreatePage("Helmetcam", Color.cyan, 10, true); Toggle(head, "Enable helmetcam", Headcam); Slider(head, "Field of view", HeadFov, 5, 50, 130); Slider(head, "Right offset (m)", HeadX, .01f, -.5f, .5f); Slider(head, "Up offset (m)", HeadY, .01f, -.5f, .5f); Slider(head, "Forward offset (m)", HeadZ, .01f, -.5f, .6f); Slider(head, "Pitch down (degrees)", HeadPitch, 2, -60, 60); Slider(head, "Yaw (degrees)", HeadYaw, 2, -90, 90); Slider(head, "Roll (degrees)", HeadRoll, 2, -45, 45); Slider(head, "Smoothing (seconds)", HeadSmooth, 0.010f, 0f, 0.500f);
         var sfx = r.CreatePage("Sound Effects", Color.cyan, 10, true); Toggle(sfx, "Blood impact sounds", DripSounds); Slider(sfx, "Blood impact volume", DripVolume, .05f, 0, 1); Toggle(sfx, "Explosion ringing", Ringing); Slider(sfx, "Ringing volume", RingVolume, .01f, 0, .35f); Slider(sfx, "Ringing duration (seconds)", RingDuration, 1f, 1, 15f); Slider(sfx, "Ringing distance (m)", RingRange, 1f, 2, 30); Slider(sfx, "Explosion audio delay (ms)", RingDelayMs, 5f, 0f, 500f); Slider(sfx, "Game audio fade-down (ms)", RingFadeDownMs, 5f, 0f, 500f);
         var bones = r.CreatePage("Breakable Bones", Color.white, 12, true); Toggle(bones, "NPC breakable bones", BreakableBones); Toggle(bones, "Neck snaps", NeckSnaps); Slider(bones, "Neck twist angle (degrees)", NeckTurn, 5f, 10f, 60f); Slider(bones, "Neck twist speed (deg/sec)", NeckSpeed, 30f, 90f, 720f); Toggle(bones, "Spine injury paralysis", SpineParalysis); Toggle(bones, "Blunt impact limb breaks", BluntBoneBreaks); Slider(bones, "Minimum blunt damage", BoneBluntDamage, 5f, 5f, 200f); Slider(bones, "Break strain (degrees)", BoneStrain, 5f, 15f, 90f); Slider(bones, "Required strain time (seconds)", BoneHold, .05f, .1f, 1f); Slider(bones, "Bone break volume", BoneVolume, .05f, 0f, 1f); bones.CreateFunction("Restore NPC bone injuries", Color.yellow, mod.Bones.Clear);
         mod.Log("BoneMenu ready. BoneyCam is available from the top-level Bone Menu page.");
      }
      /// <summary>
      /// Saves once after all resets instead of once per entry.
      /// </summary>
      void ResetDefaults(Mod mod) { foreach (var reset in resetControls) reset(); Category.SaveToFile(false); mod.Log("All BoneyCam settings reset to defaults and saved."); }
      /// <summary>
      /// Each change is saved immediately; the reset closure also updates the control so the menu
      /// shows the default without rebuilding.
      /// </summary>
      void Toggle(Page p, string n, MelonPreferences_Entry<bool> e) { var control = p.CreateBool(n, Color.white, e.Value, v => { e.Value = v; Category.SaveToFile(false); }); resetControls.Add(() => { e.ResetToDefault(); control.Value = e.Value; }); }
      /// <summary>
      /// The slider starts at the clamped value, with the minimum used if the saved value is not
      /// finite; a value outside the range is only corrected once the slider is moved or reset.
      /// </summary>
      void Slider(Page p, string n, MelonPreferences_Entry<float> e, float step, float min, float max) { var control = p.CreateFloat(n, Color.white, V(e, min, max, min), step, min, max, v => { e.Value = v; Category.SaveToFile(false); }); resetControls.Add(() => { e.ResetToDefault(); control.Value = V(e, min, max, min); }); }
      /// <summary>
      /// Integer entries have no NaN case, so only clamping is needed.
      /// </summary>
      void Integer(Page p, string n, MelonPreferences_Entry<int> e, int step, int min, int max) { var control = p.CreateInt(n, Color.white, Math.Clamp(e.Value, min, max), step, min, max, v => { e.Value = v; Category.SaveToFile(false); }); resetControls.Add(() => { e.ResetToDefault(); control.Value = Math.Clamp(e.Value, min, max); }); }
   }

   /// <summary>
   /// Runs before the player's damage is applied so blood can react to the incoming attack.
   /// </summary>
   [HarmonyPatch(typeof(PlayerDamageReceiver), nameof(PlayerDamageReceiver.ReceiveAttack))]
   internal static class PlayerBloodHook { static void Prefix(PlayerDamageReceiver __instance, Attack attack) { try { Mod.Instance?.Blood.PlayerHit(__instance, attack); } catch (Exception e) { Mod.Instance?.Error(e); } } }
   /// <summary>
   /// Bones run before blood, each in its own try so a bone failure (which clears bone state) still
   /// lets blood process the hit.
   /// </summary>
   [HarmonyPatch(typeof(SubBehaviourHealth), nameof(SubBehaviourHealth.TakeDamage))]
   internal static class DamageHook { static void Prefix(SubBehaviourHealth __instance, int m, Attack attack) { try { Mod.Instance?.Bones.BluntHit(__instance, m, attack); } catch (Exception e) { Mod.Instance?.Bones.Clear(); Mod.Instance?.Error(e); } try { Mod.Instance?.Blood.Hit(__instance, m, attack); } catch (Exception e) { Mod.Instance?.Error(e); } } }
   /// <summary>
   /// Postfix, so the camera update runs after the rig's own late update for that frame.
   /// </summary>
   [HarmonyPatch(typeof(RigManager), nameof(RigManager.LateUpdate))]
   internal static class RigLateHook { static void Postfix(RigManager __instance) => Mod.Instance?.AfterRigLateUpdate(__instance); }
   /// <summary>
   /// Records which projectile shot is being processed so damage raised during its callback can be
   /// tied back to it.
   /// </summary>
   [HarmonyPatch(typeof(Projectile), nameof(Projectile.ExecuteEventCallback))]
   internal static class ProjectileHook {
      /// <summary>
      /// Thread-static, so each thread sees its own current shot.
      /// </summary>
      [ThreadStatic] internal static Shot ActiveAttack;
      /// <summary>
      /// Returns the active shot only when the given attack looks like the same piercing shot,
      /// otherwise null.
      /// </summary>
      internal static Shot Match(Attack a) => ActiveAttack != null && ActiveAttack.Matches(a) ? ActiveAttack : null;
      /// <summary>
      /// The previous shot is passed through __state so nested callbacks can restore the outer one.
      /// </summary>
      static void Prefix(Projectile __instance, out Shot __state) {
         __state = ActiveAttack;
         var a = __instance._attack;
         // A projectile with no attack leaves no active shot during its callback.
         ActiveAttack = a == null ? null : new Shot { Origin = a.origin, Direction = a.direction, Collider = a.collider };
      }
      /// <summary>
      /// Runs even when the original method throws; the outer shot is restored and the exception is
      /// returned unchanged, so it still propagates.
      /// </summary>
      static Exception Finalizer(Exception __exception, Shot __state) { ActiveAttack = __state; return __exception; }
      /// <summary>
      /// Snapshot of a projectile attack plus the set of owners that have already sprayed for it.
      /// </summary>
      internal sealed class Shot {
         internal Vector3 Origin, Direction;
         internal Collider Collider;
         /// <summary>
         /// Lives only as long as this shot object, so claims reset with each new projectile
         /// callback.
         /// </summary>
         readonly HashSet<int> sprayOwners = new();
         /// <summary>
         /// HashSet.Add returns true only the first time, so each owner can claim spray at most
         /// once per shot.
         /// </summary>
         internal bool ClaimSpray(int owner) => sprayOwners.Add(owner);
         /// <summary>
         /// Matches piercing attacks whose origin is within 0.02 m of the shot (squared .0004),
         /// whose direction is longer than 0.01, and whose direction is within about 8 degrees (dot
         /// above .99).
         /// </summary>
         internal bool Matches(Attack a) => a != null && a.attackType == AttackType.Piercing && (a.origin - Origin).sqrMagnitude < .0004f && a.direction.sqrMagnitude > .0001f && Vector3.Dot(a.direction.normalized, Direction.normalized) > .99f;
      }
   }
}
