// Example host doing MelonLoader's and the game's part for BoneyCam; this file is the game's part: the level, rigs, NPC and the physics the mod reads.
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Data;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
using Group = Il2CppSLZ.Marrow.PuppetMasta.Muscle.Group;

namespace BoneyCam.Example;

/// <summary>
/// Builds the whole scene once in its constructor, then advances the hands, the held NPC part and
/// the local head each fixed step through Step; Program keeps one instance and reads its rigs,
/// parts and brain directly.
/// </summary>
sealed class Level
{
    /// <summary>
    /// Entry i is the command name for Parts[i] and muscle i, so the order must stay the same as
    /// Body's rows.
    /// </summary>
    public static readonly string[] PartNames = { "hips", "chest", "head", "upperarm", "forearm", "hand" };
    /// <summary>
    /// Each row gives the bone name, the position local to the NPC, the full box size, the muscle
    /// group and Parent, an index into this same array (-1 for the root). A parent must come before
    /// its child because the constructor reads Parts[parent] while it fills Parts in order; for
    /// example, Forearm's parent 3 is UpperArm.
    /// </summary>
    static readonly (string Bone, Vector3 Position, Vector3 Size, Group Group, int Parent)[] Body =
    {
        ("Hips", new(0, 1f, 0), new(0.3f, 0.2f, 0.2f), Group.Hips, -1),
        ("Chest", new(0, 1.3f, 0), new(0.34f, 0.4f, 0.22f), Group.Spine, 0),
        ("Head", new(0, 1.62f, 0), new(0.18f, 0.22f, 0.2f), Group.Head, 1),
        ("UpperArm", new(0.25f, 1.28f, 0), new(0.1f, 0.28f, 0.1f), Group.Arm, 1),
        ("Forearm", new(0.25f, 1f, 0), new(0.09f, 0.26f, 0.09f), Group.Arm, 3),
        ("Hand", new(0.25f, 0.8f, 0), new(0.08f, 0.12f, 0.04f), Group.Hand, 4),
    };
    /// <summary>
    /// Bone positions local to each rig's avatar, which MakeRig maps into the avatar's Animator.
    /// </summary>
    static readonly (HumanBodyBones Bone, Vector3 Position)[] Skeleton =
    {
        (HumanBodyBones.Hips, new(0, 1f, 0)), (HumanBodyBones.Spine, new(0, 1.15f, 0)), (HumanBodyBones.Chest, new(0, 1.3f, 0)),
        (HumanBodyBones.UpperChest, new(0, 1.4f, 0)), (HumanBodyBones.Neck, new(0, 1.5f, 0)), (HumanBodyBones.Head, new(0, 1.6f, 0)),
        (HumanBodyBones.LeftEye, new(-0.03f, 1.65f, 0.08f)), (HumanBodyBones.RightEye, new(0.03f, 1.65f, 0.08f)),
        (HumanBodyBones.LeftShoulder, new(-0.18f, 1.45f, 0)), (HumanBodyBones.RightShoulder, new(0.18f, 1.45f, 0)),
        (HumanBodyBones.LeftUpperArm, new(-0.25f, 1.42f, 0)), (HumanBodyBones.RightUpperArm, new(0.25f, 1.42f, 0)),
    };

    public readonly RigManager Local, Remote;
    public readonly PuppetMaster Puppet;
    public readonly AIBrain Brain;
    public readonly BehaviourBaseNav Nav;
    /// <summary>
    /// Filled in Body order, so Parts[i] belongs to Body[i], PartNames[i] and Puppet.muscles[i].
    /// </summary>
    public readonly BoxCollider[] Parts = new BoxCollider[Body.Length];
    /// <summary>
    /// Set by the grab command and copied onto the hands at the start of every Step; null leaves a
    /// hand empty.
    /// </summary>
    public Grip LeftGrip, RightGrip;
    /// <summary>
    /// Degrees each part has already been turned. The entry is kept after release, so grabbing the
    /// same part again starts from that angle.
    /// </summary>
    readonly Dictionary<Rigidbody, float> twisted = new();
    /// <summary>
    /// Body the right hand held in the previous step; a change resets follow.
    /// </summary>
    Rigidbody held;
    /// <summary>
    /// follow is the hand's angle on the held part's twist scale, twistRate is degrees per second,
    /// and twistLeft is the seconds of turning still to run.
    /// </summary>
    float follow, twistRate, twistLeft;

