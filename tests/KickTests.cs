using GameNetcodeStuff;
using SpartanKick;
using UnityEngine;
using Xunit;

public class KickTests : PluginTest
{
    [Fact]
    public void Load_BindsTheSettingsAndTheKickKeyAndHooksPlayerUpdate()
    {
        Assert.Contains("[Info   :SpartanKick] SpartanKick v1.2.0 loaded! Kick bound to 'MiddleMouse'.", LoadOutput);
        foreach (var line in new[] { "[General]", "Enabled = true", "Keybind = MiddleMouse", "KickRange = 2.8", "KickCooldown = 1.5",
                     "StaminaCost = 0.1", "ShowFirstPersonLeg = true", "[Enemies]", "PushDistance = 3.5", "StunDuration = 1.25",
                     "Damage = 1", "[Doors]", "DoorBreachEnabled = true", "DoorBreachChance = 0.5" })
            Assert.Contains(line, ConfigAtLoad);
        Assert.Equal(2.8f, Plugin.KickRange.Value);

        Kick();

        Assert.Equal(0.9f, Level.Local.sprintMeter, 4);
        Assert.Contains("[HUD] Camera shake: Small", Said);
    }

    [Fact]
    public void EnemyKick_PushesStunsAndHurtsTheFirstLiveEnemyAlongTheFlatForward()
    {
        Level.Local.gameplayCamera.transform.localRotation = Quaternion.Euler(30f, 0f, 0f);
        var dead = Level.Enemy("Corpse", 1f);
        dead.isEnemyDead = true;
        var crawler = Level.Enemy("Crawler", 2f);
        var bug = Level.Enemy("Bug", 2.5f);
        var start = crawler.transform.position;

        Kick();

        Assert.Equal(0.9f, Level.Local.sprintMeter, 4);
        var moved = crawler.transform.position - start;
        Assert.Equal(0f, moved.x, 4);
        Assert.Equal(0f, moved.y, 4);
        Assert.Equal(3.5f, moved.z, 4);
        Assert.Equal((1.25f, 2), (crawler.stunTime, crawler.enemyHP));
        Assert.Equal((0f, 3), (bug.stunTime, bug.enemyHP));
        Assert.Equal((0f, 3), (dead.stunTime, dead.enemyHP));
        Assert.Contains("[Game] Noise at", Said);
        Assert.Contains("Spartan kicked Crawler!", Said);
    }
}
