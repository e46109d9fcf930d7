// Stand-in for the game's Assembly-CSharp enemies (EnemyAI and the creatures the plug-in touches), written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

[Serializable]
public partial class AISearchRoutine {
    public bool inProgress;
}

public partial class EnemyAI : NetworkBehaviour, INoiseListener {
    public EnemyType enemyType;
    public bool isEnemyDead, isOutside, movingTowardsTargetPlayer, moveTowardsDestination = true, inSpecialAnimation, daytimeEnemyLeaving;
    public int enemyHP = 3, currentBehaviourStateIndex, previousBehaviourStateIndex;
    // Zap gun shocks under way: the stun holds until each one stops.
    public int stunnedIndefinitely;
    public float stunNormalizedTimer, postStunInvincibilityTimer, AIIntervalTime = 0.2f, updateDestinationInterval, timeSinceSpawn;
    public NavMeshAgent agent;
    public PlayerControllerB targetPlayer, stunnedByPlayer;
    public Animator creatureAnimator;
    public AudioSource creatureSFX, creatureVoice;
    public Transform eye;
    public Vector3 serverPosition, destination;
    public AISearchRoutine currentSearch;
    public NetworkObject thisNetworkObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start() {
        thisNetworkObject = NetworkObject;
        serverPosition = transform.position;
        if (!agent) agent = GetComponentInChildren<NavMeshAgent>();
        if (RoundManager.Instance && !RoundManager.Instance.SpawnedEnemies.Contains(this)) RoundManager.Instance.SpawnedEnemies.Add(this);
    }

