/*
 * Revives a dead player where they fell. Available checks that the player is dead and that their
 * body exists, is active and is not being carried. Restore clears many private player fields by
 * reflection, restores health, weight and position, fixes the camera and HUD for the owner,
 * removes the ragdoll and corpse objects, recounts living players and refreshes voice playback.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace UtilityDrone;

internal static class Medical {
  /// <summary>
  /// Sets a player field by name through Harmony's AccessTools; a field name that does not resolve
  /// is skipped because of the null-conditional call.
  /// </summary>
  static void Put(PlayerControllerB player, string name, object value)
    => AccessTools.Field(typeof(PlayerControllerB), name)?.SetValue(player, value);

  /// <summary>
  /// A body being carried as a ragdoll item blocks revival, as does a missing or inactive body.
  /// </summary>
  internal static bool Available(PlayerControllerB player)
    => player && player.isPlayerDead && player.deadBody && player.deadBody.gameObject.activeInHierarchy
      && !UnityEngine.Object.FindObjectsOfType<RagdollGrabbableObject>().Any(r => r
        && r.bodyID == (int)player.playerClientId && r.isHeld);

  /// <summary>
  /// Finds the player by actualClientId and does nothing unless the round exists and that player is
  /// dead.
  /// </summary>
  internal static void Restore(ulong client, Vector3 position, bool inside) {
    StartOfRound? start = StartOfRound.Instance;
    PlayerControllerB? player = start
      ? start.allPlayerScripts.FirstOrDefault(p => p && p.actualClientId == client)
      : null;
    if (!start || !player || !player.isPlayerDead) return;
    // The index into allPlayerScripts is what ragdoll and corpse objects record, so it is used to
    // find them below.
    int playerIndex = Array.IndexOf(start.allPlayerScripts, player);
    // Whether the revive point lies inside the ship's inner room bounds decides the ship and
    // elevator flags.
    bool inShip = start.shipInnerRoomBounds && start.shipInnerRoomBounds.bounds.Contains(position);
    player.ResetPlayerBloodObjects(true);
    foreach (string flag in new[] { "disableLookInput", "disableMoveInput", "disableInteract",
      "disableSyncInAnimation", "isClimbingLadder", "clampLooking", "inVehicleAnimation",
      "overridePoisonValue", "criticallyInjured", "hasBeenCriticallyInjured",
      "bleedingHeavily", "activatingItem", "twoHanded", "twoHandedAnimation",
      "inShockingMinigame", "inSpecialInteractAnimation", "freeRotationInInteractAnimation",
      "voiceMuffledByEnemy", "holdingWalkieTalkie", "speakingToWalkieTalkie", "isSinking",
      "isUnderwater", "jetpackControls", "setPositionOfDeadPlayer",
      "parentedToElevatorLastFrame", "hasBegunSpectating", "inTerminalMenu" })
      Put(player, flag, false);
    foreach (string reference in new[] { "physicsParent", "overridePhysicsParent",
      "overrideGameOverSpectatePivot", "enemyWaitingForBodyRagdoll",
      "inAnimationWithEnemy", "spectatedPlayerScript", "underwaterCollider" })
      Put(player, reference, null);
    foreach (string value in new[] { "sinkingValue", "fallValue", "fallValueUncapped" })
      Put(player, value, 0f);
    Put(player, "hinderedMultiplier", 1f);
    Put(player, "sprintMeter", 1f);
    Put(player, "isMovementHindered", 0);
    Put(player, "sourcesCausingSinking", 0);
    player.externalForces = player.externalForceAutoFade = Vector3.zero;
    player.isInsideFactory = inside;
    player.isInElevator = player.isInHangarShipRoom = inShip;
    player.health = 25;
    player.isPlayerControlled = true;
    // Carry weight is rebuilt as 1 plus each item's weight above 1. For example, items weighing
    // 1.2 and 1.05 give 1 + 0.2 + 0.05 = 1.25.
    player.carryWeight = 1f + (player.ItemSlots ?? Array.Empty<GrabbableObject>()).Where(i => i)
      .Sum(i => Mathf.Max(0f, i.itemProperties.weight - 1f));
    // The item-only slot adds weight only when the same item is not also in the regular slots, so
    // nothing is counted twice.
    if (player.ItemOnlySlot && !(player.ItemSlots ?? Array.Empty<GrabbableObject>()).Contains(player.ItemOnlySlot))
      player.carryWeight += Mathf.Max(0f, player.ItemOnlySlot.itemProperties.weight - 1f);
    player.isPlayerDead = false;
    player.thisController.enabled = true;
    player.ResetZAndXRotation();
    player.ResetFallGravity();
    player.TeleportPlayer(position, false, 0f, false, true);
    player.DisablePlayerModel(start.allPlayerObjects[playerIndex], true, true);
    if (player.playerBodyAnimator) player.playerBodyAnimator.SetBool("Limp", false);
    if (player.mapRadarDotAnimator) player.mapRadarDotAnimator.SetBool("dead", false);
    if (player.statusEffectAudio) player.statusEffectAudio.Stop();
    if (player.nightVisionRadar) player.nightVisionRadar.enabled = false;
    // Camera, spectator and HUD changes apply only on the client that owns the revived player.
    if (player.IsOwner) {
      start.SetPlayerObjectExtrapolate(false);
      start.SetSpectateCameraToGameOverMode(false, player);
      start.SwitchCamera(player.gameplayCamera);
      if (HUDManager.Instance) AccessTools.Method(typeof(HUDManager), "RemoveSpectateUI")?.Invoke(HUDManager.Instance, null);
      if (HUDManager.Instance) AccessTools.Field(typeof(HUDManager), "boxesAdded")?.SetValue(HUDManager.Instance, 0);
      if (HUDManager.Instance) AccessTools.Method(typeof(HUDManager), "HideHUD")?.Invoke(HUDManager.Instance, new object[] { false });
      if (HUDManager.Instance) HUDManager.Instance.UpdateHealthUI(25, false);
      if (HUDManager.Instance && HUDManager.Instance.gameOverAnimator) HUDManager.Instance.gameOverAnimator.SetTrigger("revive");
      if (HUDManager.Instance && HUDManager.Instance.audioListenerLowPass) HUDManager.Instance.audioListenerLowPass.enabled = false;
      if (HUDManager.Instance && HUDManager.Instance.gasHelmetAnimator) HUDManager.Instance.gasHelmetAnimator.SetBool("gasEmitting", false);
      if (HUDManager.Instance) HUDManager.Instance.cadaverFilter = 0f;
      start.SendChangedWeightEvent();
    }
    // On the server, spawned ragdolls are despawned over the network; elsewhere the matching
    // ragdoll is only deactivated.
    foreach (RagdollGrabbableObject ragdoll in UnityEngine.Object.FindObjectsOfType<RagdollGrabbableObject>())
      if (ragdoll && ragdoll.bodyID == playerIndex) {
        if (NetworkManager.Singleton && NetworkManager.Singleton.IsServer && ragdoll.NetworkObject
          && ragdoll.NetworkObject.IsSpawned) ragdoll.NetworkObject.Despawn();
        else ragdoll.gameObject.SetActive(false);
      }
    foreach (DeadBodyInfo dead in UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>(true))
      if (dead && dead.playerObjectId == playerIndex) UnityEngine.Object.Destroy(dead.gameObject);
    player.deadBody = null;
    // The living count is recomputed from scratch, and allPlayersDead follows from it.
    start.livingPlayers = start.allPlayerScripts.Count(p => p && p.isPlayerControlled && !p.isPlayerDead);
    start.allPlayersDead = start.livingPlayers == 0;
    PlayerControllerB? local = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
    // A different local player who is still dead has their spectate UI reset, since the player
    // they were watching may now be alive.
    if (local && local != player && local.isPlayerDead && HUDManager.Instance) {
      AccessTools.Method(typeof(HUDManager), "RemoveSpectateUI")?.Invoke(HUDManager.Instance, null);
      AccessTools.Field(typeof(HUDManager), "boxesAdded")?.SetValue(HUDManager.Instance, 0);
    }
    // Voice refresh errors are reported, not thrown, so the revival itself stays complete.
    try {
      start.RefreshPlayerVoicePlaybackObjects();
      if (SoundManager.Instance) SoundManager.Instance.SetPlayerPitch(1f, playerIndex);
      start.UpdatePlayerVoiceEffects();
    } catch (Exception exception) { Plugin.Instance.Report("Voice refresh after drone revival", exception); }
  }
}
