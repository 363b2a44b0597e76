// Example host doing MelonLoader's and the game's part for BoneyCam; this file is MelonLoader's part (load, patch, frames) and the player's commands.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Combat;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BoneyCam.Example;

/// <summary>
/// Main catches this for each command, prints "? " and the message, and goes on to the next line;
/// other exceptions are not caught there.
/// </summary>
sealed class BadInput(string reason) : Exception(reason);

/// <summary>
/// Loads the mod, patches it, drives its callbacks on a simulated clock, and turns each line of
/// standard input into an action in the Level.
/// </summary>
static class Program
{
    /// <summary>
    /// Frames run at 60 Hz and fixed steps at 50 Hz, so on average 5 fixed steps run in every 6
    /// frames.
    /// </summary>
    const float FrameTime = 1f / 60f, FixedTime = 0.02f;
    const string Help = """
        wait SECONDS                       run frames (60 per second, fixed steps at 50 Hz)
        shoot TARGET [DAMAGE]              a bullet from your head (30 damage); TARGET: hips chest head upperarm forearm hand player remote
        hit TARGET TYPE DAMAGE             a melee hit from 0.3 m in front; TYPE: blunt cutting stabbing piercing
        headbutt SPEED                     your face into the wall at SPEED m/s, then back to the origin
        grab LEFT RIGHT                    hold NPC parts (or none) in your hands
        twist DEGREES SECONDS              sets the right hand turning; the following waits run it
        explode DISTANCE grenade|force     an explosion DISTANCE m in front of your head
        droplet X Y Z VX VY VZ             a droplet from another mod (Mod.ReceiveDroplet)
        menu PATH[=VALUE]                  BoneMenu: press a button, or show or set a control (on/off, numbers)
        despawn | revive | unload          the NPC goes back to its pool / comes back; the scene unloads
        status                             what you see and hear
        quit                               the game closes (also at end of input)
        """;
    /// <summary>
    /// accumulator carries time not yet used by a fixed step, fixedSteps counts every fixed step
    /// since start for FixedSteps, and announced counts DropletEmitted events for status.
    /// </summary>
    static MelonMod mod;
    static Level level;
    static float accumulator;
    static int fixedSteps, announced;

    static int Main(string[] args)
    {
        // The invariant culture keeps number parsing and printing the same on every machine
        // locale.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var userData = Path.Combine(Environment.CurrentDirectory, "UserData");
        // Only --userdata PATH is recognised; a trailing --userdata with no path is reported as
        // unknown.
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--userdata" && i + 1 < args.Length) userData = args[++i];
            else Console.WriteLine($"? unknown option {args[i]}");
        // Set before the mod is created, so any preferences it reads come from this file.
        MelonPreferences.FilePath = Path.Combine(userData, "MelonPreferences.cfg");

        var assembly = Assembly.Load("BoneyCam");
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
        // The mod type comes from the assembly's MelonInfo attribute and is created with its
        // parameterless constructor.
        mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        Console.WriteLine($"Loaded {info.Name} {info.Version} by {info.Author}");
        mod.HarmonyInstance.PatchAll(assembly);
        Mod.DropletEmitted += (_, _, _) => announced++;
        level = new Level();
        // Page.Root exists before OnInitializeMelon runs, and Menu refuses to work without it.
        Page.Root = new Page("Root", Color.white);
        mod.OnInitializeMelon();
        // One frame runs before the first command, so the mod's first fixed step and update have
        // already happened.
        Frame();

        // Both quit and end of input leave the loop and reach OnDeinitializeMelon.
        for (string line; (line = Console.ReadLine()) != null;)
        {
            // Words are split on spaces with empty entries dropped; the trimmed raw line is also
            // passed because menu paths are read from the raw text.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (words.Length == 0) continue;
            if (words[0] == "quit") break;
            try { Run(words, line.Trim()); }
            catch (BadInput e) { Console.WriteLine("? " + e.Message); }
        }
        mod.OnDeinitializeMelon();
        return 0;
    }

