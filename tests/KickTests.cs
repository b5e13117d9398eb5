/*
 * Drives the plugin with simulated presses and frames on one shared level, then checks the visible
 * effects: the settings file written at load, stamina spent, enemies hit, doors breached, refused
 * kicks, keybind parsing and both leg animations. Each test starts from the reset in the
 * PluginTest constructor. Any second kick in a test is preceded by PastCooldown, because a kick
 * inside the cooldown does nothing.
 */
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
        // These are the default lines of the settings file, read once when the plugin loaded from
        // a deleted config.
        foreach (var line in new[] { "[General]", "Enabled = true", "Keybind = MiddleMouse", "KickRange = 2.8", "KickCooldown = 1.5",
                     "StaminaCost = 0.1", "ShowFirstPersonLeg = true", "[Enemies]", "PushDistance = 3.5", "StunDuration = 1.25",
                     "Damage = 1", "[Doors]", "DoorBreachEnabled = true", "DoorBreachChance = 0.5" })
            Assert.Contains(line, ConfigAtLoad);
        Assert.Equal(2.8f, Plugin.KickRange.Value);

        Kick();

        // Stamina starts at 1 and the default cost is 0.1, so one kick leaves 1 - 0.1 = 0.9.
        Assert.Equal(0.9f, Level.Local.sprintMeter, 4);
        Assert.Contains("[HUD] Camera shake: Small", Said);
    }

    [Fact]
    public void EnemyKick_PushesStunsAndHurtsTheFirstLiveEnemyAlongTheFlatForward()
    {
        // The camera is pitched 30 degrees, yet the push below is along z only, so the pitch must
        // not tilt the kick direction.
        Level.Local.gameplayCamera.transform.localRotation = Quaternion.Euler(30f, 0f, 0f);
        // The dead enemy is nearest at 1 unit, so the hit on the Crawler shows that dead enemies
        // are skipped.
        var dead = Level.Enemy("Corpse", 1f);
        dead.isEnemyDead = true;
        var crawler = Level.Enemy("Crawler", 2f);
        // The Bug is 2.5 units away, behind the Crawler, and stays untouched: only one enemy takes
        // the kick.
        var bug = Level.Enemy("Bug", 2.5f);
        var start = crawler.transform.position;

        Kick();

        Assert.Equal(0.9f, Level.Local.sprintMeter, 4);
        var moved = crawler.transform.position - start;
        Assert.Equal(0f, moved.x, 4);
        Assert.Equal(0f, moved.y, 4);
        // The push equals the default PushDistance of 3.5, so the Crawler goes from 2 to 5.5 along
        // z.
        Assert.Equal(3.5f, moved.z, 4);
        // Stun is the default 1.25 and HP drops from 3 to 2 by the default Damage of 1.
        Assert.Equal((1.25f, 2), (crawler.stunTime, crawler.enemyHP));
        Assert.Equal((0f, 3), (bug.stunTime, bug.enemyHP));
        Assert.Equal((0f, 3), (dead.stunTime, dead.enemyHP));
        Assert.Contains("[Game] Noise at", Said);
        Assert.Contains("Spartan kicked Crawler!", Said);

        // A locked door in front of the Bug blocks the kick: the door is tried and the Bug is untouched.
        var door = Level.Door(1.5f);
        Plugin.DoorBreachChance.Value = 1f;
        PastCooldown();
        Kick();
        Assert.False(door.isLocked);
        Assert.Equal((0f, 3), (bug.stunTime, bug.enemyHP));
    }

    [Fact]
    public void KeyBinding_FollowsTheSettingAndFallsBackOnABadPath()
    {
        // Reports whether a kick went through by whether stamina fell. It first clears the
        // cooldown and refills stamina, so every call is judged alone.
        bool Kicks(string control)
        {
            PastCooldown();
            Level.Local.sprintMeter = 1f;
            Kick(control);
            return Level.Local.sprintMeter < 1f;
        }
        // Writes the value as the file text would be parsed, not as a typed value.
        void Bind(string value) => Level.Plugin.Config["General", "Keybind"].SetSerializedValue(value);

        // A short name is mapped to its control path, and the old middle-button binding then stops
        // kicking.
        Bind("V");
        Assert.True(Kicks("<Keyboard>/v"));
        Assert.False(Kicks("<Mouse>/middleButton"));
        Bind("Mouse4");
        Assert.True(Kicks("<Mouse>/backButton"));
        // An empty value falls back to the middle mouse button.
        Bind("");
        Assert.True(Kicks("<Mouse>/middleButton"));
        // A full control path is used as given.
        Bind("<Keyboard>/g");
        Assert.True(Kicks("<Keyboard>/g"));
        // A malformed path logs a warning and also falls back to the middle button.
        Bind("<Keyboard");
        Assert.Contains("[Warning:SpartanKick] Invalid keybind '<Keyboard'", Said);
        Assert.Contains("Falling back to <Mouse>/middleButton.", Said);
        Assert.True(Kicks("<Mouse>/middleButton"));
    }

    [Fact]
    public void RefusedKicks_SpendNothingAndDoNotStartTheCooldown()
    {
        var player = Level.Local;
        // Each pair sets one state that should stop a kick and then undoes it, so the next case is
        // tested alone.
        var refusals = new (System.Action Set, System.Action Undo)[]
        {
            (() => Plugin.Enabled.Value = false, () => Plugin.Enabled.Value = true),
            (() => (Plugin.RequireEnoughStamina.Value, player.sprintMeter) = (true, 0.05f), () => (Plugin.RequireEnoughStamina.Value, player.sprintMeter) = (false, 1f)),
            (() => player.isTypingChat = true, () => player.isTypingChat = false),
            (() => player.inTerminalMenu = true, () => player.inTerminalMenu = false),
            (() => player.quickMenuManager.isMenuOpen = true, () => player.quickMenuManager.isMenuOpen = false),
            (() => player.isPlayerDead = true, () => player.isPlayerDead = false),
            (() => player.inSpecialInteractAnimation = true, () => player.inSpecialInteractAnimation = false),
        };
        var enemy = Level.Enemy("Crawler", 2f);
        foreach (var (set, undo) in refusals)
        {
            set();
            float stamina = player.sprintMeter;
            Kick();
            Assert.Equal(stamina, player.sprintMeter);
            undo();
        }
        // A refused kick writes nothing at all.
        Assert.Equal("", Said);
        Assert.Equal(3, enemy.enemyHP);

        // This kick still succeeds with no PastCooldown, which proves the refusals never started
        // the cooldown.
        Kick();
        Assert.Equal(0.9f, player.sprintMeter, 4);
        // One 1/60 s frame later the 1.5 s cooldown is still running, so stamina stays at 0.9 and
        // the enemy takes only one hit.
        Kick();
        Assert.Equal(0.9f, player.sprintMeter, 4);
        Assert.Equal(2, enemy.enemyHP);
    }

    [Fact]
    public void DoorBreach_OneRollPerDoorPerLevel()
    {
        var door = Level.Door(2f);
        // With chance 0 the roll fails, but the door is still marked as kicked.
        Plugin.DoorBreachChance.Value = 0f;
        Kick();
        Assert.True(door.isLocked);
        Assert.Contains("Kick failed! Door won't budge.", Said);

        // Even a sure chance is refused for a door already tried this level, and no noise is made.
        Plugin.DoorBreachChance.Value = 1f;
        PastCooldown();
        Kick();
        Assert.True(door.isLocked);
        Assert.Contains("This door was already kicked!", Said);
        Assert.DoesNotContain("[Game] Noise", Said);

        // A new level clears the record of kicked doors, so the roll happens again.
        Level.NewLevel();
        PastCooldown();
        Kick();
        Assert.False(door.isLocked);
        Assert.Contains("Door breached!", Said);
    }

    [Fact]
    public void DoorBreach_LeavesDoorsAloneWhenDisabledOrAnEnemyTakesTheKick()
    {
        var door = Level.Door(2f);
        Plugin.DoorBreachChance.Value = 1f;
        Plugin.DoorBreachEnabled.Value = false;
        Kick();
        Assert.True(door.isLocked);

        Plugin.DoorBreachEnabled.Value = true;
        // The enemy at 1.5 units is closer than the door at 2, so it takes the kick and the door
        // is never mentioned.
        var enemy = Level.Enemy("Crawler", 1.5f);
        PastCooldown();
        Kick();
        Assert.True(door.isLocked);
        Assert.Equal(2, enemy.enemyHP);
        Assert.DoesNotContain("door", Said);
    }

    [Fact]
    public void ThirdPersonKick_BendsTheBodyBonesAlongTheCurveAndBackToRest()
    {
        var rig = Level.Local.playerBodyAnimator.transform;
        float Angle(string bone) => Quaternion.Angle(rig.Find(bone).localRotation, Quaternion.identity);

        // A single frame of this length places the kick at a fixed point on its curve, where the
        // bone angles are checked.
        Kick(deltaTime: 0.32f * 0.42f);
        Assert.Equal(73.5f, Angle("spine/thigh.R"), 1);
        Assert.Equal(32.5f, Angle("spine/thigh.R/shin.R"), 1);
        Assert.Equal(14f, Angle("spine.002"), 1);

        // Together the frames have passed 0.1344 + 0.3 = 0.4344 s, and the extra frame lets the
        // bones settle at rest.
        Engine.Frame(0.3f);
        Engine.Frame();
        Assert.Equal(0f, Angle("spine/thigh.R"), 1);
        Assert.Equal(0f, Angle("spine/thigh.R/shin.R"), 1);
        Assert.Equal(0f, Angle("spine.002"), 1);
    }

    [Fact]
    public void FirstPersonLeg_BuiltHiddenThenShownOnlyInFirstPersonInsideAndBackAtRest()
    {
        var player = Level.Local;
        // With the component gone, no thigh exists under the visor until a kick builds it.
        Object.Destroy(player.GetComponent<FirstPersonKickVisual>());
        Assert.Null(player.localVisor.Find("SK_FP_Thigh"));
        player.isInsideFactory = true;

        Kick();
        var thigh = player.localVisor.Find("SK_FP_Thigh");
        // The first kick builds the leg but leaves it inactive, and sets the body model's
        // perspective mask to 2.
        Assert.False(thigh.gameObject.activeSelf);
        var block = new MaterialPropertyBlock();
        player.thisPlayerModel.GetPropertyBlock(block);
        Assert.Equal(2, block.GetInt("unity_rendering_perspectiveMask"));

        PastCooldown();
        Kick(deltaTime: 0.1f);
        // The two frames add up to 0.6 * 0.42 = 0.252 s, the point where the thigh is shown at 92
        // degrees and the shin at 5.
        Engine.Frame(0.6f * 0.42f - 0.1f);
        Assert.True(thigh.gameObject.activeSelf);
        Assert.Equal(92f, Quaternion.Angle(thigh.localRotation, Quaternion.identity), 1);
        Assert.Equal(5f, Quaternion.Angle(thigh.Find("shin.R").localRotation, Quaternion.identity), 1);
        Engine.Frame(0.3f);
        Assert.Equal(0f, Quaternion.Angle(thigh.localRotation, Quaternion.identity), 1);
        Assert.Equal(0f, Quaternion.Angle(thigh.Find("shin.R").localRotation, Quaternion.identity), 1);

        // Outside the factory the leg stays hidden.
        player.isInsideFactory = false;
        PastCooldown();
        Kick();
        Assert.False(thigh.gameObject.activeSelf);

        (player.isInsideFactory, player.thisPlayerModel.enabled) = (true, true);
        PastCooldown();
        Kick();
        Assert.False(thigh.gameObject.activeSelf);
        // The level is shared between tests and the constructor does not reset this flag, so the
        // test restores it itself.
        player.thisPlayerModel.enabled = false;
    }
}
