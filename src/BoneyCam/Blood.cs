/*
 * Turns weapon hits into blood on characters and surfaces. PlayerHit, Hit and CheckNoseImpact
 * register Wounds tied to a body transform. TickBlood emits droplets from each live wound, more
 * slowly as the wound nears its end, and moves each droplet under gravity with substepped raycasts
 * until it lands. A landing calls Deposit, which either feeds an existing pool on the same surface
 * plane or creates a new stain quad on a free depth layer, and SurfaceTrail may scatter small
 * marks around it. Stains are kept in surface-local coordinates and re-posed every frame, while
 * growth, drying colour, gloss and expiry run in a throttled pass. Clear drops all live state, and
 * Dispose also destroys the materials, textures and meshes built lazily on first use.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BoneyCam;

/// <summary>
/// All state lives in this instance, and every option is read through mod.S at the moment of use,
/// so a changed setting takes effect on the next call without rebuilding anything.
/// </summary>
internal sealed class Blood(Mod mod) {
  // ── Wounds: sustained drips from hit NPCs ──────────────────────────
  private readonly List<Wound> wounds = [];

  /// <summary>
  /// One drip source. Anchor.TransformPoint(Local) gives the world emission point, End is when
  /// emission stops, Next is the next emission time, and LastHit limits how often a repeat hit may
  /// push End back. NPC wounds set Owner, while player wounds set PlayerOwner, PlayerHealth and
  /// AvatarId instead, and WoundValid checks whichever pair is set.
  /// </summary>
  private sealed class Wound {
    /// <summary>
    /// Nose marks a player nosebleed and BluntNose an NPC nosebleed; both are dropped as soon as
    /// nosebleeds are switched off, and both keep dripping even when DeadOnly is on.
    /// </summary>
    public bool Nose, BluntNose;
    public Color Color;
    public PuppetMaster Owner;
    public RigManager PlayerOwner;
    public Health PlayerHealth;
    /// <summary>
    /// Instance id of the avatar at creation; if the rig later carries a different avatar,
    /// WoundValid discards the wound.
    /// </summary>
    public int AvatarId;
    /// <summary>
    /// Death state seen on the previous validation; a wound whose owner goes from dead back to
    /// alive is discarded so it does not carry over past a revival.
    /// </summary>
    public bool WasDead;
    public Transform Anchor;
    public Rigidbody Body;
    public Vector3 Local;
    public float End, Next, LastHit;
  }

  /// <summary>
  /// Gloss values last baked into masTextures; Mas compares the current settings against them to
  /// decide whether every step texture must be rewritten.
  /// </summary>
  private float lastWet = -1f, lastDry = -1f;

  // ── Drops: physical droplets, still shared ─────────────────────────
  private readonly List<Drop> drops = [];
  /// <summary>
  /// Deactivated droplet objects kept for reuse by Emit, so a steady drip does not create and
  /// destroy a sphere per drop.
  /// </summary>
  private readonly Stack<Drop> spareDrops = new();
  /// <summary>
  /// One property block shared by all droplets; Emit sets the colour and applies it to the renderer
  /// straight away, so the next droplet can overwrite it.
  /// </summary>
  private readonly MaterialPropertyBlock dropBlock = new();

  /// <summary>
  /// A droplet simulated here rather than by the particle system: TickBlood adds gravity to
  /// Velocity, advances Position and retires it on impact or once Age passes five seconds.
  /// </summary>
  private sealed class Drop {
    public Color Color;
    public Renderer Renderer;
    public GameObject Go;
    public Vector3 Position, Velocity;
    public float Age;
  }

  // ── Pools: stains on surfaces, local only ──────────────────────────
  private readonly List<Stain> stains = [];
  /// <summary>
  /// Counts of stains with TrailMark false and true, kept in step by Deposit and RemoveStain, so
  /// TrimStains can enforce the two limits separately without scanning the list.
  /// </summary>
  private int mainStainCount, splashStainCount;

  /// <summary>
  /// A mark on a collider, stored in that collider's local space so it follows moving geometry.
  /// Area is the blood fed into it, Radius grows toward a cap derived from Area, ReservedRadius is
  /// the most it may occupy and is used for overlap tests, Last is the last feed time that expiry
  /// counts from, and Layer selects a depth offset so overlapping quads do not shimmer.
  /// </summary>
  private sealed class Stain {
    /// <summary>
    /// Set only on trail marks: the pool they were scattered from, whose growth drives TrailReveal.
    /// </summary>
    public Stain TrailSource;
    public float TrailReveal;
    public Color Color;
    public GameObject Go;
    public Collider Surface;
    public Vector3 LocalPoint, LocalNormal, LocalTangent;
    public int Layer, Shape;
    public bool TrailMark, SmallSurface;
    /// <summary>
    /// CeilingEnd and NextCeilingDrip bound the window and pacing of drips released from a
    /// downward-facing stain.
    /// </summary>
    public float ReservedRadius, Area, Radius, Last, CeilingEnd, NextCeilingDrip, Created;
    public Renderer Renderer;
    /// <summary>
    /// Each stain owns its block, because colour, alpha and gloss differ per stain and are
    /// re-applied on every stain pass.
    /// </summary>
    public readonly MaterialPropertyBlock Block = new();
  }

  /// <summary>
  /// material is the unlit transparent base built by Resources; wetMaterial is the optional lit
  /// variant that SurfaceMaterial builds at most once while it stays alive.
  /// </summary>
  private Material material, wetMaterial;
  /// <summary>
  /// Stops SurfaceMaterial from searching for the lit shader on every stain pass after one attempt;
  /// Clear resets it only while no wet material exists.
  /// </summary>
  private bool triedWetShader;
  /// <summary>
  /// Eight shape variants each: 64-sided outlines for pools and 8-sided outlines for trail marks,
  /// indexed by Stain.Shape.
  /// </summary>
  private Mesh[] stainMeshes, splashMeshes;
  /// <summary>
  /// Sixteen 1x1 gloss textures, one per dryness step, chosen by Mas.
  /// </summary>
  private Texture2D[] masTextures;
  private Texture2D texture;
  /// <summary>
  /// Number of registered hits; only used to limit logging to the first few.
  /// </summary>
  private int received;
  /// <summary>
  /// nextSpray spaces out new exit-spray bursts globally; nextStainUpdate and lastStainUpdate drive
  /// the throttled stain pass and its real elapsed time.
  /// </summary>
  private float nextSpray, nextStainUpdate, lastStainUpdate;
  /// <summary>
  /// trailQueries and trailMarks are per-tick budgets for SurfaceTrail that TickBlood resets each
  /// tick; sprayReports caps SprayNote logging at sixteen lines for the life of this object.
  /// </summary>
  private int sprayReports, trailQueries, trailMarks;
  /// <summary>
  /// Current exit-spray burst per character, keyed by the NPC's or player rig's instance id.
  /// </summary>
  private readonly Dictionary<int, ExitSprayBurst> sprayTimes = [];
  /// <summary>
  /// Shared hit buffer for droplet sweeps and exit-spray obstruction checks; with 32 slots a full
  /// result may have lost hits, which TryExitSpray treats as inconclusive.
  /// </summary>
  private readonly Il2CppStructArray<RaycastHit> rayHits = new(32);
  private readonly Il2CppStructArray<RaycastHit> noseHits = new(8);
  /// <summary>
  /// Head transform and its position and velocity on the previous CheckNoseImpact call; a different
  /// head restarts tracking.
  /// </summary>
  private Transform noseTrackedHead;
  private Vector3 noseLastPosition;
  private Vector3 noseLastVelocity;
  /// <summary>
  /// Time before which CheckNoseImpact ignores strikes.
  /// </summary>
  private float noseCooldown;
  /// <summary>
  /// Token pool for surface trails that refills at 24 per second up to 40, so frequent splashes are
  /// rate-limited across ticks as well as within one.
  /// </summary>
  private float trailCredit = 40f;
  /// <summary>
  /// Time of the last nosebleed roll per character instance id, so rapid repeat hits cannot re-roll
  /// the chance.
  /// </summary>
  private readonly Dictionary<int, float> noseRollTimes = [];
  private Settings S => mod.S;

  /// <summary>Detects blunt strikes to the local player's nose without requiring melee damage records.</summary>
  internal void CheckNoseImpact() {
    // Intended to run once per physics step: the fallback velocity divides the head's displacement
    // by Time.fixedDeltaTime, so calling it at another rate scales that estimate.
    RigManager rig = BoneLib.Player.RigManager;
    Transform head = rig && rig.physicsRig ? rig.physicsRig.m_head : null;
    // Any failed precondition clears the tracked head, so the next valid call only records a new
    // baseline instead of comparing against stale data.
    if (!S.Enabled.Value || !S.PlayerBleeding.Value || !S.Nosebleeds.Value || !head ||
        !rig.avatar || !rig.health || !rig.health.alive) {
      noseTrackedHead = null;
      noseLastVelocity = Vector3.zero;
      return;
    }
    Vector3 position = head.position;
    // A new or changed head has no previous position yet, so this call only stores the baseline.
    if (head != noseTrackedHead) {
      noseTrackedHead = head;
      noseLastPosition = position;
      noseLastVelocity = Vector3.zero;
      return;
    }
    Vector3 frameDelta = position - noseLastPosition;
    noseLastPosition = position;
    // The rigidbody's point velocity is preferred; only a head without a rigidbody uses the
    // displacement estimate.
    Rigidbody body = head.GetComponentInParent<Rigidbody>();
    Vector3 velocity = body
        ? body.GetPointVelocity(position)
        : frameDelta / Mathf.Max(0.001f, Time.fixedDeltaTime);
    // Taking the larger of this and the previous velocity still catches a blow when the collision
    // has already slowed the head during this step.
    Vector3 strikeVelocity = velocity.sqrMagnitude >= noseLastVelocity.sqrMagnitude
        ? velocity
        : noseLastVelocity;
    noseLastVelocity = velocity;
    // Rejects movement over 1 m per call or faster than 20 m/s (400 is 20 squared) as a teleport
    // or snap rather than an impact.
    bool plausibleTeleport = frameDelta.sqrMagnitude <= 1f && strikeVelocity.sqrMagnitude <= 400f;
    if (!Finite(position) || !Finite(strikeVelocity) || !plausibleTeleport ||
        Time.time < noseCooldown) return;
    float speed = Settings.V(S.NoseSpeed, 0.5f, 10f, 2.5f);
    // Both sides are squared; a threshold of 2.5 m/s compares the squared speed against 6.25.
    if (strikeVelocity.sqrMagnitude < speed * speed) return;
    Vector3 direction = strikeVelocity.normalized;
    Transform playerHead = BoneLib.Player.Head;
    // The head must be moving mostly where the view faces: a dot of 0.4 allows roughly 66 degrees
    // off forward.
    if (!playerHead || Vector3.Dot(playerHead.forward, direction) < 0.4f) return;
    // Probes only 18 cm ahead of the head along the motion.
    int count = Physics.RaycastNonAlloc(position, direction, noseHits, 0.18f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
    bool hit = false;
    for (int i = 0; i < count; i++) {
      RaycastHit sample = noseHits[i];
      Collider c = sample.collider;
      // Only static world geometry counts: any collider under a rig or puppet, or attached to a
      // rigidbody, is skipped.
      if (!c || c.GetComponentInParent<RigManager>() || c.GetComponentInParent<PuppetMaster>() || c.attachedRigidbody) continue;
      // Floors and ceilings (normal more than half vertical) are ignored, so only wall-like faces
      // count.
      if (Mathf.Abs(sample.normal.y) > 0.5f) continue;
      // The speed into the surface must itself reach the threshold; 3 m/s at 45 degrees into a
      // wall gives about 2.12 m/s and fails a 2.5 m/s threshold.
      if (-Vector3.Dot(strikeVelocity, sample.normal) < speed) continue;
      hit = true;
      break;
    }
    if (!hit) return;
    Animator animator = rig.avatar.animator;
    Transform nose = animator && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Head) : head;
    if (!nose) nose = head;
    Vector3 forward = playerHead.forward;
    // Drip point sits 9 cm in front of and 2.5 cm below the head bone, oriented by the view rather
    // than the bone.
    Vector3 point = nose.position + forward * 0.09f - playerHead.up * 0.025f;
    while (wounds.Count >= Mathf.Clamp(S.Wounds.Value, 4, 64)) wounds.RemoveAt(0);
    // The loop above evicts from index 0, the oldest wound, until there is room under the wound
    // limit clamped to 4 to 64; every wound creator does the same.
    wounds.Add(new Wound { Nose = true, PlayerOwner = rig, PlayerHealth = rig.health,
      AvatarId = rig.avatar.GetInstanceID(), Anchor = nose, Body = body,
      Color = CustomColor(), Local = nose.InverseTransformPoint(point),
      End = Time.time + Settings.V(S.NoseDuration, 1f, 30f, 8f),
      Next = Time.time, LastHit = Time.time });
    // After a local nosebleed, further strikes are ignored for five seconds.
    noseCooldown = Time.time + 5f;
  }

  /// <summary>
  /// Returning false makes TickBlood delete the wound. Player wounds need live health, bleeding
  /// still enabled and the same avatar; NPC wounds only need their PuppetMaster to still exist.
  /// </summary>
  private bool WoundValid(Wound wound) {
    if (wound.BluntNose && !S.Nosebleeds.Value) return false;
    if (wound.Nose && !S.Nosebleeds.Value) return false;
    if (wound.PlayerOwner) {
      RigManager rig = wound.PlayerOwner;
      if (!S.PlayerBleeding.Value || !wound.PlayerHealth || !rig.avatar ||
          rig.avatar.GetInstanceID() != wound.AvatarId) return false;
      bool dead = !wound.PlayerHealth.alive;
      // A wound first seen on a dead player ends once that player is alive again; one on a living
      // player keeps bleeding after death.
      if (wound.WasDead && !dead) return false;
      wound.WasDead = dead;
      return true;
    }
    return wound.Owner;
  }

  /// <summary>Handles the native callback for damage dealt to a player.</summary>
  internal void PlayerHit(PlayerDamageReceiver receiver, Attack attack) {
    // Only piercing hits, cuts and stabs when Melee is on, and blunt hits when nosebleeds are on
    // go further; blunt hits on the local rig produce nothing here, since its nose is checked by
    // CheckNoseImpact.
    if (!S.Enabled.Value || !S.PlayerBleeding.Value || !receiver || attack == null ||
        attack.damage <= 0 || !Finite(attack.origin)) return;
    AttackType type = attack.attackType;
    bool nose = S.Nosebleeds.Value && type == AttackType.Blunt;
    if (type != AttackType.Piercing && !(S.Melee.Value && (type == AttackType.Cutting || type == AttackType.Stabbing)) && !nose) return;
    Health health = receiver.health;
    RigManager rig = health ? health._rigManager : null;
    if (!rig) rig = receiver.GetComponentInParent<RigManager>();
    if (!rig || !health || !rig.avatar) return;
    ProjectileHook.Shot shot = ProjectileHook.Match(attack);
    // Collider choice falls through the matched projectile's collider, the attack's collider, then
    // the receiver's own collider, and only a collider under the same rig is accepted.
    Collider collider = shot != null && shot.Collider ? shot.Collider : attack.collider;
    if (!collider || collider.GetComponentInParent<RigManager>() != rig) collider = receiver.GetComponent<Collider>();
    if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy || collider.GetComponentInParent<RigManager>() != rig) return;
    Rigidbody body = collider.attachedRigidbody;
    Transform zone = collider.transform;
    // The wound sits on the collider surface at the point nearest to the attack origin.
    Vector3 point = collider.ClosestPoint(attack.origin);
    if (!Finite(point)) return;
    Color color = CustomColor();
    ImpactProperties surface = collider.GetComponent<ImpactProperties>();
    if (surface) {
      string barcode = surface.SurfaceDataCard?.Barcode?.ID;
      // The colour changes only when the palette recognises the surface as blood or hydraulic, and
      // hydraulic surfaces skip the particle-tint normalisation.
      if (BloodPalette.IsBloodSurface(barcode) || BloodPalette.IsHydraulic(barcode)) {
        color = BloodPalette.Fallback(barcode, color);
        if (!BloodPalette.IsHydraulic(barcode) && surface.surfaceData)
          color = BloodPalette.Normalize(surface.surfaceData.ParicleColorTint, color);
      }
    }
    if (nose) {
      if (rig != BoneLib.Player.RigManager) TryPlayerNosebleed(rig, collider, point, color, Time.time);
      return;
    }
    received++;
    float now = Time.time;
    // Player exit spray needs a matched projectile; passing the rig makes obstruction checks
    // ignore the player's own colliders.
    if (S.ExitSpray.Value && type == AttackType.Piercing && shot != null)
      TryExitSpray(null, collider, point, attack, color, rig);
    // A hit within 6 cm (0.0036 is 0.06 squared) of an existing wound on the same zone extends
    // that wound instead of adding one, and extensions closer than 80 ms apart leave End
    // unchanged.
    foreach (Wound w in wounds)
      if (w.PlayerOwner == rig && w.Anchor == zone && (zone.TransformPoint(w.Local) - point).sqrMagnitude < 0.0036f) {
        if (now - w.LastHit > 0.08f) { w.End = now + Settings.V(S.Duration, 2f, 120f, 15f); w.LastHit = now; }
        return;
      }
    while (wounds.Count >= Mathf.Clamp(S.Wounds.Value, 4, 64)) wounds.RemoveAt(0);
    // The first drip is delayed by 120 ms, and WasDead records the state at the hit so WoundValid
    // can detect a revival.
    wounds.Add(new Wound { PlayerOwner = rig, PlayerHealth = health,
      AvatarId = rig.avatar.GetInstanceID(), WasDead = !health.alive, Anchor = zone, Body = body,
      Color = color, Local = zone.InverseTransformPoint(point),
      End = now + Settings.V(S.Duration, 2f, 120f, 15f),
      Next = now + 0.12f, LastHit = now });
    if (received <= 8) mod.Log($"Player wound on {zone.name}");
  }

  /// <summary>
  /// Receives hits on puppet health. A puppet under a RigManager is a player body and can only
  /// start a nosebleed on a non-local rig here; every other hit follows the NPC wound path.
  /// </summary>
  internal void Hit(SubBehaviourHealth health, int muscleIndex, Attack attack) {
    if (!S.Enabled.Value || health == null || attack == null || attack.damage <= 0) return;
    AttackType type = attack.attackType;
    bool nose = S.Nosebleeds.Value && type == AttackType.Blunt;
    PuppetMaster puppet = health.behaviour?.puppetMaster;
    RigManager rigNet = puppet ? puppet.GetComponentInParent<RigManager>() : null;
    if (rigNet) {
      if (nose && S.PlayerBleeding.Value && rigNet != BoneLib.Player.RigManager &&
          rigNet.avatar && rigNet.health && rigNet.health.alive) {
        ProjectileHook.Shot playerShot = ProjectileHook.Match(attack);
        Collider noseCollider = playerShot != null && playerShot.Collider ? playerShot.Collider : attack.collider;
        // When the attack's collider is not under this rig, the collider is resolved from the
        // muscle index and hit origin instead.
        if (!noseCollider || noseCollider.GetComponentInParent<RigManager>() != rigNet)
          noseCollider = ResolvePlayerCollider(rigNet, puppet, muscleIndex, attack.origin);
        if (noseCollider && noseCollider.GetComponentInParent<RigManager>() == rigNet) {
          Vector3 nosePoint = noseCollider.ClosestPoint(attack.origin);
          if (Finite(nosePoint)) TryPlayerNosebleed(rigNet, noseCollider, nosePoint, CustomColor(), Time.time);
        }
      }
      return;
    }
    // Inorganic puppets never bleed.
    if (!health.isOrganic) return;
    // Same weapon filter as PlayerHit, except that blunt hits continue here to the NPC nosebleed
    // check.
    if (!nose && !(type == AttackType.Piercing
                   || (S.Melee.Value && (type == AttackType.Cutting || type == AttackType.Stabbing)))) return;
    ProjectileHook.Shot shot = ProjectileHook.Match(attack);
    Collider collider = shot != null && shot.Collider ? shot.Collider : attack.collider;
    if (!puppet || puppet.muscles == null || !Finite(attack.origin)) return;
    // Without an attack collider, the nearest collider of the hit muscle, or of any muscle within
    // 25 cm, is used.
    if (!collider) collider = ResolveNetworkCollider(puppet, muscleIndex, attack.origin);
    if (!collider || !collider.gameObject.activeInHierarchy) return;
    Transform zone = null;
    Rigidbody body = null;
    Muscle muscle = null;
    if (puppet.muscles == null) return;
    Rigidbody colliderBody = collider.attachedRigidbody;
    if (!colliderBody) return;
    // The collider's rigidbody is matched against each muscle's body to find the muscle; a
    // collider outside this puppet's muscles ends the hit.
    foreach (Muscle item in puppet.muscles) {
      Rigidbody candidate = item?.marrowBody?._rigidbody;
      if (candidate && colliderBody == candidate) {
        zone = candidate.transform;
        body = candidate;
        muscle = item;
        break;
      }
    }
    if (!zone) return;
    // The surface lookup tries the collider, then the muscle body, then any parent.
    ImpactProperties surface = collider.GetComponent<ImpactProperties>();
    if (!surface) surface = zone.GetComponent<ImpactProperties>();
    if (!surface) surface = collider.GetComponentInParent<ImpactProperties>();
    Color color = CustomColor();
    if (surface) {
      string barcode = surface.SurfaceDataCard?.Barcode?.ID;
      // Unlike PlayerHit, the palette fallback is applied for any barcode, including a missing
      // one.
      color = BloodPalette.Fallback(barcode, color);
      if (!BloodPalette.IsHydraulic(barcode) && surface.surfaceData)
        color = BloodPalette.Normalize(surface.surfaceData.ParicleColorTint, color);
      if (received < 8) mod.Log($"NPC blood surface={barcode}");
    }
    received++;
    Vector3 point = collider.ClosestPoint(attack.origin);
    if (!Finite(point)) return;
    float now = Time.time;
    // Blunt hits never create ordinary wounds; they only try for a nosebleed.
    if (nose) { TryBluntNose(puppet, muscle, collider, body, point, color, now); return; }
    if (S.ExitSpray.Value && type == AttackType.Piercing) {
      if (shot != null) TryExitSpray(puppet, collider, point, attack, color);
      else SprayNote("no matching projectile callback");
    }
    // Merge repeated hits on the same muscle while its wound remains active.
    zone = collider.transform;
    foreach (Wound w in wounds)
      if (w.Owner == puppet && w.Anchor == zone && (zone.TransformPoint(w.Local) - point).sqrMagnitude < 0.0036f) {
        if (now - w.LastHit > 0.08f) { w.End = now + Settings.V(S.Duration, 2f, 120f, 15f); w.LastHit = now; }
        return;
      }
    while (wounds.Count >= Mathf.Clamp(S.Wounds.Value, 4, 64)) wounds.RemoveAt(0);
    wounds.Add(new Wound { Color = color, Owner = puppet, Anchor = zone, Body = body,
      Local = zone.InverseTransformPoint(point),
      End = now + Settings.V(S.Duration, 2f, 120f, 15f),
      Next = now + 0.12f, LastHit = now });
    if (received <= 8) mod.Log($"Wound registered on {collider.name}");
  }

  /// <summary>
  /// Adds or refreshes at most one nosebleed per NPC. The hit must be on a head muscle and on the
  /// face side, with forward taken from the eye midpoint flattened against the root's up axis, or
  /// else the root's forward. Each character gets one roll per 0.35 s with a 50% chance; a hit that
  /// wins anchors the drip at the front-most point of the collider.
  /// </summary>
  private void TryBluntNose(
      PuppetMaster owner, Muscle muscle, Collider collider, Rigidbody body,
      Vector3 point, Color color, float now) {
    if (muscle?.props == null || muscle.props.group != Muscle.Group.Head || !owner.targetRoot) return;
    Vector3 forward = owner.targetRoot.forward;
    Animator animator = owner.targetAnimator;
    if (animator && animator.isHuman) {
      Transform head = animator.GetBoneTransform(HumanBodyBones.Head);
      Transform left = animator.GetBoneTransform(HumanBodyBones.LeftEye);
      Transform right = animator.GetBoneTransform(HumanBodyBones.RightEye);
      if (head && left && right) {
        Vector3 eyes = Vector3.ProjectOnPlane(
            (left.position + right.position) * 0.5f - head.position, owner.targetRoot.up);
        if (eyes.sqrMagnitude > 0.0001f) forward = eyes.normalized;
      }
    }
    Vector3 outward = point - collider.bounds.center;
    // A contact at the collider's centre, or more than about 75 degrees from forward (dot below
    // 0.25), cannot start a nosebleed.
    if (outward.sqrMagnitude < 0.000001f || Vector3.Dot(outward.normalized, forward) < 0.25f)
      return;
    int id = owner.GetInstanceID();
    if (noseRollTimes.TryGetValue(id, out float previous) && now - previous < 0.35f) return;
    // Emptying the table at 128 entries bounds its size, at the cost of forgetting every
    // character's throttle at once.
    if (noseRollTimes.Count >= 128) noseRollTimes.Clear();
    noseRollTimes[id] = now;
    // The roll time is recorded before the coin flip, so a failed roll still blocks another try
    // for 0.35 s.
    if (Random.value >= 0.5f) return;
    // Probing from the centre out past the bounding radius plus 5 cm, then snapping back with
    // ClosestPoint, lands on the collider's most forward surface.
    Vector3 anchor = collider.ClosestPoint(
        collider.bounds.center + forward * (collider.bounds.extents.magnitude + 0.05f));
    if (!Finite(anchor)) return;
    // An existing nosebleed for this NPC is refreshed, never duplicated.
    foreach (Wound wound in wounds) {
      if (!wound.BluntNose || wound.Owner != owner) continue;
      wound.End = now + Settings.V(S.NoseDuration, 1f, 30f, 8f);
      wound.LastHit = now;
      return;
    }
    while (wounds.Count >= Mathf.Clamp(S.Wounds.Value, 4, 64)) wounds.RemoveAt(0);
    wounds.Add(new Wound { BluntNose = true, Owner = owner, Anchor = collider.transform,
        Body = body, Color = color, Local = collider.transform.InverseTransformPoint(anchor),
        End = now + Settings.V(S.NoseDuration, 1f, 30f, 8f),
        Next = now, LastHit = now });
  }

  /// <summary>
  /// Remote-player version of TryBluntNose; returns true when a nosebleed was created or refreshed.
  /// The contact must lie within 45 cm of the head bone (0.2025 is 0.45 squared) and on the face
  /// side, with a looser dot of 0.1, and the same 0.35 s throttle and 50% roll apply.
  /// </summary>
  private bool TryPlayerNosebleed(
      RigManager rig, Collider collider, Vector3 point, Color color, float now) {
    if (!S.Enabled.Value || !S.PlayerBleeding.Value || !S.Nosebleeds.Value || !rig ||
        rig == BoneLib.Player.RigManager || !rig.avatar || !rig.health || !rig.health.alive ||
        !collider || collider.GetComponentInParent<RigManager>() != rig) return false;
    Animator animator = rig.avatar.animator;
    Transform nose = animator && animator.isHuman
        ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
    if (!nose && rig.physicsRig) nose = rig.physicsRig.m_head;
    if (!nose) return false;
    Vector3 forward = rig.transform.forward;
    if (animator && animator.isHuman) {
      Transform left = animator.GetBoneTransform(HumanBodyBones.LeftEye);
      Transform right = animator.GetBoneTransform(HumanBodyBones.RightEye);
      if (left && right) {
        Vector3 eyes = Vector3.ProjectOnPlane(
            (left.position + right.position) * 0.5f - nose.position, rig.transform.up);
        if (eyes.sqrMagnitude > 0.0001f) forward = eyes.normalized;
      }
    }
    Vector3 outward = point - nose.position;
    if (!Finite(outward) || outward.sqrMagnitude > 0.2025f ||
        outward.sqrMagnitude < 0.000001f || Vector3.Dot(outward.normalized, forward) < 0.1f) return false;
    int id = rig.GetInstanceID();
    if (noseRollTimes.TryGetValue(id, out float previous) && now - previous < 0.35f) return false;
    if (noseRollTimes.Count >= 128) noseRollTimes.Clear();
    noseRollTimes[id] = now;
    if (Random.value >= 0.5f) return false;
    foreach (Wound wound in wounds) {
      if (!wound.Nose || wound.PlayerOwner != rig) continue;
      wound.End = now + Settings.V(S.NoseDuration, 1f, 30f, 8f);
      wound.LastHit = now;
      return true;
    }
    while (wounds.Count >= Mathf.Clamp(S.Wounds.Value, 4, 64)) wounds.RemoveAt(0);
    // Same drip offset as the local nosebleed: 9 cm forward and 2.5 cm down from the head bone.
    Vector3 anchor = nose.position + forward * 0.09f - nose.up * 0.025f;
    wounds.Add(new Wound { Nose = true, PlayerOwner = rig, PlayerHealth = rig.health,
      AvatarId = rig.avatar.GetInstanceID(), Anchor = nose, Body = collider.attachedRigidbody,
      Color = color, Local = nose.InverseTransformPoint(anchor),
      End = now + Settings.V(S.NoseDuration, 1f, 30f, 8f), Next = now, LastHit = now });
    return true;
  }

  /// <summary>
  /// First tries the muscle-based lookup and keeps it only if it belongs to this rig; otherwise
  /// returns the rig's enabled, active, non-trigger collider nearest to the origin, with no
  /// distance limit, or null if there is none.
  /// </summary>
  private static Collider ResolvePlayerCollider(RigManager rig, PuppetMaster owner, int muscleIndex, Vector3 origin) {
    if (owner) {
      Collider resolved = ResolveNetworkCollider(owner, muscleIndex, origin);
      if (resolved && resolved.GetComponentInParent<RigManager>() == rig) return resolved;
    }
    Collider best = null;
    float bestDistance = float.MaxValue;
    foreach (Collider c in rig.GetComponentsInChildren<Collider>(true)) {
      if (!c || !c.enabled || c.isTrigger || !c.gameObject.activeInHierarchy) continue;
      if (c.GetComponentInParent<RigManager>() != rig) continue;
      float d = (c.ClosestPoint(origin) - origin).sqrMagnitude;
      if (d < bestDistance) { bestDistance = d; best = c; }
    }
    return best;
  }

  /// <summary>
  /// Considers only colliders whose attachedRigidbody is this body, so colliders of child bodies
  /// are excluded; distance is measured from the origin to each collider's closest point.
  /// </summary>
  private static Collider NearestBodyCollider(Rigidbody body, Vector3 origin) {
    if (!body) return null;
    Collider best = null;
    float bestDistance = float.MaxValue;
    foreach (Collider c in body.GetComponentsInChildren<Collider>(true)) {
      if (!c || !c.enabled || c.isTrigger || !c.gameObject.activeInHierarchy) continue;
      if (c.attachedRigidbody != body) continue;
      float d = (c.ClosestPoint(origin) - origin).sqrMagnitude;
      if (d < bestDistance) { bestDistance = d; best = c; }
    }
    return best;
  }

  /// <summary>
  /// The muscle at muscleIndex wins whenever the index is in range and it has a usable collider.
  /// Otherwise every muscle's nearest collider competes, and only ones closer than the squared
  /// threshold below qualify, so a far origin yields null.
  /// </summary>
  private static Collider ResolveNetworkCollider(
      PuppetMaster owner, int muscleIndex, Vector3 origin) {
    var muscles = owner.muscles;
    if (muscleIndex >= 0 && muscleIndex < muscles.Length) {
      Collider indexed = NearestBodyCollider(
          muscles[muscleIndex]?.marrowBody?._rigidbody, origin);
      if (indexed) return indexed;
    }
    Collider best = null;
    float bestDistance = 0.0625f; // 25 cm
    foreach (Muscle item in muscles) {
      Collider collider = NearestBodyCollider(item?.marrowBody?._rigidbody, origin);
      if (!collider) continue;
      float distance = (collider.ClosestPoint(origin) - origin).sqrMagnitude;
      if (distance >= bestDistance) continue;
      bestDistance = distance;
      best = collider;
    }
    return best;
  }

  /// <summary>Forget wounds whose body (and GameObject) is about to be destroyed.</summary>
  internal void Forget(PuppetMaster owner) {
    // Also drops this owner's spray burst and nose throttle, which are keyed by its instance id
    // and so could otherwise match a later object that reuses the id.
    wounds.RemoveAll(w => w.Owner == owner);
    if (owner) {
      sprayTimes.Remove(owner.GetInstanceID());
      noseRollTimes.Remove(owner.GetInstanceID());
    }
  }

  /// <summary>
  /// Logs only the first sixteen reasons in total; nothing resets the counter.
  /// </summary>
  private void SprayNote(string reason) {
    if (sprayReports++ < 16) mod.Log($"Exit spray: {reason}");
  }

  /// <summary>
  /// With a player rig, membership is decided by the rig alone. For an NPC, a collider counts if it
  /// sits under the puppet or is attached to one of its muscle bodies.
  /// </summary>
  private static bool OwnCollider(PuppetMaster owner, Collider c, RigManager player = null) {
    if (player) return c.GetComponentInParent<RigManager>() == player;
    if (!owner) return false;
    if (c.GetComponentInParent<PuppetMaster>() == owner) return true;
    Rigidbody body = c.attachedRigidbody;
    if (!body) return false;
    foreach (Muscle item in owner.muscles)
      if (item?.marrowBody?._rigidbody == body) return true;
    return false;
  }

  /// <summary>Droplets in a cone leaving the far side of the penetrated collider.</summary>
  private void TryExitSpray(PuppetMaster owner, Collider collider, Vector3 point,
      Attack attack, Color color, RigManager player = null) {
    // Sprays droplets out of the far side of the hit collider along the shot direction. Every
    // early return logs its reason through SprayNote, and each path below must pass the per-shot
    // claim, the burst window and budget, a real exit surface and a clear line between entry and
    // exit.
    if (attack.backFacing || !Finite(attack.direction) || attack.direction.sqrMagnitude < 0.0001f) {
      SprayNote("back-facing or invalid direction"); return;
    }
    float now = Time.time;
    // Either owner or player must be set; the key ties all of a character's exit sprays to one
    // burst.
    int key = player ? player.GetInstanceID() : owner.GetInstanceID();
    ProjectileHook.Shot shot = ProjectileHook.Match(attack);
    // ClaimSpray on the matched shot limits each projectile callback to one spray per character
    // key.
    if (shot == null || !shot.ClaimSpray(key)) return; // once per callback, for any piercing weapon
    // A new burst starts when none exists or the last one's 0.15 s window has passed; the spray
    // chance is rolled once per burst, and new bursts anywhere are at least 40 ms apart.
    if (!sprayTimes.TryGetValue(key, out ExitSprayBurst burst) || now >= burst.Until) {
      if (now < nextSpray) { SprayNote("global burst cooldown"); return; }
      if (sprayTimes.Count >= 64) sprayTimes.Clear();
      burst = new ExitSprayBurst { Until = now + 0.15f,
          Passed = Random.value < Settings.V(S.SprayChance, 0f, 1f, 0.8f) };
      sprayTimes[key] = burst;
      nextSpray = now + 0.04f;
    }
    if (!burst.Passed) { SprayNote("burst chance skipped"); return; }
    // A burst allows at most 16 spray attempts and 64 droplets.
    if (burst.Attempts++ >= 16 || burst.Emitted >= 64) { SprayNote("burst budget reached"); return; }
    Vector3 dir = attack.direction.normalized;
    // Twice the bounds' half-diagonal plus 5 cm always reaches past the collider; extents of
    // magnitude 0.2 give 0.45 m, and colliders needing more than 3 m are skipped.
    float maxDepth = collider.bounds.extents.magnitude * 2f + 0.05f;
    if (!float.IsFinite(maxDepth) || maxDepth > 3f) {
      SprayNote("hit collider too large"); return;
    }
    RaycastHit ray;
    // Cast back against the hit collider from a point beyond it to find the exit.
    if (!collider.Raycast(new Ray(point + dir * maxDepth, -dir), out ray, maxDepth)) {
      SprayNote("no far-side collider intersection"); return;
    }
    // Depth is the distance from entry to exit along the shot; the exit normal must also point
    // with the shot, otherwise the cast found a face that is not an exit.
    float depth = Vector3.Dot(ray.point - point, dir);
    if (!Finite(ray.point) || depth < 0.015f || Vector3.Dot(ray.normal, dir) < 0.05f) {
      // Grazing hits and outsides of thin walls (no exit thickness) produce nothing.
      SprayNote("glancing hit or no exit thickness"); return;
    }
    // The sweep starts 2 mm inside the entry and runs 1 cm past the exit to find anything else
    // between them.
    int obstructions = Physics.RaycastNonAlloc(point + dir * 0.002f, dir, rayHits, depth + 0.01f,
        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
    // With every slot filled, more hits may have been dropped, so the path cannot be proven clear.
    if (obstructions == rayHits.Length) {
      SprayNote("obstruction buffer full"); return;
    }
    // Permit the penetrated object itself: colliders are only mesh approximations.
    for (int i = 0; i < obstructions; i++) {
      Collider o = rayHits[i].collider;
      if (o && o != collider && !OwnCollider(owner, o, player)) {
        SprayNote($"exit blocked by {o.name}"); return;
      }
    }
    // Builds a basis perpendicular to the shot, swapping the helper axis near vertical so the
    // cross product never collapses.
    Vector3 side = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
    Vector3 up = Vector3.Cross(dir, side);
    // The cone's half-angle becomes a tangent so ring offsets scale directly; 18 degrees gives
    // about 0.325.
    float spread = Mathf.Tan(Settings.V(S.SpraySpread, 2f, 35f, 18f) * Mathf.Deg2Rad);
    // Room is taken from the particle system when it is enabled, otherwise from the manual droplet
    // limit minus the live drops.
    int available = mod.WoundParticles.Enabled
        ? mod.WoundParticles.Available
        : Mathf.Clamp(S.Drops.Value, 16, 256) - drops.Count;
    int added = burst.Take(S.SprayDrops.Value, S.SprayExtraDrops.Value, available);
    if (added == 0) { SprayNote("no additional droplet budget"); return; }
    // The floor share of droplets is rounded with banker's rounding; 7 droplets at a share of 0.5
    // gives 3.5, which rounds to 4.
    int floorDrops = Mathf.Clamp(Mathf.RoundToInt(added *
        Settings.V(S.SprayFloorShare, 0f, 1f, 0.5f)), 0, added);
    for (int i = 0; i < added; i++) {
      Vector2 ring = Random.insideUnitCircle * spread;
      Vector3 velocity = (dir + side * ring.x + up * ring.y).normalized *
          Settings.V(S.SpraySpeed, 1f, 8f, 4f) * Random.Range(0.65f, 1.15f);
      // Floor droplets keep 30 to 55 percent of their speed and are forced downward at 0.6 to 1.4
      // m/s or more, so they drop close to the body.
      if (i < floorDrops) {
        velocity *= Random.Range(0.3f, 0.55f);
        velocity.y = Mathf.Min(velocity.y, -Random.Range(0.6f, 1.4f));
      }
      // Droplets start 4 mm beyond the exit point so their first sweep does not hit the exit face,
      // and Emit adds the hit body's velocity.
      Emit(ray.point + dir * 0.004f, color, velocity, collider.attachedRigidbody);
    }
    SprayNote($"exit hit {burst.Qualified}; added={added}; burst total={burst.Emitted}; source={collider.name}");
  }

  /// <summary>
  /// Guards against NaN and infinity from callbacks and physics before positions reach transforms
  /// or raycasts.
  /// </summary>
  private static bool Finite(Vector3 v) =>
      float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

  // ── Resources ──────────────────────────────────────────────────────

  private void Resources() {
    // Built once and reused by every droplet and stain; throws when neither transparent shader
    // exists, and nothing here catches that.
    if (material) return;
    Shader shader = Shader.Find("Sprites/Default");
    if (!shader) shader = Shader.Find("Unlit/Transparent");
    if (!shader) throw new InvalidOperationException("No supported transparent blood shader found.");
    // Render queue 3000 is the transparent queue, and DontUnloadUnusedAsset keeps the material and
    // texture alive through unused-asset unloads until Dispose destroys them.
    material = new Material(shader) {
      name = "BoneyCam blood", hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = 3000,
    };
    texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) {
      hideFlags = HideFlags.DontUnloadUnusedAsset, wrapMode = TextureWrapMode.Clamp,
    };
    // Fills a 64x64 alpha mask of a soft, wobbly disc; u and v run from -1 to 1 across the
    // texture.
    for (int y = 0; y < 64; y++)
      for (int x = 0; x < 64; x++) {
        float u = (x - 31.5f) / 31.5f, v = (y - 31.5f) / 31.5f;
        float a = Mathf.Atan2(v, u);
        // The edge sits at 0.8 of the half-width, rippled by 7- and 11-lobe sine terms of up to
        // 0.05 and 0.04.
        float radius = 0.8f + 0.05f * Mathf.Sin(a * 7f) + 0.04f * Mathf.Sin(a * 11f + 1.7f);
        // The edge is softened over about 1/24 of the half-width: a pixel 0.02 inside the edge
        // gets alpha 0.48, the centre is fully opaque and the corners are clear.
        float alpha = Mathf.Clamp01((radius - Mathf.Sqrt(u * u + v * v)) * 24f);
        texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
      }
    texture.Apply();
    material.mainTexture = texture;
    material.color = Color.white;
    mod.Log("Blood renderer initialized with " + shader.name);
  }

  /// <summary>
  /// Creates a renderer-only primitive with the shared material; every call first makes sure
  /// Resources has run.
  /// </summary>
  private GameObject Visual(string name, PrimitiveType shape) {
    Resources();
    GameObject go = GameObject.CreatePrimitive(shape);
    go.name = name;
    go.layer = 2;   // Ignore Raycast
    Collider collider = go.GetComponent<Collider>();
    // The collider is disabled before Destroy because Destroy is deferred to the end of the frame,
    // and a live collider would be hit by this frame's droplet raycasts.
    if (collider) { collider.enabled = false; UnityEngine.Object.Destroy(collider); }
    Renderer renderer = go.GetComponent<Renderer>();
    renderer.sharedMaterial = material;
    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    renderer.receiveShadows = false;
    return go;
  }

  /// <summary>
  /// Colour built from the Red, Green and Blue settings with full alpha; used when no surface
  /// colour applies or NPC colours are off.
  /// </summary>
  private Color CustomColor() => new(
      Settings.V(S.Red, 0f, 1f, 0.3f), Settings.V(S.Green, 0f, 1f, 0.012f),
      Settings.V(S.Blue, 0f, 1f, 0.018f), 1f);

  /// <summary>
  /// With NpcColors off, the source colour is replaced by the custom one. Brightness falls from 1
  /// to 0.38 as dry goes from 0 to 1; dry 0.5 gives 0.69.
  /// </summary>
  private Color Tint(Color source, float dry, float alpha) {
    Color baseColor = S.NpcColors.Value ? source : CustomColor();
    float brightness = Mathf.Lerp(1f, 0.38f, dry);
    return new Color(baseColor.r * brightness, baseColor.g * brightness,
        baseColor.b * brightness, alpha);
  }

  /// <summary>
  /// Returns the lit wet material only while Shine is on and the lit shader was built successfully;
  /// any failure falls back to the unlit base, and triedWetShader prevents retrying on later calls.
  /// </summary>
  private Material SurfaceMaterial() {
    if (!S.Shine.Value) return material;
    if (wetMaterial) return wetMaterial;
    if (triedWetShader) return material;
    triedWetShader = true;
    Shader shader = Shader.Find("SLZ/LitMAS/LitMAS Standard");
    if (!shader || !shader.isSupported) {
      mod.Log("LitMAS unavailable; using transparent unlit blood.");
      return material;
    }
    wetMaterial = new Material(shader) {
      name = "BoneyCam LitMAS blood", hideFlags = HideFlags.DontUnloadUnusedAsset,
    };
    // All of these properties are written below, so a shader missing any of them is discarded
    // rather than half configured.
    if (!wetMaterial.HasProperty("_BaseMap") || !wetMaterial.HasProperty("_BaseColor") ||
        !wetMaterial.HasProperty("_MetallicGlossMap") || !wetMaterial.HasProperty("_Surface") ||
        !wetMaterial.HasProperty("_BlendSrc") || !wetMaterial.HasProperty("_BlendDst") ||
        !wetMaterial.HasProperty("_ZWrite")) {
      UnityEngine.Object.Destroy(wetMaterial);
      wetMaterial = null;
      mod.Log("LitMAS fade inputs unavailable; using transparent unlit blood.");
      return material;
    }
    // Sets up the lit shader for alpha-blended, depth-write-off rendering with a white base, so
    // per-stain colour and gloss come only from each stain's property block.
    wetMaterial.SetTexture("_BaseMap", Texture2D.whiteTexture);
    wetMaterial.SetColor("_BaseColor", Color.white);
    wetMaterial.SetFloat("_Normals", 0f);
    wetMaterial.SetFloat("_Emission", 0f);
    wetMaterial.SetFloat("_Details", 0f);
    wetMaterial.SetFloat("_Surface", 2f);
    wetMaterial.SetFloat("_BlendSrc", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
    wetMaterial.SetFloat("_BlendDst", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
    wetMaterial.SetFloat("_ZWrite", 0f);
    wetMaterial.SetFloat("_Cull", 2f);
    wetMaterial.SetFloat("_SSROff", 1f);
    wetMaterial.EnableKeyword("_NO_SSR");
    wetMaterial.SetOverrideTag("RenderType", "Transparent");
    wetMaterial.renderQueue = 3000;
    mod.Log("Wet sheen initialized: LitMAS Fade; opacity and expiry fade preserve stain dimensions.");
    return wetMaterial;
  }

  /// <summary>
  /// Fills only empty slots, so calls after the first are cheap; TickBlood and Deposit both call it
  /// before a stain needs a mesh.
  /// </summary>
  private void BuildWetMesh() {
    for (int set = 0; set < 2; set++) {
      bool small = set == 1;
      if (small) splashMeshes ??= new Mesh[8]; else stainMeshes ??= new Mesh[8];
      // A ref local lets one loop fill whichever cached array this pass is building.
      ref Mesh[] meshes = ref small ? ref splashMeshes : ref stainMeshes;
      // Pools get smooth 64-sided outlines; trail marks are too small to need more than 8 sides.
      int sides = small ? 8 : 64;
      for (int index = 0; index < meshes.Length; index++) {
        if (meshes[index]) continue;
        Vector3[] points = new Vector3[sides + 1];
        Vector3[] normals = new Vector3[sides + 1];
        Vector4[] tangents = new Vector4[sides + 1];
        Vector2[] uvs = new Vector2[sides + 1];
        int[] triangles = new int[sides * 3];
        // Every vertex shares one flat normal and tangent, so lighting is uniform across the
        // stain.
        for (int i = 0; i <= sides; i++) tangents[i] = new Vector4(1f, 0f, 0f, -1f);
        normals[0] = Vector3.back;
        uvs[0] = new Vector2(0.5f, 0.5f);
        // A triangle fan: vertex 0 is the centre and vertex i+1 lies on the rim.
        for (int i = 0; i < sides; i++) {
          float a = i * Mathf.PI * 2f / sides;
          // Each variant uses different sine frequencies and phases, so the eight pool outlines
          // differ.
          float radius = 0.37f
              + 0.045f * Mathf.Sin(a * (3 + index) + index * 0.71f)
              + 0.025f * Mathf.Sin(a * (9 + index) + 1.7f + index);
          if (small) radius = 0.37f + 0.025f * Mathf.Sin(a * 3f + index * 0.71f)
              + 0.012f * Mathf.Sin(a * 2f + index);
          // Variants are squashed horizontally by 0, 5.5, 11 or 16.5 percent depending on index
          // modulo 4; index 3 is 0.835 wide.
          float flatten = 1f - (index % 4) * 0.055f;
          points[i + 1] = new Vector3(Mathf.Cos(a) * radius * flatten, Mathf.Sin(a) * radius, 0f);
          normals[i + 1] = Vector3.back;
          // Every UV is the texture centre, so the shape comes from the mesh outline and not from
          // the texture's alpha mask.
          uvs[i + 1] = new Vector2(0.5f, 0.5f);
          triangles[i * 3] = 0;
          // The modulo closes the fan; with 8 sides, i = 7 makes the triangle 0, 1, 8.
          triangles[i * 3 + 1] = (i + 1) % sides + 1;
          triangles[i * 3 + 2] = i + 1;
        }
        Mesh mesh = new() { name = "BoneyCam " + (small ? "low-poly splash" : "stain")
                          + " variant " + index, hideFlags = HideFlags.DontUnloadUnusedAsset };
        mesh.vertices = points; mesh.normals = normals; mesh.tangents = tangents;
        mesh.uv = uvs; mesh.triangles = triangles; mesh.RecalculateBounds();
        meshes[index] = mesh;
      }
    }
  }

  /// <summary>
  /// Returns the gloss texture for a dryness of 0 to 1. Each of the 16 steps holds Lerp(wet gloss,
  /// dry gloss, step / 15) in the blue channel, and all are rewritten when either gloss setting
  /// changes.
  /// </summary>
  private Texture2D Mas(float dry) {
    masTextures ??= new Texture2D[16];
    float wet = Settings.V(S.WetGloss, 0f, 1f, 0.95f);
    float drySmoothness = Settings.V(S.DryGloss, 0f, 1f, 0.15f);
    bool changed = wet != lastWet || drySmoothness != lastDry;
    for (int step = 0; step < 16; step++) {
      if (!masTextures[step]) {
        // Created as a linear texture, so the gloss value is not colour-corrected when sampled.
        Texture2D tex = new(1, 1, TextureFormat.RGBA32, false, true) {
          name = "BoneyCam wetness " + step,
          hideFlags = HideFlags.DontUnloadUnusedAsset,
        };
        tex.SetPixel(0, 0, new Color(0f, 1f, Mathf.Lerp(wet, drySmoothness, step / 15f), 1f));
        tex.Apply();
        masTextures[step] = tex;
      } else if (changed) {
        masTextures[step].SetPixel(0, 0,
            new Color(0f, 1f, Mathf.Lerp(wet, drySmoothness, step / 15f), 1f));
        masTextures[step].Apply();
      }
    }
    lastWet = wet;
    lastDry = drySmoothness;
    // Dryness maps to floor(dry * 15); dry 0.5 picks step 7, and out-of-range values clamp to 0 or
    // 15.
    return masTextures[Math.Clamp(Mathf.FloorToInt(dry * 15f), 0, 15)];
  }

  /// <summary>
  /// Without a velocity, a droplet falls slowly with a little sideways jitter. The source body's
  /// point velocity is added, capped at 20 m/s, so drips follow a moving limb. share is false for
  /// received and ceiling droplets, so they are not broadcast again.
  /// </summary>
  private void Emit(Vector3 position, Color color,
      Vector3? velocity = null, Rigidbody sourceBody = null, bool share = true) {
    // When particles are enabled and accept the droplet, nothing is simulated here; if they
    // decline, the droplet falls through to the manual path.
    if (mod.WoundParticles.Enabled) {
      Vector3 seed = velocity ?? new Vector3(
          Random.Range(-0.03f, 0.03f), -0.08f, Random.Range(-0.03f, 0.03f));
      if (sourceBody) {
        Vector3 sourceVelocity = sourceBody.GetPointVelocity(position);
        if (Finite(sourceVelocity)) seed += Vector3.ClampMagnitude(sourceVelocity, 20f);
      }
      if (mod.WoundParticles.Emit(position, color, null, seed, velocity.HasValue)) {
        if (share) Mod.ShareDroplet(position, seed, color);
        return;
      }
    }
    // Manual droplets beyond the clamped limit are dropped silently.
    if (drops.Count >= Mathf.Clamp(S.Drops.Value, 16, 256)) return;
    Drop d = spareDrops.Count > 0 ? spareDrops.Pop() : new Drop();
    if (!d.Go) {
      d.Go = Visual("BoneyCam droplet", PrimitiveType.Sphere);
      d.Renderer = d.Go.GetComponent<Renderer>();
    }
    GameObject go = d.Go;
    go.SetActive(true);
    // The droplet is 1.5 times taller than wide, suggesting a falling drop.
    float size = Settings.V(S.DropSize, 0.003f, 0.03f, 0.009f);
    go.transform.localScale = new Vector3(size, size * 1.5f, size);
    go.transform.position = position;
    dropBlock.SetColor("_Color", Tint(color, 0f, 1f));
    d.Renderer.SetPropertyBlock(dropBlock);
    // With Drips off, the droplet is hidden but still simulated, so it still stains where it
    // lands.
    go.GetComponent<Renderer>().enabled = S.Drips.Value;
    d.Color = color;
    d.Position = position;
    d.Age = 0;
    d.Velocity = velocity ?? new Vector3(
        Random.Range(-0.03f, 0.03f), -0.08f, Random.Range(-0.03f, 0.03f));
    drops.Add(d);
    if (sourceBody) {
      Vector3 assist = sourceBody.GetPointVelocity(position);
      if (Finite(assist)) d.Velocity += Vector3.ClampMagnitude(assist, 20f);
    }
    if (share) Mod.ShareDroplet(d.Position, d.Velocity, d.Color);
  }

  /// <summary>
  /// Droplets from elsewhere are dropped if any value is non-finite or faster than 100 m/s, and are
  /// never shared back out.
  /// </summary>
  internal void Receive(Vector3 position, Vector3 velocity, Color color) {
    if (!Finite(position) || !Finite(velocity) || velocity.sqrMagnitude > 10000f) return;
    Emit(position, color, velocity, share: false);
  }

  internal void Tick(float dt) => TickBlood(dt);

  /// <summary>
  /// Runs every frame: resets the trail budgets, refills trail credit, enforces all limits, emits
  /// from wounds, moves droplets, poses stains, and at most 20 times a second updates stain growth
  /// and appearance.
  /// </summary>
  private void TickBlood(float dt) {
    trailQueries = 24;
    trailMarks = 20;
    // Credit refills at 24 per second; a 0.5 s frame adds 12, still capped at 40.
    trailCredit = Mathf.Min(40f, trailCredit + Mathf.Max(0f, dt) * 24f);
    if (!S.Enabled.Value) {
      // Drain whatever already exists rather than freezing stale blood on screen.
      if (wounds.Count + drops.Count + stains.Count > 0) Clear();
      return;
    }
    while (wounds.Count > Mathf.Clamp(S.Wounds.Value, 4, 64)) wounds.RemoveAt(0);
    // Limits are re-applied every tick, so lowering a setting trims the oldest entries right away.
    while (drops.Count > Mathf.Clamp(S.Drops.Value, 16, 256)) {
      if (drops[0].Go) UnityEngine.Object.Destroy(drops[0].Go);
      drops.RemoveAt(0);
    }
    TrimStains(false, Mathf.Clamp(S.Stains.Value, 20, 400));
    TrimStains(true, Mathf.Clamp(S.SplashStains.Value, 32, 1024));
    float now = Time.time;
    // Generate fewer drops as a wound nears its end.
    for (int i = wounds.Count - 1; i >= 0; i--) {
      // Walking backwards lets wounds be removed in place.
      Wound w = wounds[i];
      if (!WoundValid(w)) { wounds.RemoveAt(i); continue; }
      if (!w.Anchor || !w.Anchor.gameObject.activeInHierarchy || now > w.End) {
        wounds.RemoveAt(i); continue;
      }
      // With DeadOnly on, ordinary wounds stay registered but stay silent until their owner is
      // dead; nosebleeds ignore this.
      if (!w.Nose && !w.BluntNose && S.DeadOnly.Value) {
        bool dead = w.PlayerHealth
            ? !w.PlayerHealth.alive
            : w.Owner.activeState == PuppetMaster.State.Dead;
        if (!dead) continue;
      }
      if (now < w.Next) continue;
      Emit(w.Anchor.TransformPoint(w.Local), w.Color, null, w.Body);
      // Over a wound's last 4 seconds the drip rate falls, never below 15 percent; at a rate of 5
      // per second with one second left, fade is 0.25 and the next drip comes 0.8 s later.
      float fade = Mathf.Clamp01((w.End - now) / 4f);
      w.Next = now + 1f / (Settings.V(S.Rate, 0.5f, 12f, 5f) * Mathf.Max(0.15f, fade));
    }
    for (int i = drops.Count - 1; i >= 0; i--) {
      Drop d = drops[i];
      bool hit = false;
      d.Age += dt;
      // Substep each frame so high-velocity droplets cannot pass through walls.
      int steps = Math.Max(1, (int)Math.Ceiling(dt / 0.0167f));
      // Substeps never exceed about 16.7 ms; a 0.05 s frame becomes three steps of about 16.7 ms
      // each.
      float step = dt / steps;
      for (int j = 0; j < steps && !hit; j++) {
        d.Velocity += Physics.gravity * step;
        Vector3 next = d.Position + d.Velocity * step;
        Vector3 delta = next - d.Position;
        // A near-zero move skips the raycast, which would otherwise need a normalised zero vector.
        if (delta.sqrMagnitude > 0.0000000001f) {
          int count = Physics.RaycastNonAlloc(d.Position, delta.normalized,
              rayHits, delta.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
          float nearest = float.MaxValue;
          RaycastHit nearestHit = default;
          bool any = false;
          for (int n = 0; n < count; n++) {
            RaycastHit h = rayHits[n];
            // Only the nearest acceptable hit counts, because the hit buffer is not sorted by
            // distance.
            if (!h.collider || h.distance >= nearest) continue;
            // Never smear blood on NPCs/players/rigs; skip non-world hits.
            // Gun / InteractableHost hits are handled in Deposit (stamp but never pool).
            if (h.collider.GetComponentInParent<PuppetMaster>()
                || h.collider.GetComponentInParent<RigManager>()) continue;
            nearest = h.distance; nearestHit = h; any = true;
          }
          // A landing plays a sound scaled by speed, deposits a stain, and may scatter trail marks
          // around that stain.
          if (any) {
            mod.Sounds.Impact(nearestHit.point, d.Velocity.magnitude);
            Stain parent = Deposit(nearestHit, d.Color, d.Velocity.magnitude, d.Velocity);
            SurfaceTrail(nearestHit, d.Color, d.Velocity, parent);
            hit = true;
          }
        }
        d.Position = next;
      }
      // Droplets whose object was destroyed elsewhere are discarded instead of returned to the
      // spare stack.
      if (hit || d.Age > 5f || !d.Go) {
        if (d.Go) { d.Go.SetActive(false); spareDrops.Push(d); }
        drops.RemoveAt(i);
        continue;
      }
      d.Go.transform.position = d.Position;
      d.Renderer.enabled = S.Drips.Value;
    }
    // Posing runs every frame, outside the throttled pass, so stains stay stuck to moving surfaces
    // without lag.
    foreach (Stain p in stains) {
        if (!p.Go || !p.Surface) continue;
        // Preserve the exact coplanar hit point under moving geometry. Normal
        // transform preserves coplanarity; tangent transform preserves streaks.
        Transform tr = p.Surface.transform;
        Vector3 normal = SurfaceNormal(p);
        Vector3 tangent = Vector3.ProjectOnPlane(tr.TransformVector(p.LocalTangent), normal).normalized;
        bool live = Finite(normal) && Finite(tangent) &&
            normal.sqrMagnitude > 0.5f && tangent.sqrMagnitude > 0.5f &&
            p.Surface.gameObject.activeInHierarchy;
        // A degenerate transform or an inactive surface hides the stain without removing it.
        p.Renderer.enabled = live;
        if (live) p.Go.transform.SetPositionAndRotation(
            tr.TransformPoint(p.LocalPoint) + normal * StainOffset(p.Layer, p.SmallSurface),
            Quaternion.LookRotation(-normal, tangent));
    }
    // Expensive material and surface validation runs at 20 Hz; falling drops
    // above remain independent of this budget.
    if (now < nextStainUpdate) return;
    // Use actual frame time so material drying remains correct at reduced updates.
    float deltaTime = Mathf.Min(0.1f, now - lastStainUpdate);
    // elapsed time is capped at 0.1 s, so a long pause does not make stains jump in growth.
    lastStainUpdate = now; nextStainUpdate = now + 1f / 20f;
    // The surface material is looked up only when stains exist, which keeps the lit-shader attempt
    // lazy.
    Material activeMaterial = stains.Count > 0 ? SurfaceMaterial() : material;
    if (stains.Count > 0) BuildWetMesh();
    // At most two ceiling drips per pass, so at most 40 per second at the 20 Hz pace.
    int ceilingBudget = 2;
    for (int i = stains.Count - 1; i >= 0; i--) {
      Stain p = stains[i];
      float life = Settings.V(S.Lifetime, 10f, 900f, 300f);
      float age = now - p.Last;
      // Age counts from the last feed, so a pool that keeps receiving blood does not expire.
      if (!p.Go || !p.Surface || !p.Surface.gameObject.activeInHierarchy || age >= life) { RemoveStain(i); continue; }
      // Each stain in its ceiling window drips at most every 0.5 s, and only while its surface
      // still faces down.
      if (S.CeilingDrips.Value && ceilingBudget > 0 && now < p.CeilingEnd && now >= p.NextCeilingDrip) {
        p.NextCeilingDrip = now + 0.5f;
        Vector3 n = SurfaceNormal(p);
        if (n.y < -0.65f) {
          Emit(p.Surface.transform.TransformPoint(p.LocalPoint) + n * 0.01f,
              p.Color, Vector3.down * 0.15f, share: false);
          ceilingBudget--;
        }
      }
      // The target radius is the smallest of the reserved radius, the PoolRadius setting and the
      // radius of a disc with the stain's Area; an Area of 0.01 gives about 5.6 cm.
      float cap = Mathf.Min(p.ReservedRadius,
          Mathf.Min(Settings.V(S.PoolRadius, 0.05f, 1f, 0.35f), Mathf.Sqrt(p.Area / Mathf.PI)));
      // Radius grows toward the cap at 6 cm per second and shrinks the same way if the cap drops.
      p.Radius = Mathf.MoveTowards(p.Radius, cap, deltaTime * 0.06f);
      // A trail mark reveals as its source pool grows, so splashes do not appear before the pool
      // they surround.
      if (p.TrailMark) {
        // Mirror the source pool's growth.
        float sourceGrowth = 1f;
        if (p.TrailSource != null && p.TrailSource.Go) {
          Stain source = p.TrailSource;
          float sourceCap = Mathf.Min(source.ReservedRadius,
              Mathf.Min(Settings.V(S.PoolRadius, 0.05f, 1f, 0.35f), Mathf.Sqrt(source.Area / Mathf.PI)));
          sourceGrowth = Mathf.Clamp01(source.Radius / Mathf.Max(0.0001f, sourceCap));
        }
        p.TrailReveal = TrailGrowth(p.TrailReveal, sourceGrowth, deltaTime);
      }
      // The mesh outline radius is about 0.37, so scaling by 2.5 times the radius gives a visible
      // radius close to Radius itself.
      float diameter = p.Radius * 2.5f * (p.TrailMark ? p.TrailReveal : 1f);
      p.Go.transform.localScale = new Vector3(diameter, diameter, 1f);
      // Alpha fades out over the final min(10 s, 20 percent of lifetime); a 300 s lifetime fades
      // over its last 10 s.
      float alpha = Mathf.Clamp01((life - age) / Mathf.Min(10f, life * 0.2f));
      // Wetness rises from 0 to 1 over DryTime and drives both darkening and gloss.
      float wet = Mathf.Clamp01(age / Settings.V(S.DryTime, 5f, 300f, 60f));
      Color c = Tint(p.Color, wet, Settings.V(S.Opacity, 0.1f, 1f, 1f) * alpha);
      if (p.Renderer.sharedMaterial != activeMaterial)
        p.Renderer.sharedMaterial = activeMaterial;
      MeshFilter mesh = p.Go.GetComponent<MeshFilter>();
      // With VariedShapes off, every stain uses variant 0.
      Mesh desiredMesh = (p.TrailMark ? splashMeshes : stainMeshes)[S.VariedShapes.Value ? p.Shape : 0];
      if (mesh.sharedMesh != desiredMesh) mesh.sharedMesh = desiredMesh;
      if (S.Shine.Value && wetMaterial && activeMaterial == wetMaterial) {
        Texture2D tex = Mas(wet);
        if (tex) p.Block.SetTexture("_MetallicGlossMap", tex);
      }
      // Colour is written under both property names, so the unlit and lit materials both pick it
      // up.
      p.Block.SetColor("_Color", c);
      p.Block.SetColor("_BaseColor", c);
      p.Block.SetFloat("_Smoothness", Mathf.Lerp(
          Settings.V(S.WetGloss, 0f, 1f, 0.95f),
          Settings.V(S.DryGloss, 0f, 1f, 0.15f), wet));
      p.Renderer.SetPropertyBlock(p.Block);
    }
  }

  /// <summary>
  /// Normals use the transpose of the world-to-local matrix, which undoes the local-to-world
  /// transpose used when LocalNormal was stored and stays correct under non-uniform scale.
  /// </summary>
  private static Vector3 SurfaceNormal(Stain p) =>
      p.Surface.transform.worldToLocalMatrix.transpose.MultiplyVector(p.LocalNormal).normalized;

  /// <summary>
  /// Small-surface marks sit 0.3 mm off the surface plus 0.02 mm per layer; layer 3 gives 0.36 mm.
  /// </summary>
  private static float StainOffset(int layer, bool small) =>
      small ? 0.0003f + layer * 0.00002f : BloodLayers.Offset(layer);

  /// <summary>
  /// Reveal moves toward the source's growth at 3 per second but never decreases.
  /// </summary>
  private static float TrailGrowth(float current, float sourceGrowth, float dt) =>
      Mathf.MoveTowards(current, Mathf.Max(current, Mathf.Clamp01(sourceGrowth)),
          Mathf.Max(0f, dt) * 3f);

  /// <summary>
  /// A chance of 0 never passes and a chance of 1 or more always passes, whatever the roll.
  /// </summary>
  private static bool TrailChance(float chance, float roll) =>
      chance > 0f && (chance >= 1f || roll < chance);

  /// <summary>
  /// Trail marks are 40 percent of the pool radius, capped at 8 mm and varied by up to 10 percent;
  /// a 1 cm pool gives 4 mm, and any pool over 2 cm gives the 8 mm cap.
  /// </summary>
  private static float SplashRadius(float mainRadius, float variation) =>
      Mathf.Min(0.008f, Mathf.Max(0f, mainRadius) * 0.4f) *
      Mathf.Clamp(variation, 0.9f, 1.1f);

  /// <summary>Approximates momentum deflection around the actual projectile direction.</summary>
  private static Vector3 SplashOffset(Vector3 velocity, Vector3 normal, float angle, float distance) {
    // Obliquity is the share of speed along the surface: 0 for a head-on hit and 1 for a grazing
    // one.
    Vector3 tangentialVelocity = Vector3.ProjectOnPlane(velocity, normal);
    float speed = velocity.magnitude;
    float obliquity = Mathf.Clamp01(tangentialVelocity.magnitude / Mathf.Max(0.1f, speed));
    Vector3 tangent = tangentialVelocity.magnitude > 0.001f
        ? tangentialVelocity / tangentialVelocity.magnitude
        : Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
    Vector3 bitangent = Vector3.Cross(normal, tangent).normalized;
    // Head-on, along and across trace a circle around the impact; fully grazing, along spans 0.15
    // to 1.45 and across only ±0.4, so marks stretch forward along the direction of travel.
    float along = 0.8f * obliquity + (1f - 0.35f * obliquity) * Mathf.Cos(angle);
    float across = (1f - 0.6f * obliquity) * Mathf.Sin(angle);
    return (tangent * along + bitangent * across) * distance;
  }

  /// <summary>Additional marks after an already-emitted droplet slides along a surface.</summary>
  private void SurfaceTrail(RaycastHit impact, Color color, Vector3 velocity, Stain source) {
    // Scatters up to 20 small marks around a freshly deposited stain, each projected back onto the
    // same collider and coplanar with it. Guns and interactables never get trails.
    if (source == null || !source.Go || !S.SurfaceTrails.Value || !Finite(velocity)) return;
    Collider collider = impact.collider;
    if (!collider || collider.GetComponentInParent<Gun>() || collider.GetComponentInParent<InteractableHost>()) return;
    float speed = velocity.magnitude;
    if (speed < 0.25f) return;
    if (!TrailChance(Settings.V(S.SurfaceTrailChance, 0f, 1f, 0.5f), Random.value)) return;
    // A splash needs all of its attempts to fit the mark, credit and query budgets at once;
    // otherwise it adds nothing.
    int attempts = Random.Range(1, 21);
    if (attempts > trailMarks || attempts > trailCredit || attempts > trailQueries) return;
    trailMarks -= attempts; trailCredit -= attempts;
    float sourceRadius = source.Radius;
    float radius = SplashRadius(sourceRadius, 1f);
    if (radius <= 0.0001f) return;
    // Trail length scales with impact speed; 4 m/s gives 0.1 m at length 1, bounded to 6 to 25 cm
    // before the length setting.
    float maximumTrail = Mathf.Clamp(speed * 0.025f, 0.06f, 0.25f) *
        Settings.V(S.SurfaceTrailLength, 0.2f, 2f, 1f);
    // A nearly tangential source still may not jump ahead of its own seed mark.
    float minimumTrail = Mathf.Min(maximumTrail * 0.45f, sourceRadius * 1.1f + radius * 2f);
    float offset = Random.Range(0f, Mathf.PI * 2f);
    for (int sample = 0; sample < attempts; sample++) {
      // Samples are spread evenly around the circle from a random start, with jitter inside each
      // slice.
      float angle = offset + (sample + Random.value) * Mathf.PI * 2f / attempts;
      // The square root biases distances toward the outer end.
      float distance = Mathf.Lerp(minimumTrail, maximumTrail, Mathf.Sqrt(Random.value));
      Vector3 probe = impact.point + SplashOffset(velocity, impact.normal, angle, distance);
      trailQueries--;
      // The probe is cast from 2.5 cm above the surface back down onto the same collider, so marks
      // never leave that collider.
      if (collider.Raycast(new Ray(probe + impact.normal * 0.025f, -impact.normal), out RaycastHit surface, 0.05f)) {
        // Marks that would land on a differently angled face (more than about 11 degrees off) are
        // skipped.
        if (Vector3.Dot(surface.normal, impact.normal) < 0.98f) continue;
        Stain trail = Deposit(surface, color, speed, Vector3.zero, SplashRadius(sourceRadius, Random.Range(0.9f, 1.1f)));
        if (trail != null) trail.TrailSource = source;
      }
    }
  }

  /// <summary>
  /// Returns the stain that received the blood, or null when nothing was placed. With markRadius
  /// zero this is a main stain that may feed a pool; a positive markRadius creates a fixed-size
  /// trail mark.
  /// </summary>
  private Stain Deposit(RaycastHit hit, Color color, float impactSpeed, Vector3 velocity, float markRadius = 0f) {
    Collider collider = hit.collider;
    if (!collider) return null;
    // Interactive props get a bloodstamp but never an infinite tiny pool.
    bool smallSurface = collider.GetComponentInParent<Gun>() ||
        collider.GetComponentInParent<InteractableHost>();
    // Only ordinary hits on world surfaces that are not steeply downward (dot with up above -0.35)
    // may pool; ceilings and props get plain stains.
    bool pool = markRadius <= 0f && !smallSurface &&
        S.Pools.Value && Vector3.Dot(hit.normal, Vector3.up) > -0.35f;
    float impact = BloodImpact.Footprint(impactSpeed, 1f);
    // Wall-like surfaces (normal less than 0.35 vertical) get smaller stains through
    // WallStainScale.
    float surfaceScale = !smallSurface && Mathf.Abs(hit.normal.y) < 0.35f
        ? Settings.V(S.WallStainScale, 0.2f, 1f, 0.6f) : 1f;
    impact *= surfaceScale;
    float growth = (pool ? Settings.V(S.PoolGrowth, 0.0003f, 0.008f, 0.0018f)
        : 0.0002f) * impact * impact;
    // Reuse an existing pool (same surface+normal) instead of stacking 2nd layer flicker.
    if (pool) foreach (Stain p in stains) if (p.Go && !p.TrailMark && p.Surface == hit.collider &&
        Vector3.Dot(SurfaceNormal(p), hit.normal) >= 0.95f) {
      // A hit inside an existing pool, or within 10 cm of a smaller one on the same collider and
      // facing within about 18 degrees, feeds it; its Area is capped at the disc of PoolRadius.
      float radius = Mathf.Max(0.1f, p.Radius);
      Vector3 delta = p.Surface.transform.TransformPoint(p.LocalPoint) - hit.point;
      if (delta.sqrMagnitude <= radius * radius) {
      p.Color = BloodPalette.Mix(p.Color, p.Area, color, growth);
      p.Area = Mathf.Min(Mathf.PI * Settings.V(S.PoolRadius, 0.05f, 1f, 0.35f)
          * Settings.V(S.PoolRadius, 0.05f, 1f, 0.35f), p.Area + growth);
      p.Last = Time.time;
      return p;
      }
    }
    // Keep a recurring spray/drip effect affordable under heavy use.
    TrimStains(markRadius > 0,
        (markRadius > 0 ? Mathf.Clamp(S.SplashStains.Value, 32, 1024)
        : Mathf.Clamp(S.Stains.Value, 20, 400)) - 1);
    // Trimming to one below the limit guarantees room for the stain about to be created.
    float reservedRadius = markRadius > 0 ? markRadius : smallSurface ? 0.008f
        : Settings.V(S.PoolRadius, 0.05f, 1f, 0.35f) * surfaceScale;
    if (markRadius > 0) growth = Mathf.PI * markRadius * markRadius;
    // A mark on a gun or interactable never holds more blood than its 8 mm reserved disc.
    if (smallSurface) growth = Mathf.Min(growth, Mathf.PI * reservedRadius * reservedRadius);
    // Keep soak-level shape variety and prevent overlapping quads from shimmering.
    int occupied = 0;
    // Collects the layers used by overlapping stains: same collider or two static colliders,
    // normals within about 6 degrees, within 0.2 mm of the same plane, and reserved circles within
    // 15 percent of touching.
    Stain nearest = null;
    float nearestDistance = float.MaxValue;
    foreach (Stain p in stains) {
      if (!p.Go || !p.Surface) continue;
      if (p.Surface != hit.collider &&
          (p.Surface.attachedRigidbody || hit.collider.attachedRigidbody)) continue;
      if (Vector3.Dot(SurfaceNormal(p), hit.normal) < 0.995f) continue;
      Vector3 delta = p.Surface.transform.TransformPoint(p.LocalPoint) - hit.point;
      if (Mathf.Abs(Vector3.Dot(delta, hit.normal)) > 0.0002f) continue;
      float reserved = reservedRadius + p.ReservedRadius;
      if (delta.sqrMagnitude > reserved * reserved * 1.15f * 1.15f) continue;
      occupied |= 1 << p.Layer;
      if (delta.sqrMagnitude < nearestDistance) { nearest = p; nearestDistance = delta.sqrMagnitude; }
    }
    int layer = BloodLayers.FindFree(occupied);
    // With no free layer, an ordinary hit feeds the nearest overlapping non-trail stain, capped at
    // its own reserved disc; trail marks are simply dropped.
    if (layer < 0) {
      if (markRadius <= 0 && nearest != null && !nearest.TrailMark) {
        nearest.Color = BloodPalette.Mix(nearest.Color, nearest.Area, color, growth);
        nearest.Area = Mathf.Min(Mathf.PI * nearest.ReservedRadius * nearest.ReservedRadius,
            nearest.Area + growth);
        nearest.Last = Time.time;
      }
      return markRadius <= 0 && nearest != null && !nearest.TrailMark ? nearest : null;
    }
    GameObject go = Visual("BoneyCam surface blood", PrimitiveType.Quad);
    BuildWetMesh(); // cache generation is independent of the user's effect toggle
    // The quad gets a random spin around the normal, and its layer offset separates it from
    // overlapping stains.
    go.transform.position = hit.point + hit.normal * StainOffset(layer, smallSurface);
    go.transform.rotation = Quaternion.LookRotation(-hit.normal)
        * Quaternion.Euler(0, 0, Random.Range(0, 360));
    Transform surface = hit.collider.transform;
    // The starting Radius is 8 mm times the impact footprint, capped at the reserved radius, and
    // the quad starts at zero scale until the next stain pass sizes it.
    Stain stain = new() { TrailMark = markRadius > 0, SmallSurface = smallSurface,
      Shape = Random.Range(0, 8), Layer = layer, ReservedRadius = reservedRadius, Color = color, Go = go, Surface = hit.collider,
      LocalPoint = surface.InverseTransformPoint(hit.point),
      LocalNormal = surface.localToWorldMatrix.transpose.MultiplyVector(hit.normal).normalized,
      LocalTangent = surface.InverseTransformVector(go.transform.up),
      Area = growth, Radius = markRadius > 0 ? markRadius : Mathf.Min(reservedRadius, 0.008f * impact),
      Created = Time.time, Last = Time.time,
      Renderer = go.GetComponent<Renderer>() };
    stains.Add(stain);
    if (stain.TrailMark) splashStainCount++; else mainStainCount++;
    go.transform.localScale = Vector3.zero;
    // Only flat ceilings gradually release a bounded number of marks over ten seconds.
    if (!smallSurface && markRadius <= 0 && S.CeilingDrips.Value && hit.normal.y < -0.65f) {
      // Ceiling dripping is granted only when fewer than eight stains are dripping and none on the
      // same collider lies within 15 cm (0.0225 is 0.15 squared).
      int active = 0; bool nearby = false;
      foreach (Stain p in stains) if (p.CeilingEnd > Time.time && p.Surface) {
        active++;
        // A dripping ceiling source nearby suppresses a new one.
        if (p.Surface == hit.collider &&
            (p.Surface.transform.TransformPoint(p.LocalPoint) - hit.point).sqrMagnitude < 0.0225f)
          nearby = true;
      }
      if (active < 8 && !nearby) { stain.CeilingEnd = Time.time + 10f; stain.NextCeilingDrip = Time.time + 0.5f; }
    }
    return stain;
  }

  /// <summary>
  /// Keeps the per-kind counters in step before destroying the object and removing the entry.
  /// </summary>
  private void RemoveStain(int index) {
    Stain stain = stains[index];
    if (stain.TrailMark) splashStainCount--; else mainStainCount--;
    DestroyStain(stain);
    stains.RemoveAt(index);
  }

  /// <summary>
  /// Stains are appended in creation order, so this removes the oldest stains of the given kind
  /// first and leaves the other kind untouched.
  /// </summary>
  private void TrimStains(bool small, int limit) {
    int excess = (small ? splashStainCount : mainStainCount) - limit;
    int i = 0;
    while (excess > 0 && i < stains.Count) {
      if (stains[i].TrailMark == small) { RemoveStain(i); excess--; }
      else i++;
    }
  }

  private static void DestroyStain(Stain p) {
    if (p.Go) UnityEngine.Object.Destroy(p.Go);
  }

  /// <summary>
  /// Destroys all wounds, droplets, spares and stains and resets the timers, but keeps the shared
  /// materials, meshes and textures for reuse. The lit shader is retried later only if no wet
  /// material exists.
  /// </summary>
  internal void Clear() {
    mod.WoundParticles?.Clear();
    noseRollTimes.Clear();
    noseTrackedHead = null;
    noseLastVelocity = Vector3.zero;
    noseCooldown = 0f;
    nextStainUpdate = nextSpray = 0; sprayTimes.Clear();
    lastStainUpdate = Time.time;
    wounds.Clear();
    foreach (Drop d in drops) if (d.Go) UnityEngine.Object.Destroy(d.Go);
    drops.Clear();
    foreach (Drop d in spareDrops) if (d.Go) UnityEngine.Object.Destroy(d.Go);
    spareDrops.Clear();
    foreach (Stain p in stains) DestroyStain(p);
    stains.Clear();
    mainStainCount = splashStainCount = 0;
    if (!wetMaterial) triedWetShader = false;
  }

  /// <summary>
  /// Clears first so no stain or droplet still refers to a material or mesh when those are
  /// destroyed.
  /// </summary>
  internal void Dispose() {
    Clear();
    if (material) UnityEngine.Object.Destroy(material);
    if (wetMaterial) UnityEngine.Object.Destroy(wetMaterial);
    if (texture) UnityEngine.Object.Destroy(texture);
    if (stainMeshes != null) foreach (Mesh mesh in stainMeshes) if (mesh) UnityEngine.Object.Destroy(mesh);
    if (splashMeshes != null) foreach (Mesh mesh in splashMeshes) if (mesh) UnityEngine.Object.Destroy(mesh);
    if (masTextures != null) foreach (Texture2D tex in masTextures) if (tex) UnityEngine.Object.Destroy(tex);
  }
}