    public Level()
    {
        // The floor's top is at y = 0 (centre -0.5, height 1); the wall's centre at z = 3.45 with
        // depth 0.5 puts its near face at z = 3.2.
        Box("Floor", null, new(0, -0.5f, 0), new(20, 1, 20));
        Box("Ceiling", null, new(0, 3.5f, 0), new(20, 1, 20));
        Box("Wall", null, new(0, 1.5f, 3.45f), new(10, 3, 0.5f));
        var gun = Box("Gun", null, new(-1, 0.05f, 1), new(0.06f, 0.1f, 0.3f)).gameObject;
        gun.AddComponent<Rigidbody>();
        gun.AddComponent<Gun>();
        gun.AddComponent<InteractableHost>();
        // Stereo is switched off on the spectator camera.
        Child("Spectator Camera", null, new(0, 1.7f, -1)).AddComponent<Camera>().stereoEnabled = false;
        // Local stands at the origin facing +z; Remote stands at (1.5, 0, 1.5) and is turned 180
        // degrees to face back toward it.
        Local = MakeRig("Player", Vector3.zero, 0);
        Remote = MakeRig("Remote Player", new(1.5f, 0, 1.5f), 180);
        // The names looked up below are the ones MakeRig gives its hand and controller children,
        // so the two must match.
        Player.RigManager = Local;
        Player.Head = Local.physicsRig.m_head;
        Player.Avatar = Local.avatar;
        Player.LeftHand = Local.physicsRig.transform.Find("LeftHand").GetComponent<Hand>();
        Player.RightHand = Local.physicsRig.transform.Find("RightHand").GetComponent<Hand>();
        Player.LeftController = Local.controllerRig.transform.Find("LeftController").GetComponent<BaseController>();
        Player.RightController = Local.controllerRig.transform.Find("RightController").GetComponent<BaseController>();

        var npc = new GameObject("NPC");
        // The NPC stands 1.5 m in front of the local player and is turned to face it.
        npc.transform.SetPositionAndRotation(new(0, 0, 1.5f), Quaternion.Euler(0, 180, 0));
        Puppet = npc.AddComponent<PuppetMaster>();
        Brain = npc.AddComponent<AIBrain>();
        Nav = npc.AddComponent<BehaviourBaseNav>();
        // The health, brain, nav behaviour and puppet are each given references to the others
        // before any command can damage or revive the NPC.
        Nav.health = new SubBehaviourHealth { behaviour = Nav };
        Nav.puppetMaster = Brain.puppetMaster = Puppet;
        Brain.behaviour = Nav;
        Puppet.behaviours = new BehaviourBase[] { Nav };
        // The Target hierarchy holds one pose transform per bone, and each muscle aims at its
        // pose.
        var target = Child("Target", npc.transform, Vector3.zero);
        Puppet.targetRoot = target.transform;
        Puppet.targetAnimator = target.AddComponent<Animator>();
        var muscles = new Muscle[Body.Length];
        for (int i = 0; i < Body.Length; i++)
        {
            var (bone, position, size, group, parent) = Body[i];
            var part = Parts[i] = Box(bone, npc.transform, position, size);
            var go = part.gameObject;
            var body = go.AddComponent<Rigidbody>();
            // Rows 0 and 1 (hips and chest) weigh 2; every other part weighs 1.
            body.mass = i < 2 ? 2 : 1;
            go.AddComponent<InteractableHost>();
            go.AddComponent<Grip>();
            Bloody(go);
            // Only the root row (parent -1) gets no joint.
            if (parent >= 0)
            {
                var joint = go.AddComponent<ConfigurableJoint>();
                joint.connectedBody = Parts[parent].GetComponent<Rigidbody>();
                // The anchor sits at the top of the box, half its height above the centre; for the
                // forearm, 0.26 / 2 = 0.13.
                joint.anchor = new Vector3(0, size.y / 2, 0);
                // With all three axes Limited, Limit reports 30 degrees until the motions change,
                // and status prints them.
                joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Limited;
                var drive = new JointDrive { positionSpring = 1000, positionDamper = 50, maximumForce = 1e6f };
                joint.xDrive = joint.yDrive = joint.zDrive = joint.angularXDrive = joint.angularYZDrive = joint.slerpDrive = drive;
            }
            var bonePose = Child(bone, target.transform, position).transform;
            // A name becomes an animator bone only when it parses as a HumanBodyBones member that
            // comes no later than Head; other names get a pose and a muscle but no animator entry.
            if (Enum.TryParse(bone, out HumanBodyBones human) && human <= HumanBodyBones.Head) Puppet.targetAnimator.humanBones[human] = bonePose;
            // Muscle i uses part i, so the index Program.Hit passes to TakeDamage picks the same
            // part.
            muscles[i] = new Muscle { props = new Muscle.Props(1, 1, 1, false, group), marrowBody = go.AddComponent<MarrowBody>(), target = bonePose };
        }
        Puppet.muscles = muscles;
        // The eyes are not rows in Body, so their poses are added after the loop.
        Puppet.targetAnimator.humanBones[HumanBodyBones.LeftEye] = Child("LeftEye", target.transform, new(-0.03f, 1.67f, 0.08f)).transform;
        Puppet.targetAnimator.humanBones[HumanBodyBones.RightEye] = Child("RightEye", target.transform, new(0.03f, 1.67f, 0.08f)).transform;
    }

