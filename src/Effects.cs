/*
 * Runs two per-frame helpers for the mod: one places a desktop-only spectator camera on the
 * player's avatar chest or head, and the other builds and plays explosion ringing, blood splash
 * and bone break audio. ChestCamera.Tick rebuilds its camera from a found spectator camera when
 * the avatar, mount mode or cached objects change, at most once per second, then eases toward a
 * pose taken from the bones each frame. SoundEffects.Tick runs a ringing and volume-duck envelope
 * that Blast sets up, and Blast is reached through Harmony patches on explosion code. Both read
 * settings through mod.S and bound each value with Settings.V.
 */
using HarmonyLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Combat;
using UnityEngine;
namespace BoneyCam;
sealed class ChestCamera
{
    readonly Mod mod;
    Settings S => mod.S;
    /// <summary>
    /// camera is the created copy; source is the spectator camera it copies and is drawn above; the
    /// transforms are bones cached when the camera is built.
    /// </summary>
    Camera? camera; Camera? source; UnityEngine.Rendering.Universal.UniversalAdditionalCameraData? cameraData; Transform? chest, hips, head, left, right;
    /// <summary>
    /// headMount records which mode the current camera was built for, so a settings toggle forces a
    /// rebuild; firstPose makes the first pose after a build snap instead of ease.
    /// </summary>
    bool headMount, firstPose;
    /// <summary>
    /// Maps the head bone's axes onto the controller head's axes. It is captured once per build and
    /// then applied to the live bone rotation.
    /// </summary>
    Quaternion headBasisCorrection = Quaternion.identity;
    /// <summary>
    /// avatar tells which avatar the cached bones belong to; nextSearch is the unscaled time before
    /// which no rebuild is tried.
    /// </summary>
    Object? avatar; float nextSearch;
    public ChestCamera(Mod mod) => this.mod = mod;
    /// <summary>
    /// Destroys only the created camera object. The source camera and the bones are just
    /// dereferenced, and the nulls send the next Tick into the rebuild branch.
    /// </summary>
    public void Release()
    {
        if (camera) { camera.enabled = false; camera.gameObject.SetActive(false); Object.Destroy(camera.gameObject); }
        camera = null; cameraData = null; source = null; chest = null; avatar = null;
    }
    public void Tick()
    {
        if (!S.Camera.Value && !S.Headcam.Value) { if (camera) Release(); return; }
        var player = BoneLib.Player.Avatar; if (!player) { Release(); return; }
        // Resetting nextSearch to 0 lets the rebuild for the new mode run in this same frame
        // instead of waiting out the throttle.
        if (headMount != S.Headcam.Value) { Release(); nextSearch = 0f; }
        // Unity's overloaded bool is false for destroyed objects, so a despawned bone or camera
        // also triggers a rebuild.
        if (avatar != player || !chest || !camera || !source)
        {
            // Avatars are rebuilt regularly and on damage/respawn. Never scan the
            // whole scene on every frame.
            if (Time.unscaledTime < nextSearch) return;
            // The timestamp is set before any early return, so a failed attempt (no humanoid
            // animator, no spectator camera) is retried at most once per second.
            nextSearch = Time.unscaledTime + 1f;
            Release(); avatar = player; headMount = S.Headcam.Value; firstPose = true;
            var animator = player.GetComponentInChildren<Animator>();
            string path;
            if (headMount)
            {
                var controllerHead = BoneLib.Player.RigManager?.controllerRig?.m_head;
                // Prefers the humanoid Head bone and falls back to the controller rig head. Both
                // are needed, because the correction below is computed from the pair.
                head = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
                if (!head) head = controllerHead;
                if (!head || !controllerHead) return;
                // At this moment head.rotation * correction equals the controller head rotation
                // exactly; for example, a bone turned 90° about Y from the controller yields a 90°
                // correction, so later offsets use controller-style axes.
                headBasisCorrection = Quaternion.Inverse(head.rotation) * controllerHead.rotation;
                // chest is pointed at the head so the shared chest/head checks further down pass
                // in head mode.
                chest = head; path = "Head (right-side mount)";
            }
            else
            {
                if (animator == null || !animator.isHuman) return;
                // The mount bone falls back from UpperChest to Chest to Spine, and path records
                // which one was used for the log line.
                chest = animator.GetBoneTransform(HumanBodyBones.UpperChest); path = "UpperChest";
                if (!chest) { chest = animator.GetBoneTransform(HumanBodyBones.Chest); path = "Chest fallback"; }
                if (!chest) { chest = animator.GetBoneTransform(HumanBodyBones.Spine); path = "Spine fallback"; }
                hips = animator.GetBoneTransform(HumanBodyBones.Hips);
                head = animator.GetBoneTransform(HumanBodyBones.Head);
                left = animator.GetBoneTransform(HumanBodyBones.LeftShoulder);
                right = animator.GetBoneTransform(HumanBodyBones.RightShoulder);
                // Upper arms stand in for missing shoulder bones. Only the across-the-body
                // direction matters, so either bone works.
                if (!left) left = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                if (!right) right = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                // All five bones are required because the chest orientation is derived from hips,
                // head and both shoulders.
                if (!chest || !hips || !head || !left || !right) return;
            }
            // The source is the first enabled, non-stereo camera whose name contains "Spectator"
            // in any case; cameras named with the BoneyCam prefix are skipped so the mod never
            // copies itself.
            foreach (var candidate in Object.FindObjectsOfType<Camera>())
                if (candidate && candidate.enabled && !candidate.stereoEnabled && !candidate.name.StartsWith("BoneyCam") &&
                    candidate.name.IndexOf("Spectator", System.StringComparison.OrdinalIgnoreCase) >= 0)
                { source = candidate; break; }
            if (!source) return;
            // The object is created inactive so the camera and its URP data can be fully
            // configured before it renders its first frame.
            var go = new GameObject("BoneyCam spectator only"); go.SetActive(false);
            camera = go.AddComponent<Camera>(); camera.CopyFrom(source); camera.enabled = false;
            cameraData = go.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
            ConfigureDesktopCamera();
            // A depth 10 above the source makes this camera draw after it on the desktop.
            camera.depth = source.depth + 10f;
            go.SetActive(true); camera.enabled = true;
            mod.Log("Bodycam attached through humanoid " + path + "; URP allowXRRendering=" + cameraData.allowXRRendering + "; stereo=" + camera.stereoTargetEye + "; targetTexture=" + (camera.targetTexture ? camera.targetTexture.name : "none (desktop)"));
        }
        if (!camera || !chest || !head) return;
        // If the game disables its spectator camera, this camera is torn down too, and the next
        // Tick searches again under the one-second throttle.
        if (!source!.enabled) { Release(); return; }
        Vector3 position; Quaternion rotation; float smooth;
        if (headMount)
        {
            // In head mode the default offset is 0.19 right, 0.16 up and 0.17 forward, in the
            // corrected head axes.
            rotation = head!.rotation * headBasisCorrection;
            position = head!.position + rotation * new Vector3(
                Settings.V(S.HeadX, -0.5f, .5f, .19f),
                Settings.V(S.HeadY, -.5f, .5f, .16f),
                Settings.V(S.HeadZ, -.5f, .6f, .17f));
            // The user tilt is applied after the position is computed, so it changes the view
            // direction without moving the mount point.
            rotation *= Quaternion.Euler(
                Settings.V(S.HeadPitch, -60f, 60f, 0f),
                Settings.V(S.HeadYaw, -90f, 90f, 0f),
                Settings.V(S.HeadRoll, -45f, 45f, 0f));
            smooth = Settings.V(S.HeadSmooth, 0f, .5f, 0f);
        }
        else
        {
            if (!hips || !left || !right) return;
            // Builds a body frame: up runs hips to head and across runs left to right shoulder.
            // With across=(1,0,0) and up=(0,1,0) the cross product gives forward=(0,0,1).
            var up = (head!.position - hips!.position).normalized;
            var across = (right!.position - left!.position).normalized;
            var forward = Vector3.Cross(across, up).normalized;
            // If the shoulder line is nearly parallel to the spine, the cross product normalizes
            // to zero; the frame is skipped and the camera keeps its last pose.
            if (forward.sqrMagnitude < .5f) return;
            rotation = Quaternion.LookRotation(forward, up);
            // Defaults are 0.11 up and 0.2 forward of the chest, and Z is clamped to at least 0.05
            // so the camera stays in front of the body.
            position = chest!.position + rotation * new Vector3(
                Settings.V(S.X, -0.5f, 0.5f, 0f), Settings.V(S.Y, -0.5f, 0.5f, 0.11f), Settings.V(S.Z, 0.05f, 0.6f, 0.2f));
            rotation *= Quaternion.Euler(Settings.V(S.Pitch, -60f, 60f, 12f), Settings.V(S.Yaw, -90f, 90f, 0f), Settings.V(S.Roll, -45f, 45f, 0));
            smooth = Settings.V(S.Smooth, 0f, .5f, 0f);
        }
        // Frame-rate-independent exponential easing: with smooth 0.1 s at 60 fps, t = 1 -
        // exp(-0.0167/0.1) ≈ 0.154 per frame. A smooth value under 0.001, or the first pose, snaps
        // with t = 1.
        float t = firstPose || smooth < .001f ? 1f : 1f - Mathf.Exp(-Time.unscaledDeltaTime / smooth);
        firstPose = false;
        // Teleports or avatar rebuilds can be sudden; do not sweep through walls.
        if ((camera!.transform.position - position).sqrMagnitude > 4f) t = 1f;
        camera!.transform.position = Vector3.Lerp(camera.transform.position, position, t);
        camera.transform.rotation = Quaternion.Slerp(camera.transform.rotation, rotation, t);
        // FOV is bounded to 50–130 (default 100) per mode. The short near plane keeps surfaces
        // close to the mount from being cut away.
        camera.fieldOfView = Settings.V(headMount ? S.HeadFov : S.Fov, 50f, 130f, 100f); camera.nearClipPlane = .025f;
        // Isolation and depth are reasserted every frame, so a change made to the camera after
        // creation is overwritten or raises an exception.
        ConfigureDesktopCamera();
        camera.depth = source.depth + 10f;
    }
    /// <summary>
    /// Throws instead of leaving a camera running that could join XR rendering; the exception
    /// leaves Tick to its caller.
    /// </summary>
    void ConfigureDesktopCamera()
    {
        if (!camera || !cameraData)
            throw new System.InvalidOperationException("Bodycam XR exclusion unavailable; camera stopped.");
        // This is the authoritative isolation. A plain stereo=Off copy still
        // inherits UniversalAdditionalCameraData.allowXRRendering and can add the
        // spectator camera to Unity's XR eye structure (2 -> 3). Platform VR
        // cameras, including platform-style mounted cameras, remain allowed.
        cameraData.allowXRRendering = false;
        // A Base camera with no overlay stack renders on its own instead of being composited into
        // another camera's output.
        cameraData.renderType = UnityEngine.Rendering.Universal.CameraRenderType.Base;
        cameraData.cameraStack?.Clear();
        camera.stereoTargetEye = StereoTargetEyeMask.None;
        // Explicitly desktop-only: no RenderTexture, no display override fallback.
        camera.targetTexture = null;
        camera.targetDisplay = 0;
        // Reads the settings back and throws if any of them did not hold.
        if (cameraData.allowXRRendering || camera.stereoTargetEye != StereoTargetEyeMask.None || camera.targetTexture)
            throw new System.InvalidOperationException("Bodycam desktop isolation check failed.");
    }
}
/// <summary>
/// Splash and bone-break voices are spatial children of one root object, and the ringing voice is
/// 2D. Clips are created on first use and cached until Clear.
/// </summary>
sealed class SoundEffects
{
    readonly Mod mod;
    Settings S => mod.S;
    GameObject? root;
    AudioSource? ring;
    readonly AudioSource[] impacts = new AudioSource[4];
    AudioClip[]? breaks;
    /// <summary>
    /// One lazily created clip per recorded drip variant; a null entry means it is not built yet.
    /// </summary>
    readonly AudioClip[] splashes = new AudioClip[RecordedDrips.Count];
    /// <summary>
    /// -1 means no variant has played yet, so every variant can be chosen.
    /// </summary>
    int lastBreak = -1; int lastVariant = -1;
    readonly AudioSource[] breakVoices = new AudioSource[2];
    AudioClip? tone;
    /// <summary>
    /// nextImpact rate-limits splashes. lastBlast starts at -10 so the first blast is never
    /// mistaken for a duplicate.
    /// </summary>
    float nextImpact, lastBlast = -10f;
    /// <summary>
    /// Ringing envelope: it starts after a delay at ringStart, ends at ringEnd, reaches peak
    /// strength 0..1 from proximity, and ducks over its first fadeDownSeconds.
    /// </summary>
    float ringEnd, ringStart, ringStrength, fadeDownSeconds;
    Vector3 lastBlastPosition;
    bool hooksAttempted;
    bool ducking; float originalVolume, lastWrittenVolume;
    /// <summary>
    /// Scales the listener volume relative to the volume captured before ducking; for example,
    /// originalVolume 0.8 with gain 0.5 writes 0.4.
    /// </summary>
    void Duck(float gain)
    {
        float current = AudioListener.volume;
        // Preserve a manual/minigame volume change made after our last frame.
        if (!ducking || System.Math.Abs(current - lastWrittenVolume) > 1e-4f)
            originalVolume = float.IsFinite(current) ? Mathf.Clamp01(current) : 1f;
        ducking = true;
        lastWrittenVolume = originalVolume * Mathf.Clamp01(gain);
        AudioListener.volume = lastWrittenVolume;
    }
    void RestoreVolume()
    {
        if (!ducking) return;
        // Restores only if the volume still equals what was last written, so a change made by
        // something else is left in place.
        if (System.Math.Abs(AudioListener.volume - lastWrittenVolume) <= 1e-4f)
            AudioListener.volume = originalVolume;
        ducking = false;
    }
    public SoundEffects(Mod mod) => this.mod = mod;
    static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
    public void Tick()
    {
        // With no player head there is nothing to hear from, so all audio objects and cached clips
        // are dropped.
        if (!BoneLib.Player.Head) { Clear(); return; }
        if (S.Ringing.Value && !hooksAttempted)
        {
            // The flag is set before patching, so the patch is tried once per instance even if it
            // throws. Clear does not reset it.
            hooksAttempted = true;
            // Probe throws/fragments/mines directly. Deliberately not the generic
            // Projectile base class, so rounds/ballistic bones stay unaffected.
            mod.HarmonyInstance.Patch(AccessTools.Method(typeof(RigidbodyProjectile), "BlowUp"), prefix: new HarmonyMethod(typeof(SoundEffects), nameof(ProjectileExplosion)));
            mod.HarmonyInstance.Patch(AccessTools.Method(typeof(SimpleExplosionForce), "OnEnable"), postfix: new HarmonyMethod(typeof(SoundEffects), nameof(ForceExplosion)));
            mod.Log("Explosion audio hooks enabled (RigidbodyProjectile / SimpleExplosionForce).");
        }
        if (!S.DripSounds.Value) foreach (var v in impacts) if (v) v.Stop();
        if (!ring) { RestoreVolume(); return; }
        float now = Time.unscaledTime;
        if (!S.Ringing.Value || now >= ringEnd) { ring.Stop(); ringStrength = 0f; RestoreVolume(); return; }
        // During the start delay the ring stays silent and the listener is held at full original
        // volume.
        if (now < ringStart) { Duck(1f); ring.volume = 0f; return; }
        // Skip over damp/fragment blasts: audio drops quickly at first without
        // changing the authored duration for a real double/chained explosion.
        float dropIn = fadeDownSeconds > 0f ? Mathf.Clamp01((now - ringStart) / fadeDownSeconds) : 1f;
        float tailOut = Mathf.Clamp01((ringEnd - now) / Mathf.Max(.01f, ringEnd - ringStart));
        float recover = Mathf.Clamp01((now - ringStart - fadeDownSeconds) / Mathf.Max(.01f, (ringEnd - ringStart) - fadeDownSeconds));
        // Game audio smoothsteps down to silence over the fade-down, then smoothsteps back up over
        // the rest of the ring.
        Duck(dropIn < 1f ? 1f - dropIn * dropIn * (3f - 2f * dropIn) :
            recover * recover * (3f - 2f * recover));
        // The ring ignores listener volume, so it is multiplied by originalVolume by hand to
        // follow the user's level. Its default is 0.15 and it fades with tailOut squared.
        ring.volume = originalVolume * Settings.V(S.RingVolume, 0, .35f, .15f) * ringStrength * dropIn * tailOut * tailOut;
    }
    /// <summary>
    /// Harmony fills __instance by parameter name. Only blasts with a positive radius, or positive
    /// radius and power, count, and exceptions are logged instead of thrown into game code.
    /// </summary>
    static void ProjectileExplosion(RigidbodyProjectile __instance) { try { if (__instance && __instance.BlastRadius > 0) Mod.Instance?.Sounds.Blast(__instance.transform.position); } catch (System.Exception e) { Mod.Instance?.Error(e); } }
    static void ForceExplosion(SimpleExplosionForce __instance) { try { if (__instance && __instance.radius > 0 && __instance.power > 0) Mod.Instance?.Sounds.Blast(__instance.transform.position); } catch (System.Exception e) { Mod.Instance?.Error(e); } }
    public void Blast(Vector3 position)
    {
        if (!S.Ringing.Value || !BoneLib.Player.Head || !Finite(position)) return;
        float distance = Vector3.Distance(position, BoneLib.Player.Head.position), range = Settings.V(S.RingRange, 2, 30, 12);
        // Blasts at or beyond the ring range (2–30, default 12) are ignored.
        if (distance >= range) return;
        float now = Time.unscaledTime;
        // Impossibly close timestamps with a tiny position delta are duplicate
        // events for one blast. Real chained blasts are separated by spacing.
        if (now - lastBlast < .15f && (position - lastBlastPosition).sqrMagnitude < 1f) return;
        lastBlast = now; lastBlastPosition = position;
        EnsureRoot();
        // The ringing voice is created lazily as a looping 2D source that ignores listener volume,
        // so the duck does not silence it.
        if (!ring) { ring = Voice("Ringing", false); tone = MakeTone(); ring.clip = tone; ring.loop = true; ring.ignoreListenerVolume = true; }
        // Proximity falls off linearly; distance 3 in range 12 gives 0.75.
        float proximity = 1f - distance / range;
        float remaining = ringEnd > now ? ringStrength * Mathf.Clamp01((ringEnd - now) / Mathf.Max(.01f, ringEnd - ringStart)) : 0;
        // The current ring's strength, decayed linearly, is kept if it is larger, so a distant
        // second blast never weakens a louder ring already playing.
        ringStrength = Mathf.Max(remaining, proximity);
        ringStart = now + Settings.V(S.RingDelayMs, 0, 500, 25) / 1000f;
        // Duration scales from 30% to 100% with strength; the default 12 s at strength 0.75 gives
        // 12 × 0.825 = 9.9 s.
        ringEnd = ringStart + Settings.V(S.RingDuration, 1, 15, 12) * Mathf.Lerp(.3f, 1f, ringStrength);
        // The fade-down is capped at half the ring length, which keeps the recover span positive.
        fadeDownSeconds = System.Math.Min(Settings.V(S.RingFadeDownMs, 0, 500, 40) / 1000f, (ringEnd - ringStart) * .5f);
        ring.volume = 0f; if (!ring.isPlaying) ring.Play();
        // With no delay and no fade-down the duck goes straight to silence; otherwise volume stays
        // full until Tick runs the envelope.
        Duck(ringStart <= now && fadeDownSeconds == 0 ? 0f : 1f);
    }
    public void Impact(Vector3 point, float speed)
    {
        // Patch-facing boundary: a malformed impact must not let an exception
        // escape the Damage() postfix and affect another mod's chain.
        try
        {
            if (!S.DripSounds.Value || !BoneLib.Player.Head || !Finite(point) || !float.IsFinite(speed) || Time.unscaledTime < nextImpact) return;
            // Only impacts within 10 units of the head are played (100 is the squared distance).
            if ((point - BoneLib.Player.Head.position).sqrMagnitude > 100f) return;
            float gain = Settings.V(S.DripVolume, 0, 1, .35f); if (gain <= 0) return;
            // No free voice means drop this splash rather than steal/redirect a voice
            // another sound is using.
            int index = -1;
            for (int i = 0; i < impacts.Length; i++) if (!impacts[i] || !impacts[i].isPlaying) { index = i; break; }
            if (index < 0) return;
            // After a splash starts, the next one cannot play for 65 ms.
            nextImpact = Time.unscaledTime + .065f;
            EnsureRoot();
            if (!impacts[index]) impacts[index] = Voice("Blood impact " + index, true);
            // Never repeat the previous variant twice in a row.
            int variant = Random.Range(0, lastVariant < 0 ? splashes.Length : splashes.Length - 1); if (lastVariant >= 0 && variant >= lastVariant) variant++;
            if (!splashes[variant]) splashes[variant] = MakeSplash(variant);
            var source = impacts[index];
            source.transform.position = point; source.clip = splashes[variant];
            // Volume grows with impact speed from 25% at rest to full at speed 6 or more; speed 3
            // gives gain × 0.625.
            source.pitch = Random.Range(.97f, 1.03f); source.volume = gain * Mathf.Lerp(.25f, 1, Mathf.Clamp01(speed / 6f)); source.Play();
            lastVariant = variant;
        }
        catch (System.Exception e) { mod.Error(e); }
    }
    void EnsureRoot() { if (!root) root = new GameObject("BoneyCam audio"); }
    public void BoneBreak(Vector3 point)
    {
        if (!S.BreakableBones.Value || !BoneLib.Player.Head || !Finite(point)) return;
        float gain = Settings.V(S.BoneVolume, 0, 1, .7f); if (gain <= 0) return;
        // Break clips are decoded at 44.1 kHz the first time each variant is picked, using the
        // same no-repeat draw as splashes.
        if (breaks == null) breaks = new AudioClip[RecordedBreaks.Count];
        int variant = Random.Range(0, lastBreak < 0 ? breaks.Length : breaks.Length - 1); if (lastBreak >= 0 && variant >= lastBreak) variant++;
        if (!breaks[variant])
            breaks[variant] = Clip("BoneBreak-" + (variant + 1).ToString("00"), RecordedBreaks.Samples(variant), 44100);
        EnsureRoot();
        // Allow two bone sounds to overlap. Troop Culler can process several
        // deaths in one frame; a single voice would restart for that queued burst
        // repeatedly, sounding like sub-millisecond jitter rather than a pause.
        int voice = 0;
        // The first idle voice is used; if both are busy, voice 0 is restarted.
        for (int i = 0; i < breakVoices.Length; i++)
            if (!breakVoices[i] || !breakVoices[i].isPlaying) { voice = i; break; }
        if (!breakVoices[voice]) breakVoices[voice] = Voice("Bone break " + voice, true);
        var source = breakVoices[voice];
        source.transform.position = point; source.clip = breaks[variant]; source.pitch = 1f; source.volume = gain; source.Play();
        lastBreak = variant;
    }
    /// <summary>
    /// Voices are parented to root so Clear destroys them along with it. Spatial voices fade
    /// linearly from 0.5 to 10 units with no Doppler.
    /// </summary>
    AudioSource Voice(string name, bool spatial)
    {
        var holder = new GameObject(name); holder.transform.SetParent(root!.transform, false);
        var source = holder.AddComponent<AudioSource>();
        source.playOnAwake = false; source.loop = false; source.volume = 0; source.spatialBlend = spatial ? 1 : 0; source.dopplerLevel = 0; source.minDistance = .5f; source.maxDistance = 10f; source.rolloffMode = AudioRolloffMode.Linear;
        return source;
    }
    /// <summary>
    /// Builds a mono, non-streamed clip by copying the managed samples into an IL2CPP array. On
    /// failure the half-made clip is destroyed before throwing.
    /// </summary>
    static AudioClip Clip(string name, float[] data, int sampleRate = 24000)
    {
        var clip = AudioClip.Create(name, data.Length, 1, sampleRate, false);
        var native = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(data);
        if (!clip.SetData(native, 0))
        {
            Object.Destroy(clip);
            throw new System.InvalidOperationException("Unable to create BoneyCam audio clip");
        }
        return clip;
    }
    static AudioClip MakeTone()
    {
        // Two close high tones (2800/2837 Hz) that beat against each other.
        const int sampleRate = 24000;
        // One second of samples; both frequencies are whole numbers of hertz, so the buffer ends
        // on a full cycle and loops without a click, beating at 37 Hz.
        var data = new float[sampleRate];
        for (int i = 0; i < data.Length; i++)
        {
            double t = (double)i / sampleRate;
            data[i] = (float)(.65 * System.Math.Sin(System.Math.PI * 2 * 2800 * t) +
                              .15 * System.Math.Sin(System.Math.PI * 2 * 2837 * t));
        }
        return Clip("BoneyCam generated ringing", data);
    }
    static AudioClip MakeSplash(int variant)
    {
        // Recorded samples at 44.1 kHz; per-play pitch variation comes from the AudioSource.
        return Clip("BloodDrip-" + (variant + 1).ToString("00"), RecordedDrips.Samples(variant), 44100);
    }
    /// <summary>
    /// Destroys the root (with all its voices) and every cached clip and resets the envelope, so
    /// everything is rebuilt on next use. The Harmony patches stay installed.
    /// </summary>
    public void Clear()
    {
        RestoreVolume();
        if (root) Object.Destroy(root);
        root = null; ring = null; if (tone) Object.Destroy(tone); tone = null;
        for (int i = 0; i < impacts.Length; i++) impacts[i] = null;
        for (int i = 0; i < splashes.Length; i++) { if (splashes[i]) Object.Destroy(splashes[i]); splashes[i] = null; }
        lastVariant = -1;
        for (int i = 0; i < breakVoices.Length; i++) breakVoices[i] = null;
        if (breaks != null) for (int i = 0; i < breaks.Length; i++) if (breaks[i]) Object.Destroy(breaks[i]);
        breaks = null; lastBreak = -1; ringEnd = ringStrength = nextImpact = 0; lastBlast = -10f;
    }
}
