/*
 * Drives the drone's active modules end to end. Each test fits one module at the dock with Fitted,
 * places targets along the drone's aim with Ahead and the spawn helpers, then clicks or holds
 * input and advances the engine by frame counts. It then checks the drone's state, the placed
 * objects and what the pilot's screen shows. Every placed object goes into made, and Dispose
 * clears it, releases input and returns the player to the station, so each test starts docked.
 * Frame counts run at sixty a second, as the 19 * 60 frames of the stim test show.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace UtilityDrone.Tests;

// The active modules, fitted at the dock and used while piloting.
public class ModuleJobTestsB : System.IDisposable
{
    /// <summary>
    /// Shorthand for the running plug-in instance, read anew on every use.
    /// </summary>
    static Plugin P => Plugin.Instance;
    /// <summary>
    /// Components placed by the current test; each spawn helper adds to it right after creating the
    /// object so Dispose can remove it.
    /// </summary>
    readonly System.Collections.Generic.List<Component> made = new();

    // After each test, passed or not: the things it placed go, the inputs it held are let go and
    // the player stands at the station again.
    public void Dispose()
    {
        // Unity's bool conversion skips entries already destroyed, such as a trap the hacker
        // despawned; networked ones are despawned through the network, the rest have their whole
        // object destroyed.
        foreach (var thing in made.Where(t => t))
            if (thing is NetworkBehaviour net && net.IsSpawned) net.NetworkObject.Despawn(); else Object.Destroy(thing.gameObject);
        // Released whether or not a press is held, so a test that failed mid-hold leaves no button
        // or key down for the next.
        Mouse.current.leftButton.Release();
        foreach (var key in new[] { Key.Space, Key.Q }) Keyboard.current.Release(key);
        // Skipped when the station is gone, in which case the next Fitted fails its station check.
        if (Host.Station) Host.LookAt(Host.Station.TabletTrigger);
    }

    /// <summary>
    /// The mine sits 8 m ahead and 0.1 m under the aim line, and the click comes 40 frames later.
    /// 540 frames is nine seconds, still short of the fuse. The 80 more bring it to about ten and a
    /// third, past it, by which time Hacking is back to ulong.MaxValue, meaning no target.
    /// </summary>
    [Fact]
    public void ClickingTheTrapHackerAtAMineSetsItOffAfterTenSeconds()
    {
        var drone = Fitted(8);
        var mine = Spawned<Landmine>(Ahead(drone, 8f) - Vector3.up * 0.1f);
        Engine.Frames(40);
        Host.Use();
        Assert.Equal(mine.NetworkObjectId, drone.Hacking);
        Engine.Frames(540);
        Assert.False(mine.hasExploded);
        Engine.Frames(80);
        Assert.Equal((true, ulong.MaxValue), (mine.hasExploded, drone.Hacking));
    }

    [Fact]
    public void ClickingTheTrapHackerAtATurretOrASpikeTrapBlowsItUpAfterTenSeconds()
    {
        var drone = Fitted(8);
        var turret = Spawned<Turret>(Ahead(drone, 8f) - Vector3.up * 0.1f);
        turret.transform.rotation = World.Aim(drone); // facing away from the drone and the player
        // The same drone hacks both traps in turn, and the turret is already despawned when the
        // spike trap is placed at the same point.
        HackedAway(drone, turret);
        HackedAway(drone, Spawned<SpikeRoofTrap>(Ahead(drone, 8f) - Vector3.up * 0.1f));
    }

    // Hacks the trap ahead: the host despawns it and a blast at its point kills an enemy behind it;
    // the crewmate's client is told where to set off its own blast.
    void HackedAway(DroneState drone, NetworkBehaviour trap)
    {
        // The enemy stands 1.5 m beyond the trap, so its death shows the host set off a blast
        // there.
        var enemy = Enemy<EnemyAI>(Ahead(drone, 9.5f));
        // Draining the crewmate's queue first leaves only messages sent during this hack for the
        // check below.
        var crew = NetworkManager.Singleton.CustomMessagingManager; crew.TakeSent(Host.Crewmate.actualClientId);
        // Read before the hack, since the trap object is gone afterwards.
        var (id, point) = (trap.NetworkObjectId, World.TrapPoint(trap));
        Engine.Frames(40);
        Host.Use();
        Assert.Equal(id, drone.Hacking);
        // 620 frames, about ten and a third seconds, outlast the ten-second hack.
        Engine.Frames(620);
        // trap && trap.IsSpawned is false for a destroyed trap and for a despawned one alike.
        Assert.Equal((false, true, ulong.MaxValue), (trap && trap.IsSpawned, enemy.isEnemyDead, drone.Hacking));
        var sent = crew.TakeSent(Host.Crewmate.actualClientId).Where(m => m.Name == "fenvalio.utilitydrone.event.v1");
        // The first four bytes are the length prefix, as NetworkJobTests.Packet writes it; the
        // decoded event must carry the trap's id and the exact point read before the hack.
        Assert.Contains(sent.Select(m => PacketCodec.Decode<GameEvent>(m.Bytes[4..])), e => e.Kind == PacketKind.TrapExploded && e.Item == id && e.Position == point);
    }

    [Fact]
    public void TrapHackerFindsNothingWithoutATrapAndASecondClickCancelsForFree()
    {
        var drone = Fitted(8);
        // With nothing ahead, the click finds no target and Hacking stays ulong.MaxValue.
        Host.Use();
        Assert.Equal(ulong.MaxValue, drone.Hacking);
        var mine = Spawned<Landmine>(Ahead(drone, 8f) - Vector3.up * 0.1f);
        Engine.Frames(40);
        Host.Use();
        Engine.Frames(60);
        // Charge is read one second into the hack, just before the cancelling click.
        var charge = drone.Charge;
        Host.Use();
        Assert.Equal((ulong.MaxValue, false, true), (drone.Hacking, mine.hasExploded, Shown(HackRules.Cancelled)));
        // The drop across the cancel must stay under half the hack's cost, so cancelling is not
        // charged that cost.
        Assert.True(charge - drone.Charge < HackRules.Cost / 2);
    }

    [Fact]
    public void BoomboxClickPlaysMusicThatDrawsADogAndASecondClickStopsIt()
    {
        // The vanilla Boombox's only clip is the one the drone must play; Single throws if it has
        // none or several.
        var song = Host.Vanilla<BoomboxItem>("Boombox").musicAudios.Single();
        var drone = Fitted(9);
        var dog = Enemy<MouthDogAI>(Ahead(drone, 10f));
        Host.Use();
        Engine.Frames(240);
        // The music source is found under the drone's marker by its clip; Single fails if no
        // source, or more than one, plays it.
        var music = P.Marker(drone.Id).GetComponentsInChildren<AudioSource>().Single(a => a.clip == song);
        Assert.Equal((true, true, 2), (drone.Boombox, music.isPlaying, dog.currentBehaviourStateIndex));
        // The dog's destination lies within 5 m of the drone, so it is heading for the music.
        Assert.True(Vector3.Distance(dog.destination, drone.Position) < 5f);
        Host.Use();
        // Two frames suffice for the second click to clear the flag and stop the audio.
        Engine.Frames(2);
        Assert.Equal((false, false), (drone.Boombox, music.isPlaying));
    }

    [Fact]
    public void HoldingTheSelfDestructBlowsTheDroneUpAndRebuildsItInThreeMinutes()
    {
        var drone = Fitted(10);
        // Sixty metres keeps the player clear of the blast that kills the enemy 5 m from the
        // drone.
        FlyOff(drone, 60f);
        var enemy = Enemy<EnemyAI>(drone.Position + Vector3.forward * 5f);
        // The button is held for 200 frames, about 3.3 seconds, to arm the charge.
        Mouse.current.leftButton.Press();
        Engine.Frames(200);
        Mouse.current.leftButton.Release();
        Assert.True(Shown("SELF DESTRUCT ARMED."));
        // 520 more frames, about 8.7 seconds, pass before the blast is checked.
        Engine.Frames(520);
        Assert.Equal(BombRules.DestroyedNotice, HUDManager.Instance.lastTipBody);
        // Module 10 is taken off the fitted modules and BombSpent is set, which the next test
        // shows blocks refitting.
        Assert.Equal((false, true, false), (drone.Deployed, P.BombSpent, ModuleRules.Has(P.Appearance.Modules, 10)));
        Assert.Equal((true, false), (enemy.isEnemyDead, Host.Player.isPlayerDead));
        // The rebuild timer starts at 180 seconds; the range allows for up to a second already run
        // off.
        Assert.InRange(drone.Rebuild, 179f, 180f);
        // Wait's ten-minute cap covers the three-minute rebuild.
        Wait(() => drone.Rebuild <= 0);
        Assert.Equal(BombRules.ArrivedNotice, HUDManager.Instance.lastTipBody);
        // The rebuilt drone must reach the dock and charge fully before the test ends.
        Wait(() => drone.Docked && drone.Charge >= 1);
    }

    [Fact]
    public void ASpentSelfDestructCannotBeFittedAgainUntilTheShipIsInOrbit()
    {
        Host.Fit();
        P.BombSpent = true;
        // With BombSpent set, fitting module 10 is refused.
        Host.Fit(10);
        Assert.False(ModuleRules.Has(P.Appearance.Modules, 10));
        // Five frames in ship phase are enough for the spent flag to clear; the phase is left
        // again before refitting.
        StartOfRound.Instance.inShipPhase = true;
        Engine.Frames(5);
        StartOfRound.Instance.inShipPhase = false;
        Host.Fit(10);
        Assert.True(ModuleRules.Has(P.Appearance.Modules, 10));
    }

    [Fact]
    public void HoldingQWithTheKamikazeUpgradeBlowsTheDroneUpAndItFliesHomeToRepair()
    {
        Host.Fit();
        var terminal = Object.FindObjectOfType<Terminal>();
        // Credits are topped up by each price right before its purchase, so funds never refuse
        // one; repeated ids buy the same upgrade again.
        foreach (var id in new[] { 0, 0, 0, 2, 2, 2, 6, 6, 13 })
        {
            terminal.groupCredits += UpgradeRules.All[id].Price;
            P.Submit(new Command { Op = (int)Op.BuyUpgrade, Item = (ulong)id });
        }
        var drone = P.Fleet.Values.Single();
        Wait(() => drone.Charge >= 1);
        Host.Select(-1);
        // Twenty metres from the player: the enemy 3 m from the drone dies while the player's
        // health stays at 100.
        FlyOff(drone, 20f);
        var enemy = Enemy<EnemyAI>(drone.Position + Vector3.forward * 3f);
        // Q is held for 130 frames, a little over two seconds.
        Host.Press(Key.Q, 130);
        Assert.Equal((0f, true, true), (drone.Health, drone.Returning, enemy.isEnemyDead));
        Assert.True(Shown("Drone critically damaged. Returning to its charging station."));
        Assert.Equal(100, Host.Player.health);
        Wait(() => drone.Docked && drone.Health >= 100);
        // Respec takes the upgrades back, leaving Kamikaze at level 0 for the test that expects
        // none.
        P.Submit(new Command { Op = (int)Op.Respec });
        Assert.Equal(0, UpgradeRules.Level(UpgradeRules.Kamikaze));
    }

    [Fact]
    public void HoldingQWithoutTheKamikazeUpgradeDoesNothing()
    {
        Host.Fit();
        var drone = Host.Select(-1);
        // Guards the premise: a Kamikaze level left over from another test would change the
        // outcome.
        Assert.Equal(0, UpgradeRules.Level(UpgradeRules.Kamikaze));
        Host.Press(Key.Q, 130);
        Assert.Equal((100f, false, true), (drone.Health, drone.Returning, drone.Deployed));
    }

    [Fact]
    public void StimInjectorClickedAtAPlayerBuffsThemForTwentySeconds()
    {
        var drone = Fitted(11);
        var speed = Host.Player.movementSpeed;
        // The player stands 5 m ahead and 1.2 m below the aim line, in the needle's path.
        Host.Player.transform.position = Ahead(drone, 5f) - Vector3.up * 1.2f;
        Host.Use();
        // One needle spent from the full load Fitted waited for leaves three.
        Assert.Equal((3, true), (drone.Needles, NeedleBuff.Boosts(Host.Player)));
        Assert.True(Shown("Injected Host. 3 needles left."));
        Assert.True(Host.Player.movementSpeed > speed);
        // After 19 seconds the buff still runs; one more second ends it and restores exactly the
        // speed read before.
        Engine.Frames(19 * 60);
        Assert.True(NeedleBuff.Active);
        Engine.Frames(60);
        Assert.Equal((false, speed), (NeedleBuff.Active, Host.Player.movementSpeed));
    }

    [Fact]
    public void StimInjectorSpendsANeedleOnAMissAndAnEmptyGunFiresNothing()
    {
        var drone = Fitted(11);
        // Five clicks a second apart with nothing ahead: each loaded shot misses, and the click
        // after the last needle fires nothing, so the notice still reads 0 needles.
        for (int shot = 0; shot < 5; shot++) { Host.Use(); Engine.Frames(60); }
        Assert.Equal((0, true, false), (drone.Needles, Shown("Missed. 0 needles left."), NeedleBuff.Active));
    }

    [Fact]
    public void StunLauncherClickThrowsAGrenadeThatStunsAnEnemy()
    {
        Host.Vanilla<StunGrenadeItem>("Stun grenade");
        var drone = Fitted(14);
        // The floor gives the grenade ground to land on, 3.5 m below the drone and 10 m out.
        Floor(drone);
        var enemy = Enemy<EnemyAI>(Ahead(drone, 15f));
        Host.Use();
        Assert.True(Object.FindObjectOfType<LaunchedGrenade>());
        // Two grenades remain and the reload reads ten seconds once rounded, as it has already
        // begun counting down.
        Assert.Equal((2, 10f), (drone.Grenades, Mathf.Round(drone.GrenadeReload)));
        // 150 frames, two and a half seconds, for the grenade to land and go off.
        Engine.Frames(150);
        Assert.True(enemy.stunNormalizedTimer > 0);
    }

    [Fact]
    public void StunLauncherReloadsTenSecondsBetweenShotsAndHoldsThree()
    {
        Host.Vanilla<StunGrenadeItem>("Stun grenade");
        var drone = Fitted(14);
        Host.Use();
        Engine.Frames(60);
        // A second click one second later falls inside the reload and is refused, so two grenades
        // remain.
        Host.Use();
        Assert.Equal(2, drone.Grenades);
        // Each pass waits 10.5 seconds, past the reload. The first two passes fire the last
        // grenades; the third clicks an empty launcher, which starts no reload.
        for (int shot = 0; shot < 3; shot++) { Engine.Frames(10 * 60 + 30); Host.Use(); }
        Assert.Equal((0, 0f), (drone.Grenades, drone.GrenadeReload));
    }

    [Fact]
    public void PingerClickTypeAndEnterShowsAColouredLabelledPing()
    {
        var drone = Fitted(16);
        // Clears the crewmate's queue so only the ping's messages are read below.
        var crew = NetworkManager.Singleton.CustomMessagingManager; crew.TakeSent(Host.Crewmate.actualClientId);
        // The wall 10 m ahead gives the ping a surface to hit.
        Wall(drone);
        Host.Use();
        // The text goes into the prompt the click opened; the scroll picks colour 1, which the
        // blue notice and Tint(1) check.
        Keyboard.current.TypeText("LOOT");
        Mouse.current.Scroll(120);
        Engine.Frames(2);
        Host.Press(Key.Enter);
        Engine.Frames(2);
        Assert.True(Shown("New blue ping: LOOT"));
        // The marker label is the text, a newline, then a distance ending in " m".
        Assert.Contains(GUI.Drawn, d => d.plain.StartsWith("LOOT\n") && d.plain.EndsWith(" m"));
        Assert.Contains(GUI.Drawn, d => d.kind == "texture" && d.color == PingMarkers.Tint(1));
        var sent = crew.TakeSent(Host.Crewmate.actualClientId).Where(m => m.Name == "fenvalio.utilitydrone.event.v1");
        Assert.Contains(sent.Select(m => PacketCodec.Decode<GameEvent>(m.Bytes[4..])), e => e.Kind == 27 && e.Text == "LOOT" && e.Epoch == 1);
    }

    [Fact]
    public void PingerEscCancelsThePromptAndAPingAtNothingMisses()
    {
        var drone = Fitted(16);
        var wall = Wall(drone);
        Host.Use();
        Keyboard.current.TypeText("GONE");
        Engine.Frames(2);
        // Escape closes only the prompt; the drone view stays active.
        Host.Press(Key.Escape);
        Assert.Equal((true, true), (Shown("Ping cancelled."), P.View.Active));
        // With the wall gone nothing is ahead, so the next ping, sent without text, shows the miss
        // notice and the cancelled text never becomes a label.
        Object.Destroy(wall.gameObject);
        Engine.Frames(2);
        Host.Use();
        Host.Press(Key.Enter);
        Assert.True(Shown(PingRules.Miss));
        Assert.DoesNotContain(GUI.Drawn, d => d.plain.StartsWith("GONE"));
    }

    [Fact]
    public void GrappleClickReelsLightLootInToTheDrone()
    {
        var drone = Fitted(17);
        // Weight 1.1 is light enough to reel in.
        var loot = Loot(Ahead(drone, 8f), 1.1f);
        Engine.Frames(40);
        Host.Use();
        // The click latches onto the loot: GrappleKind 1 with the loot's id.
        Assert.Equal((1, loot.NetworkObjectId), (drone.GrappleKind, drone.Grappling));
        Engine.Frames(120);
        Assert.Equal(0, drone.GrappleKind);
        // After two seconds the hook has let go and the loot sits within 1 m of the hook point.
        Assert.True(Vector3.Distance(loot.transform.position, P.GrappleHook(drone)) < 1f);
    }

    [Fact]
    public void GrappleLeavesLootThatIsTooHeavyOrOutOfRange()
    {
        var drone = Fitted(17);
        // 1.5 is too heavy to reel; the light item 25 m ahead is beyond the grapple's reach.
        var heavy = Loot(Ahead(drone, 8f), 1.5f);
        Loot(Ahead(drone, 25f), 1.1f);
        Engine.Frames(40);
        Host.Use();
        Engine.Frames(120);
        // The heavy item stays latched, yet it has not moved at all.
        Assert.Equal((1, heavy.NetworkObjectId), (drone.GrappleKind, drone.Grappling));
        Assert.Equal(Ahead(drone, 8f), heavy.transform.position);
        // Another click, then the heavy item is despawned, leaving only the far light one.
        Host.Use();
        heavy.NetworkObject.Despawn();
        Engine.Frames(60);
        Host.Use();
        // Nothing within reach, so the hook holds nothing.
        Assert.Equal(0, drone.GrappleKind);
    }

    // Whether the pilot's screen shows the text (a notice, a prompt, a marker label).
    static bool Shown(string text) => GUI.Drawn.Any(d => d.plain == text);

    // Runs the game in tenth-of-a-second frames until the condition holds (at most ten minutes).
    static void Wait(System.Func<bool> done)
    {
        // Stops as soon as done holds; the check after the loop fails the test when the cap runs
        // out first.
        for (int i = 0; i < 6000 && !done(); i++) Engine.Frame(0.1f);
        Assert.True(done());
    }

    // Climbs until the drone is that far from the player, then lets it come to rest.
    static void FlyOff(DroneState drone, float metres)
    {
        Keyboard.current.Press(Key.Space);
        // Capped at 3000 frames, fifty seconds, so a drone that cannot climb fails the assert
        // rather than looping forever.
        for (int i = 0; i < 3000 && Vector3.Distance(drone.Position, Host.Player.transform.position) < metres; i++) Engine.Frame();
        Keyboard.current.Release(Key.Space);
        // One second for the drone to come to rest before the distance is checked.
        Engine.Frames(60);
        Assert.True(Vector3.Distance(drone.Position, Host.Player.transform.position) > metres);
    }

    // A player's click: the use button held for a tenth of a second (the drone steps at 20 Hz).

    // Fits the one module at the dock, waits for full needles and grenades there, and selects it
    // while flying. The click that opens the view can open the ping prompt: Esc closes it.
    static DroneState Fitted(int mode)
    {
        Assert.True(Host.Station);
        Host.Fit(mode);
        var drone = P.Fleet.Values.Single();
        // Waits at the dock until needles and grenades are full, so each test's counts start from
        // a full load.
        Wait(() => drone.Needles == NeedleRules.Shots && drone.Grenades == GrenadeRules.Shots);
        Host.Select(mode);
        // Escape closes a prompt the selecting click opened, leaving the drone view active.
        if (P.View.HoldsEscape) Host.Press(Key.Escape);
        Assert.Equal((true, mode), (P.View.Active, drone.Mode));
        return drone;
    }

    /// <summary>
    /// The point that many metres along the drone's aim from its eye, so placed targets lie
    /// straight ahead of it.
    /// </summary>
    static Vector3 Ahead(DroneState drone, float metres) => World.Eye(drone) + World.Aim(drone) * Vector3.forward * metres;

    T Spawned<T>(Vector3 at) where T : NetworkBehaviour
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.position = at;
        // The NetworkObject is added before T and spawned after it, so T sits on a spawned network
        // object.
        var net = go.AddComponent<NetworkObject>();
        var part = go.AddComponent<T>();
        net.Spawn();
        made.Add(part);
        return part;
    }

    // A stand-in enemy with its hit box on the enemies layer, spawned on the network.
    T Enemy<T>(Vector3 at) where T : EnemyAI
    {
        var enemy = Spawned<T>(at);
        // The new enemy gets a fresh EnemyType asset of its own.
        enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        var box = new GameObject("HitBox"); box.transform.SetParent(enemy.transform, false); box.layer = 19;
        box.AddComponent<BoxCollider>().isTrigger = true;
        // mainScript ties hits on the box back to this enemy.
        box.AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
        return enemy;
    }

    // Scrap on the props layer; weight in the game's units (1.1 is 11 lb, 1.5 is 53 lb).
    GrabbableObject Loot(Vector3 at, float weight)
    {
        var item = Spawned<PhysicsProp>(at);
        item.itemProperties = ScriptableObject.CreateInstance<Item>(); item.itemProperties.weight = weight;
        // A 0.3 m box collider on layer 6 lets rays and overlaps find the item.
        item.gameObject.layer = 6; item.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        item.grabbable = true;
        return item;
    }

    BoxCollider Wall(DroneState drone)
    {
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        // A slab 10 m by 10 m and half a metre thick, centred 10 m along the aim.
        wall.transform.position = Ahead(drone, 10f); wall.size = new Vector3(10f, 10f, 0.5f);
        made.Add(wall);
        return wall;
    }

    void Floor(DroneState drone)
    {
        var floor = new GameObject("Floor").AddComponent<BoxCollider>();
        // Centred 3.5 m under the drone and 10 m forward, 60 m across.
        floor.transform.position = drone.Position + new Vector3(0f, -3.5f, 10f); floor.size = new Vector3(60f, 1f, 60f);
        made.Add(floor);
    }
}
