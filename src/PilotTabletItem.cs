/*
 * Defines the pilot tablet, a networked grabbable item that requests, hands over, hides and
 * returns the single controller used to fly a drone. Register builds the prefab, its Item data and
 * its icon once. Request asks the host to issue a tablet, and Update then lets whichever client
 * owns the spawned tablet grab it automatically. A static list of live tablets backs Carried,
 * Holder and OnItsWay, which Refusal checks in a fixed order before a request is submitted. Return
 * either despawns the tablet from the hand or clears it from inventory slots and submits a return
 * command.
 */
using System; using System.Collections.Generic; using System.Linq; using BepInEx.Bootstrap; using GameNetcodeStuff; using HarmonyLib; using TMPro; using Unity.Netcode; using UnityEngine; using UnityEngine.UI; namespace UtilityDrone;
internal sealed class PilotTabletItem:GrabbableObject{
 internal static GameObject? Prefab=null;internal const string PrefabName="fenvalio.utilitydrone.PilotTablet.v1";static Item? properties;
 /// <summary>
 /// Reading All first drops tablets whose Unity objects have been destroyed, so callers never see
 /// dead entries.
 /// </summary>
 private static readonly List<PilotTabletItem> all=new();internal static IReadOnlyList<PilotTabletItem> All{get{all.RemoveAll(t=>!t);return all;}}
 internal static PilotTabletItem? Carried=>All.FirstOrDefault(t=>t.CarriedNow);internal bool CarriedNow=>isHeld&&playerHeldBy&&playerHeldBy.isPlayerControlled&&!playerHeldBy.isPlayerDead;
 /// <summary>
 /// OnItsWay is true between spawn and first pickup: the tablet exists, has never been held and is
 /// not being carried.
 /// </summary>
 internal static bool HeldBy(PlayerControllerB? player)=>player&&Carried is {} tablet&&tablet.playerHeldBy==player;internal static PlayerControllerB? Holder=>Carried?.playerHeldBy;internal static bool OnItsWay=>All.Any(t=>!t.EverHeld&&!t.CarriedNow);
 /// <summary>
 /// grabAsked limits the automatic hand-over to one attempt per tablet, even if Give fails or the
 /// inventory is full.
 /// </summary>
 internal float MadeAt;internal bool EverHeld=false;bool grabAsked=false;
 public override void Start(){base.Start();all.Add(this);grabbable=grabbableToEnemies=false;Sounds();}
 public override void Update(){base.Update();if(isHeld)EverHeld=true;if(!EverHeld&&!grabAsked&&IsOwner&&NetworkObject&&NetworkObject.IsSpawned&&(GameNetworkManager.Instance?GameNetworkManager.Instance.localPlayerController:null) is {} local&&local&&!local.isPlayerDead&&local.isPlayerControlled){grabAsked=true;Give(local,this);}}
 /// <summary>
 /// The holder is captured before the base call, so the tip shows for the local owner who actually
 /// let go.
 /// </summary>
 public override void DiscardItem(){PlayerControllerB? player=playerHeldBy;base.DiscardItem();if(IsOwner&&player&&!player.isPlayerDead&&GameNetworkManager.Instance&&player==GameNetworkManager.Instance.localPlayerController)Returned();}
 internal static void Returned(){if(HUDManager.Instance)HUDManager.Instance.DisplayTip("Pilot tablet","Tablet returned to docking station",false,false,"LC_Tip1");}
 internal static bool IsTablet(Item? item)=>item!=null&&item==properties;bool hiddenForFlight=false;
 /// <summary>
 /// Meshes are hidden while the holder flies. When flying stops, they are re-shown only if the
 /// tablet is not pocketed, so a pocketed tablet stays invisible.
 /// </summary>
 public override void LateUpdate(){base.LateUpdate();bool flying=isHeld&&!isPocketed&&playerHeldBy&&PilotTablets.Flying(playerHeldBy);if(flying!=hiddenForFlight){hiddenForFlight=flying;if(flying||!isPocketed)EnableItemMeshes(!flying);}}
 /// <summary>
 /// The click sound plays on every press. The pilot action below runs only for the local owner
 /// holding the tablet.
 /// </summary>
 public override void ItemActivate(bool used,bool buttonDown=true){base.ItemActivate(used,buttonDown);if(buttonDown&&playerHeldBy&&playerHeldBy.itemAudio){try{playerHeldBy.itemAudio.PlayOneShot(DroneAudio.TabletClick());}catch(Exception ex){Plugin.Instance?.Report("Pilot tablet click sound failed",ex);}}
 if(!buttonDown||!IsOwner||!playerHeldBy||Plugin.Instance is not {}plugin||GameNetworkManager.Instance&&playerHeldBy!=GameNetworkManager.Instance.localPlayerController)return;if(plugin.View.PilotFromStation() is {} message)Plugin.Tip(message);}
 /// <summary>
 /// Borrows grab, drop and pocket sounds from the Walkie-talkie, or else from the first non-scrap,
 /// one-handed item that has both grab and drop sounds. It does nothing once grabSFX has been set.
 /// </summary>
 static void Sounds(){if(properties==null||properties.grabSFX)return;var items=StartOfRound.Instance&&StartOfRound.Instance.allItemsList?StartOfRound.Instance.allItemsList.itemsList:null;var source=items?.FirstOrDefault(i=>i&&i.itemName=="Walkie-talkie"&&i.grabSFX)??items?.FirstOrDefault(i=>i&&!i.isScrap&&!i.twoHanded&&i.grabSFX&&i.dropSFX);if(!source)return;properties.grabSFX=source.grabSFX;properties.dropSFX=source.dropSFX;properties.pocketSFX=source.pocketSFX;}

