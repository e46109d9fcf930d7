/*
 * Builds and registers the utility drone as a store item, then draws its camera-lens overlays of
 * rain, fog and saliva. DroneItem.Register creates a LethalLib network prefab and fixes its
 * network hash from its name. It then adds physics, audio, lights, a stun beam and the model,
 * fills in the Item and PhysicsProp data, and registers the item. InitializeBattery later gives
 * each spawned drone its starting charge once. DroneLens keeps static overlay state that Slobber,
 * Draw and DrawSaliva share across IMGUI passes, and Clear resets it.
 */
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;
using BepInEx.Configuration;
using UnityEngine.InputSystem;

namespace UtilityDrone
{
    internal static class DroneItem
    {
        /// <summary>
        /// Set by Register and holds the one prefab that every spawned drone is cloned from.
        /// </summary>
        internal static GameObject Prefab;
        /// <summary>
        /// Passes the price straight to DroneStation.ApplyPrice.
        /// </summary>
        internal static void ApplyPrice(int price, bool force = false)
            => DroneStation.ApplyPrice(price);

        /// <summary>
        /// Must run once, after LethalLib has loaded, because every LethalLib call here goes
        /// through reflection on that plugin's assembly.
        /// </summary>
        internal static void Register()
        {
            // Finds LethalLib's assembly through BepInEx's table of loaded plugins; the dictionary
            // lookup throws if that plugin is not present.
            var lib = BepInEx.Bootstrap.Chainloader.PluginInfos["evaisa.lethallib"].Instance.GetType().Assembly;
            var networkPrefabs = lib.GetType("LethalLib.Modules.NetworkPrefabs");
            var name = "fenvalio.utilitydrone.Drone.v1";
            // Looks up the one-string overload of CreateNetworkPrefab so the call can be made
            // without a compile-time reference.
            var create = networkPrefabs.GetMethod("CreateNetworkPrefab", new[] { typeof(string) });
            var prefab = Prefab = (GameObject)create.Invoke(null, new object[] { name });
            // Hashes the prefab name with 32-bit FNV-1a, XOR then multiply for each character, so
            // every client that registers the same name gets the same GlobalObjectIdHash.
            uint fnv = 2166136261;
            foreach (char c in name)
                fnv = (fnv ^ c) * 16777619;
            // GlobalObjectIdHash is not public, so reflection writes it onto the prefab's
            // NetworkObject; Netcode matches spawned prefabs between peers by this hash.
            typeof(NetworkObject).GetField("GlobalObjectIdHash",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .SetValue(prefab.GetComponent<NetworkObject>(), fnv);
            prefab.tag = "PhysicsProp";
            prefab.layer = LayerMask.NameToLayer("Props");
            // The Rigidbody is kinematic and ignores gravity, so physics never moves the item on
            // its own.
            var propBody = prefab.AddComponent<Rigidbody>();
            propBody.isKinematic = true;
            propBody.useGravity = false;
            var propCollider = prefab.AddComponent<BoxCollider>();
            propCollider.size = new Vector3(0.55f, 0.24f, 0.55f);
            prefab.AddComponent<AudioSource>().playOnAwake = false;
            prefab.AddComponent<DroneMarker>();
            var shader = Shader.Find("HDRP/Lit") ?? Shader.Find("HDRP/Unlit");
            // This local helper is only called for the fallback beam material; it sets _UnlitColor
            // as well whenever the shader has that property.
            Material Mat(Color color)
            {
                var mat = new Material(shader);
                mat.SetColor("_BaseColor", color);
                if (mat.HasProperty("_UnlitColor")) mat.SetColor("_UnlitColor", color);
                return mat;
            }
            // Configures each extra revive clip as a one-shot 3D source: linear falloff from 1.5
            // to 25 units and no doppler pitch shift.
            AudioSource ReviveSource(AudioClip clip, bool loop)
            {
                var source = prefab.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.clip = clip;
                source.loop = loop;
                source.spatialBlend = 1f;
                source.dopplerLevel = 0f;
                source.minDistance = 1.5f;
                source.maxDistance = 25f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.volume = 0.85f;
                return source;
            }
            // Runs before any material is created, because Mat and the model builder both depend
            // on the shader found above.
            if (!shader)
                throw new System.InvalidOperationException("Remote model shader unavailable.");
            var metal = Mat(new Color(0.15f, 0.6f, 0.85f));
            var modelRenderer = DroneModel.Build(prefab, prefab.GetComponent<DroneMarker>(), shader);
            var marker = prefab.GetComponent<DroneMarker>();
            // The AudioSource added before the model is built becomes the looping motor sound,
            // starting at the idle volume from FlightRules.
            marker.Motor = prefab.GetComponent<AudioSource>();
            marker.Motor.clip = DroneAudio.Load();
            marker.Motor.loop = true;
            marker.Motor.spatialBlend = 1f;
            marker.Motor.dopplerLevel = 0f;
            marker.Motor.minDistance = 1.5f;
            marker.Motor.maxDistance = 25f;
            marker.Motor.rolloffMode = AudioRolloffMode.Linear;
            marker.Motor.volume = FlightRules.MotorIdleVolume;
            // The warning source uses the same 3D falloff as the motor but plays its clip once.
            marker.Warning = prefab.AddComponent<AudioSource>();
            marker.Warning.playOnAwake = false;
            marker.Warning.clip = DroneAudio.Warning();
            marker.Warning.loop = false;
            marker.Warning.spatialBlend = 1f;
            marker.Warning.dopplerLevel = 0f;
            marker.Warning.minDistance = 1.5f;
            marker.Warning.maxDistance = 25f;
            marker.Warning.rolloffMode = AudioRolloffMode.Linear;
            marker.Warning.volume = 0.85f;
            // Chargeup loops and Defib plays once; both come from ReviveSource, so they share its
            // falloff settings.
            marker.Chargeup = ReviveSource(DroneAudio.Chargeup(), true);
            marker.Defib = ReviveSource(DroneAudio.Defib(), false);
            var lampObject = new GameObject("Drone headlight");
            lampObject.transform.SetParent(prefab.transform, false);
            // The headlight is a shadowless spot light that starts off; it sits at the marker's
            // HeadlightPosition.
            lampObject.transform.localPosition = marker.HeadlightPosition;
            marker.Lamp = lampObject.AddComponent<Light>();
            marker.Lamp.type = LightType.Spot;
            marker.Lamp.range = 22.5f;
            marker.Lamp.spotAngle = 65f;
            marker.Lamp.intensity = 2.8125f;
            marker.Lamp.shadows = LightShadows.None;
            marker.Lamp.enabled = false;
            var beaconObject = new GameObject("Top green beacon light");
            beaconObject.transform.SetParent(prefab.transform, false);
            beaconObject.transform.localPosition = marker.BeaconPosition;
            marker.Beacon = beaconObject.AddComponent<Light>();
            // Array.Resize replaces the array, so the grown copy must be assigned back to
            // BatteryParts for the beacon to count as a battery part.
            var batteryParts = marker.BatteryParts;
            System.Array.Resize(ref batteryParts, batteryParts.Length + 1);
            batteryParts[batteryParts.Length - 1] = beaconObject.transform;
            marker.BatteryParts = batteryParts;
            marker.Beacon.type = LightType.Point;
            marker.Beacon.color = new Color(0.05f, 1f, 0.12f);
            marker.Beacon.range = 1.75f;
            marker.Beacon.intensity = 1.5f;
            marker.Beacon.shadows = LightShadows.None;
            marker.Beacon.enabled = false;
            // The beam is a two-point world-space line that widens from 0.015 to 0.035 and stays
            // hidden until it is enabled.
            var beamObject = new GameObject("Drone stun beam");
            beamObject.transform.SetParent(prefab.transform, false);
            marker.Beam = beamObject.AddComponent<LineRenderer>();
            marker.Beam.useWorldSpace = true;
            marker.Beam.positionCount = 2;
            marker.Beam.startWidth = 0.015f;
            marker.Beam.endWidth = 0.035f;
            var unlit = Shader.Find("HDRP/Unlit");
            // Uses HDRP/Unlit when it is found; if not, the beam shares the lit blue material.
            // Multiplying cyan by 2 gives an HDR colour brighter than plain cyan.
            var beamMaterial = unlit ? new Material(unlit) : metal;
            if (beamMaterial.HasProperty("_UnlitColor")) beamMaterial.SetColor("_UnlitColor", Color.cyan * 2f);
            marker.Beam.sharedMaterial = beamMaterial;
            marker.Beam.endColor = marker.Beam.startColor = Color.cyan;
            marker.Beam.enabled = false;
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = "CruiserRecallDroneItem";
            item.itemName = "Utility drone";
            item.itemId = 847294;
            item.spawnPrefab = prefab;
            // The price read from Plugin.Instance at registration becomes creditsWorth; later
            // changes go through ApplyPrice.
            item.creditsWorth = Plugin.Instance.StorePrice;
            item.weight = 1.08f;
            item.isScrap = false;
            item.canBeGrabbedBeforeGameStart = true;
            item.disallowUtilitySlot = true;
            item.twoHanded = item.twoHandedAnimation = false;
            item.requiresBattery = false;
            // batteryUsage takes the flight time from Rules, even though requiresBattery is false.
            item.batteryUsage = Rules.FlightSeconds;
            item.saveItemVariable = true;
            item.syncGrabFunction = item.syncDiscardFunction = true;
            item.highestSalePercentage = 0;
            item.grabAnim = item.useAnim = item.pocketAnim = item.throwAnim = "";
            item.toolTips = new[] { "Open cargo: [E]" }; item.spawnPositionTypes = new List<ItemGroup>();
            item.meshVariants = new Mesh[0]; item.materialVariants = new Material[0];
            item.clinkAudios = new AudioClip[0]; item.positionOffset = new Vector3(.02f, 0f, .01f);
            item.rotationOffset = new Vector3(0f, 0f, -15f); item.restingRotation = Vector3.zero; item.verticalOffset = .06f; item.allowDroppingAheadOfPlayer = true;
            // The icon is a PNG embedded in the plugin assembly.
            using (var iconStream = typeof(Plugin).Assembly.GetManifestResourceStream("UtilityDrone.icon.png"))
            {
                var bytes = new byte[iconStream.Length];
                int read, offset = 0;
                // Stream.Read may return fewer bytes than asked, so the loop repeats until the
                // buffer is full. A zero-byte read before that means the stream ended early, and
                // the method throws.
                while (offset < bytes.Length)
                {
                    read = iconStream.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0) throw new System.InvalidOperationException("Incomplete remote icon.");
                    offset += read;
                }
                // The 2x2 size is only a placeholder; LoadImage resizes the texture to match the
                // decoded PNG.
                var iconTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(iconTexture, bytes))
                    throw new System.InvalidOperationException("Invalid remote icon.");
                // The sprite covers the whole texture, is pivoted at its centre, and uses 256
                // pixels per unit.
                item.itemIcon = Sprite.Create(iconTexture, new Rect(0f, 0f, iconTexture.width, iconTexture.height), new Vector2(.5f, .5f), 256f);
            }
            var data = prefab.AddComponent<PhysicsProp>();
            data.itemProperties = item;
            // The prefab starts with a full, non-empty battery; InitializeBattery replaces it once
            // the drone has spawned.
            data.insertedBattery = new Battery(false, 1f);
            data.grabbable = data.grabbableToEnemies = false;
            data.mainObjectRenderer = modelRenderer;
            data.customGrabTooltip = "Open cargo : [E]";
            data.propBody = propBody;
            data.propColliders = new[] { propCollider };
            data.originalScale = Vector3.one;
            data.useCooldown = .1f;
            // Registration is the last step, so LethalLib receives the item only after its prefab
            // and data are complete.
            lib.GetType("LethalLib.Modules.Items").GetMethod("RegisterItem", new[] { typeof(Item) })
                .Invoke(null, new object[] { item });
        }

