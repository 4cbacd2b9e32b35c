/*
 * Tests for piloting, fuelling, flying and saving placed airships, all run in the shared "World"
 * fixture. Each test places one vehicle near x = 600 through the fixture and drives it with the
 * player's Interact and UseItem calls, simulated keys and frames from EngineHost. It then checks
 * the pilot component, the fuel system, the rigidbody and the values stored on the ship's ZDO. The
 * vehicle is kept in _ship so that Dispose can destroy it through ZNetScene. Dispose also releases
 * keys, ends piloting, removes fuel items and moves the player back, so the next test in the
 * collection starts from the same state. Config is static and shared, so tests that change it
 * restore it in finally blocks.
 */
using System.Linq;
using RenlaFen.Airships;
using UnityEngine;
using Xunit;

namespace RenlaFen.Tests;

/// <summary>Issue 5: piloting, fuel, flight and persistence of placed airships (area x = 600).</summary>
[Collection("World")]
public sealed class AirshipFlightTests : System.IDisposable
{
    /// <summary>
    /// ZDO keys that the tests read directly, to check what the components store: the pilot key
    /// holds a player ID, and 0 once nobody pilots.
    /// </summary>
    private const string PilotKey = "calsafen_airship_pilot";
    private const string FuelKey = "calsafen_airship_fuel";
    private readonly WorldFixture _world;
    /// <summary>
    /// Holds only the vehicle placed last, because PlaceShip overwrites it; a test that places
    /// several must remove each one before placing the next.
    /// </summary>
    private GameObject _ship;

    public AirshipFlightTests(WorldFixture world)
    {
        _world = world;
        // Cleared for every test, because some tests assert the exact list of messages.
        MessageHud.instance.m_messages.Clear();
    }

    private Player Player => _world.Player;

    /// <summary>
    /// Read by reflection from the bootstrap's private static s_config, so any change here reaches
    /// every vehicle and later tests unless it is restored.
    /// </summary>
    private static CalsafenAirshipConfigHolder Config => WorldFixture.GetField<CalsafenAirshipConfigHolder>(typeof(CalsafenAirshipRuntimeBootstrap), "s_config");

    public void Dispose()
    {
        EngineHost.ReleaseAllKeys();
        if (Player != null)
        {
            Player.StopDoodadControl();
            // Removes every fuel item, so core counts in the next test start from what GiveCores
            // adds.
            Player.GetInventory().GetAllItems().RemoveAll(CalsafenAirshipFuelSystem.IsFuelItem);
            Player.transform.position = Vector3.zero;
        }

        // Runs after StopDoodadControl, so the player no longer controls the ship when it is
        // destroyed.
        RemoveShip();
    }

    private void RemoveShip()
    {
        if (_ship != null && ZNetScene.instance != null)
        {
            // ZNetScene.Destroy clears the view and its instance entry, and drops the ZDO only
            // when this session owns it; Object.Destroy is deferred in Unity, so one frame is run
            // to complete it.
            ZNetScene.instance.Destroy(_ship);
            EngineHost.Frame();
        }
    }

    private GameObject PlaceShip(string prefab, Vector3 position)
    {
        _ship = _world.Place(prefab, position);
        return _ship;
    }

