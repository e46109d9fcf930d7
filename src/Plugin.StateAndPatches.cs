/*
 * Holds the shared state that the other parts of the Plugin partial class read and write, keyed
 * mostly by ulong ids, along with cached Harmony handles to private fields and methods of game AI
 * classes. Two geometry helpers, HookPointClear and KeepWithin, score grapple targets and clamp
 * positions. The Harmony patch classes at the end forward game calls for the butler, eyeless dog,
 * lightning, landmine and hoarder bug to methods on Plugin.Instance, and they leave the game's own
 * behaviour running when Instance is null. For lightning, the strike prefix sets the static
 * Grounding flag, the landmine explosion prefix skips while that flag is set, and a finalizer
 * clears it again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace UtilityDrone
{
	public sealed partial class Plugin : BaseUnityPlugin
	{
		internal readonly Dictionary<ulong, ulong> ButlerHunts = new Dictionary<ulong, ulong>();
		readonly Dictionary<ButlerEnemyAI, ButlerWatch> butlerWatches = new Dictionary<ButlerEnemyAI, ButlerWatch>();
		readonly Dictionary<ButlerEnemyAI, ButlerChase> butlerChases = new Dictionary<ButlerEnemyAI, ButlerChase>();

		/// <summary>
		/// Starts at ulong.MaxValue rather than 0, so an unset value cannot be mistaken for the
		/// drone whose id is 0.
		/// </summary>
		ulong chargerDrone = ulong.MaxValue;
		readonly Dictionary<ulong, float> nextRecharge = new Dictionary<ulong, float>();

		readonly Dictionary<ulong, LockpickJob> lockpickJobs = new Dictionary<ulong, LockpickJob>();
		readonly Dictionary<ulong, LockpickVisual> lockpickVisuals = new Dictionary<ulong, LockpickVisual>();
		readonly HashSet<ulong> endedLockpickDoors = new HashSet<ulong>();

		internal readonly DroneAppearance Appearance = new DroneAppearance();
		internal readonly DockingSystem Docking = new DockingSystem();

		/// <summary>
		/// The tuple fields have no names, so their order is the only record of which ulong is
		/// which.
		/// </summary>
		readonly Dictionary<ulong, (ulong, ulong, float)> pendingDeposits = new Dictionary<ulong, (ulong, ulong, float)>();
		readonly Dictionary<ulong, float> storageRequestTimes = new Dictionary<ulong, float>();

		/// <summary>
		/// This field is not readonly and starts empty so the array can be swapped in later;
		/// anything that reads it before then sees zero entries.
		/// </summary>
		ConfigEntry<float>[] costConfigs = Array.Empty<ConfigEntry<float>>();
		/// <summary>
		/// The array length is fixed at ModuleRules.CatalogSize, and each slot stays null until a
		/// config entry is stored in it.
		/// </summary>
		readonly ConfigEntry<bool>[] moduleConfigs = new ConfigEntry<bool>[ModuleRules.CatalogSize];

		internal readonly Dictionary<ulong, DroneState> Fleet = new Dictionary<ulong, DroneState>();
		readonly Dictionary<ulong, Runtime> running = new Dictionary<ulong, Runtime>();

		readonly Dictionary<ulong, DroneSprayPaint> sprayPaint = new Dictionary<ulong, DroneSprayPaint>();
		readonly Dictionary<ulong, DroneZapGun> zapGuns = new Dictionary<ulong, DroneZapGun>();

		readonly Dictionary<ulong, uint> sequences = new Dictionary<ulong, uint>();

		// Events already played here - each says once.
		readonly HashSet<uint> seenEvents = new HashSet<uint>();
		/// <summary>
		/// Works together with seenEvents: the set answers membership and the queue keeps the same
		/// ids in the order they arrived.
		/// </summary>
		readonly Queue<uint> eventOrder = new Queue<uint>();

		readonly CargoVisuals cargoVisuals = new CargoVisuals();

		readonly DroneVoiceRelay voiceRelay = new DroneVoiceRelay();

		// Which drone (and slot) each cargo currently belongs to.
		readonly Dictionary<ulong, (DroneState drone, int slot)> cargoOwners = new Dictionary<ulong, (DroneState, int)>();

		readonly CargoViewers cargoViewers = new CargoViewers();

		/// <summary>
		/// Uses the same ulong.MaxValue "none" value as chargerDrone.
		/// </summary>
		ulong lastPilot = ulong.MaxValue;

		/// <summary>
		/// Defaults to 500 and can only be changed from inside Plugin.
		/// </summary>
		internal int StorePrice { get; private set; } = 500;

		readonly Dictionary<ulong, (NetworkObject networkObject, GrabbableObject grabbable)> itemCache = new Dictionary<ulong, (NetworkObject networkObject, GrabbableObject grabbable)>();
		/// <summary>
		/// Along with the lists and the stack below, this is a scratch collection kept as a field
		/// and refilled on each pass instead of being allocated anew.
		/// </summary>
		readonly List<ulong> staleIds = new List<ulong>();

		readonly List<KeyValuePair<ulong, (DroneState drone, int slot)>> cargoPass = new List<KeyValuePair<ulong, (DroneState drone, int slot)>>();
		readonly List<ulong> cargoIds = new List<ulong>();
		readonly Stack<ulong> cargoStack = new Stack<ulong>();

		readonly List<ulong> joinedClients = new List<ulong>();
		readonly Dictionary<ulong, float> joiningSince = new Dictionary<ulong, float>();
		readonly List<KeyValuePair<ulong, DroneSprayPaint>> sprayPass = new List<KeyValuePair<ulong, DroneSprayPaint>>();

		internal readonly Dictionary<ulong, ulong> DogHolds = new Dictionary<ulong, ulong>();
		readonly Dictionary<MouthDogAI, DogAnger> dogAngers = new Dictionary<MouthDogAI, DogAnger>();
		readonly Dictionary<ulong, DogHold> dogHolds = new Dictionary<ulong, DogHold>();
		readonly Dictionary<MouthDogAI, float> dogRest = new Dictionary<MouthDogAI, float>();

		readonly HashSet<PlayerControllerB> grappledPlayers = new HashSet<PlayerControllerB>();
		readonly Dictionary<ulong, float> grappleTime = new Dictionary<ulong, float>();
		readonly Dictionary<ulong, float> grappleBlocked = new Dictionary<ulong, float>();
		readonly Dictionary<ulong, float> nextGrapple = new Dictionary<ulong, float>();
		readonly BodyPins grappledBodies = new BodyPins("Grapple body anchor");
		readonly List<GrabbableObject> grappleItems = new List<GrabbableObject>();
		readonly HashSet<GrabbableObject> grappleSeen = new HashSet<GrabbableObject>();
		/// <summary>
		/// A fixed buffer, so any fill of it holds at most 512 colliders; further hits are not
		/// stored.
		/// </summary>
		readonly Collider[] grappleHits = new Collider[512];
		readonly Dictionary<ulong, float> fleaZapped = new Dictionary<ulong, float>();
		readonly HashSet<PlayerControllerB> grapplePlayers = new HashSet<PlayerControllerB>();
		readonly HashSet<ulong> grappleBodies = new HashSet<ulong>();

		/// <summary>
		/// Other parts can read it internally, and the whole array is replaced rather than resized
		/// because it is not readonly.
		/// </summary>
		internal ulong[] HatchItems = Array.Empty<ulong>();
		readonly HashSet<ulong> hatchOwned = new HashSet<ulong>();
		readonly Dictionary<ulong, float> nextHatch = new Dictionary<ulong, float>();

		// One read per frame no matter how many grabbables ride in the bag.
		readonly HashSet<ulong> bagContents = new HashSet<ulong>();
		/// <summary>
		/// Frame numbers never reach -1, so in a new frame the first check always finds the set
		/// stale and refills it.
		/// </summary>
		int bagContentsFrame = -1;

		readonly Dictionary<ulong, float> slimeHit = new Dictionary<ulong, float>();
		readonly Dictionary<BlobAI, UnityEngine.Collider[]> slimeBodies = new Dictionary<BlobAI, UnityEngine.Collider[]>();

		readonly LootVision lootVision = new LootVision();
		internal readonly Dictionary<ulong, ulong> LootBugHolds = new Dictionary<ulong, ulong>();
		readonly Dictionary<ulong, HoarderBugAI> lootHolds = new Dictionary<ulong, HoarderBugAI>();
		readonly Dictionary<ulong, float> lootHeldSince = new Dictionary<ulong, float>();
		readonly Dictionary<ulong, LootChase> lootChases = new Dictionary<ulong, LootChase>();
		readonly Dictionary<ulong, LootFreed> lootFreed = new Dictionary<ulong, LootFreed>();

		readonly HashSet<PlayerControllerB> carriedPlayers = new HashSet<PlayerControllerB>();
		readonly HashSet<VehicleController> carriedCruisers = new HashSet<VehicleController>();
		readonly BodyPins carriedBodies = new BodyPins("Magnet body anchor");
		readonly HashSet<PlayerControllerB> magnetPlayers = new HashSet<PlayerControllerB>();
		readonly HashSet<VehicleController> magnetCruisers = new HashSet<VehicleController>();
		readonly HashSet<ulong> magnetBodies = new HashSet<ulong>();
		readonly Dictionary<ulong, Vector3> lastMagnet = new Dictionary<ulong, Vector3>();
		readonly Dictionary<ulong, Vector3> lastCruiserMagnet = new Dictionary<ulong, Vector3>();

		ulong maintenanceDrone = ulong.MaxValue;
		readonly Dictionary<ulong, float> nextMaintenance = new Dictionary<ulong, float>();

		internal readonly Dictionary<ulong, ulong> NutcrackerHunts = new Dictionary<ulong, ulong>();
		readonly Dictionary<ulong, Hunt> hunts = new Dictionary<ulong, Hunt>();
		readonly Dictionary<ulong, Motion> motion = new Dictionary<ulong, Motion>();
		/// <summary>
		/// Starts at -1 for the same reason as bagContentsFrame, so the first frame always counts
		/// as a new one.
		/// </summary>
		int motionFrame = -1;

		/// <summary>
		/// Each ping is keyed by an id paired with an int, so one id can hold several marks side by
		/// side.
		/// </summary>
		readonly Dictionary<(ulong, int), PingMark> pings = new Dictionary<(ulong, int), PingMark>();

		internal readonly Dictionary<ulong, ulong> SapsuckerHunts = new Dictionary<ulong, ulong>();
		readonly Dictionary<GiantKiwiAI, BirdChase> birdChases = new Dictionary<GiantKiwiAI, BirdChase>();
		readonly Dictionary<ulong, float> nextShovel = new Dictionary<ulong, float>();

		readonly ThermalVision thermal = new ThermalVision();

		internal readonly Dictionary<ulong, ulong> TurretAims = new Dictionary<ulong, ulong>();
		readonly Dictionary<ulong, float> turretLost = new Dictionary<ulong, float>();

		readonly Dictionary<ulong, HashSet<Landmine>> pressing = new Dictionary<ulong, HashSet<Landmine>>();
		readonly HashSet<Landmine> touching = new HashSet<Landmine>();
		readonly Collider[] mineHits = new Collider[32];
		readonly Dictionary<Landmine, float> fuses = new Dictionary<Landmine, float>();
		readonly HashSet<Landmine> blown = new HashSet<Landmine>();

		internal readonly Dictionary<ulong, SnakeOn> SnakesOnDrones = new Dictionary<ulong, SnakeOn>();
		readonly HashSet<FlowerSnakeEnemy> snakesHeld = new HashSet<FlowerSnakeEnemy>();
		readonly Dictionary<FlowerSnakeEnemy, SnakeChase> snakeChases = new Dictionary<FlowerSnakeEnemy, SnakeChase>();
		readonly Dictionary<FlowerSnakeEnemy, SnakeGrip> snakeGrips = new Dictionary<FlowerSnakeEnemy, SnakeGrip>();

		readonly HashSet<ulong> reserveUsed = new HashSet<ulong>();

		/// <summary>
		/// FieldRefAccess looks the private field up by name once, when the type initializes, and
		/// returns a delegate that both reads the field and gives ref access for writing it.
		/// </summary>
		static readonly AccessTools.FieldRef<ButlerEnemyAI, int> ButlerCompany = AccessTools.FieldRefAccess<ButlerEnemyAI, int>("playersInVicinity");
		static readonly AccessTools.FieldRef<ButlerEnemyAI, float> ButlerBerserk = AccessTools.FieldRefAccess<ButlerEnemyAI, float>("berserkModeTimer");

		static readonly AccessTools.FieldRef<MouthDogAI, bool> DogKilling = AccessTools.FieldRefAccess<MouthDogAI, bool>("inKillAnimation");

		static readonly AccessTools.FieldRef<MouthDogAI, bool> DogLunging = AccessTools.FieldRefAccess<MouthDogAI, bool>("inLunge");
		static readonly AccessTools.FieldRef<MouthDogAI, bool> DogEndingLunge = AccessTools.FieldRefAccess<MouthDogAI, bool>("endingLunge");
		static readonly AccessTools.FieldRef<MouthDogAI, int> DogSuspicion = AccessTools.FieldRefAccess<MouthDogAI, int>("suspicionLevel");
		static readonly AccessTools.FieldRef<MouthDogAI, Vector3> DogGuess = AccessTools.FieldRefAccess<MouthDogAI, Vector3>("noisePositionGuess");
		static readonly AccessTools.FieldRef<MouthDogAI, Transform> DogMouth = AccessTools.FieldRefAccess<MouthDogAI, Transform>("mouthGrip");
		static readonly AccessTools.FieldRef<MouthDogAI, AudioClip> DogKillSound = AccessTools.FieldRefAccess<MouthDogAI, AudioClip>("killPlayerSFX");
		/// <summary>
		/// This is a MethodInfo rather than a delegate, so calls to it go through reflection's
		/// Invoke.
		/// </summary>
		static readonly MethodInfo DogEnrage = AccessTools.Method(typeof(MouthDogAI), "EnrageDogOnLocalClient");

		/// <summary>
		/// Built by the FleaLettingGo helper rather than by an inline FieldRefAccess call like the
		/// fields around it.
		/// </summary>
		static readonly AccessTools.FieldRef<CentipedeAI, bool> fleaLettingGo = FleaLettingGo();

		/// <summary>
		/// Static and internal, so every part of the plugin refers to this one fixed world point.
		/// </summary>
		internal static readonly UnityEngine.Vector3 BagStash = new UnityEngine.Vector3(3000f, -400f, 3000f);

		static readonly AccessTools.FieldRef<BlobAI, float> SlimeTamed = AccessTools.FieldRefAccess<BlobAI, float>("tamedTimer");

		static readonly AccessTools.FieldRef<BlobAI, float> SlimeAngered = AccessTools.FieldRefAccess<BlobAI, float>("angeredTimer");

		static readonly AccessTools.FieldRef<HoarderBugAI, float> BugArms = AccessTools.FieldRefAccess<HoarderBugAI, float>("armsHoldLayerWeight");

		static readonly AccessTools.FieldRef<NutcrackerEnemyAI, bool> Inspecting = AccessTools.FieldRefAccess<NutcrackerEnemyAI, bool>("isInspecting");
		static readonly AccessTools.FieldRef<NutcrackerEnemyAI, bool> Aiming = AccessTools.FieldRefAccess<NutcrackerEnemyAI, bool>("aimingGun");
		static readonly AccessTools.FieldRef<NutcrackerEnemyAI, bool> Reloading = AccessTools.FieldRefAccess<NutcrackerEnemyAI, bool>("reloadingGun");
		static readonly AccessTools.FieldRef<NutcrackerEnemyAI, float> SinceSeeing = AccessTools.FieldRefAccess<NutcrackerEnemyAI, float>("timeSinceSeeingTarget");
		static readonly AccessTools.FieldRef<NutcrackerEnemyAI, float> SinceFiring = AccessTools.FieldRefAccess<NutcrackerEnemyAI, float>("timeSinceFiringGun");
		static readonly AccessTools.FieldRef<NutcrackerEnemyAI, float> SinceKicking = AccessTools.FieldRefAccess<NutcrackerEnemyAI, float>("timeSinceHittingPlayer");
		static readonly AccessTools.FieldRef<NutcrackerEnemyAI, Vector3> TargetPosition = AccessTools.FieldRefAccess<NutcrackerEnemyAI, Vector3>("lastSeenPlayerPos");
		static readonly AccessTools.FieldRef<NutcrackerEnemyAI, int> TorsoTarget = AccessTools.FieldRefAccess<NutcrackerEnemyAI, int>("targetTorsoDegrees");
		static readonly AccessTools.FieldRef<NutcrackerEnemyAI, float> TorsoSpeed = AccessTools.FieldRefAccess<NutcrackerEnemyAI, float>("torsoTurnSpeed");
		static readonly AccessTools.FieldRef<NutcrackerEnemyAI, ShotgunItem> Gun = AccessTools.FieldRefAccess<NutcrackerEnemyAI, ShotgunItem>("gun");
		static readonly MethodInfo LocalMoving = AccessTools.Method(typeof(NutcrackerEnemyAI), "IsLocalPlayerMoving");

		// Which ones this already lifted the gun from, so the end-of-Update hook doesn't run
		// on a shotgun it never touched.
		static readonly HashSet<NutcrackerEnemyAI> disarmed = new HashSet<NutcrackerEnemyAI>();
		/// <summary>
		/// Called through reflection, like DogEnrage.
		/// </summary>
		static readonly MethodInfo DropGunMethod = AccessTools.Method(typeof(NutcrackerEnemyAI), "DropGun");

		static readonly AccessTools.FieldRef<GiantKiwiAI, bool> BirdAttacking = AccessTools.FieldRefAccess<GiantKiwiAI, bool>("attacking");
		static readonly AccessTools.FieldRef<GiantKiwiAI, float> BirdPause = AccessTools.FieldRefAccess<GiantKiwiAI, float>("behaviourTimer");

		static readonly AccessTools.FieldRef<Turret, bool> TurretSight = AccessTools.FieldRefAccess<Turret, bool>("hasLineOfSight");
		static readonly AccessTools.FieldRef<Turret, float> TurretBeat = AccessTools.FieldRefAccess<Turret, float>("turretInterval");
		static readonly AccessTools.FieldRef<Turret, bool> TurretEntering = AccessTools.FieldRefAccess<Turret, bool>("enteringBerserkMode");

		static readonly AccessTools.FieldRef<Landmine, bool> MineArmed = AccessTools.FieldRefAccess<Landmine, bool>("mineActivated");

		static readonly AccessTools.FieldRef<FlowerSnakeEnemy, bool> SnakeLeaping = AccessTools.FieldRefAccess<FlowerSnakeEnemy, bool>("leaping");
		static readonly AccessTools.FieldRef<FlowerSnakeEnemy, bool> SnakeFalling = AccessTools.FieldRefAccess<FlowerSnakeEnemy, bool>("fallingFromLeap");
		static readonly AccessTools.FieldRef<FlowerSnakeEnemy, bool> SnakeFlapping = AccessTools.FieldRefAccess<FlowerSnakeEnemy, bool>("flapping");
		static readonly AccessTools.FieldRef<FlowerSnakeEnemy, float> SnakeLastCling = AccessTools.FieldRefAccess<FlowerSnakeEnemy, float>("timeOfLastCling");
		static readonly MethodInfo SnakeFlap = AccessTools.Method(typeof(FlowerSnakeEnemy), "SetFlappingLocalClient");

		/// <summary>
		/// Runs parallel to SnakeTurns, so each index pairs an offset with a yaw. Index 0 sits on
		/// top at +0.14 height with yaw 0, indexes 1 and 2 sit 0.2 to the left and right facing -90
		/// and 90, and index 3 sits 0.2 behind facing 180.
		/// </summary>
		static readonly Vector3[] SnakeSeats =
		{
			new Vector3(0f, 0.14f, 0.02f),
			new Vector3(-0.2f, 0.06f, 0f),
			new Vector3(0.2f, 0.06f, 0f),
			new Vector3(0f, 0.06f, -0.2f)
		};
		/// <summary>
		/// Must keep the same length and order as SnakeSeats, because the two arrays are read by
		/// the same index.
		/// </summary>
		static readonly float[] SnakeTurns = { 0f, -90f, 90f, 180f };

		/// <summary>
		/// Scores the point by its distance off the aim ray, divided by a slack that grows with
		/// distance along the ray, and lower scores win. For a point 10 along the ray and 1 off it,
		/// the score is 1 / (AimSlack + 10 * AimSlackPerMetre). The cheap geometry test and the
		/// strict score &gt;= best rejection both run before the World.Blocker line-of-sight test.
		/// score is assigned even when the method returns false.
		/// </summary>
		bool HookPointClear(Vector3 point, Transform target, out float score, Vector3 eye, Vector3 aim, float best, Transform drone)
		{
			Vector3 offset = point - eye;
			float along = Vector3.Dot(offset, aim);
			// across is the perpendicular distance only when aim is a unit vector.
			float across = (offset - aim * along).magnitude;
			// Max(0, along) stops a point behind the eye from shrinking the slack below AimSlack.
			score = across / (GrappleRules.AimSlack + Mathf.Max(0f, along) * GrappleRules.AimSlackPerMetre);
			if (!GrappleRules.InAim(along, across) || score >= best) return false;

			Collider blocker = World.Blocker(eye, point, drone, target);
			// Only logs the blocker; the return value below is what actually reports the failure.
			if (blocker != null) LogHookBlocked(target, blocker);
			return blocker == null;
		}

		/// <summary>
		/// Pulls a point back onto the sphere of radius keep around goal when it lies outside, and
		/// otherwise returns it unchanged. For example, with goal at the origin, keep 2 and at
		/// (5,0,0), the offset is longer than 2, so the result is (2,0,0).
		/// </summary>
		internal static Vector3 KeepWithin(Vector3 at, Vector3 goal, float keep)
		{
			Vector3 offset = at - goal;
			// Comparing squared lengths avoids a square root. The negated form also returns at
			// unchanged when the comparison is false for any reason, including a NaN length.
			if (!(offset.sqrMagnitude > keep * keep)) return at;
			return goal + offset.normalized * keep;
		}

		sealed class ButlerWatch
		{
			public ulong Drone;
			public float Since;
		}

		sealed class ButlerChase
		{
			public ulong Drone;
			public float Started;
			public float Seen;
			public float NextStab;
		}

		sealed class LockpickJob
		{
			internal ulong Drone;
			internal ulong Client;
			internal DoorLock Door;
			internal float Started;
		}

		sealed class LockpickVisual
		{
			internal DoorLock Door;
			internal float PreviousMaximum;
			internal float PreviousTime;
			internal AudioSource Audio;
		}

		/// <summary>
		/// Holds the per-drone timers and flags kept in the running dictionary, separate from the
		/// DroneState stored in Fleet.
		/// </summary>
		sealed class Runtime
		{
			internal float LastInput;
			internal float NextInteract;
			internal float NextNeedle;
			internal float NeedleRefill;
			internal bool WasDocked;
			internal float NextUnstuck;
			internal Vector3 Velocity;
			internal float Tumble;
			internal float BrakeFrom;
			internal float NextBump;
			internal float NextBumpDamage;
			internal float LinkLeft;
			internal Vector3 LinkSpawn;
			internal float LinkYaw;
			internal float GrenadeRefill;
			internal float NextSpray;
			internal float NextWeedBurst;
			internal float NextPing;
			internal float HealPending;
			internal float MagnetHold;
			internal bool MagnetArmed;
			internal bool UseDown;
			/// <summary>
			/// Lease and Revive are readonly references, so each Runtime keeps the same instances
			/// for its whole life while their contents may change.
			/// </summary>
			internal readonly PilotLease Lease = new PilotLease();
			internal readonly ReviveChannel Revive = new ReviveChannel();
			internal Command Input = new Command();
			/// <summary>
			/// Starts at -1 rather than 0, so a new Runtime can be told apart from one whose launch
			/// timer has just begun.
			/// </summary>
			internal float LaunchElapsed = -1f;
		}

		sealed class DogAnger
		{
			public ulong Drone;
			public float Since;
			public float NextSteer;
		}

		sealed class DogHold
		{
			public MouthDogAI Dog;
			public float Since;
		}

		sealed class LootChase
		{
			public ulong Drone;
			public float Seen;
		}

		sealed class LootFreed
		{
			public float Time;
			public Vector3 Nest;
		}

		sealed class Hunt
		{
			public Vector3 Written;
		}

		sealed class Motion
		{
			public Vector3 Position;
			public float Yaw;
			public float Pitch;
			public float Time;
			public bool Moving;
		}

		/// <summary>
		/// This struct is readonly, so a ping cannot be edited in place; changing one means storing
		/// a new PingMark under its key.
		/// </summary>
		readonly struct PingMark
		{
			internal readonly Vector3 Position;
			internal readonly bool Inside;
			internal readonly string Text;
			internal readonly int Color;

			internal PingMark(Vector3 position, bool inside, string text, int color)
			{
				Position = position;
				Inside = inside;
				Text = text;
				Color = color;
			}
		}

		sealed class BirdChase
		{
			public ulong Drone;
			public float Seen;
		}

		sealed class SnakeChase
		{
			public ulong Drone;
			public float Seen;
		}

		sealed class SnakeGrip
		{
			public ulong Snake;
			public ulong Drone;
			public float Until;
		}

		/// <summary>
		/// This is a value type, so reading it from SnakesOnDrones gives a copy, and changing that
		/// copy leaves the stored entry as it was until it is written back.
		/// </summary>
		internal struct SnakeOn
		{
			public ulong Drone;
			public int Slot;
		}

		/// <summary>
		/// Its Beat and Entering fields have the same types as the Turret fields reached through
		/// TurretBeat and TurretEntering.
		/// </summary>
		internal struct TurretBefore
		{
			public int Mode;
			public float Beat;
			public bool Entering;
		}
	}

	[HarmonyPatch(typeof(ButlerEnemyAI), nameof(ButlerEnemyAI.DoAIInterval))]
	static class ButlerThinkPatch
	{
		/// <summary>
		/// A false return skips the game's DoAIInterval for this tick. A null Instance returns
		/// true, so the game's own logic runs.
		/// </summary>
		[HarmonyPrefix]
		static bool Prefix(ButlerEnemyAI __instance) => Plugin.Instance is null || Plugin.Instance.ButlerThinking(__instance);

		/// <summary>
		/// Harmony runs postfixes even when a prefix skipped the original, so ButlerWatching runs
		/// whether or not ButlerThinking allowed DoAIInterval to run.
		/// </summary>
		[HarmonyPostfix]
		static void Postfix(ButlerEnemyAI __instance) => Plugin.Instance?.ButlerWatching(__instance);
	}

	[HarmonyPatch(typeof(ButlerEnemyAI), nameof(ButlerEnemyAI.Update))]
	static class ButlerUpdatePatch
	{
		[HarmonyPostfix]
		static void Postfix(ButlerEnemyAI __instance)
		{
			// The try stops a fault in either call from escaping into the butler's Update. Because
			// ButlerRunning goes first, an exception there also skips ButlerStabbing for that
			// frame.
			try
			{ Plugin.Instance?.ButlerRunning(__instance); Plugin.Instance?.ButlerStabbing(__instance); }
			catch (Exception error) { Plugin.Instance?.Report("Butler drone update", error); }
		}
	}

	[HarmonyPatch(typeof(MouthDogAI), nameof(MouthDogAI.Update))]
	static class DogUpdatePatch
	{
		[HarmonyPostfix]
		static void Postfix(MouthDogAI __instance)
		{
			// Any exception is reported instead of escaping into the dog's Update.
			try { Plugin.Instance?.DogHolding(__instance); }
			catch (Exception error) { Plugin.Instance?.Report("Eyeless dog drone hold", error); }
		}
	}

	[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.ShowStaticElectricityWarningServerRpc))]
	static class LightningRodWarningPatch
	{
		[HarmonyPrefix]
		static bool Prefix(NetworkObjectReference warningObject)
		{
			// When RodShields returns true, the warning RPC is skipped. A thrown check returns
			// true, so the game's warning still goes out.
			try { return Plugin.Instance == null || !Plugin.Instance.RodShields(warningObject); }
			catch (Exception error) { Plugin.Instance?.Report("Lightning rod warning check failed", error); return true; }
		}
	}

	[HarmonyPatch(typeof(StormyWeather), nameof(StormyWeather.LightningStrike))]
	static class LightningRodCatchPatch
	{
		/// <summary>
		/// Priority.Last makes this prefix run after other prefixes, so CatchLightning sees the
		/// final strikePosition, and the ref lets it move the strike before LightningStrike uses
		/// it.
		/// </summary>
		[HarmonyPrefix, HarmonyPriority(Priority.Last)]
		static void Prefix(ref Vector3 strikePosition)
		{
			// Grounding stays set for the whole of LightningStrike, and that is the window in
			// which LightningRodBlastPatch suppresses explosions.
			try { Plugin.Grounding = Plugin.Instance != null && Plugin.Instance.CatchLightning(ref strikePosition); }
			catch (Exception error) { Plugin.Grounding = false; Plugin.Instance?.Report("Lightning rod catch failed", error); }
		}

		/// <summary>
		/// A finalizer runs whether or not LightningStrike throws, so Grounding is always cleared,
		/// and explosions after the strike are not suppressed.
		/// </summary>
		[HarmonyFinalizer]
		static void Finalizer() => Plugin.Grounding = false;
	}

	[HarmonyPatch(typeof(Landmine), nameof(Landmine.SpawnExplosion))]
	static class LightningRodBlastPatch
	{
		/// <summary>
		/// A false return skips SpawnExplosion. Since Grounding is static, every landmine explosion
		/// attempted while a caught strike is running is suppressed.
		/// </summary>
		[HarmonyPrefix]
		static bool Prefix() => !Plugin.Grounding;
	}

	[HarmonyPatch(typeof(HoarderBugAI), nameof(HoarderBugAI.DoAIInterval))]
	static class LootBugThinkPatch
	{
		/// <summary>
		/// Runs after each hoarder bug AI interval and does nothing when Instance is null.
		/// </summary>
		[HarmonyPostfix]
		static void Postfix(HoarderBugAI __instance) => Plugin.Instance?.LootBugThinking(__instance);
	}
}
