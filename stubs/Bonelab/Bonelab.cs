// Stand-in for BONELAB's game classes (the Il2CppSLZ.* assemblies): rigs, avatars, health and damage,
// attacks and impact surfaces, puppets and muscles, AI, hands, props, projectiles and explosions.
// Methods the mod patches keep the parameter names it binds and are never inlined.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Data;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        public Animator animator => GetComponentInChildren<Animator>(true);
    }
}

namespace Il2CppSLZ.Data
{
    public class SurfaceData : UnityEngine.Object
    {
        public Color ParicleColorTint { get; set; } = Color.white;
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    [Flags] public enum AttackType { None = 0, Piercing = 1, Blunt = 2, Stabbing = 4, Cutting = 8, Electric = 16, Fire = 32, Ice = 64 }

    public class Attack : Il2CppObjectBase
    {
        public float damage;
        public AttackType attackType;
        public Vector3 origin, direction, normal;
        public Collider collider;
        public bool backFacing;
    }

    public class Barcode : Il2CppObjectBase
    {
        public string ID { get; set; }
    }

    public class SurfaceDataCard : Il2CppObjectBase
    {
        public Barcode Barcode { get; set; }
    }
}

namespace Il2CppSLZ.Marrow
{
    public class PhysicsRig : MonoBehaviour { public Transform m_head; }
    public class ControllerRig : MonoBehaviour { public Transform m_head; }
    public class BaseController : MonoBehaviour { }
    public class Grip : MonoBehaviour { }
    public class Gun : MonoBehaviour { }
    public class MarrowBody : MonoBehaviour { public Rigidbody _rigidbody => GetComponent<Rigidbody>(); }
    public class InteractableHost : MonoBehaviour { public Rigidbody Rb => GetComponent<Rigidbody>(); }
    public class Hand : MonoBehaviour { public Grip AttachedReceiver { get; set; } }

    public class Health : MonoBehaviour
    {
        public bool alive = true;
        public RigManager _rigManager;
    }

    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public ControllerRig controllerRig;
        public Il2CppSLZ.VRMK.Avatar avatar;
        public Health health;
        [MethodImpl(MethodImplOptions.NoInlining)] public void LateUpdate() { }
    }

    public class PlayerDamageReceiver : MonoBehaviour
    {
        public Health health;
        [MethodImpl(MethodImplOptions.NoInlining)] public void ReceiveAttack(Attack attack) { }
    }

    public class ImpactProperties : MonoBehaviour
    {
        // Each impact effect the game spawns, counted so a host can see whether it was skipped.
        public static int EffectsSpawned;
        public SurfaceDataCard SurfaceDataCard { get; set; }
        public SurfaceData surfaceData;
        [MethodImpl(MethodImplOptions.NoInlining)] public void ReceiveAttack(Attack attack) => EffectsSpawned++;
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public class Projectile : MonoBehaviour
    {
        public Attack _attack;

        // The hit's impact effect, then its damage to whatever owns the struck collider.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExecuteEventCallback()
        {
            var attack = _attack;
            var collider = attack?.collider;
            if (!collider) return;
            var impact = collider.GetComponent<ImpactProperties>();
            if (impact) impact.ReceiveAttack(attack);
            var receiver = collider.GetComponent<PlayerDamageReceiver>();
            if (receiver) { receiver.ReceiveAttack(attack); return; }
            var puppet = collider.GetComponentInParent<PuppetMaster>();
            if (!puppet) return;
            var body = collider.attachedRigidbody;
            int muscle = Array.FindIndex(puppet.muscles, m => m?.marrowBody && m.marrowBody._rigidbody == body);
            foreach (var behaviour in puppet.behaviours)
                if (behaviour is BehaviourBaseNav nav && nav.health != null) nav.health.TakeDamage(muscle, attack);
        }
    }
}

namespace Il2CppSLZ.Combat
{
    public class RigidbodyProjectile : MonoBehaviour
    {
        public float BlastRadius = 3f;
        [MethodImpl(MethodImplOptions.NoInlining)] public void BlowUp() { }
    }
}

namespace Il2CppSLZ.Bonelab
{
    public class SimpleExplosionForce : MonoBehaviour
    {
        public float radius = 4f, power = 500f;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnEnable() { }
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class Muscle : Il2CppObjectBase
    {
        public enum Group { Hips, Spine, Head, Arm, Hand, Leg, Foot, Tail, Prop }

        public class Props : Il2CppObjectBase
        {
            public float muscleWeight = 1f, pinWeight = 1f, mappingWeight = 1f;
            public bool mapPosition;
            public Group group;
            public int[] ignoredMuscleIndexs = Array.Empty<int>();
            public Props() { }
            public Props(float muscleWeight, float pinWeight, float mappingWeight, bool mapPosition, Group group)
            {
                this.muscleWeight = muscleWeight; this.pinWeight = pinWeight; this.mappingWeight = mappingWeight;
                this.mapPosition = mapPosition; this.group = group;
            }
        }

        public struct State
        {
            public float mappingWeightMlp, muscleWeightMlp, muscleDamperMlp, muscleDamperAdd, maxForceMlp;
            public static State Default => new() { mappingWeightMlp = 1f, muscleWeightMlp = 1f, muscleDamperMlp = 1f, maxForceMlp = 1f };
        }

        public Props props = new();
        public State state = State.Default;
        public MarrowBody marrowBody;
        public Transform target;
    }

    public class PuppetMaster : MonoBehaviour
    {
        public enum State { Alive, Dead, Frozen }
        public State activeState;
        public Muscle[] muscles = Array.Empty<Muscle>();
        public BehaviourBase[] behaviours = Array.Empty<BehaviourBase>();
        public Transform targetRoot;
        public Animator targetAnimator;
        public bool isAlive => activeState == State.Alive;
        /// <summary>
        /// Kill and Resurrect only switch activeState here, with none of the muscle and pin weight
        /// changes that PuppetMaster makes on a state change in the game.
        /// </summary>
        public void Kill() => activeState = State.Dead;
        public void Resurrect() => activeState = State.Alive;
    }

    public class BehaviourBase : MonoBehaviour
    {
        public PuppetMaster puppetMaster;
    }

    public class BehaviourBaseNav : BehaviourBase
    {
        public SubBehaviourHealth health;
        public void PuppetMasterKill() => puppetMaster?.Kill();
    }

    public class SubBehaviourHealth : Il2CppObjectBase
    {
        public BehaviourBaseNav behaviour;
        public bool isOrganic = true;
        public float cur_hp = 100f, max_hp = 100f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(int m, Attack attack)
        {
            cur_hp -= attack.damage;
            if (cur_hp <= 0f) Kill();
        }

        public void Kill()
        {
            cur_hp = 0f;
            behaviour?.PuppetMasterKill();
        }
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour
    {
        public PuppetMaster puppetMaster;
        public BehaviourBaseNav behaviour;
        public bool isDead;
        public void OnDeath() { isDead = true; puppetMaster?.Kill(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnPoolDeInitialize() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnResurrection()
        {
            isDead = false;
            puppetMaster?.Resurrect();
            if (behaviour?.health != null) behaviour.health.cur_hp = behaviour.health.max_hp;
        }
    }
}
