/*
 * Lets the player injure NPC ragdolls in three ways, and undoes the injuries later. The first is
 * to grip two joined bodies with both hands and strain the joint. The second is to twist the head
 * while the other hand holds the head, spine or hips. The third is to land a strong blunt hit on
 * an arm or leg. Each call to Tick first re-applies or drops existing injuries, then tracks neck
 * twists, then tracks the two-hand strain on a pending Candidate. Break frees the joint's angular
 * limits and zeroes the drives of the affected muscles, saving the originals in a BrokenLimb.
 * Restore writes them back when the NPC becomes invalid, the setting is turned off, Forget is
 * called or Clear is called.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
using BoneLib;
using HarmonyLib;
using MuscleGroup = Il2CppSLZ.Marrow.PuppetMasta.Muscle.Group;

namespace BoneyCam;

/// <summary>
/// Holds all injury state for the mod; nothing here is static except pure helpers, so one instance
/// owns every tracked NPC injury.
/// </summary>
internal sealed class BoneBreaking
{
    private readonly Mod mod;
    private Settings S => mod.S;
    /// <summary>
    /// Active injuries; TurnNeck, Discover and BluntHit each refuse new ones once this holds 32
    /// entries.
    /// </summary>
    private readonly List<BrokenLimb> broken = new();
    /// <summary>
    /// The two-hand break being strained right now; at most one exists, and it is reset whenever
    /// the grip changes.
    /// </summary>
    private Candidate? candidate;
    /// <summary>
    /// Twist tracking for the left hand holding the head while the right hand holds the same NPC;
    /// rightNeck mirrors it.
    /// </summary>
    private NeckTurn? leftNeck;
    private NeckTurn? rightNeck;
    /// <summary>
    /// Unscaled time before which Discover is not retried, limiting the joint search to once per
    /// 0.2 seconds.
    /// </summary>
    private float nextDiscovery;

    internal BoneBreaking(Mod owner) => mod = owner;

    /// <summary>
    /// Used to reject NaN or infinite rotations before any angle is measured from them.
    /// </summary>
    private static bool Finite(Quaternion q) => float.IsFinite(q.x) && float.IsFinite(q.y) && float.IsFinite(q.z) && float.IsFinite(q.w);
    private static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

    /// <summary>
    /// Matches common jaw names case-insensitively, else falls back to the humanoid Jaw bone, so a
    /// grip on the jaw is not treated as a grip on the head.
    /// </summary>
    private static bool IsLowerFaceBone(PuppetMaster owner, Transform bone)
    {
        if (bone == null) return false;

        var name = bone.name.ToLowerInvariant();
        if (name == "jaw" || name == "lowerjaw" || name == "lower_jaw" ||
            name.EndsWith(":jaw") || name.EndsWith("_jaw")) return true;

        var animator = owner.targetAnimator;
        return animator != null && animator.isHuman &&
               animator.GetBoneTransform(HumanBodyBones.Jaw) == bone;
    }

    /// <summary>
    /// Returns the rigidbody of the InteractableHost above whatever the hand is gripping, or null
    /// when the hand is missing or empty.
    /// </summary>
    private static Rigidbody? Held(Hand? hand)
    {
        if (hand == null || hand.AttachedReceiver == null) return null;
        var host = hand.AttachedReceiver.GetComponentInParent<InteractableHost>();
        return host == null ? null : host.Rb;
    }

    /// <summary>
    /// Excludes inactive objects, anything under a RigManager, and puppets with more than 128
    /// muscles.
    /// </summary>
    private static bool IsNpc(PuppetMaster? owner) =>
        owner != null && owner.gameObject.activeInHierarchy &&
        owner.GetComponentInParent<RigManager>() == null &&
        owner.muscles != null && owner.muscles.Length <= 128;

    /// <summary>
    /// Linear scan of the owner's muscles; null means the body is not one of this puppet's muscles.
    /// </summary>
    private static Il2CppSLZ.Marrow.PuppetMasta.Muscle? Find(PuppetMaster owner, Rigidbody body)
    {
        foreach (var muscle in owner.muscles)
            if (muscle?.marrowBody?._rigidbody == body) return muscle;
        return null;
    }

    /// <summary>
    /// Neck and spine injuries follow their settings; every other kind except None, including Limb,
    /// is always allowed.
    /// </summary>
    private bool Enabled(BoneInjury kind) => kind switch
    {
        BoneInjury.None => false,
        BoneInjury.Neck => S.NeckSnaps.Value,
        BoneInjury.Spine => S.SpineParalysis.Value,
        _ => true
    };

    /// <summary>
    /// Returns the health of the first BehaviourBaseNav behaviour that has one, or null if none
    /// does.
    /// </summary>
    private static Il2CppSLZ.Marrow.PuppetMasta.SubBehaviourHealth? Health(PuppetMaster owner)
    {
        if (owner.behaviours == null) return null;
        foreach (var behaviour in owner.behaviours)
        {
            if (behaviour == null) continue;
            var nav = behaviour.TryCast<BehaviourBaseNav>();
            if (nav != null && nav.health != null) return nav.health;
        }
        return null;
    }

    /// <summary>
    /// True when either body already belongs to a muscle limped by an earlier injury on this NPC,
    /// so limb breaks never stack on the same muscles.
    /// </summary>
    private bool Overlaps(PuppetMaster owner, Rigidbody upper, Rigidbody lower)
    {
        foreach (var limb in broken)
        {
            if (limb.Owner != owner) continue;
            foreach (var saved in limb.Muscles)
            {
                var body = saved.Muscle.marrowBody?._rigidbody;
                if (body == upper || body == lower) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Order matters: existing injuries are maintained first, then neck twists, then the two-hand
    /// strain candidate.
    /// </summary>
    internal void Tick()
    {
        // With the feature off or no player hands, every injury is undone rather than left frozen.
        if (!S.BreakableBones.Value || !Player.HandsExist || !Player.ControllersExist)
        {
            Clear();
            return;
        }

        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = broken.Count - 1; i >= 0; i--)
        {
            var b = broken[i];
            if (!IsNpc(b.Owner) || b.Joint == null || !Enabled(b.Kind))
            {
                Restore(b);
                broken.RemoveAt(i);
                continue;
            }
            // A neck death is re-checked 0.2 seconds after the snap; DeathHealth is nulled first
            // so this runs once, and the early return skips the rest of this call.
            if (b.Kind == BoneInjury.Neck && b.DeathHealth != null && Time.unscaledTime >= b.VerifyDeathAt)
            {
                var health = b.DeathHealth;
                b.DeathHealth = null;
                health.cur_hp = 0f;
                var nav = health.behaviour?.TryCast<BehaviourBaseNav>();
                if (b.Owner.isAlive && nav != null) nav.PuppetMasterKill();
                if (b.Owner != null && b.Owner.isAlive) b.Owner.Kill();
                if (b.DeathBrain != null && !b.DeathBrain.isDead) b.DeathBrain.OnDeath();
                mod.Log($"Neck death verified: hp={health.cur_hp}; puppet alive={b.Owner != null && b.Owner.isAlive}; brain dead={(b.DeathBrain != null ? b.DeathBrain.isDead.ToString() : "unavailable")}");
                return;
            }
            // Re-applies the limp settings on every call, not only at break time.
            foreach (var saved in b.Muscles) Disable(saved);
        }

        var left = Held(Player.LeftHand);
        var right = Held(Player.RightHand);
        // A neck twist is tried for both hand orders before the two-hand strain; a successful snap
        // ends the call.
        if (TurnNeck(left, right, ref leftNeck) || TurnNeck(right, left, ref rightNeck)) return;

        // Strain needs two different gripped bodies.
        if (left == null || right == null || left == right)
        {
            candidate = null;
            return;
        }

        // The candidate survives only while the same two bodies stay in the same hands; any other
        // grip starts a throttled search instead.
        if (candidate == null || candidate.Joint == null ||
            (candidate.LowerLeft ? left != candidate.LowerBody || right != candidate.UpperBody :
                                   right != candidate.LowerBody || left != candidate.UpperBody))
        {
            candidate = null;
            if (Time.unscaledTime < nextDiscovery) return;
            nextDiscovery = Time.unscaledTime + 0.2f;
            Discover(left, right);
            return;
        }

        var c = candidate;
        // Drops the candidate if the NPC became invalid, the kind was disabled, a body went
        // kinematic, or a non-limb target died.
        if (!IsNpc(c.Owner) || !Enabled(c.Kind) || c.LowerBody.isKinematic || c.UpperBody.isKinematic ||
            (c.Kind != BoneInjury.Limb && !c.Owner.isAlive))
        {
            candidate = null;
            return;
        }
        // Waits 0.35 seconds after discovery before strain starts accumulating.
        if (Time.unscaledTime < c.Warmup) return;

        // LowerLeft means the left controller holds the lower body, so the right one holds the
        // upper.
        var upperHand = c.LowerLeft ? Player.RightController : Player.LeftController;
        var lowerHand = c.LowerLeft ? Player.LeftController : Player.RightController;
        // Offsets were recorded at discovery so that at that moment actual equals pose; twisting
        // the controllers apart from the ragdoll's real pose grows the deviation.
        var actual = Quaternion.Inverse(upperHand.transform.rotation * c.UpperOffset) * (lowerHand.transform.rotation * c.LowerOffset);
        var pose = Quaternion.Inverse(c.UpperBody.rotation) * c.LowerBody.rotation;
        if (!Finite(actual) || !Finite(pose))
        {
            candidate = null;
            return;
        }

        // Deviation is in degrees between the rotation the hands ask for and the one the joint
        // actually has.
        var deviation = Quaternion.Angle(actual, pose);
        var reaction = c.Joint.currentTorque;
        var lever = Vector3.Distance(c.LowerBody.worldCenterOfMass, c.Joint.transform.TransformPoint(c.Joint.anchor));
        // Example: lighter body 2 kg, lever 0.3 m gives 2 × 9.81 × 0.3 × 6 ≈ 35.3; the lever is
        // clamped to 0.05–1 m and the result never drops below 2.
        var breakForce = Mathf.Max(2f,
            Mathf.Min(c.UpperBody.mass, c.LowerBody.mass) * 9.81f * Mathf.Clamp(lever, 0.05f, 1f) * 6f);
        // Torque that is not finite is passed as NaN.
        c.Strain = BoneStrainPolicy.Accumulate(
            c.Strain, Time.fixedDeltaTime, deviation,
            Finite(reaction) ? reaction.magnitude : float.NaN,
            Settings.V(S.BoneStrain, 15f, 90f, 35f), breakForce);
        // The neck path does not come through here; Discover never creates a Neck candidate.
        if (c.Strain >= Settings.V(S.BoneHold, 0.1f, 1f, 0.25f)) Break(c);
    }

    /// <summary>
    /// held must be a head muscle and other a head, spine or hips muscle of the same NPC; returns
    /// true only on the call that snaps the neck.
    /// </summary>
    private bool TurnNeck(Rigidbody? held, Rigidbody? other, ref NeckTurn? turn)
    {
        // Any failed precondition also clears the tracker, so a later grip starts fresh.
        if (!S.NeckSnaps.Value || held == null || other == null) { turn = null; return false; }
        var owner = held.GetComponentInParent<PuppetMaster>();
        if (!IsNpc(owner) || other.GetComponentInParent<PuppetMaster>() != owner) { turn = null; return false; }
        var heldMuscle = Find(owner!, other);
        var group = heldMuscle?.props?.group;
        if (group != MuscleGroup.Head && group != MuscleGroup.Spine && group != MuscleGroup.Hips) { turn = null; return false; }

        // Starts a new tracker when none exists or the hand now grips a different body.
        if (turn == null || turn.Injury.LowerBody != held)
        {
            turn = null;
            if (!IsNpc(owner) || !owner!.isAlive || broken.Count >= 32) return false;
            var target = Find(owner, held);
            if (target?.props == null || target.props.group != MuscleGroup.Head ||
                IsLowerFaceBone(owner, target.target)) return false;
            // The neck joint lives on the head body; its connected body becomes the Candidate's
            // UpperBody.
            var joint = held.GetComponent<ConfigurableJoint>();
            var lower = joint != null && joint.connectedBody != null ? joint.connectedBody : null;
            if (lower == null || held.isKinematic || lower.isKinematic) return false;
            var lowerMuscle = Find(owner, lower);
            if (lowerMuscle?.props == null ||
                BoneInjuryPolicy.Classify(lowerMuscle.props.group, target.props.group) != BoneInjury.Neck) return false;
            var health = Health(owner);
            if (health == null) return false;
            // One neck injury per NPC.
            foreach (var active in broken)
                if (active.Owner == owner && active.Kind == BoneInjury.Neck) return false;

            var animator = owner.targetAnimator;
            var chest = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Chest) : null;
            var head = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
            // Twist axis is chest-to-head on humanoids, else the target root's up, else the
            // connected body's up.
            var axis = chest != null && head != null ? (head.position - chest.position).normalized :
                (owner.targetRoot != null ? owner.targetRoot.up : lower.transform.up);
            // Rejects a zero axis, which normalizing two coincident bones would give.
            if (!Finite(axis) || axis.sqrMagnitude < 0.5f) return false;

            // Axis and Previous are stored in the connected body's frame, so turning the whole NPC
            // does not count as a twist.
            turn = new NeckTurn
            {
                Injury = new Candidate
                {
                    Owner = owner, Lower = target, Upper = lowerMuscle, LowerBody = held, UpperBody = lower,
                    Joint = joint, Health = health, Kind = BoneInjury.Neck
                },
                Axis = Quaternion.Inverse(lower.rotation) * axis,
                Previous = Quaternion.Inverse(lower.rotation) * held.rotation,
                ReadyAt = Time.unscaledTime + 0.1f
            };
            return false;
        }

        var c = turn.Injury;
        if (!IsNpc(c.Owner) || !c.Owner.isAlive || c.Joint == null || c.UpperBody == null ||
            c.LowerBody.isKinematic || c.UpperBody.isKinematic) { turn = null; return false; }
        // Head rotation relative to the connected body, and the change since the previous call.
        var rotation = Quaternion.Inverse(c.UpperBody.rotation) * held.rotation;
        var step = rotation * Quaternion.Inverse(turn.Previous);
        turn.Previous = rotation;
        if (!Finite(step))
        {
            turn.Travel = 0f;
            return false;
        }
        // Twist part of the step about the axis: for a 90° turn, signed = sin45 ≈ 0.707 and w ≈
        // 0.707, so 2·atan2 gives 90°; DeltaAngle wraps the result into −180..180.
        var signed = Vector3.Dot(new Vector3(step.x, step.y, step.z), turn.Axis);
        var stepAngle = Mathf.DeltaAngle(0f, 2f * Mathf.Atan2(signed, step.w) * Mathf.Rad2Deg);
        // For the first 0.1 seconds Previous keeps updating but no travel is counted.
        if (Time.unscaledTime < turn.ReadyAt)
        {
            turn.Travel = 0f;
            return false;
        }
        turn.Travel = NeckTurnPolicy.Accumulate(
            turn.Travel, stepAngle, Time.fixedDeltaTime,
            Settings.V(S.NeckSpeed, 90f, 720f, 240f));
        // Snaps once the accumulated signed travel reaches the NeckTurn setting in either
        // direction.
        if (Mathf.Abs(turn.Travel) < Settings.V(S.NeckTurn, 10f, 60f, 25f)) return false;

        // Cleared before Break so the tracker never outlives the injury.
        turn = null;
        Break(c);
        return true;
    }

    /// <summary>
    /// Both bodies must be muscles of one NPC joined directly; whichever body carries the joint
    /// pointing at the other is the lower one.
    /// </summary>
    private void Discover(Rigidbody left, Rigidbody right)
    {
        var owner = left.GetComponentInParent<PuppetMaster>();
        if (!IsNpc(owner) || right.GetComponentInParent<PuppetMaster>() != owner) return;
        var leftMuscle = Find(owner!, left);
        var rightMuscle = Find(owner!, right);
        if (leftMuscle?.props == null || rightMuscle?.props == null) return;

        var leftJoint = left.GetComponent<ConfigurableJoint>();
        var rightJoint = right.GetComponent<ConfigurableJoint>();
        // rightUpper is true when the left body's joint connects to the right body, making right
        // the upper side.
        var rightUpper = leftJoint != null && leftJoint.connectedBody == right;
        if (!rightUpper && !(rightJoint != null && rightJoint.connectedBody == left)) return;

        var joint = rightUpper ? leftJoint : rightJoint;
        var upper = rightUpper ? rightMuscle : leftMuscle;
        var lower = rightUpper ? leftMuscle : rightMuscle;
        var kind = BoneInjuryPolicy.Classify(upper!.props!.group, lower!.props!.group);
        if (kind == BoneInjury.Neck) return; // Neck requires the optional twisting gate.
        if (!Enabled(kind)) return;
        if (kind != BoneInjury.Limb && !owner!.isAlive) return;
        var health = kind == BoneInjury.Neck ? Health(owner!) : null;
        if (kind == BoneInjury.Neck && health == null) return;
        // Skips a joint already broken, and any new injury on an NPC whose spine is broken.
        foreach (var limb in broken)
            if (limb.Owner == owner && (limb.Joint == joint ||
                (limb.Kind == BoneInjury.Spine && kind != BoneInjury.Neck)))
                return;
        if (broken.Count >= 32) return;
        // A joint with all three angular motions already free has nothing left to break.
        if (joint.angularXMotion == ConfigurableJointMotion.Free &&
            joint.angularYMotion == ConfigurableJointMotion.Free &&
            joint.angularZMotion == ConfigurableJointMotion.Free) return;
        var upperBody = rightUpper ? right : left;
        var lowerBody = rightUpper ? left : right;
        if (kind == BoneInjury.Limb && Overlaps(owner!, upperBody, lowerBody)) return;
        // Offsets capture each controller-to-body rotation at this moment for the strain
        // comparison in Tick.
        candidate = new Candidate
        {
            Owner = owner, Upper = upper, Lower = lower,
            Joint = joint, Kind = kind, Health = health,
            UpperBody = upperBody, LowerBody = lowerBody,
            LowerLeft = rightUpper, Warmup = Time.unscaledTime + 0.35f,
            UpperOffset = Quaternion.Inverse((rightUpper ? Player.RightController : Player.LeftController).transform.rotation) * upperBody.rotation,
            LowerOffset = Quaternion.Inverse((rightUpper ? Player.LeftController : Player.RightController).transform.rotation) * lowerBody.rotation
        };
    }

    /// <summary>
    /// Follows connectedBody links up to 8 steps, stopping with false once the chain leaves this
    /// puppet's muscles.
    /// </summary>
    private static bool DescendsFrom(Il2CppSLZ.Marrow.PuppetMasta.Muscle? child, Rigidbody ancestor, PuppetMaster owner)
    {
        var body = child?.marrowBody?._rigidbody;
        for (int depth = 0; body != null && depth < 8; depth++)
        {
            if (body == ancestor) return true;
            var joint = body.GetComponent<ConfigurableJoint>();
            body = joint != null ? joint.connectedBody : null;
            if (body != null && Find(owner, body) == null) return false;
        }
        return false;
    }

    /// <summary>
    /// Only blunt attacks at or above the damage setting qualify, and only on arm or leg muscles.
    /// </summary>
    internal void BluntHit(SubBehaviourHealth? health, int muscleIndex, Attack? attack)
    {
        if (!S.BreakableBones.Value || !S.BluntBoneBreaks.Value || health == null || attack == null ||
            !BoneInjuryPolicy.BluntQualifies(
                attack.attackType == AttackType.Blunt, attack.damage, Settings.V(S.BoneBluntDamage, 5f, 200f, 25f)))
            return;
        var owner = health.behaviour?.puppetMaster;
        if (!IsNpc(owner) || broken.Count >= 32) return;

        Il2CppSLZ.Marrow.PuppetMasta.Muscle? muscle = null;
        if (attack.collider != null && attack.collider.attachedRigidbody != null)
            muscle = Find(owner!, attack.collider.attachedRigidbody);
        // The muscle index is used only when the attack has no collider at all.
        if (muscle == null && attack.collider == null &&
            muscleIndex >= 0 && muscleIndex < owner!.muscles.Length)
            muscle = owner.muscles[muscleIndex];
        if (muscle?.props == null) return;
        var group = muscle.props.group;
        if (group != MuscleGroup.Arm && group != MuscleGroup.Leg) return;
        var body = muscle.marrowBody?._rigidbody;
        if (body == null) return;
        var joint = body.GetComponent<ConfigurableJoint>();
        var parent = joint != null && joint.connectedBody != null ? Find(owner!, joint.connectedBody) : null;
        Il2CppSLZ.Marrow.PuppetMasta.Muscle? upper = null, lower = null;
        ConfigurableJoint? injuredJoint = null;
        // If the hit muscle's parent is in the same group, that parent joint breaks; otherwise the
        // first same-group child attached to the hit body breaks its joint instead.
        if (parent?.props != null && parent.props.group == group)
        {
            upper = parent;
            lower = muscle;
            injuredJoint = joint;
        }
        else
        {
            foreach (var child in owner!.muscles)
            {
                if (child?.props == null || child.props.group != group) continue;
                var childJoint = child.marrowBody?._rigidbody?.GetComponent<ConfigurableJoint>();
                if (childJoint == null || childJoint.connectedBody != body) continue;
                upper = muscle;
                lower = child;
                injuredJoint = childJoint;
                break;
            }
        }
        if (upper == null || lower == null || injuredJoint == null) return;
        var upperBody = upper.marrowBody?._rigidbody;
        var lowerBody = lower.marrowBody?._rigidbody;
        if (upperBody == null || lowerBody == null || upperBody.isKinematic || lowerBody.isKinematic) return;
        if (Overlaps(owner!, upperBody, lowerBody)) return;
        // Blunt breaks skip NPCs with a broken spine and joints already broken.
        foreach (var limb in broken)
            if (limb.Owner == owner && (limb.Kind == BoneInjury.Spine || limb.Joint == injuredJoint)) return;
        Break(new Candidate
        {
            Owner = owner, Upper = upper, Lower = lower, UpperBody = upperBody,
            LowerBody = lowerBody, Joint = injuredJoint, Kind = BoneInjury.Limb
        });
    }

    /// <summary>
    /// Neck and spine injuries first undo every earlier injury on this NPC.
    /// </summary>
    private void Break(Candidate c)
    {
        if (c.Kind != BoneInjury.Limb) ForgetBones(c.Owner);
        if (c.Kind == BoneInjury.Neck)
        {
            // Escalates from zeroing health to the nav kill to killing the puppet, stopping once
            // the puppet is dead.
            if (c.Health == null || !c.Owner.isAlive) return;
            c.Health.cur_hp = 0f;
            c.Health.Kill();
            if (IsNpc(c.Owner) && c.Owner.isAlive)
            {
                var nav = c.Health.behaviour?.TryCast<BehaviourBaseNav>();
                if (nav != null) nav.PuppetMasterKill();
                if (IsNpc(c.Owner) && c.Owner.isAlive) c.Owner.Kill();
            }
            mod.Log($"Neck snap death request: hp={c.Health.cur_hp}; puppet alive={c.Owner != null && c.Owner.isAlive}");
            // If the NPC is no longer valid or the joint is gone after the kill, nothing is
            // recorded.
            if (!IsNpc(c.Owner) || c.Joint == null) return;
        }
        // The joint's angular motions are saved so Restore can put them back.
        var limb = new BrokenLimb
        {
            Owner = c.Owner, Joint = c.Joint, Kind = c.Kind,
            X = c.Joint.angularXMotion, Y = c.Joint.angularYMotion, Z = c.Joint.angularZMotion
        };
        // A neck entry keeps what Tick needs for its delayed death check.
        if (c.Kind == BoneInjury.Neck)
        {
            limb.DeathHealth = c.Health;
            limb.VerifyDeathAt = Time.unscaledTime + 0.2f;
            var nav = c.Health!.behaviour?.TryCast<BehaviourBaseNav>();
            // The brain is searched in parents, then in children including inactive ones, and is
            // kept only if it drives this same puppet.
            var brain = nav != null ? nav.GetComponentInParent<AIBrain>() : null;
            if (brain == null && nav != null) brain = nav.GetComponentInChildren<AIBrain>(true);
            if (brain != null && brain.puppetMaster == c.Owner) limb.DeathBrain = brain;
        }
        broken.Add(limb);

        // Neck injuries limp no muscles; spine limps every muscle with a joint; limb limps
        // same-side arm/hand or leg/foot muscles hanging from the upper body, the upper muscle
        // included.
        foreach (var muscle in c.Owner.muscles)
        {
            if (c.Kind == BoneInjury.Neck) break;
            if (muscle?.props == null) continue;
            var group = muscle.props.group;
            bool upperIsArm = c.Upper.props.group == MuscleGroup.Arm;
            if (c.Kind == BoneInjury.Limb &&
                !(upperIsArm ? group is MuscleGroup.Arm or MuscleGroup.Hand
                             : group is MuscleGroup.Leg or MuscleGroup.Foot))
                continue;
            if (c.Kind == BoneInjury.Limb && !DescendsFrom(muscle, c.UpperBody, c.Owner)) continue;
            var muscleJoint = muscle.marrowBody?._rigidbody?.GetComponent<ConfigurableJoint>();
            if (muscleJoint == null) continue;
            var oldProps = muscle.props;
            // Replacement props keep the map position and group, and the ignored-index list is
            // copied across.
            var neverMove = new Il2CppSLZ.Marrow.PuppetMasta.Muscle.Props(
                1f, 0f, 0f, oldProps.mapPosition, oldProps.group);
            neverMove.ignoredMuscleIndexs = oldProps.ignoredMuscleIndexs;
            // Saves props, state and all six drives so Restore can put this muscle back exactly.
            var entry = new SavedMuscle
            {
                Muscle = muscle, Original = oldProps,
                Disabled = neverMove,
                State = muscle.state, Joint = muscleJoint,
                X = muscleJoint.xDrive, Y = muscleJoint.yDrive, Z = muscleJoint.zDrive,
                AngularX = muscleJoint.angularXDrive,
                AngularYZ = muscleJoint.angularYZDrive, Slerp = muscleJoint.slerpDrive
            };
            limb.Muscles.Add(entry);
            Disable(entry);
        }

        // Freeing the angular motions is what lets the joint flop.
        c.Joint.angularXMotion = c.Joint.angularYMotion = c.Joint.angularZMotion = ConfigurableJointMotion.Free;
        // World anchor position, used to place the break sound.
        var point = c.Joint.transform.TransformPoint(c.Joint.anchor);
        candidate = null;
        mod.Log($"NPC bone injury: {c.Kind}; {limb.Muscles.Count} muscles disabled.");
        mod.Sounds.BoneBreak(point);
    }

    /// <summary>
    /// Skipped once the joint is destroyed; the modified state is written back, and a default
    /// JointDrive has zero spring, damper and max force.
    /// </summary>
    private static void Disable(SavedMuscle saved)
    {
        if (saved.Joint == null) return;
        saved.Muscle.props = saved.Disabled;
        var state = saved.Muscle.state;
        state.mappingWeightMlp = 1f;
        state.muscleWeightMlp = 0f;
        state.muscleDamperMlp = 0f;
        state.muscleDamperAdd = 0f;
        state.maxForceMlp = 0f;
        saved.Muscle.state = state;
        var none = new JointDrive();
        saved.Joint.xDrive = none;
        saved.Joint.yDrive = none;
        saved.Joint.zDrive = none;
        saved.Joint.angularXDrive = none;
        saved.Joint.angularYZDrive = none;
        saved.Joint.slerpDrive = none;
    }

    /// <summary>
    /// Each muscle is restored in its own try block so one failure does not stop the others; the
    /// joint's angular limits are restored last.
    /// </summary>
    private static void Restore(BrokenLimb limb)
    {
        foreach (var saved in limb.Muscles)
        {
            if (saved.Joint == null) continue;
            try
            {
                saved.Muscle.props = saved.Original;
                var state = saved.Muscle.state;
                state.mappingWeightMlp = saved.State.mappingWeightMlp;
                state.muscleWeightMlp = saved.State.muscleWeightMlp;
                state.muscleDamperMlp = saved.State.muscleDamperMlp;
                state.muscleDamperAdd = saved.State.muscleDamperAdd;
                state.maxForceMlp = saved.State.maxForceMlp;
                saved.Muscle.state = state;
                saved.Joint.xDrive = saved.X;
                saved.Joint.yDrive = saved.Y;
                saved.Joint.zDrive = saved.Z;
                saved.Joint.angularXDrive = saved.AngularX;
                saved.Joint.angularYZDrive = saved.AngularYZ;
                saved.Joint.slerpDrive = saved.Slerp;
            }
            catch (Exception ex) { Mod.Instance?.Error(ex); }
        }
        if (limb.Joint != null)
        {
            limb.Joint.angularXMotion = limb.X;
            limb.Joint.angularYMotion = limb.Y;
            limb.Joint.angularZMotion = limb.Z;
        }
    }

    internal void Forget(PuppetMaster? owner) => ForgetBones(owner);

    /// <summary>
    /// Drops neck trackers and the candidate for this NPC, then undoes its injuries.
    /// </summary>
    private void ForgetBones(PuppetMaster? owner)
    {
        if (leftNeck?.Injury.Owner == owner) leftNeck = null;
        if (rightNeck?.Injury.Owner == owner) rightNeck = null;
        if (candidate?.Owner == owner) candidate = null;
        for (int i = broken.Count - 1; i >= 0; i--)
        {
            if (broken[i].Owner != owner) continue;
            Restore(broken[i]);
            broken.RemoveAt(i);
        }
    }

    /// <summary>
    /// Undoes every injury and forgets all tracking.
    /// </summary>
    internal void Clear()
    {
        leftNeck = rightNeck = null;
        candidate = null;
        for (int i = broken.Count - 1; i >= 0; i--) Restore(broken[i]);
        broken.Clear();
    }

    /// <summary>
    /// Original and limp settings for one muscle, plus its joint's six original drives.
    /// </summary>
    private sealed class SavedMuscle
    {
        internal Il2CppSLZ.Marrow.PuppetMasta.Muscle Muscle = null!;
        internal Il2CppSLZ.Marrow.PuppetMasta.Muscle.Props Original = null!;
        internal Il2CppSLZ.Marrow.PuppetMasta.Muscle.Props Disabled = null!;
        internal Il2CppSLZ.Marrow.PuppetMasta.Muscle.State State;
        internal ConfigurableJoint Joint = null!;
        internal JointDrive X, Y, Z, AngularX, AngularYZ, Slerp;
    }

    /// <summary>
    /// One injury: the joint whose original angular motions are in X, Y and Z, and the muscles
    /// limped with it.
    /// </summary>
    private sealed class BrokenLimb
    {
        internal PuppetMaster Owner = null!;
        internal ConfigurableJoint Joint = null!;
        internal ConfigurableJointMotion X, Y, Z;
        internal BoneInjury Kind;
        internal SubBehaviourHealth? DeathHealth;
        internal AIBrain? DeathBrain;
        internal float VerifyDeathAt;
        internal readonly List<SavedMuscle> Muscles = new();
    }

    /// <summary>
    /// A joint being tested for a break; Lower is the body whose joint connects to Upper.
    /// </summary>
    private sealed class Candidate
    {
        internal PuppetMaster Owner = null!;
        internal Il2CppSLZ.Marrow.PuppetMasta.Muscle Upper = null!;
        internal Il2CppSLZ.Marrow.PuppetMasta.Muscle Lower = null!;
        internal Rigidbody UpperBody = null!;
        internal Rigidbody LowerBody = null!;
        internal ConfigurableJoint Joint = null!;
        internal bool LowerLeft;
        internal Quaternion UpperOffset;
        internal Quaternion LowerOffset;
        internal float Warmup;
        internal float Strain;
        internal BoneInjury Kind;
        internal SubBehaviourHealth? Health;
    }

    /// <summary>
    /// Twist tracking for one grip: Previous is the last relative head rotation, and Travel is the
    /// accumulated signed degrees.
    /// </summary>
    private sealed class NeckTurn
    {
        internal Candidate Injury = null!;
        internal Quaternion Previous;
        internal Vector3 Axis;
        internal float Travel;
        internal float ReadyAt;
    }
}
