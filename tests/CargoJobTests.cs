/*
 * Drives the host player through the cargo, hatch, charger and kit jobs with simulated key
 * presses, mouse clicks and frame steps, then checks the shared Plugin state (the one drone in
 * P.Fleet, the hatch list, the storage screen) and the text drawn on screen. Each test starts from
 * whatever the test before it left, so each one ends by disposing of its item and putting the
 * pilot tablet back in hand. Spawn and Deliver place items beside the drone on rotating spots.
 * Grab shuts any open screen before picking up, and OpenCargo checks the prompt before pressing E.
 * Dock and Fly wait a bounded number of frames for docking and for a full charge instead of
 * assuming either.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace UtilityDrone.Tests;

// The drone's cargo screen, the station's storage hatch, the battery charger and the
// Maintenance Kit, each used the way a crewmate on the ship uses them.
public class CargoJobTests
{
    /// <summary>
    /// Yields null when the host has no station, so the first helper that reads P throws and the
    /// test stops there.
    /// </summary>
    static Plugin P => Host.Station ? Plugin.Instance : null;
    /// <summary>
    /// Single throws unless the fleet holds exactly one drone, which every test here assumes.
    /// </summary>
    static DroneState Drone => P.Fleet.Values.Single();
    static GrabbableObject DroneItem => P.Item(Drone.Id);
    /// <summary>
    /// Joins every piece of text the immediate-mode GUI drew, one per line, so a Contains check can
    /// find a message anywhere in it.
    /// </summary>
    static string Shown => string.Join("\n", GUI.Drawn.Select(d => d.text));
    /// <summary>
    /// GameObject.Find only sees active objects, so reading this while the cargo screen is shut
    /// throws instead of returning empty text.
    /// </summary>
    static string Screen => string.Join("\n", GameObject.Find("Drone cargo native bag UI").GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text));
    static Transform Slots => GameObject.Find("Four drone cargo slots").transform;

    [Fact]
    public void TheCargoScreenStoresTheHeldItemAndGivesItBackByClickOrDrag()
    {
        // The exception count is taken first so the last assertion catches any error raised during
        // the clicks, the drag or the escape.
        var errors = Engine.Exceptions.Count;
        var scrap = Grab(Spawn("Cargo scrap", 1.1f));
        OpenCargo();
        Assert.Contains($"CARGO 0/{Rules.CargoSlots} | 0/{Rules.CargoWeightLimit:0} lb", Screen);
        // Counts only active children whose names start with Slot, so the screen must show exactly
        // the configured number of slots.
        Assert.Equal(Rules.CargoSlots, Slots.Cast<Transform>().Count(s => s.name.StartsWith("Slot") && s.gameObject.activeSelf));

        // Clicking a slot while holding an item moves the item into the drone's cargo and empties
        // the hand.
        ClickAt(Slot(0));
        Assert.Equal(new[] { scrap.NetworkObjectId }, Drone.Cargo);
        Assert.Contains($"CARGO 1/{Rules.CargoSlots} | 11/{Rules.CargoWeightLimit:0} lb", Screen);
        Assert.False(Host.Player.currentlyHeldObjectServer);
        Assert.True(Drone.CargoOpen);
        // The left cargo door must have swung to about 90 degrees, within one degree.
        Assert.Equal(90f, P.Marker(Drone.Id).LeftCargoDoor.localEulerAngles.y, 1f);

        // With empty hands, clicking the filled slot gives the item back.
        ClickAt(Slot(0));
        Assert.Empty(Drone.Cargo);
        Assert.Equal(scrap, Host.Player.currentlyHeldObjectServer);

        // The item is stored again and then dragged off its slot: press on the slot, move to a
        // point away from the slots, release. Dropping it outside the grid also returns it to the
        // hand.
        ClickAt(Slot(0));
        Mouse.current.SetPosition(Slot(0)); Mouse.current.leftButton.Press(); Engine.Frames(2);
        Mouse.current.SetPosition(new Vector2(100f, 100f)); Engine.Frames(2);
        Mouse.current.leftButton.Release(); Engine.Frames(40);
        Assert.Empty(Drone.Cargo);
        Assert.Equal(scrap, Host.Player.currentlyHeldObjectServer);

        // Escape both shuts the storage screen and closes the cargo doors.
        Host.Press(Key.Escape); Engine.Frames(40);
        Assert.False(P.Storage.Active);
        Assert.False(Drone.CargoOpen);
        Throw(scrap);
        Assert.Equal(errors, Engine.Exceptions.Count);
    }

    [Fact]
    public void TheCargoRefusesABodyAndAnItemOverTheWeightLimit()
    {
        // The weight is worked out from the limit so the item lands over it by a margin. The click
        // is then refused and the item stays in hand.
        var heavy = Grab(Spawn("Cargo anvil", 1f + (Rules.CargoWeightLimit + 5f) / 105f));
        OpenCargo();
        ClickAt(Slot(0));
        Assert.Empty(Drone.Cargo);
        Assert.Equal(heavy, Host.Player.currentlyHeldObjectServer);
        Assert.Contains($"Cargo limit: {Rules.CargoWeightLimit:0} lb.", Shown);
        Host.Press(Key.Escape);
        Throw(heavy);

        // The body is built as a RagdollGrabbableObject with the same weight as the scrap the
        // first test stored. It is still refused, with the storage message instead of the weight
        // message.
        var body = Grab(Spawn("Cargo body", 1.1f, kind: typeof(RagdollGrabbableObject)));
        OpenCargo();
        ClickAt(Slot(0));
        Assert.Empty(Drone.Cargo);
        Assert.Contains($"Storage holds {Rules.CargoSlots} items. Bodies", Shown);
        Host.Press(Key.Escape);
        Throw(body);
    }

    [Fact]
    public void DockingBanksTheCargoInTheHatchAndHoldingEOnItDropsItInTheShip()
    {
        // Docks first so the later Fly launches from the dock. The item stored in flight is banked
        // when the drone docks again.
        Dock();
        var scrap = Grab(Spawn("Hatch scrap", 1.1f));
        OpenCargo(); ClickAt(Slot(0)); Host.Press(Key.Escape);
        // Fly waits for a full charge before launching. Docking again empties the cargo into the
        // station's hatch list.
        Fly(); Dock();
        Assert.Empty(Drone.Cargo);
        Assert.Equal(new[] { scrap.NetworkObjectId }, P.HatchItems);

        var hatch = Host.Station.HatchTrigger;
        var shut = Host.Station.Hatch.localRotation;
        // Stands 1.2 m in front of the hatch trigger, looking at its centre, so the prompt shows
        // the hatch's item count.
        Face(hatch, Vector3.forward);
        Assert.Equal("Empty storage hatch (1 item) : [E]", Host.Player.cursorTip.text);
        // Holding E for 40 frames empties the hatch and swings the hatch more than 45 degrees from
        // its shut rotation.
        Host.Press(Key.E, 40); Engine.Frames(10);
        Assert.Empty(P.HatchItems);
        Assert.True(Quaternion.Angle(shut, Host.Station.Hatch.localRotation) > 45f);
        // A further 60 frames let the item fall into the ship room: inside its bounds and no
        // longer held.
        Engine.Frames(60);
        Assert.True(scrap.isInShipRoom && !scrap.isHeld);
        Assert.True(StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(scrap.transform.position));
        // Once the hatch is empty it can no longer be interacted with.
        Assert.False(hatch.interactable);
        // Destroyed directly because it lies on the floor and not in a hand.
        UnityEngine.Object.Destroy(scrap.gameObject);
    }

    [Fact]
    public void HoldingEUnderTheDroneWithTheChargerFittedRechargesTheHeldBattery()
    {
        // Fits the charger mode, so E under the drone offers charging instead of the cargo.
        Host.Fit(ChargerRules.Mode);
        var flashlight = Grab(Spawn("Charger flashlight", 1.05f, battery: true));
        flashlight.insertedBattery = new Battery(false, 0.3f);
        var charge = Drone.Charge;
        StandUnderDrone();
        Assert.Equal(ChargerRules.Prompt, Host.Player.cursorTip.text);
        Host.Press(Key.E, 45); Engine.Frames(5);
        Assert.Equal(1f, flashlight.insertedBattery.charge);
        // The drone pays for the recharge. Its own charge must land within 0.05 above what
        // ChargerRules.Charge gives for the charge it had before.
        Assert.InRange(Drone.Charge, ChargerRules.Charge(charge), ChargerRules.Charge(charge) + 0.05f);
        Assert.Contains("Equipment recharged.", Shown);
        Assert.False(P.Storage.Active);

        // A second hold with the battery already full only reports that it is full. It takes
        // nothing from the drone, whose charge may even have risen in the meantime.
        charge = Drone.Charge;
        Host.Press(Key.E, 45); Engine.Frames(5);
        Assert.Contains(ChargerRules.FullyCharged, Shown);
        Assert.True(Drone.Charge >= charge);
        Throw(flashlight);
    }

    [Fact]
    public void WithoutTheChargerHoldingEUnderTheDroneOpensTheCargoInstead()
    {
        // Fit with no arguments leaves the charger off, so the same hold on E falls through to
        // opening the cargo screen.
        Host.Fit();
        var flashlight = Grab(Spawn("Charger-less flashlight", 1.05f, battery: true));
        flashlight.insertedBattery = new Battery(false, 0.3f);
        StandUnderDrone();
        Assert.NotEqual(ChargerRules.Prompt, Host.Player.cursorTip.text);
        Host.Press(Key.E, 45);
        // The battery keeps its 0.3 charge.
        Assert.Equal(0.3f, flashlight.insertedBattery.charge);
        Assert.True(P.Storage.Active);
        Host.Press(Key.Escape);
        Throw(flashlight);
    }

    [Fact]
    public void AKitBoughtAtItsConfiguredPriceAndHeldFiveSecondsAtTheDroneFillsItAndIsUsedUp()
    {
        // The price is read from the plugin config under Drone/MaintenanceKitPrice. The terminal
        // picks up the change only after some frames, hence the wait of up to 600 frames for
        // creditsWorth to reach 120.
        var price = P.Config[new ConfigDefinition("Drone", "MaintenanceKitPrice")];
        price.BoxedValue = 120;
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        var kitItem = terminal.buyableItemsList.Single(i => i.itemName == MaintenanceRules.ItemName);
        for (int i = 0; i < 600 && kitItem.creditsWorth != 120; i++) Engine.Frame();
        terminal.groupCredits = 1000;
        // Types the buy command and submits it. With 1000 credits and a price of 120, 880 credits
        // are left.
        terminal.screenText.text = "buy maintenance kit"; terminal.textAdded = terminal.screenText.text.Length;
        terminal.OnSubmit();
        // Restored straight after the purchase so the changed price does not reach other tests.
        price.BoxedValue = MaintenanceRules.DefaultPrice;
        Assert.Equal(880, terminal.groupCredits);
        var kit = Deliver(terminal);

        // Launches, lets the drone settle for 120 frames, then flies forward for 40 frames. The
        // loop below waits up to 1200 frames for the charge to fall under 0.99, so the kit has
        // something to fill.
        Fly(); Engine.Frames(120); Host.Press(Key.W, 40);
        Host.Press(Key.Escape);
        for (int i = 0; i < 1200 && Drone.Charge >= 0.99f; i++) Engine.Frame();
        Grab(kit);
        Host.LookAt(DroneItem);
        Assert.Equal(MaintenanceRules.Prompt, Host.Player.cursorTip.text);
        // A 150-frame hold is too short and the kit is still there. The 310-frame hold that
        // follows passes five seconds at 60 frames a second, so the kit fills charge and health
        // and is used up.
        Host.Press(Key.E, 150);
        Assert.True(kit);
        Host.Press(Key.E, 310); Engine.Frames(2);
        Assert.True(Drone.Charge > 0.995f && Drone.Health == 100f);
        Assert.False(kit);
        Assert.False(Host.Player.currentlyHeldObjectServer);
        Assert.Contains(MaintenanceRules.Done, Shown);
        // No item is left to dispose of, so only the tablet is taken back in hand.
        TabletInHand();
    }

    [Fact]
    public void TheKitIsKeptWhenTheDroneNeedsNoMaintenance()
    {
        Dock();
        // Waits up to 3600 frames for the docked drone to recharge and mend until
        // MaintenanceRules.Needed reports nothing to do.
        for (int i = 0; i < 3600 && MaintenanceRules.Needed(Drone.Charge, Drone.Health, HealthRules.Enabled); i++) Engine.Frame();
        // The kit is spawned straight from its prefab, without going through the terminal.
        var kit = Grab(Deliver(MaintenanceKitItem.Prefab));
        Host.LookAt(DroneItem);
        Host.Press(Key.E, 310);
        Assert.Contains(MaintenanceRules.NotNeeded, Shown);
        // Even after a full five-second hold, the kit stays in hand.
        Assert.Equal(kit, Host.Player.currentlyHeldObjectServer);
        Throw(kit);
    }

    /// <summary>
    /// Counts every spawned or delivered item, and Beside uses this count to choose each item's
    /// spot.
    /// </summary>
    static int spawned;

    // A plain piece of scrap or battery equipment of the given weight, lying within reach beside the
    // drone, on one of five spots taken in turn.
    static GrabbableObject Spawn(string name, float weight, bool battery = false, Type kind = null)
    {
        // The item is put on the Props layer and given a 0.3 m box collider so the player's look
        // can find it.
        var thing = new GameObject(name) { layer = LayerMask.NameToLayer("Props") };
        thing.transform.position = Beside();
        thing.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        thing.AddComponent<NetworkObject>();
        // kind lets a test pick another GrabbableObject type, such as the ragdoll body. Without it
        // the item is a PhysicsProp.
        var item = (GrabbableObject)thing.AddComponent(kind ?? typeof(PhysicsProp));
        // Each item gets its own fresh Item asset, so its name, weight and battery need are set
        // for that item alone.
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.itemName = name; item.itemProperties.weight = weight; item.itemProperties.requiresBattery = battery;
        // Spawned on the network only after its components and properties exist, then given one
        // frame.
        thing.GetComponent<NetworkObject>().Spawn();
        Engine.Frames(1);
        return item;
    }

    /// <summary>
    /// Each call moves the spot further along the drone's right. For example, when spawned is 7, 7
    /// % 5 is 2, which gives 1 + 0.8 = 1.8 m. The spots run from 1.0 to 2.6 m and repeat after
    /// five.
    /// </summary>
    static Vector3 Beside() => DroneItem.transform.position + Vector3.right * (1f + 0.4f * (spawned++ % 5));

    // The dropship brings the terminal's last order to the ship.
    static GrabbableObject Deliver(Terminal terminal) => Deliver(terminal.buyableItemsList[terminal.orderedItemsFromTerminal.Last()].spawnPrefab);

    static GrabbableObject Deliver(GameObject prefab)
    {
        // Instantiated on the next beside spot, spawned, and given two frames before its
        // GrabbableObject is returned.
        var item = UnityEngine.Object.Instantiate(prefab, Beside(), Quaternion.identity);
        item.GetComponent<NetworkObject>().Spawn();
        Engine.Frames(2);
        return item.GetComponent<GrabbableObject>();
    }

    // Closes whatever screen is open, then picks the item up with E.
    static GrabbableObject Grab(GrabbableObject item)
    {
        // Sends one Escape only, so this relies on at most one of the three screens being open.
        if (P.View.Active || P.DockUI.Active || P.Storage.Active) Host.Press(Key.Escape);
        // The 30 frames let the pickup finish before the hand is checked.
        Host.LookAt(item); Host.Press(Key.E); Engine.Frames(30);
        Assert.Equal(item, Host.Player.currentlyHeldObjectServer);
        return item;
    }

    // Gets rid of a test item, in hand or on the floor, and takes the pilot tablet back in hand.
    static void Throw(GrabbableObject item)
    {
        // A held item is despawned through the player so the hand slot empties. A floor item is
        // destroyed. An item that is already destroyed is left alone.
        if (Host.Player.currentlyHeldObjectServer == item) Host.Player.DespawnHeldObject();
        else if (item) UnityEngine.Object.Destroy(item.gameObject);
        TabletInHand();
    }

    static void TabletInHand()
    {
        var tablet = PilotTabletItem.Carried;
        // Switches only when this player carries the tablet and the hand is empty, so an item
        // still in hand is never put away.
        if (tablet && tablet.playerHeldBy == Host.Player && !Host.Player.currentlyHeldObjectServer)
            Host.Player.SwitchToItemSlot(Array.IndexOf(Host.Player.ItemSlots, tablet));
        Engine.Frames(1);
    }

    static void OpenCargo()
    {
        Host.LookAt(DroneItem);
        // Fails if another prompt, such as the charger's, owns the drone's E.
        Assert.Equal("Open cargo : [E]", Host.Player.cursorTip.text);
        Host.Press(Key.E); Engine.Frames(2);
        Assert.True(P.Storage.Active);
    }

    // Where a cargo slot shows on the screen.
    static Vector2 Slot(int i) => ((RectTransform)Slots.GetChild(i)).ScreenRect().center;

    /// <summary>
    /// Moves the mouse, clicks the left button, and waits 40 frames for the click to take effect.
    /// </summary>
    static void ClickAt(Vector2 point) { Mouse.current.SetPosition(point); Host.Click(Mouse.current.leftButton); Engine.Frames(40); }

    // The player steps up to a thing from the given side and looks at the middle of its collider.
    static void Face(Component thing, Vector3 side)
    {
        var point = thing.GetComponent<Collider>().bounds.center;
        // The player stands 1.2 m out along the given side and 1.6 m below the point. Only the
        // camera is turned towards the point.
        Host.Player.transform.position = point + side * 1.2f - Vector3.up * 1.6f;
        Host.Player.gameplayCamera.transform.LookAt(point);
        Engine.Frames(1);
    }

    static void StandUnderDrone()
    {
        // Aims at a spot 0.1 m right of and 0.1 m behind the collider centre, and stands 2.8 m
        // below it.
        var belly = DroneItem.GetComponent<Collider>().bounds.center + new Vector3(0.1f, 0f, -0.1f);
        Host.Player.transform.position = belly - Vector3.up * 2.8f;
        Host.Player.gameplayCamera.transform.LookAt(belly);
        Engine.Frames(1);
    }

    // Flies with the tablet in hand (taken at the station, or switched to if carried); a docked
    // drone launches only on a full charge.
    static void Fly()
    {
        // The wait is bounded at 4200 frames, which is 70 seconds at 60 frames a second.
        for (int i = 0; i < 4200 && Drone.Docked && Drone.Charge < 1f; i++) Engine.Frame();
        var tablet = PilotTabletItem.Carried;
        // The tablet is switched to only when it is carried and something else is in hand.
        if (tablet && tablet.playerHeldBy == Host.Player && Host.Player.currentlyHeldObjectServer != tablet)
            Host.Player.SwitchToItemSlot(Array.IndexOf(Host.Player.ItemSlots, tablet));
        Host.Fly();
    }

    // Recalls the drone with G if it is out, and waits until it sits in its dock and the station
    // has taken its cargo (the station refreshes four times a second).
    static void Dock()
    {
        // A drone that is out is recalled through the pilot view: Fly opens the view, then G is
        // held for 70 frames.
        if (!Drone.Docked) { Fly(); Host.Press(Key.G, 70); }
        for (int i = 0; i < 3600 && !Drone.Docked; i++) Engine.Frame();
        // After docking it waits 20 more frames, a third of a second at 60 frames a second. That
        // is longer than the station's quarter-second refresh, so the cargo has been banked.
        Engine.Frames(20);
        // The pilot view is shut so it does not take the key presses that follow.
        if (P.View.Active) Host.Press(Key.Escape);
        Assert.True(Drone.Docked);
    }
}
