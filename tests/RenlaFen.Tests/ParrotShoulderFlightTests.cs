/*
 * Drives the G-key shoulder perch and follow flight through simulated key presses and frames,
 * around the fixture's local player at the origin. Parrot spawns a tamed PR_Parrot1 that follows
 * the player, optionally with takeoff suppressed so it stays grounded, and records it for cleanup.
 * Flight state is read from the private m_followState field, and network state from the ZDO keys
 * PR_shoulder, PR_shoulder_owner and PR_flightMode. Multi-peer cases are staged by changing ZDO
 * owners and ValheimHost.SessionID. Dispose undoes all of it before the next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenlaFen.Parrots;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace RenlaFen.Tests;

/// <summary>Shoulder perch (key G) and follow flight of tamed macaws following the local player at the origin.</summary>
[Collection("World")]
public sealed class ParrotShoulderFlightTests : IDisposable
{
    private readonly WorldFixture _world;
    /// <summary>
    /// Every parrot spawned by Parrot, destroyed in Dispose.
    /// </summary>
    private readonly List<GameObject> _placed = new();
    /// <summary>
    /// The session id at construction. Some tests switch identity, so Dispose restores it.
    /// </summary>
    private readonly long _session = ValheimHost.SessionID;
    /// <summary>
    /// Parrot sound sources that existed before the test. Dispose destroys only the ones not in
    /// this set.
    /// </summary>
    private readonly HashSet<AudioSource> _sounds = Sounds("PR_SFX_").ToHashSet();

    public ParrotShoulderFlightTests(WorldFixture world)
    {
        _world = world;
        // Old HUD messages are cleared so Said sees only this test's messages.
        MessageHud.instance.m_messages.Clear();
    }

    public void Dispose()
    {
        ValheimHost.SessionID = _session;
        EngineHost.ReleaseAllKeys();
        // Spawned parrots and new parrot sounds are destroyed immediately, so nothing survives
        // into the next test. Entries already destroyed in the test compare as null and are
        // skipped.
        _placed.Concat(Sounds("PR_SFX_").Where(sound => !_sounds.Contains(sound)).Select(sound => sound.gameObject)).Where(go => go != null).ToList().ForEach(Object.DestroyImmediate);
        // The static MountedParrot is cleared through reflection, so a perch can't carry over into
        // another test.
        typeof(ShoulderParrot).GetProperty(nameof(ShoulderParrot.MountedParrot)).SetValue(null, null);
        _world.Player.transform.position = Vector3.zero;
        // Velocity is zeroed as well as position, so motion from a held W key doesn't carry into
        // the next test.
        _world.Player.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
        EngineHost.Frame();
    }

    /// <summary>A tamed PR_Parrot1 following the player; a grounded one is kept from taking off by its own rolls.</summary>
    private GameObject Parrot(Vector3 position, bool grounded = true)
    {
        GameObject parrot = Object.Instantiate(ZNetScene.instance.GetPrefab("PR_Parrot1"), position, Quaternion.identity);
        _placed.Add(parrot);
        parrot.GetComponent<Tameable>().Tame();
        // Commands the tamed parrot to the local player, making it a follower.
        parrot.GetComponent<Tameable>().Command(_world.Player, false);
        if (grounded)
        {
            // 1000 seconds is longer than any test runs, so a grounded parrot never takes off on
            // its own.
            parrot.GetComponent<ParrotFlightBehavior>().SuppressTakeoff(1000f);
        }

        // One frame lets the parrot's setup run before the test uses it.
        EngineHost.Frame();
        return parrot;
    }

    /// <summary>
    /// The key is held for one frame plus the given seconds. Zero seconds makes a short press and
    /// longer makes a hold. The final frame lets the release be handled.
    /// </summary>
    private static void Press(KeyCode key, float seconds = 0f)
    {
        EngineHost.PressKey(key);
        EngineHost.Frame();
        EngineHost.RunSeconds(seconds);
        EngineHost.ReleaseKey(key);
        EngineHost.Frame();
    }

    private static IEnumerable<AudioSource> Sounds(string prefix) => Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(sound => sound.name.StartsWith(prefix));

    private static bool OnShoulder(GameObject parrot) => parrot.GetComponent<ShoulderParrot>().IsOnShoulder;

    /// <summary>
    /// The private follow state's ToString gives the names compared in tests: Grounded,
    /// Approaching, Orbiting and Landing.
    /// </summary>
    private static string State(GameObject parrot) => WorldFixture.GetField<object>(parrot.GetComponent<ParrotFlightBehavior>(), "m_followState").ToString();

    private static ZDO Zdo(GameObject parrot) => parrot.GetComponent<ZNetView>().GetZDO();

    private static bool Said(string message) => MessageHud.instance.m_messages.Contains(message);

    private Vector3 ChestPerch()
    {
        Transform chest = _world.Player.GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.Chest);
        // The expected perch is the chest bone shifted 0.05 right, 0.25 up and 0.03 back in the
        // bone's own frame. It is recomputed on each call, so it follows a moved player.
        return chest.position + chest.right * 0.05f + chest.up * 0.25f - chest.forward * 0.03f;
    }

    /// <summary>
    /// Positions match within 5 cm by default.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.05f) => Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, was {actual}");

    [Fact]
    public void ShortPressPerchesACloseParrotOnTheChestWithItsBodyOffAndPressingAgainHopsItDown()
    {
        GameObject parrot = Parrot(new Vector3(2f, 0f, 0f));

        Press(KeyCode.G);
        // One second lets the mount settle before its state is checked.
        EngineHost.RunSeconds(1f);

        Assert.True(OnShoulder(parrot));
        Assert.Same(parrot.GetComponent<ShoulderParrot>(), ShoulderParrot.MountedParrot);
        // While perched the body is switched off: AI, Character and collider are disabled, and the
        // Rigidbody is kinematic without gravity so it rides the chest.
        Assert.False(parrot.GetComponent<MonsterAI>().enabled || parrot.GetComponent<Character>().enabled || parrot.GetComponent<CapsuleCollider>().enabled);
        Assert.True(parrot.GetComponent<Rigidbody>().isKinematic && !parrot.GetComponent<Rigidbody>().useGravity);
        Assert.True(Zdo(parrot).GetBool("PR_shoulder"));
        // The perch is published in the ZDO together with the player's ZDO id as the shoulder
        // owner.
        Assert.Equal(_world.Player.GetComponent<ZNetView>().GetZDO().m_uid, Zdo(parrot).GetZDOID("PR_shoulder_owner"));
        Near(ChestPerch(), parrot.transform.position);
        // The player is moved, and one frame later the parrot is still at the chest, so it tracks
        // the bone each frame.
        _world.Player.transform.position = new Vector3(1f, 0f, 1f);
        EngineHost.Frame();
        Near(ChestPerch(), parrot.transform.position);

        Press(KeyCode.G);
        EngineHost.RunSeconds(1f);

        Assert.False(OnShoulder(parrot));
        Assert.Null(ShoulderParrot.MountedParrot);
        Assert.False(Zdo(parrot).GetBool("PR_shoulder"));
        // With the player at (1, 0, 1), the parrot lands 1.5 m along x from the player on the
        // ground. Standing still, it stays grounded rather than flying.
        Near(new Vector3(2.5f, 0f, 1f), parrot.transform.position);
        Assert.True(parrot.GetComponent<MonsterAI>().enabled && parrot.GetComponent<Character>().enabled && parrot.GetComponent<CapsuleCollider>().enabled);
        Assert.True(!parrot.GetComponent<Rigidbody>().isKinematic && parrot.GetComponent<Rigidbody>().useGravity);
        Assert.False(parrot.GetComponent<Character>().m_flying);
    }

    [Fact]
    public void DismountWhileThePlayerWalksTakesOffIntoFollowFlight()
    {
        GameObject parrot = Parrot(new Vector3(2f, 0f, 0f));
        Press(KeyCode.G);
        EngineHost.RunSeconds(1f);
        // W stays held, so the player is walking when G is pressed to dismount.
        EngineHost.PressKey(KeyCode.W);
        EngineHost.RunSeconds(0.3f);

        Press(KeyCode.G);
        EngineHost.RunSeconds(0.6f);

        Assert.False(OnShoulder(parrot));
        // A dismount while walking goes straight into Orbiting follow flight with AI and gravity
        // off, above 1 m height.
        Assert.Equal("Orbiting", State(parrot));
        Assert.True(parrot.GetComponent<Character>().m_flying && ParrotFlightBehavior.IsInFollowFlight(parrot.GetComponent<Character>()));
        Assert.False(parrot.GetComponent<MonsterAI>().enabled || parrot.GetComponent<Rigidbody>().useGravity);
        Assert.True(parrot.transform.position.y > 1f);
    }

    [Fact]
    public void ShortPressCallsAFarParrotDownWithAWhistleWhileHoldingSummonsItToTheShoulder()
    {
        // 30 m away and free to fly, so G acts on it as a far parrot.
        GameObject called = Parrot(new Vector3(0f, 0f, 30f), grounded: false);
        // A short press whistles and puts the parrot into Landing. Eight seconds later it is
        // grounded within 5 m of the player but not perched.
        Press(KeyCode.G);
        Assert.True(Said("You whistle for your parrot"));
        Assert.Equal("Landing", State(called));
        EngineHost.RunSeconds(8f);
        Assert.Equal("Grounded", State(called));
        Assert.False(OnShoulder(called));
        Assert.True(Vector3.Distance(called.transform.position, _world.Player.transform.position) < 5f);
        // Destroyed directly. Its entry in _placed then compares as null and Dispose skips it.
        Object.DestroyImmediate(called);
        MessageHud.instance.m_messages.Clear();

        GameObject summoned = Parrot(new Vector3(0f, 0f, 30f), grounded: false);
        // Holding G for half a second announces the summon before release, while the parrot is not
        // yet perched.
        EngineHost.PressKey(KeyCode.G);
        EngineHost.RunSeconds(0.5f);
        Assert.True(Said("You call your parrot to your shoulder"));
        Assert.False(OnShoulder(summoned));
        EngineHost.ReleaseKey(KeyCode.G);
        EngineHost.RunSeconds(6f);

        Assert.True(OnShoulder(summoned));
        Assert.False(summoned.GetComponent<MonsterAI>().enabled || ParrotFlightBehavior.IsInFollowFlight(summoned.GetComponent<Character>()));
        // The hold perches the parrot without the short-press whistle also firing.
        Assert.True(Said("Parrot perched on shoulder"));
        Assert.False(Said("You whistle for your parrot"));
    }

    [Fact]
    public void OnePressActsOnceAmongSeveralParrotsAndASummonYieldsToATakenShoulder()
    {
        // The called parrot and the first near one run before the closest (perched) one each frame, the third after it.
        GameObject summoned = Parrot(new Vector3(0f, 0f, 30f), grounded: false);
        // A 0.5 s hold starts a shoulder summon for the far parrot before the near ones exist.
        Press(KeyCode.G, 0.5f);
        // The near parrots are 2.8, 2 and 2.5 m away. The one at -2 on x is the closest and the
        // one expected to perch.
        GameObject[] near = { Parrot(new Vector3(2.8f, 0f, 0f)), Parrot(new Vector3(-2f, 0f, 0f)), Parrot(new Vector3(0f, 0f, -2.5f)) };
        MessageHud.instance.m_messages.Clear();

        // One short press perches only the closest parrot. The pending summon yields to the taken
        // shoulder and its parrot ends grounded, with no HUD message.
        Press(KeyCode.G);
        EngineHost.RunSeconds(8f);

        Assert.Equal(new[] { false, true, false }, near.Select(OnShoulder));
        Assert.False(OnShoulder(summoned));
        Assert.Equal("Grounded", State(summoned));
        Assert.Empty(MessageHud.instance.m_messages);

        // The next press dismounts the perched parrot, leaving none on the shoulder.
        Press(KeyCode.G);
        EngineHost.RunSeconds(1f);

        Assert.DoesNotContain(near.Append(summoned), OnShoulder);
        Assert.Null(ShoulderParrot.MountedParrot);
    }

    [Fact]
    public void AnIdleParrotCloseByPerchesByItselfNowAndThen()
    {
        GameObject parrot = Parrot(new Vector3(2.8f, 0f, 0f));
        ShoulderParrot shoulder = parrot.GetComponent<ShoulderParrot>();
        // Each frame with the timer run out is one attempt (every 45 to 67.5 s in play) at 25%.
        for (int i = 0; i < 100; i++)
        {
            // Forcing the timer to zero makes every frame an attempt. At 25% each, 100 failures in
            // range would have odds of about 0.75^100, around 3e-13, so 2.8 m must be out of
            // range.
            WorldFixture.SetField(shoulder, "m_autoMountTimer", 0f);
            EngineHost.Frame();
        }

        Assert.False(shoulder.IsOnShoulder);

        // At 2 m the attempts are in range. Failing all 200 would have odds of about 0.75^200, so
        // the parrot is expected to perch.
        parrot.transform.position = new Vector3(2f, 0f, 0f);
        for (int i = 0; i < 200 && !shoulder.IsOnShoulder; i++)
        {
            WorldFixture.SetField(shoulder, "m_autoMountTimer", 0f);
            EngineHost.Frame();
        }

        Assert.True(shoulder.IsOnShoulder);
        Assert.True(Said("[G] Parrot perched on shoulder"));
    }

    [Fact]
    public void AFarParrotTakesOffApproachesOrbitsAndLandsAfterThePlayerStandsStill()
    {
        GameObject parrot = Parrot(new Vector3(20f, 0f, 0f), grounded: false);
        Character character = parrot.GetComponent<Character>();
        // A far parrot is in flight from the first frame: Approaching, m_flying set, flight mode 1
        // in the ZDO, and an empty food list.
        Assert.Equal("Approaching", State(parrot));
        Assert.True(ParrotFlightBehavior.IsInFollowFlight(character) && character.m_flying);
        Assert.Equal(1, Zdo(parrot).GetInt("PR_flightMode"));
        Assert.Empty(parrot.GetComponent<MonsterAI>().m_consumeItems);

        EngineHost.RunSeconds(4f);
        // After four seconds, 3 s of samples every 0.1 s must stay 5 to 7 m from the player
        // horizontally and 2.5 to 11.5 m above.
        for (int i = 0; i < 30; i++)
        {
            EngineHost.RunSeconds(0.1f);
            Vector3 offset = parrot.transform.position - _world.Player.transform.position;
            Assert.InRange(new Vector2(offset.x, offset.z).magnitude, 5f, 7f);
            Assert.InRange(offset.y, 2.5f, 11.5f);
        }

        Assert.Equal("Orbiting", State(parrot));
        // Back in orbit, the food list holds these four items in this order.
        Assert.Equal(new[] { "Blueberries", "Raspberry", "Carrot", "Turnip" }, parrot.GetComponent<MonsterAI>().m_consumeItems.Select(item => item.name));
        // Moving the player 40 m away switches the parrot back to Approaching within one frame.
        // The player is then returned.
        _world.Player.transform.position = new Vector3(0f, 0f, 40f);
        EngineHost.Frame();
        Assert.Equal("Approaching", State(parrot));
        _world.Player.transform.position = Vector3.zero;
        EngineHost.Frame();

        // Twelve seconds of standing still bring the parrot down: not flying, body back on, flight
        // mode 0 and at ground height.
        EngineHost.RunSeconds(12f);

        Assert.Equal("Grounded", State(parrot));
        Assert.False(character.m_flying || ParrotFlightBehavior.IsInFollowFlight(character));
        Assert.True(parrot.GetComponent<MonsterAI>().enabled && parrot.GetComponent<Rigidbody>().useGravity);
        Assert.Equal(0, Zdo(parrot).GetInt("PR_flightMode"));
        Assert.True(parrot.transform.position.y < 0.1f);
    }

    [Fact]
    public void WalkingCancelsALandingUnlessTheParrotWasCalled()
    {
        GameObject parrot = Parrot(new Vector3(20f, 0f, 0f), grounded: false);
        // Thirteen seconds of standing still are enough to reach Landing.
        EngineHost.RunSeconds(13f);
        Assert.Equal("Landing", State(parrot));

        EngineHost.PressKey(KeyCode.W);
        EngineHost.RunSeconds(0.5f);
        // Walking cancels an uncalled landing and returns the parrot to orbit.
        Assert.Equal("Orbiting", State(parrot));

        // W is still held. After a G call, the landing holds anyway and ends Grounded. Dispose
        // releases W.
        Press(KeyCode.G);
        EngineHost.RunSeconds(1f);
        Assert.Equal("Landing", State(parrot));
        EngineHost.RunSeconds(4f);
        Assert.Equal("Grounded", State(parrot));
    }

    [Fact]
    public void CallingAParrotAnotherPeerOwnsTakesItOverSoTheKeySetsItDownAgain()
    {
        // A parrot we own sits 4 m away. The one at 2 m, now owned by another session, is the
        // closest.
        Parrot(new Vector3(4f, 0f, 0f));
        GameObject foreign = Parrot(new Vector3(2f, 0f, 0f));
        Zdo(foreign).SetOwner(_session + 1);

        // The press perches the foreign parrot and moves its ownership to this session.
        Press(KeyCode.G);
        Assert.True(OnShoulder(foreign));
        Assert.Equal(_session, Zdo(foreign).GetOwner());
        Assert.True(Zdo(foreign).GetBool("PR_shoulder"));

        Press(KeyCode.G);
        EngineHost.RunSeconds(1f);
        Assert.False(OnShoulder(foreign));
        Assert.Null(ShoulderParrot.MountedParrot);
    }

    [Fact]
    public void ACopyThatIsNotTheOwnerFollowsThePerchAndFlightModeInTheZdo()
    {
        GameObject parrot = Parrot(new Vector3(3f, 0f, 0f));
        ZDO zdo = Zdo(parrot);
        // Another session owns this parrot, so this copy only mirrors what the ZDO says.
        zdo.SetOwner(_session + 1);

        // The shoulder keys are written straight into the ZDO. One frame puts the copy on the
        // chest with collider and gravity off and on the Ignore Raycast layer.
        zdo.Set("PR_shoulder", true);
        zdo.Set("PR_shoulder_owner", _world.Player.GetComponent<ZNetView>().GetZDO().m_uid);
        EngineHost.Frame();
        Near(ChestPerch(), parrot.transform.position);
        Assert.False(parrot.GetComponent<CapsuleCollider>().enabled || parrot.GetComponent<Rigidbody>().useGravity);
        Assert.Equal(LayerMask.NameToLayer("Ignore Raycast"), parrot.layer);
        // The mirrored perch does not set MountedParrot, because this session doesn't own the
        // mount.
        Assert.Null(ShoulderParrot.MountedParrot);

        zdo.Set("PR_shoulder", false);
        EngineHost.Frame();
        Assert.True(parrot.GetComponent<CapsuleCollider>().enabled && !parrot.GetComponent<Rigidbody>().isKinematic);

        // Flight mode 1 in the ZDO turns the copy's AI and gravity off, and 0 turns them back on.
        zdo.Set("PR_flightMode", 1);
        EngineHost.Frame();
        Assert.False(parrot.GetComponent<MonsterAI>().enabled || parrot.GetComponent<Rigidbody>().useGravity);
        zdo.Set("PR_flightMode", 0);
        EngineHost.Frame();
        Assert.True(parrot.GetComponent<MonsterAI>().enabled && parrot.GetComponent<Rigidbody>().useGravity);
    }

    [Fact]
    public void OtherPeersCommandThroughTheOwnerOnlyAsTheFollowPlayersOwnerAndHearTheWhistle()
    {
        GameObject parrot = Parrot(new Vector3(3f, 0f, -3f));
        ParrotFlightBehavior flight = parrot.GetComponent<ParrotFlightBehavior>();
        long owner = _session + 1;
        Zdo(parrot).SetOwner(owner);

        // The parrot's owner is another peer; a stranger's command is dropped there, ours (we own the followed player) is obeyed.
        ValheimHost.SessionID = _session + 2;
        flight.CommandTakeoff();
        ValheimHost.SessionID = _session;
        Assert.Equal("Grounded", State(parrot));
        Assert.Equal(0, Zdo(parrot).GetInt("PR_flightMode"));

        // As this session, which owns the followed player, the command is obeyed: the parrot takes
        // off into orbit with flight mode 1.
        flight.CommandTakeoff();
        Assert.Equal("Orbiting", State(parrot));
        Assert.Equal(1, Zdo(parrot).GetInt("PR_flightMode"));
        flight.CommandLandNearby(false);
        Assert.Equal("Landing", State(parrot));

        Vector3 at = parrot.transform.position;
        // Counts sounds with the given prefix that sit within 1 cm of the parrot's current
        // position.
        Func<string, int> heard = prefab => Sounds(prefab).Count(sound => Vector3.Distance(sound.transform.position, at) < 0.01f);
        // Sent to Everybody, the whistle RPC plays nothing here even after half a second.
        parrot.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, "RPC_PlayWhistleSFX", 1);
        EngineHost.RunSeconds(0.5f);
        Assert.Equal(0, heard("PR_SFX_Whistle") + heard("PR_SFX_Chirp"));
        // Sent to the owner, the whistle plays at once and a chirp follows half a second later.
        parrot.GetComponent<ZNetView>().InvokeRPC(owner, "RPC_PlayWhistleSFX", 1);
        Assert.Equal(1, heard("PR_SFX_Whistle"));
        Assert.Equal(0, heard("PR_SFX_Chirp"));
        EngineHost.RunSeconds(0.5f);
        Assert.Equal(1, heard("PR_SFX_Chirp"));
    }
}