    /// <summary>
    /// With worldPositionStays false, local is relative to the parent; without a parent it is the
    /// world position.
    /// </summary>
    static GameObject Child(string name, Transform parent, Vector3 local)
    {
        var go = new GameObject(name);
        if (parent) go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        return go;
    }

    /// <summary>
    /// The collider is centred on the new object, and size is its full extent.
    /// </summary>
    static BoxCollider Box(string name, Transform parent, Vector3 local, Vector3 size)
    {
        var box = Child(name, parent, local).AddComponent<BoxCollider>();
        box.size = size;
        return box;
    }

    /// <summary>
    /// Gives the object ImpactProperties that name the blood surface card and a dark red particle
    /// tint. It is used on every NPC part and on each rig's chest.
    /// </summary>
    static void Bloody(GameObject go)
    {
        var impact = go.AddComponent<ImpactProperties>();
        impact.SurfaceDataCard = new SurfaceDataCard { Barcode = new Barcode { ID = "SLZ.Backlot.SurfaceDataCard.Blood" } };
        impact.surfaceData = new SurfaceData { name = "Blood Surface", ParicleColorTint = new Color(0.45f, 0.03f, 0.02f) };
    }

    /// <summary>
    /// Builds one player rig: a physics rig whose head is a box with a rigidbody, a controller rig
    /// with its own head, a chest box directly under the root, an avatar with a mapped skeleton,
    /// and a hand and controller on each side.
    /// </summary>
    static RigManager MakeRig(string name, Vector3 position, float yaw)
    {
        var root = new GameObject(name);
        root.transform.SetPositionAndRotation(position, Quaternion.Euler(0, yaw, 0));
        var rig = root.AddComponent<RigManager>();
        rig.health = root.AddComponent<Health>();
        rig.health._rigManager = rig;
        rig.physicsRig = Child("PhysicsRig", root.transform, Vector3.zero).AddComponent<PhysicsRig>();
        var head = Box("Head", rig.physicsRig.transform, new(0, 1.6f, 0), Vector3.one * 0.2f);
        head.gameObject.AddComponent<Rigidbody>();
        // The head and the chest damage receivers share the rig's one Health.
        head.gameObject.AddComponent<PlayerDamageReceiver>().health = rig.health;
        rig.physicsRig.m_head = head.transform;
        rig.controllerRig = Child("ControllerRig", root.transform, Vector3.zero).AddComponent<ControllerRig>();
        rig.controllerRig.m_head = Child("Head", rig.controllerRig.transform, new(0, 1.6f, 0)).transform;
        // The chest is a child of the root, not of the physics rig; Program finds it there by the
        // name "Chest".
        var chest = Box("Chest", root.transform, new(0, 1.3f, 0), new(0.35f, 0.45f, 0.25f));
        chest.gameObject.AddComponent<PlayerDamageReceiver>().health = rig.health;
        Bloody(chest.gameObject);
        rig.avatar = Child("Avatar", root.transform, Vector3.zero).AddComponent<Il2CppSLZ.VRMK.Avatar>();
        var animator = Child("Armature", rig.avatar.transform, Vector3.zero).AddComponent<Animator>();
        // Every bone is parented straight to the avatar, not to Armature; only the animator's map
        // links them.
        foreach (var (bone, local) in Skeleton) animator.humanBones[bone] = Child(bone.ToString(), rig.avatar.transform, local).transform;
        foreach (var side in new[] { "Left", "Right" })
        {
            // Left is at x = -0.25 and right at x = 0.25, both 1.1 m up and 0.3 m forward, and the
            // hand and the controller share that position.
            var local = new Vector3(side == "Left" ? -0.25f : 0.25f, 1.1f, 0.3f);
            Child(side + "Hand", rig.physicsRig.transform, local).AddComponent<Hand>();
            Child(side + "Controller", rig.controllerRig.transform, local).AddComponent<BaseController>();
        }
        return rig;
    }

