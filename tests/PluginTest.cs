using System.IO;
using SpartanKick;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plugin once, as the example does, and starts each test on a new level with no
/// enemies or doors, the settings at their defaults and the cooldown past.
/// </summary>
public abstract class PluginTest
{
    protected const int Port = 17777;
    protected const string ConfigPath = "BepInEx/config/com.sampledev.spartankick.cfg";
    protected static readonly StringWriter Output = new StringWriter();
    protected static readonly string LoadOutput;
    protected static readonly string ConfigAtLoad;

    static PluginTest()
    {
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        System.Console.SetOut(Output);
        Level.Load(true, Port);
        (LoadOutput, ConfigAtLoad) = (Output.ToString(), File.ReadAllText(ConfigPath));
    }

    protected PluginTest()
    {
        foreach (var enemy in Level.Enemies) Object.Destroy(enemy.gameObject);
        foreach (var door in Level.Doors) Object.Destroy(door.gameObject);
        Level.Enemies.Clear();
        Level.Doors.Clear();
        // A frame hands on the last test's messages before the new level starts.
        Engine.Frame();
        Level.NewLevel();
        (Plugin.Enabled.Value, Plugin.Keybind.Value, Plugin.RequireEnoughStamina.Value) = (true, "MiddleMouse", false);
        (Plugin.DoorBreachEnabled.Value, Plugin.DoorBreachChance.Value, Plugin.ShowFirstPersonLeg.Value) = (true, 0.5f, true);
        Level.Local.sprintMeter = 1f;
        Level.Local.gameplayCamera.transform.localRotation = Quaternion.identity;
        PastCooldown();
    }

    protected static string Said => Output.ToString();

    protected static void Kick(string control = "<Mouse>/middleButton", float deltaTime = 1f / 60f)
    {
        InputSystem.Press(control);
        Engine.Frame(deltaTime);
    }

    protected static void PastCooldown()
    {
        Engine.Frame(2f);
        Output.GetStringBuilder().Clear();
    }
}