    // Counts stun time down and runs the AI interval; moves toward the destination through the agent if there is one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update() {
        if (isEnemyDead) return;
        timeSinceSpawn += Time.deltaTime;
        if (stunNormalizedTimer > 0f) {
            float mult = enemyType ? enemyType.stunTimeMultiplier : 1f;
            if (stunnedIndefinitely <= 0) stunNormalizedTimer -= Time.deltaTime / Mathf.Max(0.01f, mult);
            if (stunNormalizedTimer <= 0f) { stunNormalizedTimer = 0f; postStunInvincibilityTimer = 0.5f; }
        }
        else if (postStunInvincibilityTimer > 0f) postStunInvincibilityTimer -= Time.deltaTime;
        updateDestinationInterval -= Time.deltaTime;
        if (updateDestinationInterval <= 0f) {
            updateDestinationInterval = AIIntervalTime;
            DoAIInterval();
        }
        serverPosition = transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DoAIInterval() {
        if (movingTowardsTargetPlayer && targetPlayer) destination = targetPlayer.transform.position;
        if (moveTowardsDestination && agent && agent.enabled && stunNormalizedTimer <= 0f) agent.SetDestination(destination);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnCollideWithPlayer(Collider other) { }
    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) {
        if (isEnemyDead || (enemyType && !enemyType.canDie)) return;
        enemyHP -= force;
        if (enemyHP <= 0 && IsOwner) KillEnemyOnOwnerClient();
    }
    /// <summary>
    /// Only this client's copy takes the hit in this stub; in the game this call also sends the hit
    /// to the other clients through an RPC.
    /// </summary>
    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        => HitEnemy(force, playerWhoHit, playHitSFX, hitID);

    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null) {
        if (isEnemyDead || (enemyType && !enemyType.canBeStunned)) return;
        if (setToStunned) {
            if (postStunInvincibilityTimer > 0f) return;
            stunNormalizedTimer = setToStunTime;
            stunnedByPlayer = setStunnedByPlayer;
        }
        else stunNormalizedTimer = 0f;
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false) {
        if (isEnemyDead) return;
        KillEnemy(overrideDestroy || (enemyType && enemyType.destroyOnDeath));
    }
    public virtual void KillEnemy(bool destroy = false) {
        isEnemyDead = true;
        if (creatureAnimator) creatureAnimator.SetBool("Stunned", false);
        if (destroy) {
            if (RoundManager.Instance) RoundManager.Instance.SpawnedEnemies.Remove(this);
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// This stub changes the state on this client alone; in the game the new state is also sent to
    /// the other clients.
    /// </summary>
    public void SwitchToBehaviourState(int stateIndex) => SwitchToBehaviourStateOnLocalClient(stateIndex);
    public void SwitchToBehaviourStateOnLocalClient(int stateIndex) {
        if (currentBehaviourStateIndex == stateIndex) return;
        previousBehaviourStateIndex = currentBehaviourStateIndex;
        currentBehaviourStateIndex = stateIndex;
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false) {
        if (checkForPath) {
            position = RoundManager.Instance ? RoundManager.Instance.GetNavMeshPosition(position, default, 1.75f) : position;
        }
        destination = position;
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        // This stub always returns true; in the game, with checkForPath set, the call returns
        // false when no path on the navigation mesh reaches the point.
        return true;
    }
    /// <summary>
    /// The clear argument is ignored in this stub, which only resets inProgress; in the game a true
    /// clear also empties the routine's record of unsearched nodes.
    /// </summary>
    public void StopSearch(AISearchRoutine search, bool clear = true) { if (search != null) search.inProgress = false; }

    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false) {
        if (!playerScript || playerScript.isPlayerDead || !playerScript.isPlayerControlled) return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        return overrideInsideFactoryCheck || playerScript.isInsideFactory != isOutside;
    }
    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f, Transform overrideEye = null) {
        Transform from = overrideEye ? overrideEye : eye ? eye : transform;
        Vector3 to = objectPosition - from.position;
        if (to.magnitude > range) return false;
        if (proximityAwareness > 0f && to.magnitude < proximityAwareness) return true;
        if (Vector3.Angle(from.forward, to) > width) return false;
        int mask = StartOfRound.Instance ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
        return !Physics.Linecast(from.position, objectPosition, mask, QueryTriggerInteraction.Ignore);
    }
    /// <summary>
    /// bufferDistance and viewWidth are ignored in this stub, so the closest targetable player
    /// always wins. In the game the current target is kept unless another player is closer than it
    /// by more than bufferDistance.
    /// </summary>
    public bool TargetClosestPlayer(float bufferDistance = 1.5f, bool requireLineOfSight = false, float viewWidth = 70f) {
        targetPlayer = GetClosestPlayer(requireLineOfSight);
        return targetPlayer;
    }
    public PlayerControllerB GetClosestPlayer(bool requireLineOfSight = false, bool cannotBeInShip = false, bool cannotBeNearShip = false) {
        if (!StartOfRound.Instance) return null;
        PlayerControllerB best = null;
        float bestDistance = float.MaxValue;
        foreach (var p in StartOfRound.Instance.allPlayerScripts) {
            if (!PlayerIsTargetable(p, cannotBeInShip)) continue;
            if (requireLineOfSight && !CheckLineOfSightForPosition(p.transform.position + Vector3.up, 60f)) continue;
            float d = Vector3.Distance(transform.position, p.transform.position);
            if (d < bestDistance) { bestDistance = d; best = p; }
        }
        return best;
    }
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false) {
        if (isEnemyDead || inKillAnimation || stunNormalizedTimer > 0f) return null;
        var player = other ? other.gameObject.GetComponent<PlayerControllerB>() : null;
        if (!player || player != GameNetworkManager.Instance?.localPlayerController) return null;
        return PlayerIsTargetable(player, false, overrideIsInsideFactoryCheck) ? player : null;
    }
}

// The collider an enemy is hit and touched through; relays to its main script.
public partial class EnemyAICollisionDetect : MonoBehaviour, IHittable, IShockableWithGun {
    public EnemyAI mainScript;
    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) {
        if (!mainScript || mainScript.isEnemyDead) return false;
        mainScript.HitEnemyOnLocalClient(force, hitDirection, playerWhoHit, playHitSFX, hitID);
        return true;
    }
    public bool CanBeShocked() => mainScript && !mainScript.isEnemyDead && (!mainScript.enemyType || mainScript.enemyType.canBeStunned);
    public NetworkObject GetNetworkObject() => mainScript ? mainScript.NetworkObject : null;
    public Vector3 GetShockablePosition() => mainScript && mainScript.eye ? mainScript.eye.position : transform.position;
    public void ShockWithGun(PlayerControllerB shockedByPlayer) { if (mainScript) { mainScript.SetEnemyStunned(true, 0.25f, shockedByPlayer); mainScript.stunnedIndefinitely++; } }
    public void StopShockingWithGun() { if (mainScript) mainScript.stunnedIndefinitely = Math.Max(0, mainScript.stunnedIndefinitely - 1); }
}

