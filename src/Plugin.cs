/*
 * Binds a configurable input action, and after each local player Update turns a press into a kick
 * once the cooldown, stamina and UI-state checks pass. A kick drains stamina, plays the leg
 * animation locally, broadcasts it, and sphere-casts from the camera. The first live enemy hit is
 * pushed, stunned, damaged and alerted by noise; only if no enemy was handled does the kick try
 * the first locked door. Each door gets one breach roll per level, tracked in a set of door keys
 * that is cleared on round start and level generation and shared through a named message. Clients
 * send both messages to the server, which relays them to every client, and the handlers are
 * registered at round start.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections.Generic;
using Unity.Netcode;

namespace SpartanKick;

[BepInPlugin(ModGuid, ModName, ModVersion)]
public class Plugin : BaseUnityPlugin
{
    public const string ModGuid = "com.sampledev.spartankick";
    public const string ModName = "SpartanKick";
    public const string ModVersion = "1.2.0";
    
    /// <summary>
    /// Named-message identifiers; every peer registers its handler under the same string, so
    /// senders and receivers must use identical values.
    /// </summary>
    private const string MsgKickAnim = "com.sampledev.spartankick.anim";
    private const string MsgDoorAttempt = "com.sampledev.spartankick.door";

    internal static ManualLogSource Log;
    private Harmony _harmony;

    // Config
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<string> Keybind;
    internal static ConfigEntry<float> KickRange;
    internal static ConfigEntry<float> KickCooldown;
    internal static ConfigEntry<float> StaminaCost;
    internal static ConfigEntry<bool> RequireEnoughStamina;
    internal static ConfigEntry<bool> ShowHudTips;
    internal static ConfigEntry<bool> ScreenShake;
    internal static ConfigEntry<bool> ShowFirstPersonLeg;

    internal static ConfigEntry<float> EnemyPushDistance;
    internal static ConfigEntry<float> EnemyStunDuration;
    internal static ConfigEntry<int> EnemyDamage;

    internal static ConfigEntry<bool> DoorBreachEnabled;
    internal static ConfigEntry<float> DoorBreachChance;

    /// <summary>
    /// The single live kick action; SetupInput disposes and replaces it, so other code reads it
    /// through this field instead of keeping its own reference.
    /// </summary>
    private static InputAction _kickAction;
    /// <summary>
    /// Time of the last accepted kick; starting at -999 lets the first press pass the cooldown
    /// check for any cooldown under 999 seconds.
    /// </summary>
    private static float _lastKickTime = -999f;
    /// <summary>
    /// Keys of doors that have already had their one breach attempt this level, filled both by
    /// local kicks and by received door messages.
    /// </summary>
    private static readonly HashSet<ulong> AttemptedDoors = new HashSet<ulong>();

    private void Awake()
    {
        Log = Logger;

        Enabled = Config.Bind("General", "Enabled", true, "Enable or disable Spartan Kick.");
        Keybind = Config.Bind("General", "Keybind", "MiddleMouse", "Key or mouse button to kick. Examples: MiddleMouse, Mouse4, Mouse5, V, F, G, LeftAlt, or raw paths like <Keyboard>/v.");
        KickRange = Config.Bind("General", "KickRange", 2.8f, "Reach distance for kicking enemies and doors (meters).");
        KickCooldown = Config.Bind("General", "KickCooldown", 1.5f, "Seconds between kicks.");
        StaminaCost = Config.Bind("General", "StaminaCost", 0.1f, "Stamina consumed per kick (0.10 = 10 stamina out of 100).");
        RequireEnoughStamina = Config.Bind("General", "RequireEnoughStamina", false, "If true, prevents kicking when you have less than StaminaCost left.");
        ShowHudTips = Config.Bind("General", "ShowHudTips", true, "Show a small HUD tip on door breach attempts.");
        ScreenShake = Config.Bind("General", "ScreenShake", true, "Play a small camera shake when kicking.");
        ShowFirstPersonLeg = Config.Bind("General", "ShowFirstPersonLeg", true, "Show a first-person kicking leg when kicking in first-person view.");

        EnemyPushDistance = Config.Bind("Enemies", "PushDistance", 3.5f, "How far to push an enemy back on hit (meters).");
        EnemyStunDuration = Config.Bind("Enemies", "StunDuration", 1.25f, "Seconds an enemy is stunned when kicked (0 disables stun).");
        EnemyDamage = Config.Bind("Enemies", "Damage", 1, "Shovel-equivalent damage dealt per kick (0 for pushback only).");

        DoorBreachEnabled = Config.Bind("Doors", "DoorBreachEnabled", true, "Allow 1-try kicking on locked interior doors.");
        DoorBreachChance = Config.Bind("Doors", "DoorBreachChance", 0.5f, "Chance (0.0 to 1.0) to break down a locked door on its 1 allowed kick.");

        // Changing the keybind entry at runtime rebuilds the action at once, so no restart is
        // needed.
        Keybind.SettingChanged += (_, _) => SetupInput();
        SetupInput();

        _harmony = new Harmony(ModGuid);
        // Applies the Harmony attributes on this class's own static methods, hooking round start,
        // level generation and player Update.
        _harmony.PatchAll(typeof(Plugin));
        Log.LogInfo($"{ModName} v{ModVersion} loaded! Kick bound to '{Keybind.Value}'.");
    }

    private void OnDestroy()
    {
        // Disposing the action stops its binding from being polled after the plugin is destroyed.
        _kickAction?.Disable();
        _kickAction?.Dispose();
        _kickAction = null;
    }

    private static void SetupInput()
    {
        // The old action is disabled and disposed before a new one is built, so repeated rebinding
        // never leaves two actions listening.
        _kickAction?.Disable();
        _kickAction?.Dispose();

        var binding = NormalizeBinding(Keybind.Value);
        try
        {
            // If constructing or enabling the action throws, control goes to the catch, which
            // binds the middle mouse button instead, so the kick is never left without a binding.
            _kickAction = new InputAction(ModName, InputActionType.Button, binding);
            _kickAction.Enable();
            Log?.LogInfo($"Kick input bound to '{binding}'.");
        }
        catch (System.Exception e)
        {
            Log?.LogWarning($"Invalid keybind '{Keybind.Value}' ({e.Message}). Falling back to <Mouse>/middleButton.");
            _kickAction = new InputAction(ModName, InputActionType.Button, "<Mouse>/middleButton");
            _kickAction.Enable();
        }
    }

    /// <summary>
    /// Turns a friendly key name into an Input System control path: blank input gives the middle
    /// mouse button, text starting with "&lt;" is used as a raw path, known aliases match
    /// case-insensitively after trimming, and any other word becomes a keyboard path, e.g. " V "
    /// gives "&lt;Keyboard&gt;/v".
    /// </summary>
    private static string NormalizeBinding(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "<Mouse>/middleButton";
        var s = raw.Trim();
        if (s.StartsWith("<", System.StringComparison.Ordinal)) return s;

        switch (s.ToLowerInvariant())
        {
            case "mmb":
            case "middlemouse":
            case "middlebutton":
            // Numbered aliases use zero-based mouse numbering here: mouse0 left, mouse1 right,
            // mouse2 middle, with mouse4 and mouse5 below as the back and forward side buttons.
            case "mouse2": return "<Mouse>/middleButton";
            case "lmb":
            case "leftmouse":
            case "leftbutton":
            case "mouse0": return "<Mouse>/leftButton";
            case "rmb":
            case "rightmouse":
            case "rightbutton":
            case "mouse1": return "<Mouse>/rightButton";
            case "mouse4":
            case "backbutton":
            case "xbutton1": return "<Mouse>/backButton";
            case "mouse5":
            case "forwardbutton":
            case "xbutton2": return "<Mouse>/forwardButton";
            case "alt":
            case "leftalt":
            case "lalt": return "<Keyboard>/leftAlt";
            case "rightalt":
            case "ralt": return "<Keyboard>/rightAlt";
            case "ctrl":
            case "leftctrl":
            case "lctrl": return "<Keyboard>/leftCtrl";
            case "shift":
            case "leftshift":
            case "lshift": return "<Keyboard>/leftShift";
            case "space":
            case "spacebar": return "<Keyboard>/space";
            case "tab": return "<Keyboard>/tab";
            default:
                // Unlisted names pass through lowercased under the keyboard device, e.g. "G" gives
                // "<Keyboard>/g".
                return $"<Keyboard>/{s.ToLowerInvariant()}";
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    private static void OnStartOfRound()
    {
        // A new round starts with no doors attempted; registration is done here because it needs
        // NetworkManager.Singleton and its messaging manager, and is skipped when either is
        // missing.
        AttemptedDoors.Clear();
        RegisterNetworkHandlers();
    }

    [HarmonyPatch(typeof(RoundManager), "GenerateNewLevelClientRpc")]
    [HarmonyPostfix]
    private static void OnNewLevel()
    {
        // Clears the per-level door record so that on each newly generated level every locked door
        // gets one fresh attempt.
        AttemptedDoors.Clear();
    }

    private static void RegisterNetworkHandlers()
    {
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.CustomMessagingManager == null) return;
        var mgr = NetworkManager.Singleton.CustomMessagingManager;
        // Removing any existing handler first means running this on every round start leaves
        // exactly one handler per message name.
        mgr.UnregisterNamedMessageHandler(MsgKickAnim);
        mgr.UnregisterNamedMessageHandler(MsgDoorAttempt);
        mgr.RegisterNamedMessageHandler(MsgKickAnim, OnReceiveKickAnim);
        mgr.RegisterNamedMessageHandler(MsgDoorAttempt, OnReceiveDoorAttempt);
    }

    /// <summary>
    /// Sends the kicking player's index: a client sends it to the server only, while the host,
    /// already being the server, broadcasts it to all clients. Nothing is sent when networking is
    /// not running.
    /// </summary>
    private static void SendKickAnim(int playerIndex)
    {
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) return;
        var mgr = NetworkManager.Singleton.CustomMessagingManager;
        if (mgr == null) return;

        // Four bytes hold the single int written below.
        using (var writer = new FastBufferWriter(4, Unity.Collections.Allocator.Temp))
        {
            writer.WriteValueSafe(playerIndex);
            if (NetworkManager.Singleton.IsServer)
                mgr.SendNamedMessageToAll(MsgKickAnim, writer, NetworkDelivery.ReliableSequenced);
            else
                mgr.SendNamedMessage(MsgKickAnim, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }
    }

    /// <summary>
    /// Runs on every peer that gets the message. On the server, a message from a client is
    /// rebroadcast to all clients, the sender included, which is why the owner check below is
    /// needed; a message from the server itself is not relayed again, so it cannot loop.
    /// </summary>
    private static void OnReceiveKickAnim(ulong senderClientId, FastBufferReader reader)
    {
        reader.ReadValueSafe(out int playerIndex);
        
        // Relay to all other clients
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && senderClientId != NetworkManager.ServerClientId)
        {
            using (var writer = new FastBufferWriter(4, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(playerIndex);
                NetworkManager.Singleton.CustomMessagingManager?.SendNamedMessageToAll(MsgKickAnim, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null) return;
        // The index comes off the network, so values outside the player array are dropped before
        // indexing.
        if (playerIndex < 0 || playerIndex >= StartOfRound.Instance.allPlayerScripts.Length) return;

        var player = StartOfRound.Instance.allPlayerScripts[playerIndex];
        if (player == null || player.IsOwner) return; // Skip local player (already animated locally)

        PlayKickVisual(player);
    }

    /// <summary>
    /// Same routing as SendKickAnim, but carries the 8-byte door key so every peer can mark that
    /// door as used.
    /// </summary>
    private static void SendDoorAttempt(ulong doorKey)
    {
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) return;
        var mgr = NetworkManager.Singleton.CustomMessagingManager;
        if (mgr == null) return;

        using (var writer = new FastBufferWriter(8, Unity.Collections.Allocator.Temp))
        {
            writer.WriteValueSafe(doorKey);
            if (NetworkManager.Singleton.IsServer)
                mgr.SendNamedMessageToAll(MsgDoorAttempt, writer, NetworkDelivery.ReliableSequenced);
            else
                mgr.SendNamedMessage(MsgDoorAttempt, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }
    }

    private static void OnReceiveDoorAttempt(ulong senderClientId, FastBufferReader reader)
    {
        reader.ReadValueSafe(out ulong doorKey);
        // Recording before relaying means the server blocks the door too; a repeated key, such as
        // the relay echoing back to the original kicker, is a no-op on the HashSet.
        AttemptedDoors.Add(doorKey);

        // Relay to all other clients
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && senderClientId != NetworkManager.ServerClientId)
        {
            using (var writer = new FastBufferWriter(8, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(doorKey);
                NetworkManager.Singleton.CustomMessagingManager?.SendNamedMessageToAll(MsgDoorAttempt, writer, NetworkDelivery.ReliableSequenced);
            }
        }
    }

    /// <summary>
    /// Adds the animator components lazily on the first kick and reuses them afterwards; the
    /// first-person leg is built only for the local owner and only when enabled in config.
    /// </summary>
    private static void PlayKickVisual(PlayerControllerB player)
    {
        if (player == null) return;
        var animator = player.GetComponent<KickAnimator>();
        if (animator == null) animator = player.gameObject.AddComponent<KickAnimator>();
        animator.TriggerKick();

        if (player.IsOwner && ShowFirstPersonLeg.Value)
        {
            var fpVisual = player.GetComponent<FirstPersonKickVisual>();
            if (fpVisual == null) fpVisual = player.gameObject.AddComponent<FirstPersonKickVisual>();
            fpVisual.TriggerKick(player);
        }
    }

    /// <summary>
    /// Runs after every PlayerControllerB.Update for every player object; the owner and state
    /// checks narrow it to the local, living, controlled player outside menus, chat, the terminal
    /// and special interactions, and a press made in those states is ignored rather than queued.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    [HarmonyPostfix]
    private static void OnPlayerUpdate(PlayerControllerB __instance)
    {
        if (!Enabled.Value || __instance == null) return;
        if (_kickAction == null) return;

        if (!__instance.IsOwner || !__instance.isPlayerControlled || __instance.isPlayerDead) return;
        if (__instance.inTerminalMenu || __instance.isTypingChat || __instance.inSpecialInteractAnimation) return;
        if (__instance.quickMenuManager != null && __instance.quickMenuManager.isMenuOpen) return;

        // Kick keypress
        if (!_kickAction.WasPressedThisFrame()) return;

        // Cooldown check
        if (Time.time < _lastKickTime + KickCooldown.Value) return;

        // Stamina check
        if (RequireEnoughStamina.Value && __instance.sprintMeter < StaminaCost.Value) return;

        // The cooldown is stamped before PerformKick, so a kick that exits early still spends it;
        // e.g. a kick at 10.0 s with a 1.5 s cooldown accepts the next press at 11.5 s or later.
        _lastKickTime = Time.time;
        PerformKick(__instance);
    }

    /// <summary>
    /// Applies cost and visuals first, then resolves at most one target: the enemy pass returns on
    /// the nearest live enemy in front of any wall, and the door pass runs only when no enemy was
    /// handled.
    /// </summary>
    private static void PerformKick(PlayerControllerB player)
    {
        // Without a gameplay camera nothing happens, not even the stamina cost. Stamina then drops
        // by StaminaCost and is clamped to 0..1, e.g. 0.05 - 0.1 gives 0, so without
        // RequireEnoughStamina a kick still works on an empty meter.
        if (player.gameplayCamera == null) return;

        // Consume Stamina locally
        player.sprintMeter = Mathf.Clamp01(player.sprintMeter - StaminaCost.Value);

        // Play local animation immediately
        PlayKickVisual(player);

        // Broadcast animation to other players
        SendKickAnim((int)player.playerClientId);

        if (ScreenShake.Value)
        {
            HUDManager.Instance?.ShakeCamera(ScreenShakeType.Small);
        }

        // The push direction is the camera forward flattened to the horizontal plane, so enemies
        // are shoved sideways, not into the ground; when looking almost straight up or down the
        // flattened vector is near zero and is left unnormalised, giving almost no push.
        var camTransform = player.gameplayCamera.transform;
        Vector3 fwd = camTransform.forward;
        fwd.y = 0f;
        if (fwd.sqrMagnitude > 0.001f) fwd.Normalize();

        // Sphere raycast to hit objects within range
        var hits = Physics.SphereCastAll(
            camTransform.position,
            0.45f,
            camTransform.forward,
            KickRange.Value,
            Physics.AllLayers,
            QueryTriggerInteraction.Collide
        );
        // Unity returns the hits in no set order, so both passes take them nearest first.
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

        // The sweep is a 0.45 m sphere along the unflattened camera forward for KickRange metres,
        // across all layers and including triggers. The set stops one enemy from being handled
        // twice when several of its colliders are hit.
        var hitEnemies = new HashSet<EnemyAI>();
        foreach (var hit in hits)
        {
            if (hit.collider == null) continue;

            // --- Enemies ---
            EnemyAI enemy = hit.collider.GetComponent<EnemyAICollisionDetect>()?.mainScript ?? hit.collider.GetComponentInParent<EnemyAI>();
            // Enemies are resolved from an EnemyAICollisionDetect's main script first, else from
            // an EnemyAI on a parent; dead enemies and ones already seen are skipped.
            // A solid collider other than an enemy or the kicker's own body, such as a wall or a
            // closed door, ends the enemy pass, so nothing behind it is kicked.
            if (enemy == null && !hit.collider.isTrigger && hit.collider.GetComponentInParent<PlayerControllerB>() != player) break;
            if (enemy == null || enemy.isEnemyDead || !hitEnemies.Add(enemy)) continue;

            // Push back NavMesh agent
            if (enemy.agent != null && enemy.agent.isOnNavMesh && EnemyPushDistance.Value > 0f)
            {
                // NavMeshAgent.Move displaces by the whole vector at once, e.g. 3.5 m along fwd
                // with the default setting; agents not on the NavMesh are left where they are.
                enemy.agent.Move(fwd * EnemyPushDistance.Value);
            }

            // Stun
            if (EnemyStunDuration.Value > 0f)
            {
                // The kicking player is passed as the stun source.
                enemy.SetEnemyStunned(true, EnemyStunDuration.Value, player);
            }

            // Damage (matches standard shovel HitEnemyOnLocalClient)
            if (EnemyDamage.Value > 0)
            {
                enemy.HitEnemyOnLocalClient(EnemyDamage.Value, fwd, player, true, -1);
            }

            // Emit noise alert
            RoundManager.Instance?.PlayAudibleNoise(player.transform.position, 15f, 0.7f, 0, false, 0);
            Log.LogInfo($"Spartan kicked {enemy.enemyType?.enemyName ?? enemy.name}!");
            return; // One kick action per press
        }

        // --- Doors ---
        if (!DoorBreachEnabled.Value) return;

        // Reached only when no enemy was hit before a solid collider. The nearest collider with a
        // locked DoorLock on itself or a parent decides the outcome, and the loop ends after it
        // either way.
        foreach (var hit in hits)
        {
            if (hit.collider == null) continue;

            var doorLock = hit.collider.GetComponentInParent<DoorLock>();
            if (doorLock == null || !doorLock.isLocked) continue;

            // Key for networking
            ulong doorKey = (ulong)(doorLock.IsSpawned ? (long)doorLock.NetworkObjectId : doorLock.GetInstanceID());
            
            // The key is the NetworkObjectId for spawned doors, else the Unity instance ID widened
            // through long, so a negative ID such as -5 becomes 2^64 - 5. A false Add means this
            // door already had its attempt, locally or through a received message, so only a
            // warning tip is shown.
            if (!AttemptedDoors.Add(doorKey))
            {
                if (ShowHudTips.Value)
                    HUDManager.Instance?.DisplayTip("Spartan Kick", "This door was already kicked!", isWarning: true, false, "LC_Tip1");
                break;
            }

            // Sync attempt
            SendDoorAttempt(doorKey);

            // Noise
            RoundManager.Instance?.PlayAudibleNoise(doorLock.transform.position, 22f, 0.85f, 0, false, 0);

            // Random.value lies in 0..1 inclusive, so a chance of 1 always breaches and 0.5
            // succeeds about half the time. The attempt was already recorded and sent above,
            // whatever the roll.
            if (UnityEngine.Random.value <= DoorBreachChance.Value)
            {
                doorLock.UnlockDoorSyncWithServer();
                Log.LogInfo("Spartan Kick broke down a locked door!");
                if (ShowHudTips.Value)
                    HUDManager.Instance?.DisplayTip("Spartan Kick", "Door breached!", isWarning: false, false, "LC_Tip1");
            }
            else
            {
                Log.LogInfo("Spartan Kick failed to break down the locked door.");
                if (ShowHudTips.Value)
                    HUDManager.Instance?.DisplayTip("Spartan Kick", "Kick failed! Door won't budge.", isWarning: true, false, "LC_Tip1");
            }

            break; // One door action per kick
        }
    }
}
