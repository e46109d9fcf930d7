/*
 * Brings a dead player back to life on the machine that runs Restore, and keeps the revived body
 * visible afterwards. Available decides whether a body can be used. Restore then clears the dead
 * player's state field by field through Put, sets health and carry weight, moves the player to the
 * given position, shows the model and queues delayed visibility checks. The owning machine also
 * rebuilds its camera and HUD; every caller removes the corpse objects, recounts living players
 * and refreshes voice playback last. The queued checks sit in a static list that only Tick drains,
 * so Tick has to be called repeatedly for them to run.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace UtilityDrone
{
    internal static class Medical
    {
        /// <summary>
        /// Sets a PlayerControllerB field by name through reflection, looking it up again on each
        /// call. A name the type lacks gives a null FieldInfo and is skipped without error, while a
        /// value whose type doesn't match the field makes SetValue throw.
        /// </summary>
        private static void Put(PlayerControllerB player, string name, object value)
        {
            FieldInfo field = AccessTools.Field(typeof(PlayerControllerB), name);
            field?.SetValue(player, value);
        }
        /// <summary>
        /// True only when the player is dead, the dead body exists and is active in the hierarchy,
        /// and nobody is carrying it; a body without a grab object counts as free. Unity's bool
        /// conversion also treats destroyed objects as missing here.
        /// </summary>
        internal static bool Available(PlayerControllerB player)
        {
            if (!player || !player.isPlayerDead || !player.deadBody
                || !player.deadBody.gameObject.activeInHierarchy)
            {
                return false;
            }
            GrabbableObject held = player.deadBody.grabBodyObject;
            return !held || !held.isHeld;
        }

        // Each group is wrapped on its own: one failing step must not cost the rest.
        internal static void Restore(ulong client, Vector3 position, bool inside)
        {
            StartOfRound round = StartOfRound.Instance;
            // Without a round no lookup is made, so the player stays null and the method returns
            // after the check below.
            PlayerControllerB player = round ? PlayerIds.Find(client) : null;
            if (!round || !player || !player.isPlayerDead)
            {
                // A warning is logged only when a round exists, and it tells apart a client with
                // no player on this machine from a player who is not dead.
                if (round) Plugin.Instance.Warn(
                    player
                        ? $"Drone revival: {player.playerUsername} (client {client}) is not dead here; nothing to revive."
                        : $"Drone revival: no player for client {client} on this machine.");
                return;
            }

            // The player's index in allPlayerScripts is the id that ties it to its ragdoll
            // (bodyID), its DeadBodyInfo (playerObjectId), its entry in allPlayerObjects and its
            // voice pitch slot.
            int bodyId = System.Array.IndexOf(round.allPlayerScripts, player);
            // Whether the target point lies inside the ship's inner room bounds; this one value
            // sets both isInElevator and isInHangarShipRoom below.
            bool onShip = round.shipInnerRoomBounds
                && round.shipInnerRoomBounds.bounds.Contains(position);

            // The player's blood objects are reset before any field is touched; if this throws,
            // the error is reported and the revive goes on.
            try { player.ResetPlayerBloodObjects(true); }
            catch (Exception e) { Plugin.Instance.Report("Drone revival: blood reset", e); }

            // Every listed flag is forced to false, so no input lock, animation, injury, sinking
            // or menu state from the death carries over.
            foreach (string flag in new[]
            {
                "disableLookInput", "disableMoveInput", "disableInteract",
                "disableSyncInAnimation", "isClimbingLadder", "clampLooking",
                "inVehicleAnimation", "overridePoisonValue", "criticallyInjured",
                "hasBeenCriticallyInjured", "bleedingHeavily", "activatingItem",
                "twoHanded", "twoHandedAnimation", "inShockingMinigame",
                "inSpecialInteractAnimation", "freeRotationInInteractAnimation",
                "voiceMuffledByEnemy", "holdingWalkieTalkie",
                "speakingToWalkieTalkie", "isSinking", "isUnderwater",
                "jetpackControls", "setPositionOfDeadPlayer",
                "parentedToElevatorLastFrame", "hasBegunSpectating",
                "inTerminalMenu"
            }) Put(player, flag, false);
            // Object references left from the death, such as physics parents, spectate targets and
            // the enemy holding the body, are cleared to null.
            foreach (string reference in new[]
            {
                "physicsParent", "overridePhysicsParent",
                "overrideGameOverSpectatePivot", "enemyWaitingForBodyRagdoll",
                "inAnimationWithEnemy", "spectatedPlayerScript",
                "underwaterCollider"
            }) Put(player, reference, null);
            // These fields receive 0f rather than 0, because reflection needs a boxed value of the
            // field's own type.
            foreach (string value in new[] { "sinkingValue", "fallValue", "fallValueUncapped" })
            {
                Put(player, value, 0f);
            }
            Put(player, "hinderedMultiplier", 1f);
            Put(player, "sprintMeter", 1f);
            // These two are set with the int 0, matching their integer type.
            Put(player, "isMovementHindered", 0);
            Put(player, "sourcesCausingSinking", 0);
            player.externalForces = player.externalForceAutoFade = Vector3.zero;

            player.isInsideFactory = inside;
            player.isInElevator = player.isInHangarShipRoom = onShip;
            player.health = DefibRules.ReviveHealth;
            player.isPlayerControlled = true;
            // Weight of everything still carried, so the revived player is slowed as before.
            player.carryWeight = 1f + (player.ItemSlots ?? Array.Empty<GrabbableObject>())
                .Where(i => (bool)i).Sum(i => Mathf.Max(0f, i.itemProperties.weight - 1f));
            // The item-only slot is added only when it isn't also one of the ItemSlots, so the
            // same item is never weighed twice.
            if (player.ItemOnlySlot
                && !(player.ItemSlots ?? Array.Empty<GrabbableObject>()).Contains(player.ItemOnlySlot))
            {
                player.carryWeight += Mathf.Max(0f, player.ItemOnlySlot.itemProperties.weight - 1f);
            }
            player.isPlayerDead = false;
            player.thisController.enabled = true;
            player.ResetZAndXRotation();
            player.ResetFallGravity();

            // If the teleport call throws, the position is written directly to the transform and
            // serverPlayerPosition, and the controller is enabled again.
            try { player.TeleportPlayer(position, false, 0f, false, true); }
            catch (Exception e)
            {
                Plugin.Instance.Report("Drone revival: teleport hook", e);
                player.transform.position = position;
                player.serverPlayerPosition = position;
                player.thisController.enabled = true;
            }
            // The model is shown using the player's entry in allPlayerObjects, and delayed checks
            // are then queued in case it ends up hidden again.
            ShowModel(player, round.allPlayerObjects[bodyId]);
            Recheck(player);
            if (player.playerBodyAnimator) player.playerBodyAnimator.SetBool("Limp", false);
            if (player.mapRadarDotAnimator) player.mapRadarDotAnimator.SetBool("dead", false);
            if (player.statusEffectAudio) player.statusEffectAudio.Stop();
            if (player.nightVisionRadar) player.nightVisionRadar.enabled = false;

            try
            {
                if (player.helmetLight) player.helmetLight.enabled = false;
                player.Crouch(false);
                player.DisableJetpackControlsLocally();
                player.overrideGameOverSpectatePivot = null;
                if (StartOfRound.Instance.shipReverb)
                {
                    player.reverbPreset = round.shipReverb;
                }
            }
            catch (Exception e) { Plugin.Instance.Report("Drone revival: body state", e); }

            // Camera, spectate and HUD resets apply only on the machine that owns this player.
            if (player.IsOwner)
            {
                try
                {
                    round.SetPlayerObjectExtrapolate(false);
                    round.SetSpectateCameraToGameOverMode(false, player);
                    round.SwitchCamera(player.gameplayCamera);
                    if (HUDManager.Instance)
                    {
                        HUDManager hud = HUDManager.Instance;
                        // Private HUD members are reached by reflection, and the null-conditional
                        // calls skip any that are not found. boxesAdded is zeroed after the
                        // spectate UI is removed.
                        AccessTools.Method(typeof(HUDManager), "RemoveSpectateUI")
                            ?.Invoke(hud, null);
                        AccessTools.Field(typeof(HUDManager), "boxesAdded")?.SetValue(hud, 0);
                        AccessTools.Method(typeof(HUDManager), "HideHUD")
                            ?.Invoke(hud, new object[] { false });
                        // The health readout uses the same DefibRules.ReviveHealth value that was
                        // assigned to the player above.
                        hud.UpdateHealthUI(DefibRules.ReviveHealth, false);
                        if (hud.gameOverAnimator) hud.gameOverAnimator.SetTrigger("revive");
                        if (hud.audioListenerLowPass)
                        {
                            hud.audioListenerLowPass.enabled = false;
                        }
                        if (hud.gasHelmetAnimator)
                        {
                            hud.gasHelmetAnimator.SetBool("gasEmitting", false);
                        }
                        hud.cadaverFilter = 0f;
                        hud.SetCracksOnVisor(100f);
                        if (SoundManager.Instance) SoundManager.Instance.earsRingingTimer = 0f;
                    }
                    round.SendChangedWeightEvent();
                }
                catch (Exception e)
                {
                    Plugin.Instance.Report("Drone revival: own camera and HUD", e);
                }
            }

            try
            {
                // Ragdolls with this player's id are despawned across the network when this
                // machine is the server and the object is spawned; otherwise they are only
                // deactivated locally.
                foreach (RagdollGrabbableObject rag in UnityEngine.Object
                    .FindObjectsOfType<RagdollGrabbableObject>())
                {
                    if (rag && rag.bodyID == bodyId)
                    {
                        if (NetworkManager.Singleton && NetworkManager.Singleton.IsServer
                            && rag.NetworkObject && rag.NetworkObject.IsSpawned)
                        {
                            rag.NetworkObject.Despawn(true);
                        }
                        else
                        {
                            rag.gameObject.SetActive(false);
                        }
                    }
                }
                // The true argument includes inactive objects, so hidden DeadBodyInfo objects for
                // this player are destroyed too.
                foreach (DeadBodyInfo info in UnityEngine.Object
                    .FindObjectsOfType<DeadBodyInfo>(true))
                {
                    if (info && info.playerObjectId == bodyId)
                    {
                        UnityEngine.Object.Destroy(info.gameObject);
                    }
                }
            }
            catch (Exception e) { Plugin.Instance.Report("Drone revival: corpse cleanup", e); }
            player.deadBody = null;
            // The living count is rebuilt from scratch rather than incremented, counting each
            // controlled player who is not dead; allPlayersDead follows it and is true only at
            // zero.
            round.livingPlayers = round.allPlayerScripts.Count(p =>
                p && p.isPlayerControlled && !p.isPlayerDead);
            round.allPlayersDead = round.livingPlayers == 0;

            // A local player who is still dead gets the spectator boxes rebuilt.
            PlayerControllerB local = GameNetworkManager.Instance
                ? GameNetworkManager.Instance.localPlayerController : null;
            // Skipped when the revived player is the local one. The old boxes are removed and the
            // counter zeroed before UpdateBoxesSpectateUI builds them again.
            if (local && local != player && local.isPlayerDead && HUDManager.Instance)
            {
                AccessTools.Method(typeof(HUDManager), "RemoveSpectateUI")
                    ?.Invoke(HUDManager.Instance, null);
                AccessTools.Field(typeof(HUDManager), "boxesAdded")
                    ?.SetValue(HUDManager.Instance, 0);
                try { HUDManager.Instance.UpdateBoxesSpectateUI(); }
                catch (Exception e)
                {
                    Plugin.Instance.Report("Drone revival: spectator boxes", e);
                }
            }

            try
            {
                // Voice objects are refreshed after the revival. A voice without an audio source
                // is initialised first, then its low-pass override is cleared and pitch is reset
                // to 1 for this player's id.
                round.RefreshPlayerVoicePlaybackObjects();
                PlayerVoiceIngameSettings voice = player.currentVoiceChatIngameSettings;
                if (voice)
                {
                    if (!voice.voiceAudio) voice.InitializeComponents();
                    OccludeAudio occlusion = voice.voiceAudio
                        ? voice.voiceAudio.GetComponent<OccludeAudio>() : null;
                    if (occlusion) occlusion.overridingLowPass = false;
                }
                player.voiceMuffledByEnemy = false;
                if (SoundManager.Instance) SoundManager.Instance.SetPlayerPitch(1f, bodyId);
                round.UpdatePlayerVoiceEffects();
            }
            catch (Exception e)
            {
                Plugin.Instance.Report("Voice refresh after drone revival", e);
            }
        }
        /// <summary>
        /// Makes the player's model visible through DisablePlayerModel. If that throws, every
        /// skinned renderer under the player object, inactive ones included, is enabled except the
        /// first-person arms.
        /// </summary>
        private static void ShowModel(PlayerControllerB player, GameObject playerObject)
        {
            try
            {
                player.DisablePlayerModel(playerObject, true, true);
            }
            catch (Exception e)
            {
                Plugin.Instance.Report("Drone revival: showing the body", e);
                foreach (SkinnedMeshRenderer renderer in playerObject
                    .GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (renderer && renderer != player.thisPlayerModelArms)
                        renderer.enabled = true;
                }
            }
        }

        /// <summary>
        /// Pending visibility checks, each pairing a player with the Time.unscaledTime at which it
        /// falls due. Recheck adds entries and only Tick removes them.
        /// </summary>
        private static readonly List<(PlayerControllerB player, float at)> rechecks
            = new List<(PlayerControllerB, float)>();

        /// <summary>
        /// Queues one check per delay in DefibRules.RecheckSeconds, each timed from now. Unscaled
        /// time keeps the delays independent of Time.timeScale.
        /// </summary>
        private static void Recheck(PlayerControllerB player)
        {
            float now = Time.unscaledTime;
            foreach (float delay in DefibRules.RecheckSeconds) rechecks.Add((player, now + delay));
        }

        /// <summary>
        /// Runs every check that has fallen due; an empty list returns at once.
        /// </summary>
        internal static void Tick()
        {
            if (rechecks.Count == 0) return;
            float now = Time.unscaledTime;
            // Walking backwards lets RemoveAt drop the current entry without shifting the entries
            // still to be visited.
            for (int i = rechecks.Count - 1; i >= 0; i--)
            {
                (PlayerControllerB player, float at) = rechecks[i];
                if (now < at) continue;
                // A due entry is removed before it is checked, so it runs only once even if the
                // check throws.
                rechecks.RemoveAt(i);
                try
                {
                    StartOfRound round = StartOfRound.Instance;
                    // Nothing is done if the player is gone, has died again, is not controlled,
                    // has no model, or the model is already enabled.
                    if (!player || !round || player.isPlayerDead || !player.isPlayerControlled
                        || !player.thisPlayerModel || player.thisPlayerModel.enabled) continue;
                    int bodyId = System.Array.IndexOf(round.allPlayerScripts, player);
                    // An index outside allPlayerObjects leaves the entry dropped without any
                    // action.
                    if (bodyId < 0 || bodyId >= round.allPlayerObjects.Length) continue;
                    Plugin.Instance.Warn(
                        $"Drone revival: {player.playerUsername}'s body was hidden after the revive; showing it again.");
                    ShowModel(player, round.allPlayerObjects[bodyId]);
                }
                catch (Exception e)
                {
                    Plugin.Instance.Report("Drone revival: body check", e);
                }
            }
        }
    }
}