    static void Run(string[] a, string line)
    {
        switch (a[0])
        {
            case "help": Console.WriteLine(Help.TrimEnd()); break;
            case "wait": Frames(Seconds(Arg(a, 1))); break;
            // Damage is 30 when no second argument is given.
            case "shoot": Shoot(Arg(a, 1), a.Length > 2 ? Number(a[2]) : 30); break;
            case "hit": Hit(Arg(a, 1), Kind(Arg(a, 2)), Number(Arg(a, 3))); break;
            case "headbutt": Headbutt(Number(Arg(a, 1))); break;
            // Both names are resolved before either hand is assigned, so an unknown name changes
            // neither hand; "none" empties a hand.
            case "grab": (level.LeftGrip, level.RightGrip) = (Grip(Arg(a, 1)), Grip(Arg(a, 2))); break;
            // Seconds must be above 0 because Twist divides by it.
            case "twist": level.Twist(Number(Arg(a, 1)), Seconds(Arg(a, 2)) is > 0f and var s ? s : throw new BadInput("twist needs SECONDS above 0")); break;
            case "explode": Explode(Number(Arg(a, 1)), Arg(a, 2)); break;
            case "droplet":
                // The six numbers are a position and then a velocity; the colour is fixed.
                var n = Enumerable.Range(1, 6).Select(i => Number(Arg(a, i))).ToArray();
                Mod.ReceiveDroplet(new Vector3(n[0], n[1], n[2]), new Vector3(n[3], n[4], n[5]), new Color(0.3f, 0.012f, 0.018f));
                break;
            // Arg only checks that a path is present; Menu reads the text after the four letters
            // of "menu".
            case "menu": Arg(a, 1); Menu(line.Substring(4).Trim()); break;
            case "despawn": level.Brain.OnPoolDeInitialize(); break;
            case "revive": level.Brain.OnResurrection(); break;
            // A scene unload is reported with build index 0 and the name "Sandbox".
            case "unload": mod.OnSceneWasUnloaded(0, "Sandbox"); break;
            case "status": Status(); break;
            default: throw new BadInput($"unknown command {a[0]} (try help)");
        }
    }

    static string Arg(string[] a, int i) => i < a.Length ? a[i] : throw new BadInput($"{a[0]} needs more arguments (try help)");

    /// <summary>
    /// NaN and infinities are rejected along with text that does not parse.
    /// </summary>
    static float Number(string s) =>
        float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && float.IsFinite(v) ? v : throw new BadInput($"not a number: {s}");

    /// <summary>
    /// Accepts 0 to 3600 seconds inclusive.
    /// </summary>
    static float Seconds(string s) => Number(s) is var v && v >= 0 && v <= 3600 ? v : throw new BadInput($"not a time in seconds: {s}");

    static AttackType Kind(string s) => s switch
    {
        "blunt" => AttackType.Blunt, "cutting" => AttackType.Cutting, "stabbing" => AttackType.Stabbing, "piercing" => AttackType.Piercing,
        _ => throw new BadInput($"unknown attack type {s}"),
    };

    static int PartIndex(string name) => Array.IndexOf(Level.PartNames, name) is var i && i >= 0 ? i : throw new BadInput($"unknown part {name}");

    static Grip Grip(string name) => name == "none" ? null : level.Parts[PartIndex(name)].GetComponent<Grip>();

    // The target's collider, the way it faces, and its muscle index (-1 for players).
    static (Collider Collider, Vector3 Forward, int Muscle) Target(string name) => name switch
    {
        "player" => (level.Local.transform.Find("Chest").GetComponent<Collider>(), level.Local.transform.forward, -1),
        "remote" => (level.Remote.physicsRig.m_head.GetComponent<Collider>(), level.Remote.transform.forward, -1),
        _ => (level.Parts[PartIndex(name)], level.Puppet.transform.forward, PartIndex(name)),
    };

    /// <summary>
    /// Advances the clocks, runs each fixed step that is due (Level.Step first, then the mod's
    /// OnFixedUpdate, so the mod reads physics that has already moved), then Update and LateUpdate,
    /// and finally both rigs' LateUpdate.
    /// </summary>
    static void Frame()
    {
        Time.time += FrameTime;
        Time.unscaledTime += FrameTime;
        Time.deltaTime = Time.unscaledDeltaTime = FrameTime;
        Time.fixedDeltaTime = FixedTime;
        // The 1e-5 tolerance keeps float rounding from dropping a step. Accumulating 1/60 six
        // times reaches about 0.02 on the sixth frame, and the tolerance lets that fifth step run,
        // so 6 frames give 5 steps.
        for (accumulator += FrameTime; accumulator >= FixedTime - 1e-5f; accumulator -= FixedTime)
        {
            level.Step(FixedTime);
            mod.OnFixedUpdate();
            fixedSteps++;
        }
        mod.OnUpdate();
        mod.OnLateUpdate();
        level.Local.LateUpdate();
        level.Remote.LateUpdate();
    }

