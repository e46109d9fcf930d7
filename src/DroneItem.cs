/*
 * Builds the drone's network prefab at load time and registers it as a store item through
 * LethalLib, which is reached only by reflection on its loaded assembly. Register creates the
 * prefab and pins its network id hash. It then adds physics, audio, lights and a beam renderer
 * wired into the DroneMarker, fills an Item template, loads its icon from an embedded resource,
 * and registers it last. InitializeBattery runs later on a spawned item and gives it a starting
 * charge once per marker. Price changes are forwarded to DroneStation.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
namespace UtilityDrone
{
    internal static class DroneItem
    {
        /// <summary>
        /// The prefab created by Register; it stays null until Register has run.
        /// </summary>
        internal static GameObject Prefab;
        internal static void ApplyPrice(int price, bool force = false) => DroneStation.ApplyPrice(price);
        internal static void Register()
        {
            // The dictionary indexer throws if the library's plugin entry is not loaded.
            var loaded = Chainloader.PluginInfos["evaisa.lethallib"].Instance;
            var lib = loaded.GetType().Assembly;
            const string droneNetworkName = "fenvalio.utilitydrone.Drone.v1";
            // Calls LethalLib's CreateNetworkPrefab(string) through reflection; the result is both
            // the working object and the stored Prefab.
            GameObject network = Prefab = (GameObject)lib.GetType(
                "LethalLib.Modules.NetworkPrefabs").GetMethod("CreateNetworkPrefab",
                new[] { typeof(string) }).Invoke(null, new object[] { droneNetworkName });
            // 32-bit FNV-1a hash of the fixed name, with uint multiplication wrapping in the
            // default unchecked context. It replaces GlobalObjectIdHash so every peer computes the
            // same id for this prefab, which Netcode uses to match network objects.
            uint hash = 2166136261;
            foreach (char character in droneNetworkName) hash = (hash ^ character) * 16777619;
            typeof(NetworkObject).GetField("GlobalObjectIdHash",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(
                network.GetComponent<NetworkObject>(), hash);
            network.tag = "PhysicsProp";
            network.layer = LayerMask.NameToLayer("Props");
            // A kinematic body without gravity is moved only by code, never by the physics
            // simulation.
            Rigidbody body = network.AddComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false;
            BoxCollider collider = network.AddComponent<BoxCollider>();
            collider.size = new(0.55f, 0.24f, 0.55f);
            AudioSource motor = network.AddComponent<AudioSource>();
            motor.playOnAwake = false;
            DroneMarker marker = network.AddComponent<DroneMarker>();
            // The lit shader is preferred and the unlit one is the fallback. The local helpers
            // below capture it, and the null check runs before either helper is first called.
            Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("HDRP/Unlit");
            // Sets the colour under both property names so the material is tinted under either
            // shader.
            Material Mat(Color color)
            {
                Material material = new(shader);
                material.SetColor("_BaseColor", color);
                if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", color);
                return material;
            }
            // Adds a 3D source with the same falloff as the motor and warning sounds: full volume
            // within 1.5 m, a linear fade to 25 m, and no Doppler.
            AudioSource ReviveSource(AudioClip clip, bool loop)
            {
                AudioSource source = network.AddComponent<AudioSource>();
                source.playOnAwake = false; source.clip = clip;
                source.loop = loop; source.spatialBlend = 1;
                source.dopplerLevel = 0; source.minDistance = 1.5f;
                source.maxDistance = 25; source.rolloffMode = AudioRolloffMode.Linear;
                source.volume = 0.85f;
                return source;
            }
            if (!shader) throw new InvalidOperationException("Remote model shader unavailable.");
            Material green = Mat(new(0.15f, 0.6f, 0.85f));
            // DroneModel.Build receives the marker and shader; its returned renderer becomes the
            // prop's main renderer.
            MeshRenderer model = DroneModel.Build(network, marker, shader);
            marker.Motor = motor; marker.Motor.clip = DroneAudio.Load(); marker.Motor.loop = true;
            marker.Motor.spatialBlend = 1; marker.Motor.dopplerLevel = 0;
            marker.Motor.minDistance = 1.5f; marker.Motor.maxDistance = 25;
            marker.Motor.rolloffMode = AudioRolloffMode.Linear; marker.Motor.volume = 0.6f;
            marker.Warning = network.AddComponent<AudioSource>(); marker.Warning.playOnAwake = false;
            marker.Warning.clip = DroneAudio.Warning(); marker.Warning.loop = false;
            marker.Warning.spatialBlend = 1; marker.Warning.dopplerLevel = 0; marker.Warning.minDistance = 1.5f;
            marker.Warning.maxDistance = 25; marker.Warning.rolloffMode = AudioRolloffMode.Linear; marker.Warning.volume = 0.85f;
            marker.Chargeup = ReviveSource(DroneAudio.Chargeup(), true);
            marker.Defib = ReviveSource(DroneAudio.Defib(), false);

            // Lights and the beam are child objects so they move with the drone. Passing false to
            // SetParent keeps the local values as set, and all three start disabled.
            GameObject headlight = new GameObject("Drone headlight");
            headlight.transform.SetParent(network.transform, false);
            headlight.transform.localPosition = marker.HeadlightPosition;
            marker.Lamp = headlight.AddComponent<Light>();
            marker.Lamp.type = LightType.Spot; marker.Lamp.range = 22.5f; marker.Lamp.spotAngle = 65f;
            marker.Lamp.intensity = 2.8125f; marker.Lamp.shadows = LightShadows.None;
            marker.Lamp.enabled = false;
            GameObject beaconLight = new GameObject("Top green beacon light");
            beaconLight.transform.SetParent(network.transform, false);
            beaconLight.transform.localPosition = marker.BeaconPosition;
            marker.Beacon = beaconLight.AddComponent<Light>();
            marker.Beacon.type = LightType.Point;
            marker.Beacon.color = new(0.05f, 1f, 0.12f); marker.Beacon.range = 1.75f; marker.Beacon.intensity = 1.5f;
            marker.Beacon.shadows = LightShadows.None;
            marker.Beacon.enabled = false;
            GameObject beam = new GameObject("Drone stun beam"); beam.transform.SetParent
                (network.transform, false); marker.Beam = beam.AddComponent<LineRenderer>(); marker.Beam.useWorldSpace = true;
            marker.Beam.positionCount = 2; marker.Beam.startWidth = 0.015f;
            marker.Beam.endWidth = 0.035f; Shader unlit = Shader.Find("HDRP/Unlit");
            // Falls back to the green material when no unlit shader exists. Color.cyan * 2 gives
            // colour values above 1 for a brighter beam.
            Material beamMaterial = unlit !=
                null ? new(unlit) : green;
            if (beamMaterial.HasProperty("_UnlitColor")) beamMaterial.SetColor("_UnlitColor",
                Color.cyan * 2f);
            marker.Beam.sharedMaterial = beamMaterial; marker.Beam.startColor = marker.Beam.endColor = Color.cyan; marker.Beam.enabled = false;
            Item template = ScriptableObject.CreateInstance<Item>(); template.name = "CruiserRecallDroneItem";
            template.itemName = "Utility drone";
            // The price comes from the plugin's configured value at the time of registration.
            template.itemId = 847294; template.spawnPrefab = network; template.creditsWorth =
                Plugin.Instance.StorePrice;
            template.weight = 1.08f; template.isScrap = false; template.canBeGrabbedBeforeGameStart = true;
            template.disallowUtilitySlot = true; template.twoHanded = template.twoHandedAnimation = false;
            template.requiresBattery = false; template.batteryUsage = 600f;
            template.saveItemVariable = true;
            template.syncGrabFunction = template.syncDiscardFunction = true;
            template.highestSalePercentage = 0;
            template.throwAnim = template.grabAnim = template.pocketAnim = template.useAnim = "";
            template.toolTips = new[] { "Open cargo: [E]" }; template.spawnPositionTypes = new();
            template.meshVariants = Array.Empty<Mesh>(); template.materialVariants = Array.Empty<Material>();
            template.clinkAudios = Array.Empty<AudioClip>();
            template.positionOffset = new(0.02f, 0, 0.01f); template.rotationOffset = new(0, 0, -15);
            template.restingRotation = Vector3.zero; template.verticalOffset = 0.06f;
            template.allowDroppingAheadOfPlayer = true;
            // Stream.Read may return fewer bytes than requested, so reading loops until the buffer
            // is full. A zero return before then means the resource is shorter than its length,
            // and registration aborts.
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("UtilityDrone.icon.png"))
            {
                byte[] bytes = new byte[stream.Length];
                for (int offset = 0; offset < bytes.Length; )
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0) throw new InvalidOperationException("Incomplete remote icon.");
                    offset += read;
                }
                // The 2x2 size is only a starting size; LoadImage resizes the texture to the
                // decoded image.
                Texture2D icon = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(icon, bytes)) throw new InvalidOperationException("Invalid remote icon.");
                // The sprite uses 256 pixels per world unit.
                template.itemIcon = Sprite.Create(icon, new(0, 0, icon.width, icon.height), new(0.5f, 0.5f), 256);
            }
            // Added after the template is complete, so itemProperties points at the finished item.
            // Neither players nor enemies can grab it.
            PhysicsProp component = network.AddComponent<PhysicsProp>();
            component.itemProperties = template; component.insertedBattery = new(false, 1);
            component.grabbable = component.grabbableToEnemies = false;
            component.mainObjectRenderer = model;
            component.customGrabTooltip = "Open cargo : [E]"; component.propBody = body;
            component.propColliders = new Collider[] { collider }; component.originalScale = Vector3.one;
            component.useCooldown = 0.1f;
            // Registration comes last, so LethalLib receives a fully configured prefab and
            // template.
            lib.GetType("LethalLib.Modules.Items").GetMethod("RegisterItem",
                new[] { typeof(Item) }).Invoke(null, new object[] { template });
        }
        /// <summary>
        /// Gives a spawned drone its starting charge from Rules.SpawnCharge applied to the marker's
        /// StoredCharge. BatteryInitialized makes this run at most once per marker, and objects
        /// without a DroneMarker are left unchanged.
        /// </summary>
        internal static void InitializeBattery(GrabbableObject item)
        {
            DroneMarker marker = item.GetComponent<DroneMarker>();
            if (marker && !marker.BatteryInitialized)
            {
                float charge = Rules.SpawnCharge(marker.StoredCharge);
                // The first argument is true when the charge is zero or below.
                item.insertedBattery = new(charge <= 0f, charge);
                marker.BatteryInitialized = true;
            }
        }
    }
}
