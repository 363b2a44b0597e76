// Stand-in for Unity's audio and particle system (UnityEngine). No sound is played and no particle is
// simulated: sources keep what they were told to play, and the particle system counts what it was given.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        /// <summary>
        /// The stream flag is ignored in this stub; the clip always keeps its samples in memory.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(Il2CppStructArray<float> values, int offsetSamples)
        {
            if (values == null || offsetSamples < 0 || offsetSamples * channels + values.Length > data.Length) return false;
            for (int i = 0; i < values.Length; i++) data[offsetSamples * channels + i] = values[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        float started;
        bool playing;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public int timesPlayed { get; private set; }
        // A clip plays for its length at this pitch, on the game's unscaled clock.
        public bool isPlaying => playing && clip && (loop || Time.unscaledTime - started <= clip.length / Math.Max(0.01f, Math.Abs(pitch)));
        public void Play() { playing = true; started = Time.unscaledTime; timesPlayed++; }
        public void Stop() => playing = false;
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionMode { Collision3D, Collision2D }

    public class ParticleSystem : Component
    {
        int count;

        internal override void OnAdded() => gameObject.AddComponent<ParticleSystemRenderer>();
        public int particleCount => count;
        /// <summary>
        /// Play does nothing in this stub, unlike Unity, which starts the system emitting and
        /// simulating.
        /// </summary>
        public void Play() { }
        public void Clear() => count = 0;
        /// <summary>
        /// Only the count changes here, capped at main.maxParticles, and emitParams is ignored;
        /// particles never expire, so the count drops only through Clear, whereas in Unity each
        /// emitted particle dies after its lifetime.
        /// </summary>
        public void Emit(EmitParams emitParams, int emitCount) => count = Math.Min(main.maxParticles, count + Math.Max(0, emitCount));
        // Classes rather than Unity's view structs: a copy the mod writes to still reaches this system.
        public MainModule main { get; } = new();
        public CollisionModule collision { get; } = new();
        public EmissionModule emission { get; } = new();

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color startColor { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
        }

        public class MainModule
        {
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public float gravityModifier { get; set; }
            public bool playOnAwake { get; set; } = true;
        }

        public class CollisionModule
        {
            public bool enabled { get; set; }
            public ParticleSystemCollisionType type { get; set; }
            public float bounce { get; set; } = 1f;
            public float dampen { get; set; }
            public float lifetimeLoss { get; set; }
        }

        public class EmissionModule
        {
            public bool enabled { get; set; } = true;
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public bool enableGPUInstancing { get; set; }
    }
}
