/*
 * Xunit facts that drive the example host through menu settings and simulated hits, shots,
 * droplets, explosions and twists, then check counts and strings parsed from its status blocks.
 * Most scenarios use Host.Once for a fresh process; a test holds one Host across several Status
 * calls when a later state depends on an earlier one. Menu paths come from the prefixes imported
 * from JobTests.
 */
using System.IO;
using System.Linq;
using Xunit;
using static BoneyCam.Tests.JobTests;

namespace BoneyCam.Tests;

// The switches, thresholds, caps and harmless mistakes the jobs rest on.
public class BranchTests
{
    /// <summary>
    /// Turns exit spray off, so only the wound's own drips are counted.
    /// </summary>
    const string NoSpray = Spray + "Exit spray enabled=off";

    /// <summary>
    /// A fresh host, the commands, one status, and that status's particle count.
    /// </summary>
    static int Particles(params string[] commands) => Host.Once(commands).Particles;

    [Fact]
    public void LegacyPreferencesAreMigratedOnce()
    {
        var folder = Directory.CreateTempSubdirectory("boneycam").FullName;
        // Preferences are written under older keys before the host starts. After Quit saves, the
        // two nosebleed switches appear as NosebleedsEnabled, and the rate of 10 and lifetime of
        // 100 come back as 5 and 300 rather than as written.
        File.WriteAllText(Path.Combine(folder, "MelonPreferences.cfg"),
            "[BoneyCam]\nWallImpactNosebleeds = false\nNpcBluntFaceNosebleeds = false\nDropsPerSecond = 10\nStainLifetimeSeconds = 100\n");
        using var host = new Host(folder);
        host.Quit();
        Assert.Contains("NosebleedsEnabled = false", host.Preferences);
        Assert.Contains("DropsPerSecond = 5", host.Preferences);
        Assert.Contains("StainLifetimeSeconds = 300", host.Preferences);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void NpcWoundsNeedDamageAndASharpOrPiercingHit()
    {
        // A cutting hit of 10 bleeds. A stab with sharp bleeding off, a blunt hit, a piercing hit
        // of 0 damage and a shot with blood off each leave 0 particles.
        Assert.True(Particles("hit chest cutting 10", "wait 1") > 0);
        Assert.Equal(0, Particles(Appearance + "Sharp melee bleeding=off", "hit chest stabbing 10", "wait 1"));
        Assert.Equal(0, Particles("hit chest blunt 10", "wait 1"));
        Assert.Equal(0, Particles("hit chest piercing 0", "wait 1"));
        Assert.Equal(0, Particles(Appearance + "Blood enabled=off", "shoot chest", "wait 1"));
    }

    [Fact]
    public void OnlyBleedAfterDeathHoldsDripsUntilTheNpcDies()
    {
        using var host = new Host();
        // With spray off and bleeding held until death, a survivable shot leaves nothing; the
        // 100-damage shot on the same host kills, and the held wound then drips.
        Assert.Equal(0, host.Status(NoSpray, Appearance + "Only bleed after death=on", "shoot chest", "wait 1").Particles);
        var dead = host.Status("shoot chest 100", "wait 1");
        Assert.False(dead.Alive);
        Assert.True(dead.Particles > 0);
    }

    [Fact]
    public void ARepeatHitOnTheSameSpotExtendsTheWound()
    {
        using var host = new Host();
        // The duration is 2 s, so the first wound alone would stop at t = 2. The second shot at t
        // = 1.5 must keep the count rising between the statuses at t = 2.5 and t = 3.
        var before = host.Status(NoSpray, Appearance + "Bleed duration (seconds)=2", "shoot chest", "wait 1.5", "shoot chest", "wait 1");
        Assert.True(host.Status("wait 0.5").Particles > before.Particles); // past the first hit's end
    }

    [Fact]
    public void StainsTakeTheNpcColourOnlyWhenAsked()
    {
        string[] Shot(string colours) => new[] { UseLegacy, NoSpray, Appearance + "Use NPC blood colours=" + colours, "shoot chest", "wait 1.5" };
        // Legacy mode is chosen because the stains checked are the mesh ones. The red bounds of
        // 0.38 and 0.31 separate the two colourings without pinning either value.
        Assert.True(Host.Once(Shot("on")).Stains.Max(s => s.Red) > 0.38f);
        Assert.True(Host.Once(Shot("off")).Stains.Max(s => s.Red) < 0.31f);
    }

    [Fact]
    public void ExitSprayNeedsAProjectileAndPassesItsChance()
    {
        using var melee = new Host();
        // A melee piercing hit has no projectile callback, which the host logs. On the second
        // host, a chance of 0 skips the burst, is logged, and leaves no particle in that same
        // status.
        melee.Status("hit chest piercing 10");
        Assert.Contains("Exit spray: no matching projectile callback", melee.Log);
        using var unlucky = new Host();
        Assert.Equal(0, unlucky.Status(Spray + "Chance (0 to 1)=0", Appearance + "Drops per second=0.5", "shoot chest").Particles);
        Assert.Contains("Exit spray: burst chance skipped", unlucky.Log);
    }

    [Fact]
    public void PlayersBleedOnlyWithPlayerBleedingOn()
    {
        using var host = new Host();
        // The log check also shows that no player wound was created at all, not just that it
        // emitted nothing.
        Assert.Equal(0, host.Status(Appearance + "Player bleeding=off", "shoot player", "wait 1").Particles);
        Assert.DoesNotContain("Player wound", host.Log);
    }

    [Fact]
    public void BluntFaceHitsOnNpcsAndOtherPlayersBleedFromTheNose()
    {
        // Six blunt hits 0.4 s apart on one target. Only some of them need to cause a nosebleed,
        // for an NPC head and for a remote player, and none may once Nosebleeds is off.
        string[] Punches(string target) => Enumerable.Range(0, 6).SelectMany(_ => new[] { $"hit {target} blunt 10", "wait 0.4" }).ToArray();
        Assert.True(Particles(Punches("head")) > 0);
        Assert.True(Particles(Punches("remote")) > 0);
        Assert.Equal(0, Particles(Punches("head").Prepend(Appearance + "Nosebleeds=off").ToArray()));
    }

    [Fact]
    public void VanillaImpactsStayWhileBloodIsOff()
    {
        // Vanilla impact suppression, which J9 shows is on by default, does not apply while blood
        // is off, so the one vanilla impact still happens.
        Assert.Equal(1, Host.Once(Appearance + "Blood enabled=off", "shoot chest").Impacts);
    }

    [Fact]
    public void ReceivedDropletsWithAnImpossibleVelocityAreDropped()
    {
        // The six numbers read as position then velocity. A speed of 200 along x is rejected,
        // while J10 accepts the same droplet at rest.
        Assert.Equal(0, Particles("droplet 0 2 0.5 200 0 0", "wait 0.1"));
    }

    [Fact]
    public void CeilingStainsDripBackDown()
    {
        using var host = new Host();
        // Thrown up at 6 from a height of 2.5, the droplet stains the ceiling, and a drip from
        // that stain reaches the floor at about the same z of 0.5.
        var status = host.Status(UseLegacy, "droplet 0 2.5 0.5 0 6 0", "wait 3");
        Assert.Contains(status.Stains, s => s.Surface == "Ceiling");
        Assert.Contains(status.Stains, s => s.Surface == "Floor" && System.Math.Abs(s.Z - 0.5f) < 0.1f);
    }

    [Fact]
    public void GunsAndPropsTakeSmallStampsThatNeverPool()
    {
        // Six drops land on the gun, and two more at z = -1 feed the floor. Each gun stamp stays
        // under 0.03, while the floor stain must exceed four times the largest stamp.
        var onGun = Enumerable.Repeat("droplet -1 0.6 1 0 0 0", 6);
        var status = Host.Once(onGun.Prepend(UseLegacy).Concat(new[] { "droplet -1 0.6 -1 0 0 0", "droplet -1 0.6 -1 0 0 0", "wait 1" }).ToArray());
        var gun = status.Stains.Where(s => s.Surface == "Gun").ToList();
        Assert.NotEmpty(gun);
        Assert.All(gun, s => Assert.True(s.Size < 0.03f, $"stamp {s.Size}"));
        Assert.Contains(status.Stains, s => s.Surface == "Floor" && s.Size > 4 * gun.Max(g => g.Size));
    }

    [Fact]
    public void LegacyDropletAndStainCapsHold()
    {
        // Thirty droplets from a height of 2.9 on a 6-by-5 grid. x = i % 6 - 2.5 spans -2.5 to
        // 2.5, and z = i / 6 * 0.5 - 3 spans -3 to -1 by integer division; for example, i = 13
        // gives (-1.5, 2.9, -2). Prepend puts UseLegacy first, then the cap.
        var rain = Enumerable.Range(0, 30).Select(i => $"droplet {i % 6 - 2.5f} 2.9 {i / 6 * 0.5f - 3} 0 0 0").ToArray();
        Assert.Equal(16, Host.Once(rain.Prepend(Legacy + "Maximum droplets=16").Prepend(UseLegacy).ToArray()).Droplets);
        // With splash droplets off, only direct landings stain, so the 20-stain cap must be hit
        // exactly.
        var stains = Host.Once(rain.Prepend(Legacy + "Maximum surface stains=20").Prepend(Appearance + "Scattered splash droplets=off").Prepend(UseLegacy).Append("wait 2").ToArray());
        Assert.Equal(20, stains.Stains.Count);
    }

    [Fact]
    public void DripSoundsNeedTheSettingAndANearbyLanding()
    {
        // No drip voice plays with sounds off or for a landing at (9, 1, 9) far from the player;
        // the same drop at (0, 1, 0.5) does play.
        Assert.Null(Host.Once(UseLegacy, Sound + "Blood impact sounds=off", "droplet 0 1 0.5 0 0 0", "wait 1").Voice("Blood impact 0"));
        Assert.Null(Host.Once(UseLegacy, "droplet 9 1 9 0 0 0", "wait 1").Voice("Blood impact 0"));
        Assert.NotNull(Host.Once(UseLegacy, "droplet 0 1 0.5 0 0 0", "wait 1").Voice("Blood impact 0"));
    }

    [Fact]
    public void OnlyNearbyExplosionsRingWhileRingingIsOn()
    {
        // The listener stays at 1 for a grenade at 20, or at 3 with ringing off; J13 shows a
        // grenade at 3 ducking below 0.5.
        Assert.Equal(1f, Host.Once("explode 20 grenade", "wait 0.1").Listener);
        Assert.Equal(1f, Host.Once(Sound + "Explosion ringing=off", "explode 3 grenade", "wait 0.1").Listener);
    }

    [Fact]
    public void BluntBreaksNeedTheFeaturesAndEnoughDamage()
    {
        // The forearm's three motion parts stay Limited after 20 damage, after 30 with breakable
        // bones off (the default), and after 30 with blunt breaks off; J14 shows that 30 with both
        // on frees them.
        string Forearm(params string[] commands) => Host.Once(commands.Append("wait 0.1").ToArray()).Joints["forearm"];
        Assert.Equal("Limited/Limited/Limited", Forearm(Bones + "NPC breakable bones=on", "hit forearm blunt 20"));
        Assert.Equal("Limited/Limited/Limited", Forearm("hit forearm blunt 30"));
        Assert.Equal("Limited/Limited/Limited", Forearm(Bones + "NPC breakable bones=on", Bones + "Blunt impact limb breaks=off", "hit forearm blunt 30"));
    }

    [Fact]
    public void TwistsBreakOnlyPastTheStrainAndTheNeckOnlyWhenFast()
    {
        const string On = Bones + "NPC breakable bones=on";
        // The twist arguments are angle then seconds. A 30-degree twist stays under the strain,
        // and a 90-degree neck twist over 2 s is too slow to kill. A 120-degree spine twist keeps
        // the joint unless spine paralysis is on, which frees the chest and zeroes the head
        // weight.
        Assert.Equal("Limited/Limited/Limited", Host.Once(On, "grab upperarm forearm", "wait 0.5", "twist 30 1", "wait 1.5").Joints["forearm"]);
        Assert.True(Host.Once(On, "grab chest head", "wait 0.5", "twist 90 2", "wait 2.5").Alive);
        Assert.Equal("Limited/Limited/Limited", Host.Once(On, "grab hips chest", "wait 0.5", "twist 120 1", "wait 1.5").Joints["chest"]);
        var spine = Host.Once(On, Bones + "Spine injury paralysis=on", "grab hips chest", "wait 0.5", "twist 120 1", "wait 1.5");
        Assert.Equal("Free/Free/Free", spine.Joints["chest"]);
        Assert.Equal(0f, spine.Weights["head"]);
    }

    [Fact]
    public void InjuriesRestoreFromTheButtonAndWhenTheFeatureGoesOff()
    {
        using var host = new Host();
        // On one host, both the restore button and turning the feature off return a broken forearm
        // to Limited.
        host.Status(Bones + "NPC breakable bones=on", "hit forearm blunt 30", "wait 0.1");
        Assert.Equal("Limited/Limited/Limited", host.Status(Bones + "Restore NPC bone injuries", "wait 0.1").Joints["forearm"]);
        host.Status("hit forearm blunt 30", "wait 0.1");
        Assert.Equal("Limited/Limited/Limited", host.Status(Bones + "NPC breakable bones=off", "wait 0.1").Joints["forearm"]);
    }
}