public partial class ButlerEnemyAI : EnemyAI {
    private int playersInVicinity;
    private float berserkModeTimer;
    public float timeSinceChangingItem;
    public int attentionLevel;
    public Vector3 attentionPosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoAIInterval() {
        base.DoAIInterval();
        playersInVicinity = StartOfRound.Instance ? StartOfRound.Instance.allPlayerScripts.Count(p => PlayerIsTargetable(p) && Vector3.Distance(p.transform.position, transform.position) < 12f) : 0;
        if (currentBehaviourStateIndex == 2 && berserkModeTimer <= 0f) SwitchToBehaviourState(1);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update() {
        base.Update();
        timeSinceChangingItem += Time.deltaTime;
        if (berserkModeTimer > 0f) berserkModeTimer -= Time.deltaTime;
    }
    public void PingAttention(int newAttentionLevel, float timeToLook, Vector3 attentionPosition, bool sync = true) {
        if (newAttentionLevel < attentionLevel) return;
        attentionLevel = newAttentionLevel;
        this.attentionPosition = attentionPosition;
    }
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (!isEnemyDead) { berserkModeTimer = 8f; SwitchToBehaviourState(2); }
    }
}

public partial class MouthDogAI : EnemyAI {
    private bool inKillAnimation, inLunge, endingLunge;
    private int suspicionLevel;
    private Vector3 noisePositionGuess;
    public Transform mouthGrip;
    public AudioClip killPlayerSFX;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update() {
        base.Update();
        if (isEnemyDead || inKillAnimation) return;
        if (currentBehaviourStateIndex == 2 && Vector3.Distance(transform.position, noisePositionGuess) < 1f) SwitchToBehaviourStateOnLocalClient(1);
    }
    // A loud enough noise raises suspicion, and enough suspicion sends the dog chasing toward it.
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) {
        if (isEnemyDead || stunNormalizedTimer > 0f || inKillAnimation) return;
        float d = Vector3.Distance(transform.position, noisePosition);
        if (noiseLoudness / Mathf.Max(1f, d) < 0.02f) return;
        suspicionLevel += noiseLoudness > 0.8f ? 3 : 1;
        noisePositionGuess = noisePosition;
        if (suspicionLevel >= 9) EnrageDogOnLocalClient(noisePosition, d);
        else if (suspicionLevel >= 5) { SwitchToBehaviourStateOnLocalClient(1); SetDestinationToPosition(noisePosition); }
    }
    private void EnrageDogOnLocalClient(Vector3 targetPosition, float distanceToNoise, bool approximatePosition = true, bool fullyEnrage = false) {
        noisePositionGuess = targetPosition;
        suspicionLevel = Math.Max(suspicionLevel, 9);
        SwitchToBehaviourStateOnLocalClient(2);
        SetDestinationToPosition(targetPosition);
    }
    public override void OnCollideWithPlayer(Collider other) {
        var player = MeetsStandardPlayerCollisionConditions(other, inKillAnimation);
        if (player && currentBehaviourStateIndex >= 2) player.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
    }
}

public partial class BlobAI : EnemyAI {
    private float tamedTimer, angeredTimer;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update() {
        base.Update();
        if (tamedTimer > 0f) tamedTimer -= Time.deltaTime;
        if (angeredTimer > 0f) angeredTimer -= Time.deltaTime;
    }
    public override void OnCollideWithPlayer(Collider other) {
        var player = MeetsStandardPlayerCollisionConditions(other);
        if (player && tamedTimer <= 0f) player.DamagePlayer(35, true, true, CauseOfDeath.Unknown);
    }
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { angeredTimer = 18f; }
}