    static void Frames(float seconds)
    {
        // Seconds are rounded to whole frames: 0.5 s gives 30 frames, and 0 runs none.
        for (int i = Mathf.RoundToInt(seconds / FrameTime); i > 0; i--) Frame();
    }

    static void FixedSteps(int count)
    {
        // A frame adds less than 0.02 s, so it runs at most one fixed step, and this loop stops
        // after exactly count steps.
        for (int end = fixedSteps + count; fixedSteps < end;) Frame();
    }

    static void Shoot(string name, float damage)
    {
        var (collider, forward, _) = Target(name);
        var center = collider.bounds.center;
        // The bullet starts at the local head, except when the target is the local player's own
        // chest; then it starts one metre in front of the chest.
        var origin = name == "player" ? center + forward : Player.Head.position;
        var bullet = new GameObject("Bullet").AddComponent<Projectile>();
        bullet._attack = new Attack { damage = damage, attackType = AttackType.Piercing, origin = origin, direction = (center - origin).normalized, collider = collider };
        // The attack is delivered at once through the projectile's callback, and the bullet object
        // is destroyed afterwards.
        bullet.ExecuteEventCallback();
        Object.Destroy(bullet.gameObject);
    }

    static void Hit(string name, AttackType type, float damage)
    {
        var (collider, forward, muscle) = Target(name);
        var center = collider.bounds.center;
        // The hit comes from 0.3 m in front of the target's centre, along the target's forward,
        // and points back at it.
        var attack = new Attack { damage = damage, attackType = type, origin = center + forward * 0.3f, direction = -forward, collider = collider };
        // NPC parts take damage through the NPC's health with their muscle index; "player" and
        // "remote" pass the attack to the damage receiver on the chosen collider, the chest or the
        // head.
        if (muscle >= 0) level.Nav.health.TakeDamage(muscle, attack);
        else collider.GetComponent<PlayerDamageReceiver>().ReceiveAttack(attack);
    }

    // The wall's face is at z = 3.2; the mod ignores the >1 m jumps there and back as teleports.
    static void Headbutt(float speed)
    {
        var rig = level.Local.transform;
        var head = level.Local.physicsRig.m_head;
        var body = head.GetComponent<Rigidbody>();
        // Moves the rig root so the head lands at x = -2, z = 3.1 at its current height, 0.1 m in
        // front of the wall.
        rig.position += new Vector3(-2, head.position.y, 3.1f) - head.position;
        FixedSteps(3);
        // For one step the head has the given speed. MoveHead's ray always reaches at least 0.1 m,
        // so it finds the wall and the head does not move into it.
        body.velocity = new Vector3(0, 0, speed);
        FixedSteps(1);
        body.velocity = Vector3.zero;
        FixedSteps(3);
        // Puts the rig back at the origin and the head at its original local position.
        rig.position = Vector3.zero;
        head.localPosition = new Vector3(0, 1.6f, 0);
    }

    static void Explode(float distance, string kind)
    {
        if (kind != "grenade" && kind != "force") throw new BadInput($"unknown explosion {kind}");
        var blast = new GameObject("Explosion");
        // The blast is placed along the head's forward; a negative distance puts it behind.
        blast.transform.position = Player.Head.position + Player.Head.forward * distance;
        if (kind == "grenade") blast.AddComponent<RigidbodyProjectile>().BlowUp();
        else blast.AddComponent<SimpleExplosionForce>().OnEnable();
        Object.Destroy(blast);
    }

