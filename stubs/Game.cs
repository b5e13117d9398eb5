// Stand-in for the game's own classes that the mod uses: the player, the round, the level
// generator, the HUD, enemies and door locks. The HUD and the noise print what the player would
// see and hear.
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public bool isPlayerControlled, isPlayerDead, inTerminalMenu, isTypingChat, inSpecialInteractAnimation, isInsideFactory;
        public float sprintMeter = 1f;
        public QuickMenuManager quickMenuManager;
        public Camera gameplayCamera;
        public Animator playerBodyAnimator;
        public Transform thisPlayerBody, localVisor;
        public SkinnedMeshRenderer thisPlayerModel;

        /// <summary>
        /// Empty here, while the game's Update moves and controls the player each frame.
        /// </summary>
        private void Update() { }
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts;

    private void Awake() => Instance = this;
    private void Start() { }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    private void Awake() => Instance = this;

    /// <summary>
    /// Only prints here; the game's method generates the level from the seed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewLevelClientRpc(int randomSeed, int levelID) => Console.WriteLine($"[Game] New level {levelID} (seed {randomSeed})");

    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange, float noiseLoudness, int timesPlayedInSameSpot, bool noiseIsInsideClosedShip, int noiseID) =>
        Console.WriteLine($"[Game] Noise at {noisePosition}, range {noiseRange} m, loudness {noiseLoudness}");
}

public enum ScreenShakeType { Small }

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    private void Awake() => Instance = this;

    public void DisplayTip(string headerText, string bodyText, bool isWarning, bool useSave, string prefsKey) =>
        Console.WriteLine($"[HUD] {(isWarning ? "Warning tip" : "Tip")}: {headerText}: {bodyText}");

    public void ShakeCamera(ScreenShakeType shakeType) => Console.WriteLine($"[HUD] Camera shake: {shakeType}");
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class EnemyType
{
    public string enemyName;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public bool isEnemyDead;
    public int enemyHP = 3;
    public float stunTime;

    public void SetEnemyStunned(bool setToStunned, float setToStunTime, PlayerControllerB setStunnedByPlayer) =>
        stunTime = setToStunned ? setToStunTime : 0f;

    public void HitEnemyOnLocalClient(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
    {
        enemyHP -= force;
        if (enemyHP <= 0) isEnemyDead = true;
    }
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
}

public class DoorLock : NetworkBehaviour
{
    public bool isLocked;

    public void UnlockDoorSyncWithServer() => isLocked = false;
}