public partial class HoarderBugAI : EnemyAI {
    public static List<GameObject> grabbableObjectsInMap = new List<GameObject>();
    public static List<HoarderBugItem> HoarderBugItems = new List<HoarderBugItem>();
    public Vector3 nestPosition;
    public HoarderBugItem heldItem;
    public GrabbableObject targetItem;
    public Transform grabTarget;
    public AISearchRoutine searchForItems = new AISearchRoutine();
    private float armsHoldLayerWeight;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoAIInterval() {
        base.DoAIInterval();
        if (heldItem != null && heldItem.itemGrabbableObject && Vector3.Distance(transform.position, nestPosition) < 0.75f) DropItemAndCallDropRPC(heldItem.itemGrabbableObject.NetworkObject);
        else if (heldItem == null && targetItem && Vector3.Distance(transform.position, targetItem.transform.position) < 0.75f) GrabTargetItemIfClose();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() {
        armsHoldLayerWeight = Mathf.Lerp(armsHoldLayerWeight, heldItem != null ? 1f : 0f, 8f * Time.deltaTime);
        if (creatureAnimator) creatureAnimator.SetLayerWeight(1, armsHoldLayerWeight);
    }
    public bool GrabTargetItemIfClose() {
        if (!targetItem || targetItem.isHeld) return false;
        heldItem = new HoarderBugItem(targetItem, HoarderBugItemStatus.Owned, nestPosition);
        targetItem.parentObject = grabTarget;
        targetItem.isHeldByEnemy = true;
        targetItem.GrabItemFromEnemy(this);
        targetItem = null;
        return true;
    }
    public void DropItemAndCallDropRPC(NetworkObject dropItemNetworkObject, bool droppedInNest = true) {
        if (heldItem == null) return;
        var item = heldItem.itemGrabbableObject;
        heldItem = null;
        if (!item) return;
        item.parentObject = null;
        item.isHeldByEnemy = false;
        item.DiscardItemFromEnemy();
        item.FallToGround();
    }
}

public enum HoarderBugItemStatus { Owned, Stolen, Returned }

[Serializable]
public partial class HoarderBugItem {
    public GrabbableObject itemGrabbableObject;
    public HoarderBugItemStatus status;
    public Vector3 itemNestPosition;
    public HoarderBugItem(GrabbableObject newObject, HoarderBugItemStatus newStatus, Vector3 nest) { itemGrabbableObject = newObject; status = newStatus; itemNestPosition = nest; }
}

public partial class NutcrackerEnemyAI : EnemyAI {
    private bool isInspecting, aimingGun, reloadingGun;
    private float timeSinceSeeingTarget, timeSinceFiringGun, timeSinceHittingPlayer, torsoTurnSpeed = 2000f;
    private Vector3 lastSeenPlayerPos;
    private int targetTorsoDegrees;
    private ShotgunItem gun;
    public Transform torsoContainer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update() {
        base.Update();
        timeSinceSeeingTarget += Time.deltaTime;
        timeSinceFiringGun += Time.deltaTime;
        timeSinceHittingPlayer += Time.deltaTime;
        TurnTorsoToTargetDegrees();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TurnTorsoToTargetDegrees() {
        if (!torsoContainer) return;
        // The degrees turn the torso the other way about Y: 360 - a (the plug-in's right) faces right.
        var target = Quaternion.Euler(0f, -targetTorsoDegrees, 0f);
        torsoContainer.localRotation = Quaternion.RotateTowards(torsoContainer.localRotation, target, torsoTurnSpeed * Time.deltaTime);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireGun(Vector3 gunPosition, Vector3 gunForward) {
        if (!gun) return;
        timeSinceFiringGun = 0f;
        gun.ShootGun(gunPosition, gunForward);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SwitchTargetToPlayer(int playerId) {
        if (!StartOfRound.Instance || playerId < 0 || playerId >= StartOfRound.Instance.allPlayerScripts.Length) return;
        targetPlayer = StartOfRound.Instance.allPlayerScripts[playerId];
        lastSeenPlayerPos = targetPlayer ? targetPlayer.transform.position : lastSeenPlayerPos;
        timeSinceSeeingTarget = 0f;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DropGun(Vector3 dropPosition) {
        if (!gun) return;
        gun.parentObject = null;
        gun.isHeldByEnemy = false;
        gun.heldByEnemy = null;
        gun.transform.position = dropPosition;
        gun.FallToGround();
        gun = null;
        aimingGun = reloadingGun = false;
    }
    private bool IsLocalPlayerMoving() {
        var local = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
        return local && (local.isSprinting || local.isWalking || local.averageVelocity > 0.1f);
    }
    public bool CheckLineOfSightForLocalPlayer(float width = 45f, int range = 60, int proximityAwareness = -1) {
        var local = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
        return local && PlayerIsTargetable(local) && CheckLineOfSightForPosition(local.gameplayCamera ? local.gameplayCamera.transform.position : local.transform.position + Vector3.up * 1.5f, width, range, proximityAwareness);
    }
    public void StopInspection() { isInspecting = false; }
    public void SwitchTargetServerRpc(int playerId) => SwitchTargetClientRpc(playerId);
    public void SwitchTargetClientRpc(int playerId) => SwitchTargetToPlayer(playerId);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AimGunServerRpc(Vector3 enemyPos) => AimGunClientRpc(enemyPos);
    // Raises the gun, holds the aim a moment, and the owner then fires.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AimGunClientRpc(Vector3 enemyPos) { aimingGun = true; StartCoroutine(AimGun()); }
    private System.Collections.IEnumerator AimGun() {
        yield return new WaitForSeconds(1.3f);
        if (aimingGun && IsOwner && !isEnemyDead) FireGunServerRpc();
        aimingGun = false;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireGunServerRpc() => FireGunClientRpc();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireGunClientRpc() { if (gun) FireGun(gun.shotgunRayPoint ? gun.shotgunRayPoint.position : gun.transform.position, gun.shotgunRayPoint ? gun.shotgunRayPoint.forward : gun.transform.forward); aimingGun = false; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReloadGunServerRpc() => ReloadGunClientRpc();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReloadGunClientRpc() { reloadingGun = false; if (gun) gun.shellsLoaded = 2; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropGunServerRpc(Vector3 dropPosition) => DropGunClientRpc(dropPosition);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropGunClientRpc(Vector3 dropPosition) => DropGun(dropPosition);
}

public partial class KiwiBabyItem : GrabbableObject { }

public partial class GiantKiwiAI : EnemyAI {
    private bool attacking;
    private float behaviourTimer;
    public List<KiwiBabyItem> eggs = new List<KiwiBabyItem>();
    public bool screeching;

    private float peckCycle;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoAIInterval() {
        base.DoAIInterval();
    }
    // behaviourTimer is a pause (a screech holds the bird still) counting down; while attacking,
    // the attack animation's peck frame calls AnimationEventB once every 0.8 s.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update() {
        base.Update();
        if (behaviourTimer > 0f) behaviourTimer -= Time.deltaTime;
        if (attacking && stunNormalizedTimer > 0f) attacking = false;
        if (!attacking) peckCycle = 0f;
        else if ((peckCycle += Time.deltaTime) >= 0.8f) { peckCycle = 0f; AnimationEventB(); }
    }
    // The peck lands: the local player within reach of the beak is hurt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AnimationEventB() {
        var local = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
        if (local && PlayerIsTargetable(local, false, true) && Vector3.Distance(local.transform.position, transform.position + transform.forward) < 2f)
            local.DamagePlayer(10, true, true, CauseOfDeath.Stabbing);
    }
    public void Screech(bool enraged, bool sync = false) { screeching = true; behaviourTimer = 0.5f; if (enraged) SwitchToBehaviourStateOnLocalClient(2); }
}

public partial class FlowerSnakeEnemy : EnemyAI {
    private bool leaping, fallingFromLeap, flapping;
    private float timeOfLastCling;
    public float timeOfLastLeap;
    public PlayerControllerB clingingToPlayer;
    public Vector3 leapVelocity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoAIInterval() {
        base.DoAIInterval();
        if (!leaping && !clingingToPlayer && currentBehaviourStateIndex == 0) TargetClosestPlayer();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update() {
        base.Update();
        if (leaping) transform.position += leapVelocity * Time.deltaTime;
        if (leaping && Time.realtimeSinceStartup - timeOfLastLeap > 1.5f) { leaping = false; fallingFromLeap = true; }
        else if (fallingFromLeap && Time.realtimeSinceStartup - timeOfLastLeap > 2.5f) fallingFromLeap = false;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() {
        if (clingingToPlayer && clingingToPlayer.playerGlobalHead) transform.position = clingingToPlayer.playerGlobalHead.position;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCollideWithPlayer(Collider other) {
        if (!leaping || clingingToPlayer) return;
        var player = MeetsStandardPlayerCollisionConditions(other);
        if (!player) return;
        clingingToPlayer = player;
        leaping = false;
        timeOfLastCling = Time.realtimeSinceStartup;
    }
    // The plug-in passes the leap's unit direction; the snake flies along it at LeapSpeed until the leap ends.
    public const float LeapSpeed = 8f;
    public void StartLeapOnLocalClient(Vector3 leapDirection) {
        leaping = true;
        fallingFromLeap = false;
        timeOfLastLeap = Time.realtimeSinceStartup;
        leapVelocity = leapDirection * LeapSpeed;
    }
    public void StartLeapClientRpc(Vector3 leapDirection) => StartLeapOnLocalClient(leapDirection);
    public void StopClingingOnLocalClient(bool isMainSnake) { clingingToPlayer = null; SetFlappingLocalClient(false); }
    private void SetFlappingLocalClient(bool isFlapping, bool isMainSnake = true) { flapping = isFlapping; }
}

public partial class CentipedeAI : EnemyAI {
    public PlayerControllerB clingingToPlayer;
    private bool inDroppingOffPlayerAnim;
    public void TriggerCentipedeFallServerRpc(ulong clientId) => TriggerCentipedeFallClientRpc(clientId);
    public void TriggerCentipedeFallClientRpc(ulong clientId) { if (currentBehaviourStateIndex == 1) SwitchToBehaviourStateOnLocalClient(2); }
    public void ReactBehaviourToBeingHurt() {
        if (clingingToPlayer) { inDroppingOffPlayerAnim = true; clingingToPlayer = null; inDroppingOffPlayerAnim = false; }
        SwitchToBehaviourStateOnLocalClient(2);
    }
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (!isEnemyDead) ReactBehaviourToBeingHurt();
    }
}

public partial class SpringManAI : EnemyAI {
    public bool stoppingMovement, hasStopped;

    // Stops while any player looks at it; the stun read below is the look check the plug-in's transpiler extends
    // (its result is ORed into the flag it stores, so whatever the flag holds before that read stands).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update() {
        base.Update();
        if (isEnemyDead) return;
        bool stopped = false;
        if (StartOfRound.Instance)
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
                if (PlayerIsTargetable(p) && p.HasLineOfSightToPosition(transform.position + Vector3.up * 1.6f, 68f)) stopped = true;
        stopped = stunNormalizedTimer > 0f | stopped;
        stoppingMovement = stopped;
        hasStopped = stopped;
        if (agent) agent.speed = stopped ? 0f : 14.5f;
    }
}

public partial class CadaverGrowthAI : EnemyAI {
    public BatchAllMeshChildren[] plantBatchers = new BatchAllMeshChildren[0];
    public Vector3 recentPlantPosition;
    public bool growingRecentPlant;
    public List<Vector3> plantPositions = new List<Vector3>();
    public void DestroyPlantAtPosition(Vector3 position, bool playEffect = false) {
        plantPositions.RemoveAll(p => Vector3.Distance(p, position) < 1f);
        foreach (var batcher in plantBatchers) if (batcher) batcher.RemovePlant(position, 1f);
        if (growingRecentPlant && Vector3.Distance(recentPlantPosition, position) < 1f) growingRecentPlant = false;
    }
}
