/*
 * Spawns blood droplets as particles of one shared world-space ParticleSystem that is created on
 * the first Emit able to find the URP Particle Lit shader and built again after its GameObject is
 * destroyed. Emit returns false when particle mode is off or the shader is missing. Tick drops a
 * destroyed system and mirrors the drips setting onto the renderer. SetEnabled switches mode and
 * clears particles already in flight.
 */
using UnityEngine;

namespace BoneyCam;

/// <summary>Particle blood: every droplet becomes one URP Particle Lit particle.</summary>
internal sealed class ParticleWounds(Mod mod) {
  private const int MaxParticles = 1_000_000;
  private ParticleSystem system;
  private ParticleSystemRenderer particleRenderer;
  private Material material;
  private Settings S => mod.S;

  internal bool Enabled { get; private set; } = true;

  /// <summary>
  /// Spare capacity is 1,000,000 minus the live particles, or the full cap before the system
  /// exists; for example, 250,000 live particles leave 750,000.
  /// </summary>
  internal int Available => MaxParticles - (system ? system.particleCount : 0);

  internal void SetEnabled(bool on) {
    Enabled = on;
    // Switching modes in either direction wipes the particles already emitted.
    Clear();
    mod.Log(on ? "Particle blood enabled (URP Particle Lit)." : "Legacy mesh blood enabled.");
  }

  internal bool Emit(Vector3 position, Color color, float? size, Vector3 velocity, bool sprayed) {
    if (!Enabled || !Ensure()) return false;
    system.Emit(new ParticleSystem.EmitParams {
      position = position, velocity = velocity, startColor = color,
      startSize = size ?? Settings.V(S.DropSize, 0.003f, 0.03f, 0.009f),
      startLifetime = Settings.V(S.Lifetime, 10f, 900f, 300f),
    }, 1);
    return true;
  }

  internal void Tick() {
    // Unity's bool test is false for a destroyed object. Nulling the field lets Ensure rebuild the
    // system on the next Emit, and returning early skips the renderer, which was destroyed with
    // it.
    if (!system) { system = null; return; }
    particleRenderer.enabled = S.Drips.Value;
  }

  internal void Clear() {
    if (system) system.Clear();
  }

  private bool Ensure() {
    if (system) return true;
    Shader shader = Shader.Find("Universal Render Pipeline/Particles/Lit");
    // Without the shader nothing is created, and the lookup repeats on each later Emit.
    if (!shader) return false;
    GameObject go = new("BoneyCam wound particles");
    system = go.AddComponent<ParticleSystem>();
    ParticleSystem.MainModule main = system.main;
    main.simulationSpace = ParticleSystemSimulationSpace.World;
    main.gravityModifier = 1f;
    main.maxParticles = MaxParticles;
    main.playOnAwake = false;
    ParticleSystem.EmissionModule emission = system.emission;
    // Emission is off, so particles come only from Emit calls.
    emission.enabled = false;
    // World collision with no bounce or lifetime loss: particles rest on static surfaces as stains.
    ParticleSystem.CollisionModule collision = system.collision;
    collision.enabled = true;
    collision.type = ParticleSystemCollisionType.World;
    collision.bounce = 0f;
    collision.dampen = 1f;
    collision.lifetimeLoss = 0f;
    particleRenderer = go.GetComponent<ParticleSystemRenderer>();
    // The material survives scene unloads; only the particle object is rebuilt.
    if (!material) material = new Material(shader) {
      name = "BoneyCam particle blood", hideFlags = HideFlags.DontUnloadUnusedAsset, enableInstancing = true,
    };
    particleRenderer.sharedMaterial = material;
    particleRenderer.enableGPUInstancing = true;
    particleRenderer.enabled = S.Drips.Value;
    // Started explicitly because playOnAwake is off.
    system.Play();
    return true;
  }
}
