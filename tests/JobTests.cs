/*
 * End-to-end xunit facts, one per feature scenario. Each drives an example host with menu, combat
 * and wait commands and asserts on parsed status blocks, the saved preferences or log lines. A
 * menu path with "=value" sets a control, and the bare path makes the host print it as "menu
 * <name> = <value>". The path prefixes here are shared with BranchTests through a static import.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace BoneyCam.Tests;

// One test a job (JOBS.md), each run through the example host as a player would.
public class JobTests
{
    /// <summary>
    /// UseLegacy is itself a button path and switches to mesh blood when sent; the other prefixes
    /// need a control name appended.
    /// </summary>
    internal const string Appearance = "menu BoneyCam/Blood & Appearance/", Legacy = "menu BoneyCam/Legacy Blood/", Spray = "menu BoneyCam/Gunshot Exit Spray/",
        Bones = "menu BoneyCam/Breakable Bones/", Sound = "menu BoneyCam/Sound Effects/", UseLegacy = Legacy + "Use Legacy Blood (mesh)";

    [Fact]
    public void J1_LoadsSavesAndReadsSettingsBack()
    {
        using var first = new Host();
        // Send without Status is enough because Quit waits for the host to exit and save.
        first.Send(Appearance + "Drops per second=8");
        var log = first.Quit();
        Assert.Contains("Loaded BoneyCam 0.4.31 by Sam Rivers", log);
        Assert.Contains("[BoneyCam] BoneyCam 0.4.31", log);
        // The migration flag is saved even on a fresh folder, so old values are migrated only
        // once.
        Assert.Contains("RestoreFiveDropRateApplied = true", first.Preferences);

        // A second host on the same folder must read the saved 8 back.
        using var second = new Host(first.UserData);
        second.Send(Appearance + "Drops per second");
        Assert.Contains("menu Drops per second = 8", second.Quit());
    }

    [Fact]
    public void J2_MenuControlsSaveAndResetPutsDefaultsBack()
    {
        using var host = new Host();
        // Three controls on different pages reach the file. Reset then restores true, 32 and a
        // field of view of 100, both in the file and as the menu reports them.
        host.Status(Appearance + "Blood enabled=off", Legacy + "Maximum wounds=7", "menu BoneyCam/Bodycam/Field of view=70");
        Assert.Contains("BloodEnabled = false", host.Preferences);
        Assert.Contains("MaxWounds = 7", host.Preferences);
        Assert.Contains("BodycamFov = 70", host.Preferences);
        host.Status(Appearance + "Reset all settings to defaults");
        Assert.Contains("BloodEnabled = true", host.Preferences);
        Assert.Contains("MaxWounds = 32", host.Preferences);
        host.Send(Appearance + "Blood enabled", Legacy + "Maximum wounds", "menu BoneyCam/Bodycam/Field of view");
        var log = host.Quit();
        Assert.Contains("menu Blood enabled = on", log);
        Assert.Contains("menu Maximum wounds = 32", log);
        Assert.Contains("menu Field of view = 100", log);
    }

    [Fact]
    public void J3_AWoundDripsAtTheRateUntilItsDurationEnds()
    {
        using var host = new Host();
        // Spray is off, so only drips count; at 5 drops a second, one second gives 4 to 6.
        var one = host.Status(Spray + "Exit spray enabled=off", Appearance + "Bleed duration (seconds)=6", "shoot chest", "wait 1");
        Assert.InRange(one.Particles, 4, 6); // 5 drops a second
        // By t = 8 the 6 s duration is over, so two more seconds add nothing.
        var ended = host.Status("wait 7");
        Assert.Equal(ended.Particles, host.Status("wait 2").Particles);
        Assert.True(ended.Particles > one.Particles);
    }

    [Fact]
    public void J4_ParticleBloodIsTheDefaultAndTheButtonsSwitchModes()
    {
        using var host = new Host();
        var particles = host.Status("shoot chest", "wait 1");
        Assert.True(particles.Particles > 0);
        Assert.Equal(0, particles.Droplets);
        // The legacy button clears the particles through SetEnabled, so the count falls to 0 while
        // the earlier wound feeds droplets or stains instead.
        var legacy = host.Status(UseLegacy, "wait 1");
        Assert.Equal(0, legacy.Particles);
        Assert.True(legacy.Droplets > 0 || legacy.Stains.Count > 0);
        var back = host.Status(Appearance + "Use Particle Blood", "wait 1");
        Assert.True(back.Particles > 0);
    }

    [Fact]
    public void J5_LegacyDropsLeaveStainsThatGrowDryAndFade()
    {
        using var host = new Host();
        // Drying takes 5 s and stains last 10 s. The biggest stain is the floor pool at height 0;
        // it grows by t = 2.5, falls below 70% of its red by t = 6.5, and is gone by t = 12.5.
        var early = host.Status(UseLegacy, Spray + "Exit spray enabled=off", Appearance + "Bleed duration (seconds)=2",
            Appearance + "Blood drying time (seconds)=5", Legacy + "Stain lifetime (seconds)=10", "shoot chest", "wait 1");
        var pool = early.Stains.MaxBy(s => s.Size);
        Assert.Equal("Floor", pool.Surface);
        Assert.Equal(0f, pool.Y, 2);
        var grown = host.Status("wait 1.5").Stains.MaxBy(s => s.Size);
        Assert.True(grown.Size > pool.Size);
        var dry = host.Status("wait 4").Stains.MaxBy(s => s.Size);
        Assert.True(dry.Red < grown.Red * 0.7f);
        Assert.Empty(host.Status("wait 6").Stains);
    }

    [Fact]
    public void J6_AGunshotSpraysOutOfTheFarSide()
    {
        using var host = new Host();
        var status = host.Status(UseLegacy, "shoot chest", "wait 1.5");
        // The log must report one exit hit adding 6 droplets, and a stain must land past z = 1.7.
        Assert.Contains("Exit spray: exit hit 1; added=6", host.Log);
        Assert.Contains(status.Stains, s => s.Z > 1.7f); // behind the NPC, away from the player
    }

    [Fact]
    public void J7_ShotPlayersBleedFromTheHitCollider()
    {
        using var host = new Host();
        var status = host.Status(Spray + "Exit spray enabled=off", "shoot player", "wait 1");
        Assert.Contains("Player wound on Chest", host.Log);
        // One second of the player's chest wound gives 3 to 6 particles.
        Assert.InRange(status.Particles, 3, 6);
    }

    [Fact]
    public void J8_AFaceIntoAWallBleedsFromTheNose()
    {
        using var host = new Host();
        Assert.True(host.Status("headbutt 5", "wait 1").Particles > 0);
        // A separate host is used so the earlier nosebleed cannot count toward the weaker
        // headbutt.
        Assert.Equal(0, Host.Once("headbutt 1", "wait 1").Particles);
    }

    [Fact]
    public void J9_VanillaBloodImpactsAreSkippedWhileSuppressed()
    {
        using var host = new Host();
        // Suppression is on by default, so the shot adds no vanilla impact until it is turned off.
        Assert.Equal(0, host.Status("shoot chest").Impacts);
        Assert.Equal(1, host.Status(Appearance + "Suppress vanilla blood impacts=off", "shoot chest").Impacts);
    }

    [Fact]
    public void J10_LocalDropletsAreAnnouncedAndReceivedOnesAreNot()
    {
        using var host = new Host();
        var received = host.Status("droplet 0 2 0.5 0 0 0");
        // A received droplet makes one particle but no announcement; after the shot, every
        // particle except that received one is announced.
        Assert.Equal((1, 0), (received.Particles, received.Announced));
        var shot = host.Status("shoot chest", "wait 1");
        Assert.Equal(shot.Particles - 1, shot.Announced);
    }

    [Fact]
    public void J11_TheBodycamRidesOnTheChestAndTheHelmetcamOnTheHead()
    {
        using var host = new Host();
        var body = host.Status("menu BoneyCam/Bodycam/Enable bodycam=on", "menu BoneyCam/Bodycam/Field of view=70", "wait 0.5");
        Assert.Equal("pos=(0.00, 1.51, 0.20) angles=(12.00, 0.00, 0.00) fov=70.0 enabled=True", body.Camera);
        var head = host.Status("menu BoneyCam/Bodycam/Enable bodycam=off", "menu BoneyCam/Helmetcam/Enable helmetcam=on", "wait 1.5");
        Assert.StartsWith("pos=(0.19, 1.76, 0.17)", head.Camera);
        Assert.Equal("none", host.Status("menu BoneyCam/Helmetcam/Enable helmetcam=off", "wait 0.1").Camera);
    }

    [Fact]
    public void J12_LandingDropsPlayDripsThatNeverRepeatInARow()
    {
        using var host = new Host();
        host.Send(UseLegacy, "shoot chest");
        Voice last = null;
        int pairs = 0;
        for (int i = 0; i < 40; i++)
        {
            var voice = host.Status("wait 0.05").Voice("Blood impact 0");
            if (voice == null) continue;
            Assert.Matches("^BloodDrip-[0-3][0-9]$", voice.Clip);
            if (last != null && voice.Plays == last.Plays + 1) { Assert.NotEqual(last.Clip, voice.Clip); pairs++; }
            last = voice;
        }
        Assert.True(pairs >= 5, $"only {pairs} consecutive drips seen");
    }

    [Fact]
    public void J13_AnExplosionDucksTheGameAndRingsThenRecovers()
    {
        using var host = new Host();
        // A grenade at 3 starts the ringing voice and ducks the listener below 0.5.
        var ringing = host.Status("explode 3 grenade", "wait 0.1");
        Assert.True(ringing.Voice("Ringing").Volume > 0f);
        Assert.True(ringing.Listener < 0.5f);
        // 13 s later the listener is back at 1 and the ringing is silent; a force explosion ducks
        // the listener as well.
        var after = host.Status("wait 13");
        Assert.Equal(1f, after.Listener);
        Assert.Equal(0f, after.Voice("Ringing").Volume);
        Assert.True(host.Status("explode 3 force", "wait 0.1").Listener < 0.5f);
    }

    [Fact]
    public void J14_HeavyBluntHitsAndTwistsBreakBonesUntilRestored()
    {
        using var host = new Host();
        // A 30 blunt hit with breakable bones on frees the forearm and zeroes the hand's weight.
        var blunt = host.Status(Bones + "NPC breakable bones=on", "hit forearm blunt 30", "wait 0.1");
        Assert.Equal("Free/Free/Free", blunt.Joints["forearm"]);
        Assert.Equal(0f, blunt.Weights["hand"]);
        Assert.StartsWith("BoneBreak-0", blunt.Voice("Bone break 0").Clip);
        // After a revive, a second hit breaks the forearm again, and the bone-break voices total
        // two plays.
        var again = host.Status("revive", "wait 0.1", "hit forearm blunt 30", "wait 0.1");
        Assert.Equal("Free/Free/Free", again.Joints["forearm"]); // the second break stays broken too
        Assert.Equal(2, again.Voices.Where(v => v.Name.StartsWith("Bone break")).Sum(v => v.Plays));

        // Despawning restores the joint and weight. Then a 120-degree twist over 1 s frees the
        // forearm, and a 90-degree neck twist over 0.2 s breaks the neck and kills.
        var restored = host.Status("despawn", "wait 0.1");
        Assert.Equal("Limited/Limited/Limited", restored.Joints["forearm"]);
        Assert.Equal(1f, restored.Weights["hand"]);
        var twisted = host.Status("grab upperarm forearm", "wait 0.5", "twist 120 1", "wait 1.5");
        Assert.Equal("Free/Free/Free", twisted.Joints["forearm"]);
        var neck = host.Status("grab chest head", "wait 0.5", "twist 90 0.2", "wait 0.5");
        Assert.Equal("Free/Free/Free", neck.Joints["head"]);
        Assert.False(neck.Alive);
    }

    [Fact]
    public void J15_UnloadingReleasesEverythingAndQuittingSaves()
    {
        using var host = new Host();
        var busy = host.Status(UseLegacy, Bones + "NPC breakable bones=on", "menu BoneyCam/Bodycam/Enable bodycam=on",
            "hit forearm blunt 30", "shoot chest", "explode 3 grenade", "wait 1");
        Assert.NotEmpty(busy.Stains);
        // Unloading clears stains, droplets and voices, resets the listener to 1 and restores the
        // forearm.
        var unloaded = host.Status("unload");
        Assert.Empty(unloaded.Stains);
        Assert.Equal(0, unloaded.Droplets);
        Assert.Empty(unloaded.Voices);
        Assert.Equal(1f, unloaded.Listener);
        Assert.Equal("Limited/Limited/Limited", unloaded.Joints["forearm"]);
        // Deleting the file before quitting shows that the quit itself writes the preferences
        // again, with the bodycam still on.
        File.Delete(Path.Combine(host.UserData, "MelonPreferences.cfg"));
        host.Quit();
        Assert.Contains("BodycamEnabled = true", host.Preferences);
    }
}