        /// <summary>
        /// Runs only once for each drone: BatteryInitialized blocks any later call from overwriting
        /// a charge that has been used. Items without a DroneMarker are left alone.
        /// </summary>
        internal static void InitializeBattery(GrabbableObject item)
        {
            var marker = item.GetComponent<DroneMarker>();
            if (marker && !marker.BatteryInitialized)
            {
                // The starting charge comes from Rules.SpawnCharge based on the stored value. A
                // result of 0 or less builds a battery marked empty, for example new Battery(true,
                // 0).
                var charge = Rules.SpawnCharge(marker.StoredCharge);
                item.insertedBattery = new Battery(charge <= 0f, charge);
                marker.BatteryInitialized = true;
            }
        }
    }
    internal static class DroneLens
    {
        /// <summary>
        /// A screen-space raindrop with pixel position and size. Born is an unscaled timestamp,
        /// Life is in seconds, and Slide is the pixels per second it runs downward.
        /// </summary>
        private struct Drop { internal Vector2 Position; internal float Size, Born, Life, Slide; }
        private static Texture2D dropTexture, mist;
        private static readonly List<Drop> drops = new List<Drop>();
        /// <summary>
        /// rain and fog are the current overlay strengths from 0 to 1, which ease toward their
        /// targets. lastTime is -1 until the first Draw, so the first frame advances by zero.
        /// </summary>
        private static float rain, fog, nextDrop, lastTime = -1f;
        /// <summary>
        /// A saliva blob or drip. Position is a screen fraction, and Size is a fraction of screen
        /// height on both axes. For drips, Run is the growth per second, Reach the maximum length,
        /// and Delay the seconds before growth starts.
        /// </summary>
        private struct Glob { internal Vector2 Position, Size; internal bool Drip; internal float Run, Reach, Delay; }
        private static Texture2D salivaTexture, strandTexture;
        private static readonly List<Glob> globs = new List<Glob>();
        /// <summary>
        /// Records which drone the saliva belongs to and when it was last applied; ulong.MaxValue
        /// means no drone.
        /// </summary>
        private static ulong salivaDrone = ulong.MaxValue; private static float salivaAt = -100f;
        internal static void Clear()
        {
            drops.Clear();
            rain = fog = 0f;
            lastTime = -1f;
            globs.Clear();
            salivaDrone = ulong.MaxValue;
        }
        /// <summary>
        /// Hitting the same drone while its saliva is still visible only restarts the fade timer. A
        /// new drone, faded saliva or an empty list regenerates every glob.
        /// </summary>
        internal static void Slobber(ulong drone)
        {
            var now = Time.unscaledTime;
            var fresh = drone != salivaDrone || ScreenRules.SalivaCover(now - salivaAt) <= 0f
                || globs.Count == 0;
            salivaDrone = drone;
            salivaAt = now;
            if (!fresh) return;
            globs.Clear();
            // Adds 16 large globs; the first 9 fall in the central area of the screen and the rest
            // can land anywhere.
            for (int i = 0; i < 16; i++)
            {
                var size = Random.Range(.14f, .38f);
                var position = i < 9
                    ? new Vector2(Random.Range(.2f, .8f), Random.Range(.2f, .75f))
                    : new Vector2(Random.value, Random.value);
                globs.Add(new Glob { Position = position,
                    Size = new Vector2(size * Random.Range(.9f, 1.6f), size) });
            }
            for (int i = 0; i < 10; i++)
            {
                var size = Random.Range(.03f, .07f);
                globs.Add(new Glob { Position = new Vector2(Random.value, Random.value),
                    Size = new Vector2(size, size * Random.Range(.8f, 1.2f)) });
            }
            // Random.Range on ints excludes the upper bound, so each of the 22 drips hangs from
            // one of the 16 large globs, starting in the lower part of its parent.
            for (int i = 0; i < 22; i++)
            {
                var source = globs[Random.Range(0, 16)];
                var width = Random.Range(.012f, .034f);
                globs.Add(new Glob { Drip = true,
                    Position = new Vector2(source.Position.x + Random.Range(-.2f, .2f) * source.Size.x,
                        source.Position.y + source.Size.y * Random.Range(.15f, .4f)),
                    Size = new Vector2(width, width), Run = Random.Range(.025f, .08f),
                    Reach = Random.Range(.12f, .55f), Delay = Random.Range(0f, 1.5f) });
            }
        }
        /// <summary>
        /// Fading runs on every call, but drawing happens only for the drone that was hit and only
        /// during Repaint, the one IMGUI event that actually renders.
        /// </summary>
        internal static void DrawSaliva(ulong drone)
        {
            if (globs.Count == 0) return;
            var age = Time.unscaledTime - salivaAt;
            var cover = ScreenRules.SalivaCover(age);
            // Once coverage reaches zero the globs are discarded, so the next Slobber always
            // builds a new set.
            if (cover <= 0f) { globs.Clear(); return; }
            if (drone != salivaDrone || Event.current.type != EventType.Repaint) return;
            Build();
            var color = GUI.color;
            var width = Screen.width; var height = Screen.height;
            // Before the globs are drawn, a flat tint and the edge-heavy mist texture wash over
            // the whole screen, both scaled by coverage.
            GUI.color = new Color(.86f, .88f, .84f, .32f * cover);
            GUI.DrawTexture(new Rect(0, 0, width, height), Texture2D.whiteTexture);
            GUI.color = new Color(.82f, .84f, .8f, .45f * cover);
            GUI.DrawTexture(new Rect(0, 0, width, height), mist);
            GUI.color = new Color(1f, 1f, 1f, cover);
            foreach (var glob in globs)
            {
                if (glob.Drip)
                {
                    // Drip sizes scale by screen height, so drips keep their shape at any aspect
                    // ratio. Example: Run 0.05, Delay 1 and age 3 give min(Reach, 0.1) × 1080 =
                    // 108 px when Reach is at least 0.1.
                    var strand = glob.Size.x * height;
                    var length = Mathf.Min(glob.Reach,
                        glob.Run * Mathf.Max(0f, age - glob.Delay)) * height;
                    var y = glob.Position.y * height;
                    var center = glob.Position.x * width - strand * .5f;
                    // A strand is skipped until it is longer than a pixel, but its head, 1.9 times
                    // the strand width, is always drawn at the strand's tip.
                    if (length > 1f)
                        GUI.DrawTexture(new Rect(center, y, strand, length), strandTexture);
                    var head = strand * 1.9f;
                    GUI.DrawTexture(new Rect(center + strand * .5f - head * .5f,
                        y + length - head * .45f, head, head * 1.15f), salivaTexture);
                }
                else
                {
                    float w = glob.Size.x * height, h = glob.Size.y * height;
                    GUI.DrawTexture(new Rect(glob.Position.x * width - w * .5f,
                        glob.Position.y * height - h * .5f, w, h), salivaTexture);
                }
            }
            GUI.color = color;
        }
        internal static void Draw(float rainTarget, float fogTarget)
        {
            var now = Time.unscaledTime;
            // The step is clamped to 0.1 s so a pause or hitch cannot jump the fade forward all at
            // once.
            var dt = lastTime < 0f ? 0f : Mathf.Clamp(now - lastTime, 0f, .1f);
            lastTime = now;
            // MoveTowards moves each strength toward its target at 1/LensFadeSeconds per second;
            // targets outside 0 to 1 are clamped first.
            rain = Mathf.MoveTowards(rain, Mathf.Clamp01(rainTarget), dt / ScreenRules.LensFadeSeconds);
            fog = Mathf.MoveTowards(fog, Mathf.Clamp01(fogTarget), dt / ScreenRules.LensFadeSeconds);
            // The fade advances on every IMGUI event, but drops are spawned, aged and drawn only
            // during Repaint.
            if (Event.current.type != EventType.Repaint)
                return;
            Build();
            var previous = GUI.color;
            // Drop sizes scale with screen height relative to 1080 px, clamped between 0.8 and
            // 1.4.
            var scale = Mathf.Clamp(Screen.height / 1080f, .8f, 1.4f);
            if (fog > 0f)
            {
                GUI.color = new Color(.85f, .88f, .9f, ScreenRules.FogMist * fog);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), mist);
            }
            if (rain > 0f && now >= nextDrop && drops.Count < ScreenRules.MaxDrops)
            {
                // The average gap is 1/(DropsPerSecond × rain), held to at most 2 s by the 0.5
                // floor and jittered by ×0.5 to ×1.5. Example: a rate of 4 gives 0.125 to 0.375 s.
                // At most one drop spawns per repaint.
                nextDrop = now + 1f / Mathf.Max(.5f, ScreenRules.DropsPerSecond * rain) * Random.Range(.5f, 1.5f);
                drops.Add(new Drop { Position = new Vector2(Random.value * Screen.width, Random.value * Screen.height),
                    Size = Random.Range(10f, 34f) * scale, Born = now, Life = Random.Range(2.5f, 5f),
                    Slide = Random.value < .35f ? Random.Range(15f, 60f) * scale : 0f });
            }
            // Walks backward so RemoveAt does not skip the drop that follows a removed one.
            for (int i = drops.Count - 1; i >= 0; i--)
            {
                var drop = drops[i]; var age = now - drop.Born;
                if (age >= drop.Life) { drops.RemoveAt(i); continue; }
                var alpha = ScreenRules.DropAlpha(age, drop.Life);
                var y = drop.Position.y + drop.Slide * Mathf.Min(age, 2f);
                // A drop shrinks linearly to 75% of its size by the end of its life.
                var size = drop.Size * (1f - age / drop.Life * .25f);
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.DrawTexture(new Rect(drop.Position.x - size * .5f, y - size * .5f, size, size * 1.12f), dropTexture);
            }
            GUI.color = previous;
        }
        /// <summary>
        /// Builds the drop and mist textures on first use only; later calls just make sure the
        /// saliva textures exist too.
        /// </summary>
        private static void Build()
        {
            if (dropTexture && mist) { BuildSaliva(); return; }
            dropTexture = new Texture2D(48, 48, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var pixels = new Color[48 * 48];
            for (int y = 0; y < 48; y++) for (int x = 0; x < 48; x++)
            {
                // Maps each pixel centre to the range -1 to 1. Pixels at radius 1 or more are
                // transparent, which leaves a round drop.
                var dx = (x + .5f) / 48f * 2f - 1f; var dy = (y + .5f) / 48f * 2f - 1f; var r = Mathf.Sqrt(dx * dx + dy * dy);
                if (r >= 1f) { pixels[y * 48 + x] = Color.clear; continue; }
                var rim = Mathf.SmoothStep(.6f, .95f, r) * (1f - Mathf.SmoothStep(.95f, 1f, r));
                // The highlight peaks at (-0.35, 0.35), which is the upper left because Texture2D
                // row 0 is the bottom row.
                var hx = dx + .35f; var hy = dy - .35f; var highlight = Mathf.Clamp01(1f - Mathf.Sqrt(hx * hx + hy * hy) / .22f);
                var value = Mathf.Lerp(.55f, .95f, rim) + highlight;
                var alpha = .16f + rim * .45f + highlight * .6f;
                pixels[y * 48 + x] = new Color(Mathf.Min(1f, value), Mathf.Min(1f, value + .02f), Mathf.Min(1f, value + .05f), Mathf.Clamp01(alpha));
            }
            dropTexture.SetPixels(pixels); dropTexture.Apply(false);
            mist = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var cloud = new Color[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                var dx = (x + .5f) / 64f * 2f - 1f; var dy = (y + .5f) / 64f * 2f - 1f;
                // Mist alpha stays at 0.35 up to radius 0.35, then rises quadratically to 1 by
                // radius 1.1, so the fog is densest toward the edges and corners.
                var t = Mathf.Clamp01((Mathf.Sqrt(dx * dx + dy * dy) - .35f) / .75f);
                cloud[y * 64 + x] = new Color(1f, 1f, 1f, .35f + .65f * (t * t));
            }
            mist.SetPixels(cloud); mist.Apply(false);
            BuildSaliva();
        }
        private static void BuildSaliva()
        {
            // All saliva globs share these two textures, built once; HideAndDontSave keeps them
            // across scene loads.
            if (salivaTexture && strandTexture) return;
            salivaTexture = new Texture2D(128, 128, TextureFormat.RGBA32, false)
            { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var cells = new Color[128 * 128];
            // Random phases are chosen once per build, so every glob on screen has the same wobbly
            // outline until the textures are rebuilt.
            var a = Random.value * 6.3f; var b = Random.value * 6.3f; var k = Random.value * 6.3f;
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                var dx = (x + .5f) / 128f * 2f - 1f; var dy = (y + .5f) / 128f * 2f - 1f;
                var angle = Mathf.Atan2(dy, dx); var radius = Mathf.Sqrt(dx * dx + dy * dy);
                // Three sine terms bend the outline radius from 0.8 to between 0.62 and 0.98
                // depending on the angle.
                var edge = .8f
                    + .09f * Mathf.Sin(angle * 3f + a)
                    + .06f * Mathf.Sin(angle * 5f + b)
                    + .03f * Mathf.Sin(angle * 11f + k);
                if (radius >= edge) { cells[y * 128 + x] = Color.clear; continue; }
                var t = radius / edge;
                var rim = Mathf.SmoothStep(.6f, .9f, t) * (1f - Mathf.SmoothStep(.9f, 1f, t));
                var noise = .5f + .5f * Mathf.Sin(dx * 11f + a) * Mathf.Sin(dy * 9f + b);
                var o = dx + .32f;
                var p = dy - .3f;
                var highlight = Mathf.Clamp01(1f - Mathf.Sqrt(o * o + p * p) / .2f);
                var u = dx - .25f;
                var v = dy + .35f;
                var spec = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v) / .1f);
                // Shine is the stronger of a soft highlight and a small specular spot; it
                // brightens the colour and sets a minimum alpha.
                var shine = Mathf.Max(highlight * highlight, spec);
                var value = Mathf.Lerp(.86f + .08f * noise, .5f, rim * .8f) + shine * .5f;
                // Alpha rises toward the rim and fades to zero over the outermost 4% of the
                // outline.
                var alpha = Mathf.Lerp(.72f + .1f * noise, .95f, rim)
                    * (1f - Mathf.SmoothStep(.96f, 1f, t));
                cells[y * 128 + x] = new Color(Mathf.Min(1f, value), Mathf.Min(1f, value * 1.01f),
                    Mathf.Min(1f, value * .97f), Mathf.Clamp01(Mathf.Max(alpha, shine)));
            }
            salivaTexture.SetPixels(cells); salivaTexture.Apply(false);
            strandTexture = new Texture2D(16, 64, TextureFormat.RGBA32, false)
            { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var strand = new Color[16 * 64];
            // The strand changes only across its width, so every row is the same and the texture
            // stretches cleanly to any drip length.
            for (int y = 0; y < 64; y++) for (int x = 0; x < 16; x++)
            {
                var dx = Mathf.Abs((x + .5f) / 16f * 2f - 1f);
                var rim = Mathf.SmoothStep(.5f, .9f, dx);
                var shine = Mathf.Clamp01(1f - Mathf.Abs(dx - .25f) / .15f);
                var value = Mathf.Lerp(.88f, .52f, rim) + shine * .25f;
                var alpha = Mathf.Lerp(.82f, .95f, rim) * (1f - Mathf.SmoothStep(.85f, 1f, dx));
                strand[y * 16 + x] = new Color(Mathf.Min(1f, value), Mathf.Min(1f, value * 1.01f),
                    Mathf.Min(1f, value * .97f), alpha);
            }
            strandTexture.SetPixels(strand); strandTexture.Apply(false);
        }
    }
}
