/*
 * Starts this process as host unless the first argument is client, then reads one command per line
 * until quit or the end of input. Game time moves only in press and wait, which step Engine.Frame.
 * The other commands change the level or the settings at once.
 */
using System;
using System.Globalization;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

// dotnet run --project example -- host 7777 (or client 7777), then typed commands.
bool host = args.Length == 0 || args[0] != "client";
int port = args.Length > 1 ? int.Parse(args[1]) : 7777;
Level.Load(host, port);
Console.WriteLine("Commands: press <path> | wait <seconds> | enemy <name> <metres> | door <metres> | level | set <section> <key> <value> | player <field> <value> | state | quit");

float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

string line;
while ((line = Console.ReadLine()) != null)
{
    // At most four parts, so the value given to set may contain spaces.
    var words = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    try
    {
        switch (words.Length == 0 ? "" : words[0])
        {
            case "": break;
            case "press":
                // Press holds the control only until the end of the next frame, so exactly one
                // frame is run here.
                InputSystem.Press(words[1]);
                Engine.Frame();
                break;
            case "wait":
                // 60 frames a second: wait 0.5 runs 30 frames.
                for (int i = (int)MathF.Round(Number(words[1]) * 60f); i > 0; i--) Engine.Frame();
                break;
            case "enemy": Level.Enemy(words[1], Number(words[2])); break;
            case "door": Level.Door(Number(words[1])); break;
            case "level": Level.NewLevel(); break;
            case "set": Level.Plugin.Config[words[1], words[2]].SetSerializedValue(words.Length > 3 ? words[3] : ""); break;
            case "player":
                object target = Level.Local;
                var field = typeof(PlayerControllerB).GetField(words[1]);
                // A field the player lacks is looked for on its QuickMenuManager instead, e.g.
                // player isMenuOpen true.
                if (field == null) (target, field) = (Level.Local.quickMenuManager, typeof(QuickMenuManager).GetField(words[1]));
                field.SetValue(target, Convert.ChangeType(words[2], field.FieldType, CultureInfo.InvariantCulture));
                break;
            case "state": Level.PrintState(); break;
            case "quit": return;
            default: Console.WriteLine($"Unknown command '{words[0]}'"); break;
        }
    }
    catch (Exception e) when (e is IndexOutOfRangeException or FormatException or InvalidCastException or NullReferenceException or InvalidOperationException)
    {
        // A missing argument, a bad number, an unbound setting or an unknown field ends up here,
        // and the loop goes on.
        Console.WriteLine($"Cannot run '{line}': {e.Message}");
    }
}
