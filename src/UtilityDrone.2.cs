/*
 * Runs the local player's drone-cargo interaction and holds shared rules for several drone
 * features. StorageView is driven each frame: Tick follows what the camera ray hits, opens a cargo
 * UI when Interact is pressed on an accessible drone, freezes movement and look and frees the
 * cursor, and Close puts all of that back; LateTick writes the cursor hint, and BlockNativeGrab
 * lets callers veto the game's own grab. SurfaceRules builds and caches seeded 256x256 sheet-metal
 * maps, TabletRules and ThermalRules hold constants and small pure decisions, and two Harmony
 * patches swap the held-tablet control tip and answer pilot commands typed into the terminal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

#nullable disable
namespace UtilityDrone;

/// <summary>
/// Cargo session for the local player; opened and aimed use ulong.MaxValue to mean no drone, so
/// Active is true only between a successful open in Tick and the next Close.
/// </summary>
internal sealed class StorageView
{
	private const string NativeHint = "Open cargo : [E]";

	private readonly Plugin plugin;

	/// <summary>
	/// Network id of the drone whose cargo is open; Send and NotifyDoors address their commands to
	/// it.
	/// </summary>
	private ulong opened = ulong.MaxValue;

	/// <summary>
	/// Id of the accessible drone under the crosshair, cleared at the start of each inactive Tick
	/// and set again only when access passes.
	/// </summary>
	private ulong aimed = ulong.MaxValue;

	/// <summary>
	/// True only inside NativePickup's try block, so BlockNativeGrab lets the game's grab run for
	/// that one call.
	/// </summary>
	private bool allowNativeGrab;

	private UnityEngine.CursorLockMode previousLock;

	private bool previousCursor;

	private PlayerControllerB player;

	/// <summary>
	/// Input-disable field values captured at open; Close writes them back and clears the
	/// dictionary.
	/// </summary>
	private readonly Dictionary<string, bool> previousFlags = new Dictionary<string, bool>();

	/// <summary>
	/// Unscaled time before which Send drops clicks.
	/// </summary>
	private float nextClick;

	/// <summary>
	/// Unscaled time of the next repeated open-doors command while cargo is open.
	/// </summary>
	private float nextDoorHeartbeat;

	/// <summary>
	/// Target id of the first grab blocked this frame; every Tick path resets it to ulong.MaxValue.
	/// </summary>
	private ulong nativePress = ulong.MaxValue;

	private DroneCargoUI cargoUI;

	/// <summary>
	/// Set when LateTick wrote the cargo hint, so the next frame clears only text it put there.
	/// </summary>
	private bool ownsHint;

	internal bool Active => opened != ulong.MaxValue;

	private InputAction Interact => Plugin.InteractAction;

	internal StorageView(Plugin plugin)
	{
		this.plugin = plugin;
	}

	/// <summary>
	/// Repeats the game's interaction ray: reads the private mask and grabDistance by reflection
	/// and casts from the camera. A miss returns null with distance infinite; a hit on something
	/// with no GrabbableObject parent returns null but keeps the hit distance.
	/// </summary>
	internal GrabbableObject NativeTarget(PlayerControllerB local, out float distance)
	{
		distance = float.PositiveInfinity;
		Transform transform = local.gameplayCamera.transform;
		int value = (int)AccessTools.Field(typeof(PlayerControllerB), "interactableObjectsMask").GetValue(local);
		float value2 = (float)AccessTools.Field(typeof(PlayerControllerB), "grabDistance").GetValue(local);
		if (!Physics.Raycast(transform.position, transform.forward, out var hitInfo, value2, value, QueryTriggerInteraction.UseGlobal))
		{
			return null;
		}
		distance = hitInfo.distance;
		return hitInfo.collider.GetComponentInParent<GrabbableObject>();
	}

	private DroneState LookingDrone(PlayerControllerB local)
	{
		// No drone counts while dead, typing, in the terminal or menus, or while the drone view or
		// dock UI is open.
		if (!local || local.isPlayerDead || local.inTerminalMenu || local.isTypingChat || local.quickMenuManager.isMenuOpen || plugin.View.Active || plugin.DockUI.Active)
		{
			return null;
		}
		GrabbableObject grabbableObject = NativeTarget(local, out var _);
		// Only unheld items whose network id is registered in Fleet resolve to a drone.
		if (!grabbableObject || grabbableObject.isHeld || !plugin.Fleet.TryGetValue(grabbableObject.NetworkObjectId, out var value))
		{
			return null;
		}
		return value;
	}

	/// <summary>
	/// Measures from the camera for the local player, or 1.5 m above the feet for others, to the
	/// closest point on the item's collider. Example: grabDistance 3 and a closest point 2.5 m away
	/// passes the range test and goes on to the line-of-sight ray.
	/// </summary>
	internal bool CanReachItem(PlayerControllerB local, GrabbableObject item)
	{
		Vector3 vector = ((local == plugin.Local) ? local.gameplayCamera.transform.position : (local.transform.position + Vector3.up * 1.5f));
		Collider component = item.GetComponent<Collider>();
		Vector3 vector2 = (component ? component.ClosestPoint(vector) : item.transform.position);
		float value = (float)AccessTools.Field(typeof(PlayerControllerB), "grabDistance").GetValue(local);
		Vector3 vector3 = vector2 - vector;
		float magnitude = vector3.magnitude;
		if (magnitude > value)
		{
			return false;
		}
		int value2 = (int)AccessTools.Field(typeof(PlayerControllerB), "interactableObjectsMask").GetValue(local);
		// A near-zero distance or a ray that hits nothing counts as reachable; the extra 0.01 lets
		// the ray touch the item's own surface.
		if (magnitude <= 0.001f || !Physics.Raycast(vector, vector3, out var hitInfo, magnitude + 0.01f, value2, QueryTriggerInteraction.UseGlobal))
		{
			return true;
		}
		// Only a first hit on the item or one of its children counts, so anything in between
		// blocks the reach.
		return hitInfo.collider.transform.IsChildOf(item.transform);
	}

	/// <summary>
	/// True for the local player while cargo is open, or while aiming at an unheld drone, and never
	/// while the drone view is active.
	/// </summary>
	internal bool OwnsCargoInput(PlayerControllerB local)
	{
		if (!local || local != plugin.Local || plugin.View.Active)
		{
			return false;
		}
		if (Active)
		{
			return true;
		}
		GrabbableObject grabbableObject = NativeTarget(local, out var _);
		if ((bool)grabbableObject && (bool)grabbableObject.GetComponent<DroneMarker>())
		{
			return !grabbableObject.isHeld;
		}
		return false;
	}

	internal void CancelCargoHold(PlayerControllerB local)
	{
		// The private stop method runs only when a hold is in progress.
		if (local.isHoldingInteract)
		{
			AccessTools.Method(typeof(PlayerControllerB), "StopHoldInteractionOnTrigger").Invoke(local, null);
		}
	}

	/// <summary>
	/// Checks run in order: dock UI open, any aimed drone, the NativePickup bypass, then the
	/// remaining case. Remote players are never blocked past the first two checks.
	/// </summary>
	internal bool BlockNativeGrab(PlayerControllerB local)
	{
		if (local == plugin.Local && plugin.DockUI.Active)
		{
			return true;
		}
		// Any aimed drone blocks the local grab, held or not.
		if (local == plugin.Local)
		{
			GrabbableObject grabbableObject = NativeTarget(local, out var _);
			if ((bool)grabbableObject && (bool)grabbableObject.GetComponent<DroneMarker>())
			{
				return true;
			}
		}
		if (allowNativeGrab || local != plugin.Local)
		{
			return false;
		}
		GrabbableObject value = NativeTarget(local, out var _);
		bool flag = (bool)value && (bool)value.GetComponent<DroneMarker>() && !value.isHeld;
		// Aiming at an ordinary item while cargo is closed leaves the game's grab alone.
		if ((bool)value && !flag && !Active)
		{
			return false;
		}
		bool cargoStorage = Active;
		GrabbableObject grabbableObject2 = (flag ? value : null);
		// Whatever is left is decided by Rules.BlockImmediateGrab, given whether an unheld drone
		// is aimed and whether storage is open.
		if (!Rules.BlockImmediateGrab((bool)grabbableObject2, aimedDrone: false, cargoStorage, allowNativeGrab))
		{
			return false;
		}
		if (nativePress == ulong.MaxValue)
		{
			// Only the first blocked press is kept; with no drone, -1 cast to ulong equals
			// ulong.MaxValue, so it still reads as no press.
			nativePress = (ulong)((!grabbableObject2) ? (-1L) : ((long)grabbableObject2.NetworkObjectId));
		}
		return true;
	}

	internal void Tick()
	{
		PlayerControllerB local = plugin.Local;
		// Falls back to the keyboard E key when no Interact action is bound.
		bool flag = Interact?.WasPressedThisFrame() ?? (Keyboard.current?.eKey.wasPressedThisFrame ?? false);
		bool flag2 = flag;
		// An open dock UI suspends all cargo handling, including closing.
		if (plugin.DockUI.Active)
		{
			return;
		}
		if (Active)
		{
			nativePress = ulong.MaxValue;
			DroneState value = null;
			// The session continues only if the same player is present, the drone is still in
			// Fleet and accessible, and neither Interact, Escape, Tab nor the drone view ends it;
			// any failure drops to Close.
			if (((bool)local && local == player && plugin.Fleet.TryGetValue(opened, out value) && plugin.CanAccessStorage(value, local)) && !flag2 && !flag)
			{
				Keyboard current = Keyboard.current;
				if (current == null || (!current.escapeKey.wasPressedThisFrame && !current.tabKey.wasPressedThisFrame))
				{
					if (!plugin.View.Active)
					{
						foreach (KeyValuePair<string, bool> previousFlag in previousFlags)
						{
							// Reapplies true every frame so movement and look stay off even if
							// they were reset elsewhere.
							AccessTools.Field(typeof(PlayerControllerB), previousFlag.Key)?.SetValue(local, true);
						}
						Cursor.lockState = CursorLockMode.None;
						Cursor.visible = true;
						// Repeats the open-doors command every 0.5 s while open.
						if (Time.unscaledTime >= nextDoorHeartbeat)
						{
							NotifyDoors(open: true);
						}
						cargoUI?.Tick(value);
						return;
					}
				}
			}
			Close();
			return;
		}
		aimed = ulong.MaxValue;
		if (!local)
		{
			nativePress = ulong.MaxValue;
			return;
		}
		DroneState droneState = LookingDrone(local);
		if (droneState == null || !plugin.CanAccessStorage(droneState, local))
		{
			// The tip shows only when the press targets a drone that fails the access check.
			if (droneState != null && flag2)
			{
				Plugin.Tip("Move closer to the drone to open cargo.");
			}
			nativePress = ulong.MaxValue;
			return;
		}
		aimed = droneState.Id;
		nativePress = ulong.MaxValue;
		// A press opens storage unless the charger or maintenance handler owns input.
		if (!flag2 || plugin.ChargerOwnsInput || plugin.MaintenanceOwnsInput)
		{
			return;
		}
		opened = aimed;
		player = local;
		// Cursor state is saved before it changes so Close can restore it.
		previousLock = Cursor.lockState;
		previousCursor = Cursor.visible;
		string[] array = new string[2] { "disableMoveInput", "disableLookInput" };
		foreach (string text in array)
		{
			FieldInfo fieldInfo = AccessTools.Field(typeof(PlayerControllerB), text);
			// Fields that cannot be found are skipped, so only the ones saved are restored.
			if (!(fieldInfo == null))
			{
				previousFlags[text] = (bool)fieldInfo.GetValue(player);
				fieldInfo.SetValue(player, true);
			}
		}
		Cursor.lockState = CursorLockMode.None;
		Cursor.visible = true;
		// opened is already set here, so if the UI constructor throws, Close undoes the frozen
		// input and cursor.
		try
		{
			cargoUI = new DroneCargoUI(plugin, StoreHeld, TakeItem, Close);
			NotifyDoors(open: true);
		}
		catch (Exception ex)
		{
			plugin.Report("Unable to open native drone cargo UI", ex);
			Close();
			Plugin.Tip("Unable to open cargo UI. Check the log.");
		}
	}

	/// <summary>
	/// Aims the camera at the item's box centre and swaps the private interactRay so the game's
	/// BeginGrabObject picks up that item; finally restores rotation, ray and allowNativeGrab even
	/// when the call throws.
	/// </summary>
	private void NativePickup(GrabbableObject item, PlayerControllerB local, bool focusCargoItem = false)
	{
		// Drone items are never picked up this way.
		if ((bool)item.GetComponent<DroneMarker>())
		{
			return;
		}
		FieldInfo fieldInfo = AccessTools.Field(typeof(PlayerControllerB), "interactRay");
		object value = fieldInfo.GetValue(local);
		Transform transform = local.gameplayCamera.transform;
		Quaternion rotation = transform.rotation;
		try
		{
			allowNativeGrab = true;
			// Pushes pending transform changes to physics so the grab ray sees current positions.
			Physics.SyncTransforms();
			BoxCollider component = item.GetComponent<BoxCollider>();
			Vector3 vector = (component ? item.transform.TransformPoint(component.center) : item.transform.position);
			if (focusCargoItem)
			{
				transform.rotation = Quaternion.LookRotation(vector - transform.position);
			}
			fieldInfo.SetValue(local, new Ray(transform.position, transform.forward));
			AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject").Invoke(local, null);
		}
		finally
		{
			allowNativeGrab = false;
			transform.rotation = rotation;
			fieldInfo.SetValue(local, value);
		}
	}

	/// <summary>
	/// Does nothing once Active is false; each send also pushes the heartbeat 0.5 s forward.
	/// </summary>
	private void NotifyDoors(bool open)
	{
		if (Active)
		{
			nextDoorHeartbeat = Time.unscaledTime + 0.5f;
			plugin.Submit(new Command
			{
				Op = 9,
				Drone = opened,
				Fire = open
			});
		}
	}

	/// <summary>
	/// Can be called repeatedly; the UI is disposed even when no session is open.
	/// </summary>
	internal void Close()
	{
		nativePress = ulong.MaxValue;
		cargoUI?.Dispose();
		cargoUI = null;
		if (!Active)
		{
			return;
		}
		// Must run before opened is reset, because NotifyDoors does nothing once Active is false.
		NotifyDoors(open: false);
		foreach (KeyValuePair<string, bool> previousFlag in previousFlags)
		{
			if ((bool)player)
			{
				AccessTools.Field(typeof(PlayerControllerB), previousFlag.Key)?.SetValue(player, previousFlag.Value);
			}
		}
		previousFlags.Clear();
		player = null;
		opened = (aimed = ulong.MaxValue);
		Cursor.lockState = previousLock;
		Cursor.visible = previousCursor;
	}

	/// <summary>
	/// Shows the cargo hint with the grab icon on an accessible drone; otherwise blanks the tip
	/// when aiming at any drone or when last frame's cargo hint is still shown.
	/// </summary>
	internal void LateTick()
	{
		PlayerControllerB local = plugin.Local;
		_ = HUDManager.Instance;
		if (!local || !local.cursorTip)
		{
			return;
		}
		DroneState droneState = (Active ? null : LookingDrone(local));
		if (droneState != null && plugin.CanAccessStorage(droneState, local))
		{
			local.cursorTip.text = "Open cargo : [E]";
			if ((bool)local.cursorIcon)
			{
				local.cursorIcon.sprite = local.grabItemIcon;
				local.cursorIcon.enabled = true;
			}
			ownsHint = true;
			return;
		}
		GrabbableObject grabbableObject = NativeTarget(local, out var _);
		if (((bool)grabbableObject && (bool)grabbableObject.GetComponent<DroneMarker>()) || (ownsHint && local.cursorTip.text == "Open cargo : [E]"))
		{
			local.cursorTip.text = "";
			if ((bool)local.cursorIcon)
			{
				local.cursorIcon.enabled = false;
			}
		}
		ownsHint = false;
	}

	private void StoreHeld()
	{
		// Nothing is sent when the local player's hands are empty.
		GrabbableObject grabbableObject = (plugin.Local ? plugin.Local.currentlyHeldObjectServer : null);
		if ((bool)grabbableObject)
		{
			Send(Op.StoreCargo, grabbableObject.NetworkObjectId);
		}
	}

	private void TakeItem(ulong item)
	{
		Send(Op.RemoveCargo, item);
	}

	/// <summary>
	/// Waits two frames, then picks the item up only if the player is alive and the item exists, is
	/// unheld and within reach.
	/// </summary>
	internal IEnumerator TakeReleasedItem(ulong id)
	{
		yield return null;
		yield return null;
		PlayerControllerB local = plugin.Local;
		GrabbableObject item = plugin.Item(id);
		if ((bool)local && !local.isPlayerDead && (bool)item && !item.isHeld && CanReachItem(local, item))
		{
			NativePickup(item, local, focusCargoItem: true);
		}
	}

	/// <summary>
	/// Throttles to one command per 0.5 s, dropping rather than queuing clicks: a click at t=10.0
	/// sends, 10.3 is dropped, 10.5 sends.
	/// </summary>
	private void Send(Op op, ulong item)
	{
		if (!(Time.unscaledTime < nextClick))
		{
			nextClick = Time.unscaledTime + 0.5f;
			plugin.Submit(new Command
			{
				Op = (int)op,
				Drone = opened,
				Item = item
			});
		}
	}

	internal void Draw()
	{
	}
}

/// <summary>Deterministic data for the fleet's worn-sheetmetal albedo, normal and smoothness maps.</summary>
internal static class SurfaceRules
{
	/// <summary>
	/// Texture edge in pixels; Make's 65536 is Size*Size and the Maps arrays hold Size*Size*4 RGBA
	/// bytes.
	/// </summary>
	internal const int Size = 256;

	/// <summary>
	/// Fixed seed, so every run produces identical maps.
	/// </summary>
	internal const int Seed = 4127;

	internal const float Tiling = 2.5f;

	internal const int Scratches = 110;

	internal const int Chips = 34;

	internal const float Base = 0.88f;

	/// <summary>
	/// Maps from the first Generate call, reused afterwards.
	/// </summary>
	private static Maps cached;

	internal const float Bump = 2.2f;

	internal static Maps Generate()
	{
		return cached ?? (cached = Make());
	}

	/// <summary>
	/// Every layer draws from one Random in a fixed order, so reordering or adding a draw changes
	/// all later layers.
	/// </summary>
	private static Maps Make()
	{
		System.Random random = new System.Random(Seed);
		int num = 65536;
		float[] array = new float[num];
		float[] array2 = new float[num];
		float[] array3 = new float[num];
		float[] array4 = new float[num];
		// Two periodic lattices, 8 and 32 cells, blended 0.65/0.35 into a 0..1 base mottle; array2
		// is per-pixel grain.
		float[] grid = Lattice(random, 8);
		float[] grid2 = Lattice(random, 32);
		for (int i = 0; i < Size; i++)
		{
			for (int j = 0; j < Size; j++)
			{
				int num2 = i * Size + j;
				array[num2] = 0.65f * Noise(grid, 8, j, i) + 0.35f * Noise(grid2, 32, j, i);
				array2[num2] = (float)random.NextDouble();
			}
		}
		// Each scratch walks a straight line at a random angle for 6 to 40 px in 0.5 px steps,
		// wrapping at edges; intensity follows a sine arch, so length 20 reaches full strength at
		// step 10 and zero at the ends. Max keeps the stronger of overlapping scratches.
		for (int k = 0; k < Scratches; k++)
		{
			double num3 = random.NextDouble() * Size;
			double num4 = random.NextDouble() * Size;
			double num5 = random.NextDouble() * Math.PI;
			double num6 = 6.0 + random.NextDouble() * 34.0;
			float num7 = 0.45f + (float)random.NextDouble() * 0.55f;
			double num8 = Math.Cos(num5) * 0.5;
			double num9 = Math.Sin(num5) * 0.5;
			for (double num10 = 0.0; num10 < num6; num10 += 0.5)
			{
				float num11 = (float)Math.Sin(Math.PI * num10 / num6);
				int num12 = Wrap((int)Math.Floor(num4)) * Size + Wrap((int)Math.Floor(num3));
				array3[num12] = Math.Max(array3[num12], num7 * num11);
				num3 += num8;
				num4 += num9;
			}
		}
		// Each chip is a cone of radius 1 to 3.5 px, 1 - d/r, inside a 9x9 window, merged by max.
		for (int l = 0; l < Chips; l++)
		{
			double num13 = random.NextDouble() * Size;
			double num14 = random.NextDouble() * Size;
			double num15 = 1.0 + random.NextDouble() * 2.5;
			for (int m = -4; m <= 4; m++)
			{
				for (int n = -4; n <= 4; n++)
				{
					double num16 = Math.Sqrt(n * n + m * m) / num15;
					if (!(num16 >= 1.0))
					{
						int num17 = Wrap((int)num14 + m) * Size + Wrap((int)num13 + n);
						array4[num17] = Math.Max(array4[num17], (float)(1.0 - num16));
					}
				}
			}
		}
		Maps maps = new Maps();
		float[] array5 = new float[num];
		for (int num18 = 0; num18 < num; num18++)
		{
			// Height field for the normal map: mottle and grain raise it, scratches and chips cut
			// into it.
			array5[num18] = 0.5f * array[num18] + 0.06f * array2[num18] - 0.5f * array3[num18] - 0.45f * array4[num18];
		}
		for (int num19 = 0; num19 < Size; num19++)
		{
			for (int num20 = 0; num20 < Size; num20++)
			{
				int num21 = num19 * Size + num20;
				int num22 = num21 * 4;
				// Albedo starts at Base with ±0.065 mottle and ±0.035 grain, is pushed 85% toward
				// white by scratches, darkened up to 45% by chips, then sRGB-encoded into grey
				// RGB.
				float num23 = Base + 0.065f * (array[num21] * 2f - 1f) + 0.035f * (array2[num21] * 2f - 1f);
				num23 += (1f - num23) * array3[num21] * 0.85f;
				num23 *= 1f - 0.45f * array4[num21];
				byte b = (byte)Math.Round(Clamp(ToGamma(Clamp(num23))) * 255f);
				maps.Albedo[num22] = (maps.Albedo[num22 + 1] = (maps.Albedo[num22 + 2] = b));
				maps.Albedo[num22 + 3] = byte.MaxValue;
				// Wrapped central differences keep the normals seamless across tile edges; Bump
				// scales the slope.
				float num24 = (array5[num19 * Size + Wrap(num20 + 1)] - array5[num19 * Size + Wrap(num20 - 1)]) * Bump;
				float num25 = (array5[Wrap(num19 + 1) * Size + num20] - array5[Wrap(num19 - 1) * Size + num20]) * Bump;
				// Normalises (-dx, -dy, 1); a flat spot packs to (128, 128, 255).
				float num26 = (float)Math.Sqrt((double)(num24 * num24 + num25 * num25 + 1f));
				maps.Normal[num22] = Pack(-num24 / num26);
				maps.Normal[num22 + 1] = Pack(-num25 / num26);
				maps.Normal[num22 + 2] = Pack(1f / num26);
				maps.Normal[num22 + 3] = byte.MaxValue;
				// Red rises with scratches, green drops with chips, blue is zero and alpha holds
				// smoothness.
				maps.Mask[num22] = (byte)Math.Round(Clamp(array3[num21] * 1.2f - 0.1f) * 255f);
				maps.Mask[num22 + 1] = (byte)Math.Round(Clamp(1f - 0.35f * array4[num21]) * 255f);
				maps.Mask[num22 + 2] = 0;
				maps.Mask[num22 + 3] = (byte)Math.Round(Clamp(0.5f + 0.3f * (array[num21] - 0.5f) + 0.35f * array3[num21] - 0.3f * array4[num21]) * 255f);
			}
		}
		return maps;
	}

	private static float[] Lattice(System.Random random, int cells)
	{
		float[] array = new float[cells * cells];
		for (int i = 0; i < array.Length; i++)
		{
			array[i] = (float)random.NextDouble();
		}
		return array;
	}

	/// <summary>Periodic smoothstep value noise with exactly cells cycles across the texture.</summary>
	private static float Noise(float[] grid, int cells, int px, int py)
	{
		// Samples at pixel centres: with 8 cells, pixel 0 maps to 0.5*8/256 = 0.015625.
		float num = (px + 0.5f) * cells / Size;
		float num2 = (py + 0.5f) * cells / Size;
		int num3 = (int)Math.Floor(num);
		int num4 = (int)Math.Floor(num2);
		float num5 = num - num3;
		float num6 = num2 - num4;
		num5 = num5 * num5 * (3f - 2f * num5);
		num6 = num6 * num6 * (3f - 2f * num6);
		// The neighbour index wraps, so the last cell blends into the first and the noise tiles.
		int num7 = (num3 + 1) % cells;
		int num8 = (num4 + 1) % cells;
		num3 %= cells;
		num4 %= cells;
		float num9 = grid[num4 * cells + num3] + (grid[num4 * cells + num7] - grid[num4 * cells + num3]) * num5;
		float num10 = grid[num8 * cells + num3] + (grid[num8 * cells + num7] - grid[num8 * cells + num3]) * num5;
		return num9 + (num10 - num9) * num6;
	}

	private static int Wrap(int value)
	{
		// Also wraps negatives: -1 gives 255, 256 gives 0.
		return ((value % Size) + Size) % Size;
	}

	private static float Clamp(float value)
	{
		if (!(value < 0f))
		{
			if (!(value > 1f))
			{
				return value;
			}
			return 1f;
		}
		return 0f;
	}

	private static byte Pack(float value)
	{
		return (byte)Math.Round(Clamp(value * 0.5f + 0.5f) * 255f);
	}

	/// <summary>
	/// Standard sRGB transfer, linear below 0.0031308, otherwise a power of 1/2.4.
	/// </summary>
	private static float ToGamma(float linear)
	{
		if (!(linear <= 0.0031308f))
		{
			return 1.055f * (float)Math.Pow(linear, 0.41666666666666669) - 0.055f;
		}
		return linear * 12.92f;
	}

	/// <summary>Object-space box projection on the dominant normal axis at a shared tiling.</summary>
	internal static void Project(float px, float py, float pz, float nx, float ny, float nz, out float u, out float v)
	{
		float num = Math.Abs(nx);
		float num2 = Math.Abs(ny);
		float num3 = Math.Abs(nz);
		// Ties go to x before y before z.
		if (num >= num2 && num >= num3)
		{
			u = pz * Tiling;
			v = py * Tiling;
		}
		else if (num2 >= num3)
		{
			u = px * Tiling;
			v = pz * Tiling;
		}
		else
		{
			u = px * Tiling;
			v = py * Tiling;
		}
	}

	/// <summary>RGBA8 maps: sRGB albedo, tangent normal and a mask with smoothness in alpha.</summary>
	internal sealed class Maps
	{
		/// <summary>
		/// Each map is Size*Size RGBA bytes.
		/// </summary>
		internal readonly byte[] Albedo = new byte[262144];

		internal readonly byte[] Normal = new byte[262144];

		internal readonly byte[] Mask = new byte[262144];
	}
}

internal static class TabletRules
{
	internal const float Width = 0.24f;

	internal const float Height = 0.17f;

	internal const float Depth = 0.014f;

	internal const float Scale = 2f;

	internal const float DockY = 0.95f;

	internal const float DockZ = 0f;

	internal const float DockOut = 0.509f;

	internal const string DockName = "Station pilot tablet";

	internal const string TakeTip = "Take pilot tablet : [E]";

	internal const string ReturnTip = "Return pilot tablet : [E]";

	internal const float DockTriggerMargin = 0.06f;

	internal const float ReturnVolume = 0.9f;

	internal const float Reach = 0.3f;

	internal const float Drop = 0.12f;

	internal const float GripInset = 0.01f;

	internal const float GripLow = 0.15f;

	internal const float FallbackHeadHeight = 1.6f;

	internal const string ItemName = "Pilot tablet";

	internal const int ItemId = 847295;

	internal const float Weight = 1f;

	internal const string UseTip = "Pilot drone : [LMB]";

	internal const string DropTip = "Return pilot tablet to dock : [G]";

	internal const string ReturnedHeader = "Pilot tablet";

	internal const string Returned = "Tablet returned to docking station";

	internal const float HoldX = 0.06f;

	internal const float HoldY = 0.1f;

	internal const float HoldZ = -0.04f;

	internal const float HoldPitch = 40f;

	internal const float HoldYaw = 90f;

	internal const float HoldRoll = -10f;

	internal const float ClaimSeconds = 4f;

	internal const float CheckSeconds = 0.25f;

	internal const string InventoryFull = "ERROR: INVENTORY FULL!";

	internal const string Busy = "Finish what your hands are doing first.";

	internal const string HandsFull = "ERROR: HANDS FULL! Put down the two-handed item first.";

	internal const string OnItsWay = "The pilot tablet is on its way.";

	internal const string NeedTablet = "Only the player with the pilot tablet can fly the drone. Take it from the drone station.";

	internal const string AlreadyHave = "You already have the pilot tablet.";

	internal const int IconSize = 128;

	internal const float IconYaw = 25f;

	internal const float IconPitch = 20f;

	internal static bool ShowOnDock(bool carried)
	{
		return !carried;
	}

	/// <summary>
	/// True only on the carried-to-not-carried transition.
	/// </summary>
	internal static bool PlayReturn(bool wasCarried, bool carried)
	{
		return wasCarried && !carried;
	}

	/// <summary>
	/// Flying away from the ship needs the RemoteLink upgrade at level 1 or more.
	/// </summary>
	internal static bool Anywhere => UpgradeRules.Level(UpgradeRules.RemoteLink) > 0;

	internal static bool CanFlyFrom(bool inShip)
	{
		if (!inShip)
		{
			return Anywhere;
		}
		return true;
	}

	/// <summary>
	/// Blank names become SOMEONE; others are trimmed and upper-cased, so " x1 " gives "X1 HAS THE
	/// PILOT TABLET.".
	/// </summary>
	internal static string TakenBy(string name)
	{
		return (string.IsNullOrWhiteSpace(name) ? "SOMEONE" : name.Trim().ToUpperInvariant()) + " HAS THE PILOT TABLET.";
	}

	/// <summary>
	/// False while carried; otherwise true once ever held or at least ClaimSeconds old, and also
	/// for a negative age. Example: never held at age 2 gives false, at age 5 true.
	/// </summary>
	internal static bool TakeBack(bool carried, bool everHeld, float age)
	{
		if (!carried)
		{
			if (!everHeld && !(age >= ClaimSeconds))
			{
				return !(age >= 0f);
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Returns the elbow for a two-segment limb by the law of cosines. Reach is clamped just inside
	/// the feasible range so the cosine stays valid, and the bend leans toward the part of the pole
	/// perpendicular to the reach, falling back to fixed axes when the pole lies on that line.
	/// Example: upper = lower = 0.3 and reach 0.3 give cosine 0.5, so the elbow sits 0.15 along and
	/// about 0.26 to the side.
	/// </summary>
	internal static System.Numerics.Vector3 TwoBone(System.Numerics.Vector3 shoulder, System.Numerics.Vector3 target, System.Numerics.Vector3 pole, float upper, float lower)
	{
		System.Numerics.Vector3 vector = target - shoulder;
		float num = Math.Clamp(vector.Length(), Math.Abs(upper - lower) + 0.001f, upper + lower - 0.001f);
		System.Numerics.Vector3 vector2 = ((vector.LengthSquared() > 1E-08f) ? System.Numerics.Vector3.Normalize(vector) : System.Numerics.Vector3.UnitZ);
		System.Numerics.Vector3 vector3 = pole - shoulder;
		System.Numerics.Vector3 vector4 = vector3 - vector2 * System.Numerics.Vector3.Dot(vector3, vector2);
		if (vector4.LengthSquared() < 1E-08f)
		{
			vector4 = System.Numerics.Vector3.Cross(vector2, System.Numerics.Vector3.UnitX);
		}
		if (vector4.LengthSquared() < 1E-08f)
		{
			vector4 = System.Numerics.Vector3.Cross(vector2, System.Numerics.Vector3.UnitY);
		}
		vector4 = System.Numerics.Vector3.Normalize(vector4);
		float num2 = Math.Clamp((upper * upper + num * num - lower * lower) / (2f * upper * num), -1f, 1f);
		return shoulder + vector2 * (upper * num2) + vector4 * (upper * MathF.Sqrt(1f - num2 * num2));
	}
}

/// <summary>
/// After the game rebuilds control tips, the first line shows the tablet return tip with wrapping
/// off while the tablet is held, and gets its original wrapping back for other items.
/// </summary>
[HarmonyPatch(typeof(HUDManager), "ChangeControlTipMultiple")]
internal static class TabletTipPatch
{
	/// <summary>
	/// Captured from the first tablet tip and kept for the rest of the session.
	/// </summary>
	private static bool? wrapping;

	[HarmonyPostfix]
	private static void Postfix(HUDManager __instance, bool holdingItem, Item itemProperties)
	{
		try
		{
			TextMeshProUGUI[] controlTipLines = __instance.controlTipLines;
			if (controlTipLines == null || controlTipLines.Length == 0 || !controlTipLines[0])
			{
				return;
			}
			TextMeshProUGUI obj = controlTipLines[0];
			if (holdingItem && PilotTabletItem.IsTablet(itemProperties))
			{
				bool flag = wrapping.GetValueOrDefault();
				if (!wrapping.HasValue)
				{
					flag = obj.enableWordWrapping;
					wrapping = flag;
				}
				obj.enableWordWrapping = false;
				obj.text = "Return pilot tablet to dock : [G]";
			}
			else if (wrapping.HasValue)
			{
				bool enableWordWrapping = wrapping.GetValueOrDefault();
				obj.enableWordWrapping = enableWordWrapping;
			}
		}
		catch (Exception ex)
		{
			// Errors are reported instead of escaping into the HUD code.
			Plugin.Instance?.Report("Pilot tablet tip", ex);
		}
	}
}

/// <summary>
/// Treats the last textAdded characters on screen as the typed sentence; pilot commands skip the
/// game's parser and return a reused node holding the drone view's reply.
/// </summary>
[HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
internal static class TerminalPatch
{
	private static TerminalNode node;

	[HarmonyPrefix]
	private static bool Prefix(Terminal __instance, ref TerminalNode __result)
	{
		string text = __instance.screenText.text;
		// The clamp keeps Substring in range when textAdded exceeds the text or is negative.
		int length = Mathf.Clamp(__instance.textAdded, 0, text.Length);
		string input = text.Substring(text.Length - length).Trim();
		if (!Rules.IsPilotCommand(input))
		{
			return true;
		}
		if (!node)
		{
			// Built on first use and reused for every later pilot command.
			node = ScriptableObject.CreateInstance<TerminalNode>();
			node.clearPreviousText = true;
		}
		node.displayText = Plugin.Instance.View.TerminalCommand(__instance, input);
		__result = node;
		return false;
	}
}

internal static class ThermalRules
{
	internal const int Mode = 13;

	internal const float Range = 25f;

	internal const float ScanSeconds = 1f;

	internal const float SearchRange = 37.5f;

	internal const float Red = 1f;

	internal const float Green = 0.08f;

	internal const float Blue = 0.04f;

	internal const float PodX = -0.448f;

	internal const float PodY = 0.14f;

	internal const float PodZ = 0.01f;

	internal const float BracketX = -0.392f;

	internal const float PodWidth = 0.075f;

	internal const float PodHeight = 0.085f;

	internal const float PodLength = 0.16f;

	internal const int Fins = 4;

	/// <summary>
	/// Non-finite values as judged by Rules.Finite and negative distances are out of range; 25 is
	/// in, 25.01 is out.
	/// </summary>
	internal static bool InRange(float distance)
	{
		if (Rules.Finite(distance) && distance >= 0f)
		{
			return distance <= Range;
		}
		return false;
	}
}
