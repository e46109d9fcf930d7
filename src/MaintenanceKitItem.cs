/*
 * Creates a shop-bought maintenance kit item at runtime and drives its sound. Register uses
 * LethalLib through reflection to build a network prefab and gives it a fixed network id, physics,
 * an audio source and a model made of primitives. It then creates the Item data and registers the
 * kit in the shop. The static properties field is set only by Register, so Sounds and ApplyPrice
 * do nothing until Register has run. Each instance borrows grab, drop and pocket sounds from an
 * existing item when it starts, and Working loops a screwdriver clip while it is on.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Unity.Netcode;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
namespace UtilityDrone
{
    internal sealed class MaintenanceKitItem : GrabbableObject
    {
        /// <summary>
        /// Set by Register to the network prefab that Item.spawnPrefab points at.
        /// </summary>
        internal static GameObject Prefab;
        internal const string PrefabName = "fenvalio.utilitydrone.MaintenanceKit.v1";
        private static Item properties;
        /// <summary>
        /// Terminal that the last applied price was recorded against; a destroyed terminal reads as
        /// false, so ApplyPrice pushes the price again.
        /// </summary>
        private static Terminal pricedTerminal;
        /// <summary>
        /// Unscaled time before which ApplyPrice won't try another shop update.
        /// </summary>
        private static float nextPriceTry;
        /// <summary>
        /// -1 means no price has been applied yet, since ClampPrice never returns less than
        /// MinPrice (10).
        /// </summary>
        private static int appliedPrice = -1;
        /// <summary>
        /// The Unity bool conversion also rejects destroyed objects before the type test.
        /// </summary>
        internal static bool IsKit(GrabbableObject item) => item && item is MaintenanceKitItem;
        public override void Start()
        { base.Start(); Sounds(); }
        /// <summary>
        /// Checking isPlaying means a call every frame with the same flag neither restarts the clip
        /// nor calls Stop again.
        /// </summary>
        internal void Working(bool on)
        {
            var audio = GetComponent<AudioSource>();
            if (!audio) return;
            if (on && !audio.isPlaying) { audio.clip = DroneAudio.Screwdriver(); audio.loop = true; audio.volume = .8f; audio.Play(); }
            else if (!on && audio.isPlaying) audio.Stop();
        }
        private static void Sounds()
        {
            // Skips when Register hasn't run or the sounds were already borrowed.
            if (properties == null || properties.grabSFX) return;
            var all = StartOfRound.Instance && StartOfRound.Instance.allItemsList ?
                      StartOfRound.Instance.allItemsList.itemsList : null;
            // Prefers the Walkie-talkie's sounds, and otherwise takes the first non-scrap,
            // one-handed item that has both grab and drop sounds.
            var donor = all?.FirstOrDefault(i =>
                i && i.itemName == "Walkie-talkie" && i.grabSFX) ??
                all?.FirstOrDefault(i => i && !i.isScrap && !i.twoHanded &&
                    i.grabSFX && i.dropSFX);
            // If no donor is found the kit stays silent, and the next Start tries again.
            if (donor == null) return;
            properties.grabSFX = donor.grabSFX;
            properties.dropSFX = donor.dropSFX;
            properties.pocketSFX = donor.pocketSFX;
        }
        internal static void ApplyPrice(int price)
        {
            if (properties == null) return;
            // For example 5 becomes 10 and 2000 becomes 1000.
            price = MaintenanceRules.ClampPrice(price);
            // The item's worth is updated on every call, even when the shop update below is
            // skipped or throttled.
            properties.creditsWorth = price;
            // Returns early only when this exact price was already pushed and that terminal still
            // exists.
            if (appliedPrice == price && pricedTerminal) return;
            if (Time.unscaledTime < nextPriceTry) return;
            // Throttles to one shop-update attempt per second of unscaled time, so calling this
            // every frame stays cheap while no terminal exists.
            nextPriceTry = Time.unscaledTime + 1f;
            var terminal = Object.FindObjectOfType<Terminal>();
            // With no terminal in the scene nothing is recorded, so a later call retries.
            if (!terminal) return;
            try
            {
                // Calls LethalLib's UpdateShopItemPrice(Item, int) by reflection; a missing
                // plugin, type or method throws and lands in the catch.
                var items = Chainloader.PluginInfos["evaisa.lethallib"].Instance.GetType()
                    .Assembly.GetType("LethalLib.Modules.Items");
                items.GetMethod("UpdateShopItemPrice",
                        new[] { typeof(Item), typeof(int) }).Invoke(null, new object[] { properties, price });
                appliedPrice = price; pricedTerminal = terminal;
            }
            catch (Exception ex)
            { appliedPrice = price; pricedTerminal = terminal;
              Plugin.Instance.Report("Maintenance kit price update failed", ex); }
        }
        internal static void Register()
        {
            // Needs LethalLib to be loaded; the PluginInfos indexer throws if its key is absent.
            var lethalLib = Chainloader.PluginInfos["evaisa.lethallib"].Instance
                .GetType().Assembly;
            var createNetworkPrefab = lethalLib.GetType("LethalLib.Modules.NetworkPrefabs")
                .GetMethod("CreateNetworkPrefab", new[]{typeof(string)});
            var prefab = Prefab = (GameObject)createNetworkPrefab.Invoke(null, new object[]{PrefabName});
            // A 32-bit FNV-1a hash of the prefab name's characters with uint wraparound, so every
            // machine derives the same GlobalObjectIdHash from the constant name.
            uint hash = 2166136261;
            foreach (var character in PrefabName) hash = (hash ^ character) * 16777619;
            // The hash field is written by reflection on the prefab's NetworkObject.
            typeof(NetworkObject).GetField("GlobalObjectIdHash",
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic)
                .SetValue(prefab.GetComponent<NetworkObject>(), hash);
            prefab.tag = "PhysicsProp"; prefab.layer = LayerMask.NameToLayer("Props");
            // This body is handed to the item as propBody below.
            var body = prefab.AddComponent<Rigidbody>(); body.isKinematic = true;
            body.useGravity = false;
            var collider = prefab.AddComponent<BoxCollider>();
            // The collider center of 0.02 with height 0.21 spans y from -0.085 to 0.125, covering
            // the box bottom (-0.02 - 0.065) up to the handle grip's center.
            collider.size = new Vector3(MaintenanceRules.Width, .21f, MaintenanceRules.Depth);
            collider.center = new Vector3(0, .02f, 0);
            prefab.AddComponent<AudioSource>().playOnAwake = false;
            // The model sits on a child object that shares the prefab's layer.
            var visual = new GameObject("Maintenance kit model"){ layer = prefab.layer };
            visual.transform.SetParent(prefab.transform, false);
            var renderer = Model(visual.transform);
            var icon = PilotTabletItem.Icon(visual.transform);

            // Assigning properties here is what lets Sounds and ApplyPrice act.
            var item = properties = ScriptableObject.CreateInstance<Item>();
            item.name = "UtilityDroneMaintenanceKit"; item.itemName = MaintenanceRules.ItemName;
            item.itemId = MaintenanceRules.ItemId; item.spawnPrefab = prefab;
            item.creditsWorth = MaintenanceRules.Price;
            item.weight = MaintenanceRules.Weight;
            item.isScrap = false; item.canBeGrabbedBeforeGameStart = true;
            item.disallowUtilitySlot = true; item.twoHanded = item.twoHandedAnimation = false;
            item.requiresBattery = false; item.saveItemVariable = false;
            item.syncUseFunction = item.syncGrabFunction = item.syncDiscardFunction = false;
            item.holdButtonUse = false; item.automaticallySetUsingPower = false;
            // Empty animation names for throw, pocket, use and grab.
            item.throwAnim = item.pocketAnim = item.useAnim = item.grabAnim = "";
            item.highestSalePercentage = 80;
            item.toolTips = new[] { MaintenanceRules.UseTip };
            item.spawnPositionTypes = new(); item.meshVariants = Array.Empty<Mesh>();
            item.materialVariants = Array.Empty<Material>();
            item.clinkAudios = Array.Empty<AudioClip>();
            item.positionOffset = new Vector3(MaintenanceRules.HoldX, MaintenanceRules.HoldY, MaintenanceRules.HoldZ);
            item.rotationOffset = new Vector3(MaintenanceRules.HoldPitch, MaintenanceRules.HoldYaw, MaintenanceRules.HoldRoll);
            item.restingRotation = Vector3.zero;
            item.verticalOffset = .085f; item.allowDroppingAheadOfPlayer = true;
            item.itemIcon = icon;

            // Links the component to the new Item, renderer, body and collider built above.
            var tool = prefab.AddComponent<MaintenanceKitItem>();
            tool.itemProperties = item; tool.grabbable = true;
            tool.mainObjectRenderer = renderer; tool.propBody = body;
            tool.propColliders = new Collider[] { collider };
            tool.originalScale = Vector3.one; tool.useCooldown = .5f;
            // Registers with the Price value at the time of this call; later changes go through
            // ApplyPrice.
            lethalLib.GetType("LethalLib.Modules.Items").GetMethod("RegisterShopItem",
                    new[]{typeof(Item),typeof(int)})
                .Invoke(null, new object[]{item, MaintenanceRules.Price});
        }
        /// <summary>
        /// Builds the kit from primitive parts under t and returns the main box's renderer, which
        /// Register uses as mainObjectRenderer.
        /// </summary>
        private static MeshRenderer Model(Transform t)
        {
            // Throws when the HDRP/Lit shader is missing, which aborts Register before the Item is
            // created.
            var lit = Shader.Find("HDRP/Lit") ?? throw new InvalidOperationException("Missing HDRP/Lit shader.");
            // Sets smoothness and metallic only if the shader exposes those properties.
            Material Flat(Color color, float smooth = .4f, float metal = 0)
            {
                var material = new Material(lit); material.SetColor("_BaseColor", color);
                if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smooth);
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metal);
                return material;
            }
            var orange = Flat(new Color(MaintenanceRules.Red,MaintenanceRules.Green,MaintenanceRules.Blue), .45f, .3f);
            var charcoal = Flat(new Color(.16f,.17f,.18f), .45f, .5f);
            var black = Flat(new Color(.03f,.03f,.035f), .25f);
            var metal = Flat(new Color(.62f,.64f,.66f), .65f, .85f);
            var steel = Flat(new Color(.8f,.82f,.84f), .7f, .9f);
            var grip = Flat(new Color(.95f,.78f,.1f), .4f);
            var box = DroneHealBeam.Part(PrimitiveType.Cube, t, "Kit box",
                new Vector3(0,-.02f,0), new Vector3(MaintenanceRules.Width,.13f,MaintenanceRules.Depth), orange);
            DroneHealBeam.Part(PrimitiveType.Cube, t, "Kit lid", new Vector3(0,.065f,0),
                new Vector3(.328f,MaintenanceRules.LidHeight,.158f), charcoal);
            DroneHealBeam.Part(PrimitiveType.Cube, t, "Kit base", new Vector3(0,-.079f,0),
                new Vector3(.326f,.012f,.156f), charcoal);
            var latchY = .045f;
            // end takes -1 and 1: each end gets two latches at x = ±0.32 × 0.33 ≈ ±0.106 and z =
            // ±0.08, an end guard at x ±0.162 and a handle post at x ±0.07.
            for (int end = -1; end <= 1; end += 2)
            {
                for (int side = -1; side <= 1; side += 2)
                    DroneHealBeam.Part(PrimitiveType.Cube, t, "Kit latch",
                        new Vector3(end * MaintenanceRules.Width * .33f, latchY, side * .076f + side * .004f),
                        new Vector3(.034f,.045f,.01f), metal);
                DroneHealBeam.Part(PrimitiveType.Cube, t, "Kit end guard",
                    new Vector3(end * .162f,-.02f,0), new Vector3(.006f,.104f,.09f), metal);
                DroneHealBeam.Part(PrimitiveType.Cube, t, "Kit handle post",
                    new Vector3(end * MaintenanceRules.HandleWidth * .5f,.105f,0), new Vector3(MaintenanceRules.HandleThick,MaintenanceRules.HandleHeight,MaintenanceRules.HandleThick), metal);
            }
            DroneHealBeam.Part(PrimitiveType.Cube, t, "Kit handle grip",
                new Vector3(0,.125f,0), new Vector3(.158f,.0234f,.027f), black);
            var toolY = -.02f;
            // Each long side (z = ±0.078) gets a wrench tilted +35° and a screwdriver tilted -35°,
            // crossing each other.
            for (int side = -1; side <= 1; side += 2)
            {
                var z = side * .078f;
                var wrench = new GameObject("Kit wrench") { layer = t.gameObject.layer };
                wrench.transform.SetParent(t, false);
                wrench.transform.localPosition = new Vector3(0, toolY, z);
                wrench.transform.localRotation = Quaternion.Euler(0,0,35);
                var w = wrench.transform;
                DroneHealBeam.Part(PrimitiveType.Cube, w, "Wrench shaft",
                    Vector3.zero, new Vector3(.12f,.014f,.004f), steel);
                DroneHealBeam.Part(PrimitiveType.Cube, w, "Wrench head",
                    new Vector3(.066f,0,0), new Vector3(.018f,.036f,.004f), steel);
                DroneHealBeam.Part(PrimitiveType.Cube, w, "Wrench jaw gap",
                    new Vector3(.072f,0,side * .0005f), new Vector3(.012f,.012f,.0045f), orange);
                DroneHealBeam.Part(PrimitiveType.Cylinder, w, "Wrench ring",
                    new Vector3(-.064f,0,0), new Vector3(.026f,.002f,.026f), steel).transform.localRotation = Quaternion.Euler(90,0,0);
                var driver = new GameObject("Kit screwdriver") { layer = t.gameObject.layer };
                driver.transform.SetParent(t, false);
                // The screwdriver sits 0.001 further out than the wrench on the same side.
                driver.transform.localPosition = new Vector3(0, toolY, z + side * .001f);
                driver.transform.localRotation = Quaternion.Euler(0,0,-35);
                var d = driver.transform;
                DroneHealBeam.Part(PrimitiveType.Cube, d, "Screwdriver handle",
                    new Vector3(-.045f,0,0), new Vector3(.05f,.02f,.005f), grip);
                DroneHealBeam.Part(PrimitiveType.Cube, d, "Screwdriver band",
                    new Vector3(-.022f,0,0), new Vector3(.006f,.021f,.0055f), black);
                DroneHealBeam.Part(PrimitiveType.Cube, d, "Screwdriver shaft",
                    new Vector3(.025f,0,0), new Vector3(.09f,.006f,.004f), steel);
            }
            // Turns on shadow casting for every renderer under t, including the tool parts.
            foreach (var renderer in t.GetComponentsInChildren<Renderer>())
                renderer.shadowCastingMode = ShadowCastingMode.On;
            return box.GetComponent<MeshRenderer>();
        }
    }
}