    /// <summary>
    /// Only sets the rate and duration; the turning happens inside Step. For example, Twist(90, 2)
    /// gives 45 degrees per second for 2 s, which is 0.9 degrees per 0.02 s step, and negative
    /// degrees turn the other way.
    /// </summary>
    public void Twist(float degrees, float seconds)
    {
        twistRate = degrees / seconds;
        twistLeft = seconds;
    }

    // One fixed step of what the solver would do: hands hold their grips, the right hand turns and
    // drags its part up to the joint's limit, and the local head moves with its velocity unless a wall is in the way.
    public void Step(float dt)
    {
        MoveHead(dt);
        // The grips are reassigned every step, so a grab takes effect at the next fixed step.
        Player.LeftHand.AttachedReceiver = LeftGrip;
        Player.RightHand.AttachedReceiver = RightGrip;
        var body = RightGrip ? RightGrip.GetComponent<Rigidbody>() : null;
        // When the held body changes, follow restarts from that body's stored angle (0 if it was
        // never turned or nothing is held), so hand and part begin in step.
        if (body != held) { held = body; follow = body ? twisted.GetValueOrDefault(body) : 0; }
        var joint = body ? body.GetComponent<ConfigurableJoint>() : null;
        // The axis runs from the parent part to the held part, along the limb; without a joint or
        // a parent it is world up.
        var axis = joint && joint.connectedBody ? (body.position - joint.connectedBody.position).normalized : Vector3.up;
        // The last step is cut short by the time left: with twistLeft 0.01 and dt 0.02, it turns
        // half a step. The hand keeps turning even when nothing is held.
        float step = Math.Min(dt, twistLeft) * twistRate;
        twistLeft = Math.Max(0, twistLeft - dt);
        if (step != 0)
        {
            var turn = Quaternion.AngleAxis(step, axis);
            Player.RightHand.transform.rotation = turn * Player.RightHand.transform.rotation;
            Player.RightController.transform.rotation = turn * Player.RightController.transform.rotation;
            follow += step;
        }
        // Every joint's torque is cleared first, so at most the held part's joint reports torque
        // after this step.
        foreach (var part in Parts) if (part.GetComponent<ConfigurableJoint>() is { } j) j.currentTorque = Vector3.zero;
        if (!body) return;
        float limit = joint ? Limit(joint) : float.PositiveInfinity;
        // The part follows the hand only up to the limit. With limit 30 and follow 45, next is 30,
        // so the part stops while the hand goes on.
        float angle = twisted.GetValueOrDefault(body), next = Math.Clamp(follow, -limit, limit);
        // Angular velocity is set only while the part still moves, and it uses the commanded rate
        // rather than the clamped change.
        body.angularVelocity = next != angle ? axis * (twistRate * Mathf.Deg2Rad) : Vector3.zero;
        if (next != angle)
        {
            // The part turns about its joint anchor in world space, so it swings about its top end
            // and not its centre.
            var pivot = joint ? joint.transform.TransformPoint(joint.anchor) : body.position;
            var turn = Quaternion.AngleAxis(next - angle, axis);
            body.transform.SetPositionAndRotation(pivot + turn * (body.position - pivot), turn * body.rotation);
            twisted[body] = next;
        }
        // Torque is five times the degrees by which the hand has passed the limit: follow 45
        // against limit 30 gives 75 along the axis. An infinite limit always gives zero.
        if (joint) joint.currentTorque = axis * (Math.Max(0, Math.Abs(follow) - limit) * 5);
    }

    // Locked holds, Limited gives 30 degrees, a broken (all Free) joint lets the part turn with the hand.
    static float Limit(ConfigurableJoint j)
    {
        var motions = new[] { j.angularXMotion, j.angularYMotion, j.angularZMotion };
        // A mix without Limited that is not all Free, such as Locked with Free, also gives 0.
        return motions.All(m => m == ConfigurableJointMotion.Free) ? float.PositiveInfinity : motions.Contains(ConfigurableJointMotion.Limited) ? 30 : 0;
    }

    /// <summary>
    /// Moves the head rigidbody by hand, by velocity times dt, and only when the path is clear.
    /// </summary>
    void MoveHead(float dt)
    {
        var head = Local.physicsRig.m_head.GetComponent<Rigidbody>();
        var move = head.velocity * dt;
        // A head at rest skips the ray cast.
        if (move.sqrMagnitude == 0) return;
        // The ray reaches 0.1 m past the move, so at 5 m/s it reaches 0.2 m. Hits on the local
        // rig's own colliders are skipped; any other hit cancels the whole move, so the head does
        // not advance up to the contact point either.
        foreach (var hit in Physics.RaycastAll(head.position, move, move.magnitude + 0.1f))
            if (hit.collider.GetComponentInParent<RigManager>() != Local) return;
        head.position += move;
    }
}