 /// <summary>
 /// These are non-public PlayerControllerB members found by name, and each is null if absent. Give
 /// needs the grabbing field, the server RPC and the grab routine, and treats the rest as optional.
 /// </summary>
 static readonly System.Reflection.FieldInfo? GrabbingField=HarmonyLib.AccessTools.Field(typeof(PlayerControllerB),"currentlyGrabbingObject"),InvalidatedField=HarmonyLib.AccessTools.Field(typeof(PlayerControllerB),"grabInvalidated"),AnimationTimeField=HarmonyLib.AccessTools.Field(typeof(PlayerControllerB),"grabObjectAnimationTime"),CoroutineField=HarmonyLib.AccessTools.Field(typeof(PlayerControllerB),"grabObjectCoroutine"),CursorIconField=HarmonyLib.AccessTools.Field(typeof(PlayerControllerB),"cursorIcon"),CursorTipField=HarmonyLib.AccessTools.Field(typeof(PlayerControllerB),"cursorTip");
 static readonly System.Reflection.MethodInfo? FirstEmptySlot=HarmonyLib.AccessTools.Method(typeof(PlayerControllerB),"FirstEmptyItemSlot"),GrabServerRpc=HarmonyLib.AccessTools.Method(typeof(PlayerControllerB),"GrabObjectServerRpc"),GrabRoutine=HarmonyLib.AccessTools.Method(typeof(PlayerControllerB),"GrabObject"),SpecialGrabBool=HarmonyLib.AccessTools.Method(typeof(PlayerControllerB),"SetSpecialGrabAnimationBool");
 /// <summary>
 /// FreeSlot returns -1 when the player, the prefab component or the slot method is missing, or
 /// when the call throws. NoRoom checks a missing or dead player, then two hands, then slots, and
 /// returns null when there is room.
 /// </summary>
 internal static int FreeSlot(PlayerControllerB? player){var tablet=Prefab?Prefab.GetComponent<PilotTabletItem>():null;if(!player||!tablet||FirstEmptySlot==null)return -1;try{return(int)FirstEmptySlot.Invoke(player,new object[]{tablet});}catch(Exception ex){Plugin.Instance!.Report("Pilot tablet slot check failed",ex);return -1;}}internal static string? NoRoom(PlayerControllerB? player){if(!player||player.isPlayerDead)return"ERROR: INVENTORY FULL!";if(player.twoHanded)return"ERROR: HANDS FULL! Put down the two-handed item first.";return FreeSlot(player)>=0?null:"ERROR: INVENTORY FULL!";}
/// <summary>
/// Replays the game's own grab sequence: mark the object being grabbed, reset animator flags,
/// update carry state, tell the server, then restart the GrabObject coroutine. carryWeight gains
/// weight minus one, clamped to 1–10, so a weight of 1.05 adds 0.05. A grab time of zero or less
/// falls back to 0.4 seconds.
/// </summary>
static void Give(PlayerControllerB player,PilotTabletItem tablet){try{if(GrabbingField==null||GrabServerRpc==null||GrabRoutine==null)throw new MissingMemberException("PlayerControllerB grab members");if(FreeSlot(player)<0){Plugin.Tip("ERROR: INVENTORY FULL!");return;}GrabbingField.SetValue(player,tablet);InvalidatedField?.SetValue(player,false);tablet.InteractItem();if(player.playerBodyAnimator is {}a&&a){a.SetBool("GrabInvalidated",false);a.SetBool("GrabValidated",false);a.SetBool("cancelHolding",false);a.ResetTrigger("Throw");}SpecialGrabBool?.Invoke(player,new object?[]{true,null});player.isGrabbingObjectAnimation=true;if(CursorIconField?.GetValue(player) is Image icon&&icon)icon.enabled=false;if(CursorTipField?.GetValue(player) is TextMeshProUGUI tip&&tip)tip.text="";player.twoHanded=tablet.itemProperties.twoHanded;player.carryWeight=Mathf.Clamp(player.carryWeight+(tablet.itemProperties.weight-1f),1f,10f);AnimationTimeField?.SetValue(player,tablet.itemProperties.grabAnimationTime>0?tablet.itemProperties.grabAnimationTime:.4f);GrabServerRpc.Invoke(player,new object[]{new NetworkObjectReference(tablet.NetworkObject)});if(CoroutineField?.GetValue(player) is Coroutine running)player.StopCoroutine(running);CoroutineField?.SetValue(player,player.StartCoroutine((System.Collections.IEnumerator)GrabRoutine.Invoke(player,null)));}catch(Exception ex){Plugin.Instance!.Report("Pilot tablet could not be handed over",ex);}}
 /// <summary>
 /// Returns the first reason found, in this order: unsynchronized state, tablet already held,
 /// tablet in transit, no room, empty fleet. Null means a request may proceed.
 /// </summary>
 internal static string? Refusal(Plugin plugin,PlayerControllerB? player){if(!plugin.StateSynchronized)return"Drone state has not synchronized with the host.";if(Holder is {} holder)return TabletRules.TakenBy(holder.playerUsername);if(OnItsWay)return"The pilot tablet is on its way.";if(NoRoom(player) is {} room)return room;return plugin.Fleet.Values.Any()?null:"No drone available.";}
 /// <summary>
 /// First() cannot fail here because Refusal already rejected an empty fleet. The drone with the
 /// lowest Id is always chosen.
 /// </summary>
 internal static string? Request(Plugin plugin,PlayerControllerB? player){if(Refusal(plugin,player) is {} refusal)return refusal;var drone=plugin.Fleet.Values.OrderBy(s=>s.Id).First();plugin.Submit(new Command{Op=(int)Op.IssueTablet,Drone=drone.Id});return null;}
 /// <summary>
 /// Only the owner actually holding the carried tablet gets through. Otherwise null is returned
 /// silently, as it is on success. A tablet in the active hand is despawned. A pocketed or
 /// utility-slot tablet is cleared locally, its HUD icon is hidden, and the host is asked to take
 /// it back.
 /// </summary>
 internal static string? Return(PlayerControllerB? player){var held=Carried;if(!held||held!.playerHeldBy!=player||!player!.IsOwner)return null;if(player.isGrabbingObjectAnimation||player.activatingItem)return"Finish what your hands are doing first.";if(player.currentlyHeldObjectServer==held&&!held.isPocketed)player.DespawnHeldObject();else{var hud=HUDManager.Instance;if(player.ItemOnlySlot==held){player.ItemOnlySlot=null;if(hud&&hud.itemOnlySlotIcon)hud.itemOnlySlotIcon.enabled=false;}var slot=Array.IndexOf(player.ItemSlots,held);if(slot>=0){player.ItemSlots[slot]=null;if(hud&&slot<hud.itemSlotIcons.Length)hud.itemSlotIcons[slot].enabled=false;}Plugin.Instance!.Submit(new Command{Op=(int)Op.ReturnTablet});}Returned();return null;}
 /// <summary>
 /// Runs once at load and needs the LethalLib plugin to be present, since the dictionary lookup and
 /// reflection calls are not guarded.
 /// </summary>
 internal static void Register(){var lethalLib=Chainloader.PluginInfos["evaisa.lethallib"].Instance.GetType().Assembly;var create=lethalLib.GetType("LethalLib.Modules.NetworkPrefabs").GetMethod("CreateNetworkPrefab",new[]{typeof(string)});var prefab=Prefab=(GameObject)create!.Invoke(null,new object?[]{PrefabName});
					// GlobalObjectIdHash is set to an FNV-1a hash of PrefabName, so every client
					// derives the same network id without a scene asset. The characters are folded
					// in with wrapping 32-bit arithmetic.
					uint identity=2166136261U;foreach(char c in PrefabName)identity=unchecked(identity^c)*16777619U;typeof(NetworkObject).GetField("GlobalObjectIdHash",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.NonPublic).SetValue(prefab.GetComponent<NetworkObject>(),identity);prefab.tag="PhysicsProp";prefab.layer=LayerMask.NameToLayer("Props");
					// The kinematic, gravity-free body leaves positioning to the item code. The
					// collider's width and height come from TabletRules, its depth is fixed, and
					// all three are multiplied by the same scale as the model.
					var body=prefab.AddComponent<Rigidbody>();body.isKinematic=true;body.useGravity=false;var collider=prefab.AddComponent<BoxCollider>();collider.size=new Vector3(TabletRules.Width,TabletRules.Height,.042000003f)*TabletRules.Scale;prefab.AddComponent<AudioSource>().playOnAwake=false;
					// The model is scaled after it is built, and the icon is rendered from the
					// same transform, so it matches what players see.
					var modelRoot=new GameObject("Tablet model"){layer=prefab.layer};modelRoot.transform.SetParent(prefab.transform,false);var render=PilotTablets.Model(modelRoot.transform);modelRoot.transform.localScale=Vector3.one*TabletRules.Scale;var icon=Icon(modelRoot.transform);
					// The Item is fully set up here: zero value, no battery and no sync of use,
					// grab or discard. It can be picked up before the game starts and never spawns
					// naturally.
					var item=properties=ScriptableObject.CreateInstance<Item>();item.name="UtilityDronePilotTablet";item.itemName="Pilot tablet";item.itemId=TabletRules.ItemId;item.spawnPrefab=prefab;item.creditsWorth=0;item.weight=TabletRules.Weight;item.isScrap=false;item.canBeGrabbedBeforeGameStart=true;item.disallowUtilitySlot=false;item.twoHanded=item.twoHandedAnimation=false;item.requiresBattery=false;item.saveItemVariable=false;item.syncUseFunction=false;item.syncGrabFunction=item.syncDiscardFunction=false;item.holdButtonUse=false;item.automaticallySetUsingPower=false;item.highestSalePercentage=0;item.throwAnim=item.pocketAnim=item.useAnim=item.grabAnim="";item.toolTips=new[]{"Pilot drone : [LMB]"};item.spawnPositionTypes=new List<ItemGroup>();item.meshVariants=Array.Empty<Mesh>();item.materialVariants=Array.Empty<Material>();item.clinkAudios=Array.Empty<AudioClip>();
					item.positionOffset=new Vector3(TabletRules.HoldX,TabletRules.HoldY,TabletRules.HoldZ);item.rotationOffset=new Vector3(TabletRules.HoldPitch,TabletRules.HoldYaw,TabletRules.HoldRoll);item.restingRotation=new Vector3(90,0,0);item.verticalOffset=.028f;item.allowDroppingAheadOfPlayer=true;item.itemIcon=icon;
					// Grabbing is disabled on the prefab too, so the tablet reaches players only
					// through Give.
					var script=prefab.AddComponent<PilotTabletItem>();script.itemProperties=item;script.grabbable=script.grabbableToEnemies=false;script.mainObjectRenderer=render;script.propBody=body;script.propColliders=new[]{(Collider)collider};script.originalScale=Vector3.one;script.useCooldown=.5f;script.customGrabTooltip="";
 }
 /// <summary>
 /// Each mesh is flattened into the model's local space, and the bounding box of all vertices is
 /// collected for framing.
 /// </summary>
 internal static Sprite Icon(Transform model){var parts=new List<PreviewPart>();var world=model.worldToLocalMatrix;var min=Vector3.positiveInfinity;var max=Vector3.negativeInfinity;
					// Unreadable meshes are skipped. Colours are clamped and scaled to bytes, so a
					// channel of 0.5 becomes 127. A material with _UnlitColor is marked unlit, and
					// a missing material is drawn grey and lit.
					foreach(var renderer in model.GetComponentsInChildren<MeshRenderer>(true)){var mesh=renderer.GetComponent<MeshFilter>().sharedMesh;if(!mesh||!mesh.isReadable)continue;var part=DronePreview.Flatten(mesh,world*renderer.transform.localToWorldMatrix);var material=renderer.sharedMaterial;var lit=!material||!material.HasProperty("_UnlitColor");var colour=!material?Color.gray:lit?material.GetColor("_BaseColor"):material.GetColor("_UnlitColor");part.Red=(byte)(Mathf.Clamp01(colour.r)*255);part.Green=(byte)(Mathf.Clamp01(colour.g)*255);part.Blue=(byte)(Mathf.Clamp01(colour.b)*255);part.Lit=lit;for(int i=0;i<part.Positions.Length;i+=3){var point=new Vector3(part.Positions[i],part.Positions[i+1],part.Positions[i+2]);min=Vector3.Min(min,point);max=Vector3.Max(max,point);}parts.Add(part);}
					// The radius is half the bounding-box diagonal, with a floor of 0.01 so empty
					// or tiny geometry still frames. Smooth must hold exactly IconSize×IconSize
					// RGBA32 pixels, four bytes each, for LoadRawTextureData to accept it.
					Vector3 center=(min+max)*.5f;float radius=Mathf.Max(.01f,(max-min).magnitude*.5f);var raster=new PreviewRaster(256);raster.Render(parts,center.x,center.y,center.z,radius,TabletRules.IconYaw,TabletRules.IconPitch);raster.Shrink(0,0,0);var texture=new Texture2D(TabletRules.IconSize,TabletRules.IconSize,TextureFormat.RGBA32,false);texture.LoadRawTextureData(raster.Smooth);texture.Apply();return Sprite.Create(texture,new Rect(0,0,TabletRules.IconSize,TabletRules.IconSize),new Vector2(.5f,.5f),256);}
}
