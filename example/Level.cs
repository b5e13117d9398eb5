/*
 * Load must run first: it starts the network, adds the plugin and the round systems, and runs one
 * frame, after which Local, the spawn helpers and PrintState can be used. Player builds each
 * player's bone, body, camera and visor hierarchy through Child and Chain, and a player's index in
 * allPlayerScripts doubles as its client id. Enemy and Door place objects in front of the local
 * camera and keep them in static lists, which PrintState reads back along with stamina, thigh
 * angles and the first-person leg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using SpartanKick;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// The host's part: starts the network, loads the plugin as BepInEx does and builds a level of
/// four players, player i owned by client i, with the skeleton that the plugin looks up.
/// </summary>
public static class Level
{
    /// <summary>
    /// Filled only by Enemy and never emptied, so PrintState lists every enemy made, dead ones
    /// included.
    /// </summary>
    public static readonly List<EnemyAI> Enemies = new List<EnemyAI>();
    public static readonly List<DoorLock> Doors = new List<DoorLock>();
    /// <summary>
    /// Raised before each NewLevel, so the first new level gets id 1.
    /// </summary>
    private static int _levelId;

    public static Plugin Plugin { get; private set; }
    /// <summary>
    /// Indexes the players by this process's client id: the third client to join gets id 3 from the
    /// host and so controls Player3. It needs Load to have run.
    /// </summary>
    public static PlayerControllerB Local => StartOfRound.Instance.allPlayerScripts[NetworkManager.Singleton.LocalClientId];

    public static void Load(bool host, int port)
    {
        var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        // StartClient connects at once and waits for its id from the host, so a host must already
        // be listening on the port.
        if (host) network.StartHost(port);
        else network.StartClient(port);
        // Added after the network has started, so code in the plugin's Awake finds
        // NetworkManager.Singleton set. It is added before the systems below, so their Instance
        // properties are still unset at that point.
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        var systems = new GameObject("Systems");
        systems.AddComponent<RoundManager>();
        systems.AddComponent<HUDManager>();
        systems.AddComponent<StartOfRound>().allPlayerScripts = Enumerable.Range(0, 4).Select(Player).ToArray();
        // The first frame starts the round and gives each animator its rest pose.
        Engine.Frame();
    }

    private static PlayerControllerB Player(int i)
    {
        var player = new GameObject($"Player{i}").AddComponent<PlayerControllerB>();
        player.transform.localPosition = new Vector3(i * 5f, 0f, -10f);
        player.playerClientId = player.OwnerClientId = (ulong)i;
        player.isPlayerControlled = player.IsSpawned = true;
        player.quickMenuManager = player.gameObject.AddComponent<QuickMenuManager>();

        // The animator records the bones below metarig on its first Update, so these chains must
        // exist before Load's frame. ThighAngle finds spine/thigh.R here.
        player.playerBodyAnimator = Child(player.transform, "metarig").gameObject.AddComponent<Animator>();
        var rig = player.playerBodyAnimator.transform;
        Chain(rig, "spine", "thigh.R", "shin.R", "foot.R", "toes.R");
        Chain(rig, "spine.002", "shoulder.L", "arm.L", "forearm.L", "hand.L");
        player.thisPlayerModel = Child(rig, "body_mesh").gameObject.AddComponent<SkinnedMeshRenderer>();
        // The local player sees the world in first person, without its own body model.
        player.thisPlayerModel.enabled = !player.IsOwner;

        player.thisPlayerBody = Child(player.transform, "body");
        Chain(player.thisPlayerBody, "spine.002", "shoulder.L", "arm.L", "forearm.L", "hand.L", "HandObject_L");
        var camera = Child(player.transform, "gameplay_camera");
        // With no rotation on the player, the camera looks along +z from 1.6 m up, e.g. from (0,
        // 1.6, -10) for Player0.
        camera.localPosition = new Vector3(0f, 1.6f, 0f);
        player.gameplayCamera = camera.gameObject.AddComponent<Camera>();
        player.localVisor = Child(camera, "visor");
        player.localVisor.localScale = Vector3.one * 0.5f;
        return player;
    }

    private static Transform Child(Transform parent, string name)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false);
        return child;
    }

    private static void Chain(Transform parent, params string[] names)
    {
        // Each name becomes the child of the one before it, not a sibling, giving a path such as
        // spine/thigh.R/shin.R.
        foreach (var name in names) parent = Child(parent, name);
    }

    private static Vector3 InFront(float metres)
    {
        var camera = Local.gameplayCamera.transform;
        // For the host, InFront(3) is (0, 1.6, -10) + (0, 0, 1) * 3 = (0, 1.6, -7).
        return camera.position + camera.forward * metres;
    }

    public static EnemyAI Enemy(string name, float metres)
    {
        var enemy = new GameObject(name).AddComponent<EnemyAI>();
        enemy.transform.position = InFront(metres);
        // The default 0.5 m sphere is what lets Physics.SphereCastAll find the enemy.
        enemy.gameObject.AddComponent<SphereCollider>();
        enemy.enemyType = new EnemyType { enemyName = name };
        enemy.agent = enemy.gameObject.AddComponent<NavMeshAgent>();
        Enemies.Add(enemy);
        return enemy;
    }

    public static DoorLock Door(float metres)
    {
        var door = new GameObject("Door").AddComponent<DoorLock>();
        door.transform.position = InFront(metres);
        door.gameObject.AddComponent<SphereCollider>();
        door.isLocked = door.IsSpawned = true;
        // Ids go in the order made, so peers that make the same doors agree on them.
        door.NetworkObjectId = (ulong)Doors.Count + 1;
        Doors.Add(door);
        return door;
    }

    public static void NewLevel() => RoundManager.Instance.GenerateNewLevelClientRpc(Environment.TickCount, ++_levelId);

    /// <summary>The right thigh's angle from its rest pose, in degrees.</summary>
    public static float ThighAngle(PlayerControllerB player) =>
        Quaternion.Angle(player.playerBodyAnimator.transform.Find("spine/thigh.R").localRotation, Quaternion.identity);

    public static void PrintState()
    {
        Console.WriteLine($"Stamina {Local.sprintMeter:F2}");
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
        {
            // Looked up only as a direct child of the visor; when it is absent, the line says
            // none.
            var leg = p.localVisor.Find("SK_FP_Thigh");
            Console.WriteLine($"Player {p.playerClientId}: thigh {ThighAngle(p):F1} deg from rest, first-person leg {(leg == null ? "none" : leg.gameObject.activeSelf ? "shown" : "hidden")}");
        }
        foreach (var e in Enemies)
            Console.WriteLine($"Enemy {e.enemyType.enemyName} at {e.transform.position}, HP {e.enemyHP}, stunned {e.stunTime:F2} s{(e.isEnemyDead ? ", dead" : "")}");
        foreach (var d in Doors) Console.WriteLine($"Door {d.NetworkObjectId}: {(d.isLocked ? "locked" : "unlocked")}");
    }
}