    private void GiveCores(int count)
    {
        // FloatingYellowOrb is the item the registration tests name "Ancient Core", the fuel that
        // the hover text counts.
        Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("FloatingYellowOrb"), count);
    }

    /// <summary>
    /// Sums the stack sizes, so cores spread over several stacks all count.
    /// </summary>
    private int Cores() => Player.GetInventory().GetAllItems().Where(CalsafenAirshipFuelSystem.IsFuelItem).Sum(item => item.m_stack);

    [Fact]
    public void EOnTheControlsPilotsTheShipBlocksCombatInputAndStoppingReleasesIt()
    {
        var pilot = PlaceShip("Calsafen_AirShipOne", new Vector3(600f, 50f, 0f)).GetComponent<CalsafenAirshipControlsPilot>();
        var zdo = _ship.GetComponent<ZNetView>().GetZDO();
        // Another peer owns the ZDO at first, so the owner assertion below shows that taking the
        // controls claims ownership for this session.
        zdo.SetOwner(2002L);

        string hover = pilot.GetHoverText();
        // Before any fuel has been added, AirShipOne shows 0 of its 300 capacity.
        Assert.Contains("Ancient Core: 0/300", hover);
        Assert.Contains("[<color=yellow><b>E</b></color>] Pilot", hover);
        Assert.Contains("[<color=yellow><b>Shift+E</b></color>] Fill fuel tank", hover);

        Assert.True(Player.Interact(pilot.gameObject, false, false));
        Assert.Same(pilot, Player.GetDoodadController());
        Assert.True(pilot.IsLocalPilot);
        Assert.Equal(ZDOMan.GetSessionID(), zdo.GetOwner());
        Assert.Equal(Player.GetPlayerID(), zdo.GetLong(PilotKey));

        // While the player pilots, every combat, jump and dodge flag must come out false. The
        // forward value 1.4 arrives as ForwardInput 1, which shows it is capped at 1, while the
        // sideways value 0.5 becomes TurnInput unchanged.
        Player.SetControls(new Vector3(0.5f, 0f, 1.4f), true, true, true, true, false, false, true, false, true, false, true);
        Assert.False(Player.m_lastAttack || Player.m_lastAttackHold || Player.m_lastSecondaryAttack || Player.m_lastSecondaryAttackHold || Player.m_lastJump || Player.m_lastDodge);
        Assert.Equal(1f, pilot.ForwardInput);
        Assert.Equal(0.5f, pilot.TurnInput);
        Assert.True(pilot.RunInput);

        Player.StopDoodadControl();
        Assert.False(pilot.IsLocalPilot);
        // The default of -1 is not returned, so the key was overwritten with 0 rather than left
        // unset.
        Assert.Equal(0L, zdo.GetLong(PilotKey, -1L));
        // Once control has stopped, the same kind of input reaches the player again.
        Player.SetControls(Vector3.zero, true, false, false, false, false, false, true, false, false, false, true);
        Assert.True(Player.m_lastAttack && Player.m_lastJump && Player.m_lastDodge);
    }

    [Fact]
    public void HeldEAndNonPlayerUsersAreIgnored()
    {
        var pilot = PlaceShip("Calsafen_AirShipTwo", new Vector3(600f, 50f, 20f)).GetComponent<CalsafenAirshipControlsPilot>();
        var npc = new GameObject("NotAPlayer").AddComponent<Humanoid>();
        try
        {
            // The second argument marks a held key, which must not start piloting; a Humanoid that
            // is not a Player can neither pilot nor refuel.
            Assert.False(pilot.Interact(Player, true, false));
            Assert.False(pilot.Interact(npc, false, false));
            Assert.False(pilot.Interact(npc, false, true));
            Assert.False(pilot.UseItem(npc, ObjectDB.instance.GetItemPrefab("FloatingYellowOrb").GetComponent<ItemDrop>().m_itemData));
            Assert.Null(Player.GetDoodadController());
            Assert.False(pilot.IsLocalPilot);
            // The pilot key still reads 0, so none of these calls claimed the ship.
            Assert.Equal(0L, _ship.GetComponent<ZNetView>().GetZDO().GetLong(PilotKey));
        }
        finally
        {
            // The NPC exists outside the world fixture, so it is removed here, straight away.
            Object.DestroyImmediate(npc.gameObject);
        }
    }

    [Fact]
    public void RunebroomSeatsThePilotAndSetsThemDownBesideTheBroom()
    {
        var broom = PlaceShip("Calsafen_MagicBroom", new Vector3(600f, 50f, 40f));
        var pilot = broom.GetComponent<CalsafenAirshipControlsPilot>();
        // Made kinematic so physics cannot move the broom while frames run, which keeps the seat
        // positions comparable.
        broom.GetComponent<Rigidbody>().isKinematic = true;

        Assert.True(pilot.Interact(Player, false, false));
        Transform seat = broom.transform.Find("Calsafen_Runebroom_RiderSeat");
        Assert.NotNull(seat);
        Assert.Equal(seat.position, pilot.GetPosition());
        Assert.True(Player.IsAttached());
        // Two frames let the attachment move the player onto the seat.
        EngineHost.RunFrames(2);
        Assert.True(Vector3.Distance(seat.position, Player.transform.position) < 0.01f);

        Player.StopDoodadControl();
        Assert.False(Player.IsAttached());
        // On dismount the player is set down at broom-local (0.8, 0.6, 0), beside the broom and
        // slightly above its origin.
        Assert.True(Vector3.Distance(broom.transform.TransformPoint(new Vector3(0.8f, 0.6f, 0f)), Player.transform.position) < 0.01f);
    }

    [Fact]
    public void ShiftEAltOrACoreOnTheControlsAddsOneUnitAndTakesOneCore()
    {
        var ship = PlaceShip("Calsafen_AirShipOne", new Vector3(600f, 50f, 60f));
        var pilot = ship.GetComponent<CalsafenAirshipControlsPilot>();
        var fuel = ship.GetComponent<CalsafenAirshipFuelSystem>();
        GiveCores(5);

        // Three ways to refuel, each adding one unit: Interact with Shift held, Interact with the
        // alt flag, and using a core item on the controls.
        EngineHost.PressKey(KeyCode.LeftShift);
        Assert.True(Player.Interact(ship, false, false));
        EngineHost.ReleaseAllKeys();
        Assert.True(pilot.Interact(Player, false, true));
        Assert.True(pilot.UseItem(Player, Player.GetInventory().GetAllItems()[0]));

        // Trace: 5 cores given and 3 units added leave 2 cores, with 3 units both locally and on
        // the ZDO; none of these calls starts piloting.
        Assert.Equal(3, fuel.CurrentFuel);
        Assert.Equal(2, Cores());
        Assert.Equal(3f, ship.GetComponent<ZNetView>().GetZDO().GetFloat(FuelKey));
        Assert.Null(Player.GetDoodadController());
        Assert.Equal(Enumerable.Repeat("Added Ancient Core fuel.", 3), MessageHud.instance.m_messages);
        Assert.Contains("Ancient Core: 3/300", pilot.GetHoverText());

        // Another player's client burned two units: this core adds to the shared value.
        var zdo = ship.GetComponent<ZNetView>().GetZDO();
        // Another owner lowered the shared fuel to 1, so this refill gives 1 + 1 = 2 rather than
        // the local 3 + 1 = 4.
        zdo.SetOwner(2002L);
        zdo.Set(FuelKey, 1f);
        Assert.True(pilot.Interact(Player, false, true));
        Assert.Equal(2f, zdo.GetFloat(FuelKey));
        // Another player refuelled: this client sees it from the next frame.
        zdo.SetOwner(2002L);
        zdo.Set(FuelKey, 7f);
        // The refill made by another owner appears in the hover text after a single frame.
        EngineHost.Frame();
        Assert.Contains("Ancient Core: 7/300", pilot.GetHoverText());
    }

    [Fact]
    public void FullTankOrNoCoreAddsNothingAndEachVehicleHasItsCapacity()
    {
        string[] prefabs = { "Calsafen_AirShipOne", "Calsafen_AirShipTwo", "Calsafen_AirShipThree", "Calsafen_MagicBroom" };
        // Capacities listed in the same order as the prefabs; each ship is removed inside the loop
        // because _ship tracks only one vehicle.
        int[] capacities = { 300, 500, 500, 200 };
        for (int i = 0; i < prefabs.Length; i++)
        {
            var fuel = PlaceShip(prefabs[i], new Vector3(600f, 50f, 80f + 10f * i)).GetComponent<CalsafenAirshipFuelSystem>();
            Assert.Equal(capacities[i], fuel.Capacity);
            RemoveShip();
        }

        var pilot = PlaceShip("Calsafen_MagicBroom", new Vector3(600f, 50f, 130f)).GetComponent<CalsafenAirshipControlsPilot>();
        // With no core in the inventory this refill only shows "You need Ancient Core.".
        Assert.True(pilot.Interact(Player, false, true));
        _ship.GetComponent<ZNetView>().GetZDO().Set(FuelKey, 200f);
        // The tank is filled to the broom's capacity of 200, both on the ZDO and in the private
        // _fuel field, so both sources agree that it is full; the next refill is then refused and
        // the core stays.
        WorldFixture.SetField(_ship.GetComponent<CalsafenAirshipFuelSystem>(), "_fuel", 200f);
        GiveCores(1);
        Assert.True(pilot.Interact(Player, false, true));

        Assert.Equal(1, Cores());
        Assert.Equal(new[] { "You need Ancient Core.", "Calsafen fuel tank is full." }, MessageHud.instance.m_messages);
    }

    [Fact]
    public void FuelBurnsOneUnitPerConfiguredIntervalOnlyWhileTheLocalPlayerPilots()
    {
        var ship = PlaceShip("Calsafen_AirShipThree", new Vector3(600f, 50f, 150f));
        var pilot = ship.GetComponent<CalsafenAirshipControlsPilot>();
        var fuel = ship.GetComponent<CalsafenAirshipFuelSystem>();
        GiveCores(3);
        for (int i = 0; i < 3; i++)
        {
            pilot.Interact(Player, false, true);
        }

        float interval = Config.FuelInterval.Value;
        // With a 5 s interval: 6 s unpiloted leaves 3 units; 5.5 s of piloting burns one (2); 5 s
        // more, 10.5 s in all, burns another (1); after stopping, 6 s more burns nothing.
        Config.FuelInterval.Value = 5f;
        try
        {
            EngineHost.RunSeconds(6f);
            Assert.Equal(3, fuel.CurrentFuel);

            pilot.Interact(Player, false, false);
            EngineHost.RunSeconds(5.5f);
            Assert.Equal(2, fuel.CurrentFuel);
            EngineHost.RunSeconds(5f);
            Assert.Equal(1f, ship.GetComponent<ZNetView>().GetZDO().GetFloat(FuelKey));

            Player.StopDoodadControl();
            EngineHost.RunSeconds(6f);
            Assert.Equal(1, fuel.CurrentFuel);
        }
        finally
        {
            Config.FuelInterval.Value = interval;
        }
    }

    [Fact]
    public void PilotedFueledShipPushesTurnsAndLiftsWithTheConfiguredForces()
    {
        var ship = PlaceShip("Calsafen_AirShipTwo", new Vector3(600f, 200f, 200f));
        var pilot = ship.GetComponent<CalsafenAirshipControlsPilot>();
        // The CalsafenAirshipRigidbody component is only expected after these frames have run.
        EngineHost.RunFrames(2);
        Assert.NotNull(ship.GetComponent<CalsafenAirshipRigidbody>());
        var body = ship.GetComponent<Rigidbody>();
        GiveCores(1);
        // One core is added first, then the ship is piloted, so thrust has fuel to use.
        pilot.Interact(Player, false, true);
        pilot.Interact(Player, false, false);

        float cruise = Config.CruiseForce.Value;
        try
        {
            body.linearVelocity = Vector3.zero;
            EngineHost.PressKey(KeyCode.W);
            EngineHost.PressKey(KeyCode.Space);
            EngineHost.RunSeconds(0.5f);
            float forward = body.linearVelocity.z;
            Assert.True(forward > 1f, $"forward speed {forward}");
            Assert.True(body.linearVelocity.y > 5f, $"climb speed {body.linearVelocity.y}");

            EngineHost.ReleaseAllKeys();
            body.linearVelocity = Vector3.zero;
            // With the cruise force tripled, forward speed must also triple to within 1%, so speed
            // after 0.5 s is linear in CruiseForce.
            Config.CruiseForce.Value = cruise * 3f;
            EngineHost.PressKey(KeyCode.W);
            EngineHost.PressKey(KeyCode.LeftControl);
            EngineHost.RunSeconds(0.5f);
            Assert.InRange(body.linearVelocity.z, forward * 2.99f, forward * 3.01f);
            // LeftControl descends faster than the unfuelled fall of about -4.9 (gravity × 0.5 s),
            // so descent thrust adds to gravity.
            Assert.True(body.linearVelocity.y < -8f, $"descent speed {body.linearVelocity.y}");

            EngineHost.ReleaseAllKeys();
            EngineHost.PressKey(KeyCode.A);
            EngineHost.RunSeconds(0.5f);
            // Turning left for 0.5 s lowers the yaw by TurnSpeed × 0.5, which wraps below 360;
            // with a TurnSpeed of 20 that is 350 ± 1.5 degrees.
            Assert.InRange(ship.transform.eulerAngles.y, 360f - Config.TurnSpeed.Value * 0.5f - 1.5f, 360f - Config.TurnSpeed.Value * 0.5f + 1.5f);
        }
        finally
        {
            Config.CruiseForce.Value = cruise;
        }
    }

    [Fact]
    public void WithoutFuelOrPilotThereIsNoThrustOnlyGravity()
    {
        // No fuel is ever added to this ship.
        var ship = PlaceShip("Calsafen_AirShipOne", new Vector3(600f, 200f, 250f));
        var pilot = ship.GetComponent<CalsafenAirshipControlsPilot>();
        EngineHost.RunFrames(2);
        var body = ship.GetComponent<Rigidbody>();
        EngineHost.PressKey(KeyCode.W);
        EngineHost.PressKey(KeyCode.Space);

        body.linearVelocity = Vector3.zero;
        EngineHost.RunSeconds(0.5f);
        Vector3 unpiloted = body.linearVelocity;
        pilot.Interact(Player, false, false);
        body.linearVelocity = Vector3.zero;
        EngineHost.RunSeconds(0.5f);

        // Unpiloted, the ship has no forward speed and only falls; piloted without fuel, it
        // reaches exactly the same velocity.
        Assert.Equal(0f, unpiloted.z);
        Assert.True(unpiloted.y < -4f, $"fall speed {unpiloted.y}");
        Assert.Equal(unpiloted, body.linearVelocity);
    }

    [Fact]
    public void SavedAndReloadedShipComesBackOnceAtItsSavedPoseWithItsFuel()
    {
        var ship = PlaceShip("Calsafen_AirShipOne", new Vector3(600f, 0f, 300f));
        EngineHost.RunFrames(2);
        GiveCores(2);
        ship.GetComponent<CalsafenAirshipControlsPilot>().Interact(Player, false, true);
        ship.GetComponent<CalsafenAirshipControlsPilot>().Interact(Player, false, true);
        // Made kinematic so the pose set next stays put until the save.
        ship.GetComponent<Rigidbody>().isKinematic = true;
        var pose = (Position: new Vector3(620f, 30f, 310f), Rotation: Quaternion.Euler(0f, 90f, 0f));
        ship.transform.SetPositionAndRotation(pose.Position, pose.Rotation);
        Player.Interact(ship, false, false);
        EngineHost.RunSeconds(5.1f);
        // After 5.1 s of piloting, the engine flag is stored on the ZDO.
        Assert.True(ship.GetComponent<ZNetView>().GetZDO().GetBool("calsafen_airship_engine"));
        Player.StopDoodadControl();

        try
        {
            ValheimHost.SaveWorld();
            ValheimHost.ReloadWorld();
            EngineHost.RunFrames(1);

            // Single also checks that the ship came back exactly once; it is the only persistence
            // component east of x = 550. Assigning it to _ship lets Dispose destroy it.
            var restored = Object.FindObjectsByType<CalsafenAirshipPersistence>(FindObjectsSortMode.None).Single(p => p.transform.position.x > 550f).gameObject;
            _ship = restored;
            Assert.True(Vector3.Distance(pose.Position, restored.transform.position) < 0.05f);
            Assert.True(Quaternion.Angle(pose.Rotation, restored.transform.rotation) < 0.1f);
            Assert.Equal(2, restored.GetComponent<CalsafenAirshipFuelSystem>().CurrentFuel);

            restored.GetComponent<Rigidbody>().isKinematic = true;
            var zdo = restored.GetComponent<ZNetView>().GetZDO();
            var moved = new Vector3(640f, 30f, 310f);
            restored.transform.position = moved;
            EngineHost.RunFrames(3);
            // The moved ship is not pulled back to its saved pose.
            Assert.Equal(moved, restored.transform.position);
            // DestroyImmediate bypasses ZNetScene.Destroy, so the ZDO is kept and shows that the
            // moved position was written to it.
            Object.DestroyImmediate(restored);
            Assert.Equal(moved, zdo.GetPosition());
        }
        finally
        {
            // The save and reload replaced the world, so the fixture's world is started again for
            // the tests that follow.
            _world.StartWorld();
        }
    }
}