    /// <summary>
    /// Reads "A/B/Label" with an optional "=value". Every name before the last is a page below
    /// Page.Root, and the last name is the item on that page; "A/B=90" sets item B on page A to 90.
    /// </summary>
    static void Menu(string spec)
    {
        int eq = spec.IndexOf('=');
        string value = eq < 0 ? null : spec[(eq + 1)..].Trim();
        var names = (eq < 0 ? spec : spec[..eq]).Split('/', StringSplitOptions.TrimEntries);
        var page = Page.Root ?? throw new BadInput("no BoneMenu yet");
        foreach (var name in names[..^1]) page = page.FindPage(name) ?? throw new BadInput($"no menu page {name}");
        var label = names[^1];
        switch (page.Find(label))
        {
            // A button is pressed only when no value is given; a value sends it to the default
            // case.
            case FunctionElement button when value == null:
                button.Invoke();
                Console.WriteLine($"menu {label} pressed");
                break;
            case BoolElement toggle:
                // Only on/true and off/false are accepted.
                if (value != null) toggle.Set(value is "on" or "true" ? true : value is "off" or "false" ? false : throw new BadInput($"not on/off: {value}"));
                Console.WriteLine($"menu {label} = {(toggle.Value ? "on" : "off")}");
                break;
            case FloatElement slider:
                if (value != null) slider.Set(Number(value));
                Console.WriteLine($"menu {label} = {slider.Value}");
                break;
            case IntElement whole:
                if (value != null) whole.Set(int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : throw new BadInput($"not a whole number: {value}"));
                Console.WriteLine($"menu {label} = {whole.Value}");
                break;
            case null: throw new BadInput($"no menu item {label}");
            default: throw new BadInput($"{label} takes no value");
        }
    }

    /// <summary>
    /// Prints the NPC's health, joints and muscle weights, then finds the mod's objects by name:
    /// droplets, wound particles, stains with their colour and the surface under them, the audio
    /// voices, the listener volume, the camera, and the effect and droplet counters.
    /// </summary>
    static void Status()
    {
        var health = level.Nav.health;
        Console.WriteLine($"npc hp={health.cur_hp:F1} alive={level.Puppet.isAlive} brainDead={level.Brain.isDead}");
        for (int i = 0; i < level.Parts.Length; i++)
            if (level.Parts[i].GetComponent<ConfigurableJoint>() is { } j)
                Console.WriteLine($"joint {Level.PartNames[i]} motion={j.angularXMotion}/{j.angularYMotion}/{j.angularZMotion}");
        for (int i = 0; i < level.Puppet.muscles.Length; i++)
            Console.WriteLine($"muscle {Level.PartNames[i]} weight={level.Puppet.muscles[i].state.muscleWeightMlp:F2}");
        var all = Object.FindObjectsOfType<Transform>();
        var particles = Object.FindObjectsOfType<ParticleSystem>().FirstOrDefault(p => p.name == "BoneyCam wound particles");
        Console.WriteLine($"droplets={all.Count(t => t.name == "BoneyCam droplet")} particles={(particles ? particles.particleCount : 0)}");
        foreach (var stain in all.Where(t => t.name == "BoneyCam surface blood"))
        {
            var block = new MaterialPropertyBlock();
            stain.GetComponent<Renderer>().GetPropertyBlock(block);
            // Casts 0.1 m along the stain's forward, starting 5 cm behind it, on every layer and
            // including triggers, and reports the first collider that is not the stain itself.
            var surface = Physics.RaycastAll(stain.position - stain.forward * 0.05f, stain.forward, 0.1f, ~0, QueryTriggerInteraction.Collide)
                .Select(h => h.collider).FirstOrDefault(c => c.transform != stain);
            Console.WriteLine($"stain pos={stain.position} size={stain.localScale.x:F3} color={block.GetColor("_BaseColor")} surface={(surface ? surface.name : "none")}");
        }
        var audio = all.FirstOrDefault(t => t.name == "BoneyCam audio");
        if (audio)
            foreach (var voice in audio.GetComponentsInChildren<AudioSource>(true))
                Console.WriteLine($"voice {voice.name} clip={(voice.clip ? voice.clip.name : "none")} volume={voice.volume:F3} playing={voice.isPlaying} plays={voice.timesPlayed}");
        Console.WriteLine($"listener volume={AudioListener.volume:F3}");
        var camera = Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.name == "BoneyCam spectator only");
        Console.WriteLine(camera
            ? $"camera pos={camera.transform.position} angles={camera.transform.eulerAngles} fov={camera.fieldOfView:F1} enabled={camera.enabled}"
            : "camera none");
        Console.WriteLine($"impacts={ImpactProperties.EffectsSpawned}");
        Console.WriteLine($"announced={announced}");
    }
}
