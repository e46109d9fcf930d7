/*
 * Drives the dock management window the way a player does: hold E on the station console, then
 * click labels found by their drawn text in GUI.Drawn. Docked, Open and Shut bring the drone and
 * the window to a known state before each step. Dispose resends the appearance without a battery
 * choice after any test that changed it. Purchases and settings are checked both on P.Appearance
 * and in the ES3 save file. Settings the host can turn off are bound config entries that are
 * flipped for one step and then restored.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace UtilityDrone.Tests;

// The dock management screen, read through the labels it draws and clicked where they are.
public class DockScreenJobTests : IDisposable
{
    static Plugin P => Plugin.Instance;
    static DockManagementUI Ui => Plugin.Instance.DockUI;

    // After each test: the window shut and the standard battery back for the tests that follow.
    public void Dispose()
    {
        // There is nothing to clean up when the plugin never loaded. When battery 0 is already
        // fitted, no command is sent.
        if (P is null) return;
        Shut();
        if (P.Appearance.Battery == 0) return;
        Engine.Frames(30);
        // Packs body and chassis into Item and passes modules and accessory unchanged, leaving the
        // battery out of the command.
        P.Submit(new Command { Op = (int)Op.Configure, Drone = P.Fleet.Keys.Single(), Item = PaintRules.Pack(P.Appearance.Body, P.Appearance.Chassis),
            Modules = P.Appearance.Modules, Accessory = P.Appearance.Accessory });
    }

    [Fact]
    public void HoldingEOnTheScreenOpensItAndEscapeTheQuickMenuOrWalkingAwayClosesIt()
    {
        Docked();
        int errors = Engine.Exceptions.Count;
        Host.LookAt(Host.Station.ConsoleTrigger);
        // A single press of E is too short. The window opens only on a hold, as Open does with 35
        // frames.
        Host.Press(Key.E); Engine.Frames(40);
        Assert.False(Ui.Active);
        Open();
        // While the window is open, move input is locked and the cursor is visible.
        Assert.True(Shows("CONFIGURATION WORKSPACE") && Host.Player.disableMoveInput && Cursor.visible);
        Host.Press(Key.Escape);
        Assert.False(Ui.Active || Host.Player.disableMoveInput);
        Open();
        // Opening the quick menu shuts the window, and the menu ends up closed as well.
        Host.Player.quickMenuManager.OpenQuickMenu();
        Assert.False(Ui.Active || Host.Player.quickMenuManager.isMenuOpen);
        Open();
        // Stepping 5 m back takes the player out of reach, and the window shuts within two frames.
        Host.Player.transform.position += Vector3.back * 5f; Engine.Frames(2);
        Assert.False(Ui.Active);
        Assert.Equal(errors, Engine.Exceptions.Count);
    }

    [Fact]
    public void UnlockSpendsTheWorkshopPriceOnceAndIsRefusedWithTooFewCredits()
    {
        Docked();
        P.Appearance.ResetPurchases(P); // a ship whose Workshop is still locked, as after a firing
        // The label as the window draws it, with the price formatted by WorkshopRules.PriceText.
        var unlock = "UNLOCK  //  " + WorkshopRules.PriceText(WorkshopRules.Price);
        // One credit short, so the click is refused with the need-credits message.
        Credits.groupCredits = WorkshopRules.Price - 1;
        Open();
        Click(unlock);
        Assert.True(Shows(WorkshopRules.NeedCredits(WorkshopRules.Price)) && !P.Appearance.WorkshopOpen);
        // With the price plus 200 credits, the unlock spends exactly the price and leaves 200.
        Credits.groupCredits = WorkshopRules.Price + 200;
        Click(unlock);
        Assert.Equal(200, Credits.groupCredits);
        // The unlock is also written under its key in the current save file.
        Assert.True(P.Appearance.WorkshopOpen && Saved<bool>("UtilityDrone.WorkshopUnlockedV1"));
        Assert.True(Shows("Workshop unlocked. Every module is free to fit.") && !Shows(unlock));
    }

    [Fact]
    public void WorkshopFitsTheModulePickedForAMountAndTheBatteryOnApply()
    {
        Host.Fit();
        // Picks a battery different from the one fitted (3 if 2 is fitted, otherwise 2) so Apply
        // makes a real change.
        int battery = P.Appearance.Battery == 2 ? 3 : 2;
        Open();
        Click("WORKSHOP");
        Click("TOP MOUNT"); Click("SHOTGUN");
        Click("BATTERY"); Click(BatteryRules.Name(battery));
        // Choices stay pending, shown as NOT APPLIED, until Apply.
        Assert.True(Shows("NOT APPLIED"));
        Click("APPLY");
        // The shotgun alone on the top mount comes out as bit 4 of the module mask.
        Assert.Equal((1u << 4, battery), (P.Appearance.Modules, P.Appearance.Battery));
        // In the saved configuration array, modules and battery sit from index 2 on.
        Assert.Equal(new[] { 1u << 4, (uint)battery }, Saved<uint[]>("UtilityDrone.ConfigurationV1")[2..]);
        Assert.True(Shows("Configuration saved for this ship.") && Shows("1/4 MODULES INSTALLED"));
    }

    [Fact]
    public void WorkshopOffersNoModuleForAnEmptyMountWhenTheBaysAreFullNorAnyTheHostTurnedOff()
    {
        // Four modes are fitted, which the assertion below shows as every bay taken.
        Host.Fit(4, 1, 0, 3);
        // Bind returns the plugin's existing Modules/Boombox entry. Turning it off should hide the
        // Boombox from the picker.
        var boombox = P.Config.Bind("Modules", "Boombox", true);
        boombox.Value = false;
        Open();
        Click("WORKSHOP");
        Click("RIGHT MOUNT");
        // Both are read while the Boombox is still switched off.
        bool listed = Shows("BOOMBOX"), full = Shows("BAYS FULL");
        boombox.Value = true;
        // Clicking LOCKPICKER with the bays full leaves nothing pending.
        Click("LOCKPICKER");
        Assert.False(listed);
        Assert.True(full && Shows("4/4 MODULES INSTALLED") && !Shows("NOT APPLIED"));
    }

    [Fact]
    public void APresetIsFittedOnApplyWithoutTheModulesTheHostTurnedOff()
    {
        Host.Fit();
        var heal = P.Config.Bind("Modules", "HealingBeam", true);
        heal.Value = false;
        Open();
        Click("PRESETS"); Click("EMS");
        Assert.True(Shows("EMS preset selected. Apply to save."));
        Click("APPLY");
        // Restored only after Apply, so the preset was fitted while the healing beam was off.
        heal.Value = true;
        // The preset, without the beam, must come out as exactly these module bits, battery 1 and
        // this body colour.
        Assert.Equal((1u << 1 | 1u << 11 | 1u << 17, 1, 0xFF0000u), (P.Appearance.Modules, P.Appearance.Battery, P.Appearance.Body));
    }

    [Fact]
    public void PresetsAreRefusedAwayFromTheDockBeforeAFullChargeAndOutOfReach()
    {
        Host.Fit();
        var drone = Docked();
        // Launches and flies for 120 frames, then escapes the pilot view, so the drone is away
        // from the dock when the window opens.
        Host.Fly(); Engine.Frames(120); Host.Press(Key.Escape);
        Open();
        Click("PRESETS"); Click("ATTACK DRONE");
        Assert.True(Shows("DRONE MUST BE DOCKED TO CUSTOMIZE") && !Shows("ATTACK DRONE preset selected. Apply to save."));
        Click("RECALL DRONE");
        Wait(() => drone.Docked);
        Engine.Frames(2);
        // Right after docking the charge is below full. The preset swaps the battery, so it is
        // blocked with that hint.
        Assert.True(drone.Charge < 1f && Shows("Swaps the battery: charge it fully first."));
        // Steps of 0.1 s shorten the wait for a full charge.
        Wait(() => drone.Charge >= 1f, 0.1f);
        var before = P.Appearance.Modules;
        Click("ATTACK DRONE");
        var box = Host.Station.GetComponent<BoxCollider>();
        var eye = Host.Player.gameplayCamera.transform.position;
        // Moves the player back so the eye ends 3.6 m from the nearest point of the station box.
        // For example, an eye 1.5 m away is moved 2.1 m back. Apply must then refuse while the
        // window stays open.
        Host.Player.transform.position += Vector3.back * (3.6f - Vector3.Distance(eye, box.ClosestPoint(eye)));
        Click("APPLY");
        Assert.True(Ui.Active && Shows("Unable to save. Dock the drone and stand near the station."));
        Assert.Equal(before, P.Appearance.Modules);
    }

    [Fact]
    public void PaintShopSwatchSwapAndFactoryReachTheDronesPaint()
    {
        Docked();
        // The chassis paint as resolved before the change, which SWAP is expected to move onto the
        // body.
        var chassis = PaintRules.Resolve(P.Appearance.Chassis, false);
        Open();
        Click("COSMETICS"); Click("PAINT SHOP");
        var red = DroneAppearance.Color(0x8F3C31u, true);
        // The swatch is found by its colour, not by a label, and the topmost drawn texture of that
        // red is clicked.
        GUI.ClickAt(GUI.Drawn.Where(d => d.kind == "texture" && d.color == red).OrderBy(d => d.rect.y).First().center);
        Engine.Frames(3);
        Assert.True(Shows("BODY   #8F3C31"));
        // SWAP exchanges the two colours, so the picked red ends up on the chassis and the old
        // chassis paint on the body.
        Click("SWAP"); Click("APPLY");
        Assert.Equal((chassis, 0x8F3C31u), (P.Appearance.Body, P.Appearance.Chassis));
        var paint = new MaterialPropertyBlock();
        // The first chassis renderer on the marker must carry the red in its property block, so
        // the paint reached the model.
        P.Marker(P.Fleet.Keys.Single()).ChassisPaint[0].GetPropertyBlock(paint);
        Assert.Equal(red, paint.GetColor("_BaseColor"));
        Engine.Frames(60);
        Click("FACTORY"); Click("APPLY");
        // FACTORY followed by Apply leaves both paints at 0x1000000.
        Assert.Equal((0x1000000u, 0x1000000u), (P.Appearance.Body, P.Appearance.Chassis));
    }

    [Fact]
    public void AHatPickedAmongTheAccessoriesSitsOnTheDroneAfterApply()
    {
        Docked();
        // Picks whichever of the two hats is not worn, so Apply changes something.
        int hat = P.Appearance.Accessory == AccessoryRules.CowboyHat ? AccessoryRules.TopHat : AccessoryRules.CowboyHat;
        Open();
        Click("COSMETICS"); Click("ACCESSORIES");
        Click(AccessoryRules.Name(hat)); Click("APPLY");
        Assert.Equal((hat, hat), (P.Appearance.Accessory, Saved<int>("UtilityDrone.AccessoryV1")));
        // Among the active transforms under the marker, one must be named after the hat in lower
        // case.
        var shown = P.Marker(P.Fleet.Keys.Single()).GetComponentsInChildren<Transform>().Where(t => t.gameObject.activeInHierarchy);
        Assert.Contains(shown, t => t.name == AccessoryRules.Name(hat).ToLowerInvariant());
    }

    [Fact]
    public void AnUpgradeIsBoughtWithCreditsAndItsRivalStaysLockedUnlessBothSidesAreAllowed()
    {
        Docked();
        // All upgrade levels are cleared first.
        P.Appearance.SaveUpgrades(P, new int[UpgradeRules.All.Length]);
        Credits.groupCredits = 50;
        Open();
        Click("UPGRADES"); Click("IMPROVED BATTERIES");
        // With 50 credits the 100-credit first level is refused, and the level stays 0.
        Assert.True(Shows(UpgradeRules.NeedCredits(100)) && UpgradeRules.Level(0) == 0);
        Credits.groupCredits = 1000;
        // With 1000 credits, batteries costs 100. Stronger motors, its rival, stays locked, so 900
        // credits remain.
        Click("IMPROVED BATTERIES"); Click("STRONGER MOTORS");
        Assert.Equal((1, 0, 900), (UpgradeRules.Level(0), UpgradeRules.Level(1), Credits.groupCredits));
        // Allowing both sides lets motors level 1 be bought for another 100, which leaves 800.
        var both = P.Config.Bind("Modules", "UnlockBothUpgradeSides", false);
        both.Value = true;
        Click("STRONGER MOTORS");
        both.Value = false;
        Assert.Equal((1, 800), (UpgradeRules.Level(1), Credits.groupCredits));
        Assert.Equal(new[] { 1, 1 }, Saved<int[]>("UtilityDrone.UpgradesV1")[..2]);
        // Levels are cleared again so later tests start with none bought.
        P.Appearance.SaveUpgrades(P, new int[UpgradeRules.All.Length]);
    }

    [Fact]
    public void RespecRefundsThreeQuartersOfWhatTheUpgradesCost()
    {
        Docked();
        // Only the first upgrade is set, at level 2.
        P.Appearance.SaveUpgrades(P, new[] { 2 }.Concat(new int[UpgradeRules.All.Length - 1]).ToArray());
        Credits.groupCredits = 0;
        Open();
        Click("UPGRADES"); Click("RESPEC");
        // $150 is three quarters of 200, the amount the refund implies for those two levels.
        Assert.True(Shows("REFUND  $150"));
        Click("YES");
        Assert.Equal(150, Credits.groupCredits);
        Assert.True(!UpgradeRules.AnyBought(UpgradeRules.Levels) && Shows(UpgradeRules.RespecText(150)));
    }

    [Fact]
    public void RecallBringsTheFlyingDroneHomeAndCloseShutsTheWindow()
    {
        var drone = Docked();
        Host.Fly(); Engine.Frames(120); Host.Press(Key.Escape);
        Open();
        Click("RECALL DRONE");
        // Returning is set at once, and the window shows it.
        Assert.True(drone.Returning && Shows("RETURNING..."));
        Wait(() => drone.Docked);
        Engine.Frames(2);
        Assert.True(Shows("DRONE DOCKED"));
        Click("CLOSE");
        Assert.False(Ui.Active || Host.Player.disableMoveInput);
    }

    [Fact]
    public void PilotDroneHandsOverTheTabletAndReturnTabletTakesItBack()
    {
        Docked();
        // If the tablet is already in hand, it is put back on the station so PILOT DRONE has one
        // to hand over.
        if (PilotTabletItem.HeldBy(Host.Player)) { Host.LookAt(Host.Station.TabletTrigger); Host.Press(Key.E); Engine.Frames(30); }
        Open();
        Click("PILOT DRONE"); Engine.Frames(30);
        Assert.True(PilotTabletItem.HeldBy(Host.Player) && !Ui.Active);
        Open();
        Click("RETURN TABLET"); Engine.Frames(30);
        Assert.True(PilotTabletItem.Carried == null && !PilotTabletItem.HeldBy(Host.Player));
    }

    // The drone on its dock, whole and at full charge, the pilot view shut.
    static DroneState Docked()
    {
        Assert.True(Host.Station);
        Shut();
        var drone = P.Fleet.Values.Single();
        // Waits out any rebuild in 0.1 s steps.
        Wait(() => drone.Rebuild <= 0f, 0.1f);
        // An undocked drone is recalled through the pilot view with G held for 70 frames.
        if (!drone.Docked) { Host.Fly(); Host.Press(Key.G, 70); Wait(() => drone.Docked); }
        if (P.View.Active) Host.Press(Key.Escape);
        // Leaves the terminal if an earlier step left the player in it.
        if (Host.Player.inTerminalMenu) Credits.QuitTerminal();
        Wait(() => drone.Charge >= 1f, 0.1f);
        return drone;
    }

    // Holds E on the station's screen until the window opens on its home page.
    static void Open()
    {
        Shut();
        Host.LookAt(Host.Station.ConsoleTrigger);
        // Holding E for 35 frames opens the window, where a single press does not.
        Host.Press(Key.E, 35);
        Engine.Frames(1);
        Assert.True(Ui.Active);
    }

    // Escape shuts an open module picker first, then the window.
    static void Shut() { for (int i = 0; i < 2 && Ui.Active; i++) Host.Press(Key.Escape); }

    /// <summary>
    /// Looked up again on every use.
    /// </summary>
    static Terminal Credits => UnityEngine.Object.FindObjectOfType<Terminal>();
    /// <summary>
    /// Reads the key from the ES3 file of the current save.
    /// </summary>
    static T Saved<T>(string key) => ES3.Load<T>(key, GameNetworkManager.Instance.currentSaveFileName);

    /// <summary>
    /// At most 6000 frames of the given step, so a 0.1 s step bounds the wait at 600 s of game
    /// time.
    /// </summary>
    static void Wait(Func<bool> done, float step = 1f / 60f) { for (int i = 0; i < 6000 && !done(); i++) Engine.Frame(step); }

    /// <summary>
    /// Matches a label whose plain text is the text itself or the text behind the &gt; marker.
    /// First throws when no such label was drawn.
    /// </summary>
    static GUI.Drawing Label(string text) => GUI.Drawn.First(d => d.kind == "label" && (d.plain == text || d.plain == "> " + text));
    static bool Shows(string text) => GUI.Drawn.Any(d => d.kind == "label" && (d.plain == text || d.plain == "> " + text));
    /// <summary>
    /// Clicks the label's centre and gives the window three frames to redraw.
    /// </summary>
    static void Click(string text) { GUI.ClickAt(Label(text).center); Engine.Frames(3); }
}
