/*
 * Lets a tamed parrot ride on the local player's shoulder and keeps that perch visible to other
 * clients. Each enabled instance joins a shared set, and on the owning client Update reads a
 * configurable key: a short tap mounts a nearby parrot or whistles a far one down, a hold mounts
 * or summons one to the shoulder, and a press while perched dismounts. Update also rolls
 * occasional automatic perching. Mounting switches off the AI, character movement, flight
 * behaviour, physics and collider and flags the state in the ZDO, and LateUpdate then pins the
 * parrot to the chest bone with an arc in and a hop or takeoff out. Non-owner clients read the ZDO
 * keys and pin their copy to the named player's shoulder.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace RenlaFen.Parrots;

public class ShoulderParrot : MonoBehaviour
{
  internal const string ZInputButtonName = "ParrotCall";
  private const bool s_zinputRegistered = false;
  /// <summary>
  /// Every enabled parrot, added in OnEnable and removed in OnDisable; the search helpers scan it
  /// so whichever instance sees a key press can act on the closest parrot rather than on itself.
  /// </summary>
  private static readonly HashSet<ShoulderParrot> s_instances = new HashSet<ShoulderParrot>();

  /// <summary>
  /// The parrot perched on the local player, or null; Mount sets it and Dismount clears it, and key
  /// presses, summons and auto-mount all check it so a second parrot is not mounted.
  /// </summary>
  public static ShoulderParrot MountedParrot { get; private set; }

  public bool IsOnShoulder => m_onShoulder;

  internal static void RegisterZInputButton(object zinput)
  {
  }

  /// <summary>
  /// Falls back to G when the config entry is absent; its text prefixes the message shown after an
  /// automatic perch.
  /// </summary>
  internal static string GetKeyDisplayName()
      => ParrotsPlugin.ShoulderKey?.Value.ToString() ?? KeyCode.G.ToString();

  /// <summary>
  /// Reads Unity input directly with the same G fallback; GetButton below reports the key being
  /// held rather than newly pressed.
  /// </summary>
  private static bool GetButtonDown()
      => Input.GetKeyDown(ParrotsPlugin.ShoulderKey?.Value ?? KeyCode.G);

  private static bool GetButton()
      => Input.GetKey(ParrotsPlugin.ShoulderKey?.Value ?? KeyCode.G);

  private Character m_parrot;
  private MonsterAI m_ai;
  private Rigidbody m_body;
  private CapsuleCollider m_collider;
  private ZNetView m_nview;
  /// <summary>
  /// Follow target captured when mounting and written back to the AI in FinalizeDismount, even when
  /// it was null.
  /// </summary>
  private GameObject m_savedFollowTarget;
  private bool m_onShoulder;
  /// <summary>
  /// Root layer saved before switching to Ignore Raycast; every unmount path writes it back to the
  /// root and all of its children.
  /// </summary>
  private int m_savedLayer;

  // ZDO keys for shoulder rider sync
  private const string ZDO_ON_SHOULDER = "PR_shoulder";
  /// <summary>
  /// The owner writes a bool and the perching player's ZDOID under these keys; other clients poll
  /// them in SyncRemoteShoulder.
  /// </summary>
  private const string ZDO_SHOULDER_OWNER = "PR_shoulder_owner";

  // Remote shoulder tracking (non-owner instances)
  private bool m_remoteOnShoulder;
  /// <summary>
  /// Set only on non-owner clients while the ZDO says the parrot is perched; the player is resolved
  /// from the stored ZDOID.
  /// </summary>
  private Player m_remoteOwnerPlayer;
  private Transform m_remoteShoulderBone;

  // Auto-mount state
  private float m_autoMountTimer;
  private const float AutoMountMinInterval = 45f;
  private const float AutoMountChance = 0.25f;
  private const float AutoMountMaxDist = 2.5f;
  /// <summary>
  /// Cutoff for mounting directly; a called parrot farther away is told to land or summoned
  /// instead.
  /// </summary>
  private const float MountRange = 5f;
  /// <summary>
  /// Set to 1 s by Dismount and counted down in Update; while positive, both search helpers skip
  /// this parrot.
  /// </summary>
  private float m_dismountCooldown;

  // Recovery flags
  private bool m_loggedKinematicReset;
  /// <summary>
  /// Make each external-reset warning appear once per mount; Mount clears them.
  /// </summary>
  private bool m_loggedCharacterReset;

  // Shoulder bone tracking
  private Transform m_shoulderBone;
  /// <summary>
  /// Fallback offsets from the player root, used only when no chest bone was found.
  /// </summary>
  private const float ShoulderHeight = 1.62f;
  /// <summary>
  /// Offset in the chest bone's own right/up/forward axes, so it follows the bone's rotation.
  /// </summary>
  private static readonly Vector3 ShoulderLocalOffset = new Vector3(0.05f, 0.25f, -0.03f);
  private const float ShoulderRight = 0.27f;
  private const float ShoulderForward = -0.03f;

  // Mount/dismount visual transitions
  private bool m_mountTransition;
  private float m_mountTransitionTimer;
  private float m_mountTransitionDuration;
  private Vector3 m_mountStartOffset;
  /// <summary>
  /// Mount duration scales with the start distance: 0 m gives 0.3 s and 10 m or more gives 1.2 s.
  /// </summary>
  private const float MountTransitionMinDuration = 0.3f;
  private const float MountTransitionMaxDuration = 1.2f;
  private const float MountArcHeight = 0.5f;

  private bool m_dismountTransition;
  private float m_dismountTransitionTimer;
  private Vector3 m_dismountStartPos;
  private Vector3 m_dismountTargetPos;
  private Quaternion m_dismountStartRot;
  private bool m_dismountToFlight;
  /// <summary>
  /// Hop and takeoff use separate durations and arc peaks, picked by m_dismountToFlight.
  /// </summary>
  private const float DismountHopDuration = 0.6f;
  private const float DismountHopArcHeight = 0.4f;
  private const float DismountTakeoffDuration = 0.4f;
  private const float DismountTakeoffArcHeight = 0.5f;

  // Input state
  private static int s_lastKeyFrame = -1;
  /// <summary>
  /// Pressed waits for either a release (short press) or the hold time (long press); HeldTriggered
  /// makes the later release do nothing more.
  /// </summary>
  private enum KeyState { Idle, Pressed, HeldTriggered }
  private KeyState m_keyState = KeyState.Idle;
  private float m_keyDownTime;
  /// <summary>
  /// Set by a long press on a parrot too far to mount at once; CheckSummonedArrival mounts it once
  /// it comes within 10 m.
  /// </summary>
  private bool m_summonedToShoulder;
  /// <summary>
  /// Key state from this instance's previous Update, used to detect the release edge.
  /// </summary>
  private bool m_buttonWasDown;

  private void Awake()
  {
    m_parrot = GetComponent<Character>();
    m_ai = GetComponent<MonsterAI>();
    m_body = GetComponent<Rigidbody>();
    m_collider = GetComponent<CapsuleCollider>();
    m_nview = GetComponent<ZNetView>();
    // A random first delay keeps parrots spawned together from rolling auto-mount on the same
    // frame.
    m_autoMountTimer = UnityEngine.Random.Range(20f, 60f);
  }

  private void OnEnable() => s_instances.Add(this);
  private void OnDisable() => s_instances.Remove(this);

  private void Update()
  {
    // Non-owner: sync shoulder state from ZDO
    if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
    {
      SyncRemoteShoulder();
      return;
    }

    // During the dismount animation, input and auto-mount are skipped and LateUpdate drives the
    // transition to its end.
    if (m_dismountTransition) return;

    if (m_onShoulder)
    {
      Player player = Player.m_localPlayer;
      if (player == null || player.IsDead())
      {
        Dismount();
        return;
      }

      // Stamping the frame keeps the same press from being read as a new mount press by another
      // instance later in this frame, after Dismount has cleared MountedParrot.
      if (GetButtonDown() && Time.frameCount != s_lastKeyFrame)
      {
        s_lastKeyFrame = Time.frameCount;
        ParrotsPlugin.ParrotsLogger.LogDebug("[Shoulder] Dismount key pressed");
        Dismount();
      }
    }
    else
    {
      // Untamed or dead parrots take no input and never auto-mount.
      if (m_parrot == null) return;
      if (m_parrot.IsDead()) return;
      if (!m_parrot.IsTamed()) return;

      if (m_dismountCooldown > 0f)
        m_dismountCooldown -= Time.deltaTime;

      Player player = Player.m_localPlayer;
      if (player == null) return;

      bool hasZInput = false;
      // Hold threshold in seconds, 0.4 when the config entry is missing.
      float holdTime = ParrotsPlugin.ShoulderHoldTime?.Value ?? 0.4f;

      bool buttonDown = GetButton();
      bool buttonPressed = GetButtonDown();
      // A release is true only on the first frame the key is up after having been down.
      bool buttonUp = m_buttonWasDown && !buttonDown;
      m_buttonWasDown = buttonDown;

      if (!hasZInput)
      {
        // Every parrot runs this input code, but the press acts on the closest callable parrot
        // rather than this one. The shared frame stamp, set here by the first parrot to see the
        // press, keeps one press from being handled once per parrot; a press while a parrot is
        // perched belongs to its dismount.
        if (buttonPressed && Time.frameCount != s_lastKeyFrame && MountedParrot == null)
        {
          s_lastKeyFrame = Time.frameCount;
          m_keyState = KeyState.Pressed;
          m_keyDownTime = Time.time;
        }

        // Only the instance that recorded the press reaches Pressed; for example, with a 0.4 s
        // threshold, still holding at 0.45 s fires the long press once and moves to HeldTriggered.
        if (m_keyState == KeyState.Pressed && buttonDown && (Time.time - m_keyDownTime) >= holdTime)
        {
          m_keyState = KeyState.HeldTriggered;
          s_lastKeyFrame = Time.frameCount;
          HandleLongPress(player);
        }

        if (buttonUp)
        {
          // Still Pressed on release means the key was let go before the hold threshold, e.g.
          // after 0.25 s with a 0.4 s threshold, so it counts as a short press.
          if (m_keyState == KeyState.Pressed)
          {
            s_lastKeyFrame = Time.frameCount;
            HandleShortPress(player);
          }
          m_keyState = KeyState.Idle;
        }
      }
      else
      {
        if (m_keyState != KeyState.Idle)
          m_keyState = KeyState.Idle;
      }

      // Both checks run every frame on each tamed, live, unperched parrot for itself, independent
      // of which instance handled the key.
      CheckSummonedArrival(player);
      CheckAutoMount(player);
    }
  }

  /// <summary>
  /// LateUpdate runs after animation has posed the player, so the parrot follows the chest bone's
  /// pose for this frame. The three branches cover the owner perched, the owner dismounting and the
  /// remote mirror.
  /// </summary>
  private void LateUpdate()
  {
    if (m_onShoulder)
    {
      UpdateShoulderPosition();
    }
    else if (m_dismountTransition)
    {
      UpdateDismountTransition();
    }
    else if (m_remoteOnShoulder)
    {
      UpdateRemoteShoulderPosition();
    }
  }

  /// <summary>
  /// Returns the nearest tamed, live, unperched, non-cooling parrot that follows nobody or this
  /// player. Starting the best distance at MountRange makes 5 m the cutoff, so the result is null
  /// if none is closer.
  /// </summary>
  private static ShoulderParrot FindClosestMountable(Player player)
  {
    ShoulderParrot closest = null;
    float closestDist = MountRange;

    foreach (ShoulderParrot sp in s_instances)
    {
      if (sp.m_parrot == null) continue;
      if (!sp.m_parrot.IsTamed() || sp.m_parrot.IsDead()) continue;
      if (sp.m_onShoulder || sp.m_remoteOnShoulder) continue;
      if (sp.m_dismountCooldown > 0f) continue;
      if (sp.m_ai != null && ParrotCompat.GetFollowTargetSafe(sp.m_ai) != null && ParrotCompat.GetFollowTargetSafe(sp.m_ai) != player.gameObject)
        continue;

      float d = Vector3.Distance(sp.transform.position, player.transform.position);
      if (d < closestDist)
      {
        closestDist = d;
        closest = sp;
      }
    }

    return closest;
  }

  /// <summary>
  /// Same filters as FindClosestMountable, but it has no distance limit and it requires a
  /// MonsterAI, because callers may have to set a follow target on it.
  /// </summary>
  private static ShoulderParrot FindClosestCallable(Player player)
  {
    ShoulderParrot closest = null;
    float closestDist = float.MaxValue;
    foreach (ShoulderParrot sp in s_instances)
    {
      if (sp.m_parrot == null) continue;
      if (!sp.m_parrot.IsTamed() || sp.m_parrot.IsDead()) continue;
      if (sp.m_onShoulder || sp.m_remoteOnShoulder) continue;
      if (sp.m_dismountCooldown > 0f) continue;
      if (sp.m_ai == null) continue;
      if (ParrotCompat.GetFollowTargetSafe(sp.m_ai) != null && ParrotCompat.GetFollowTargetSafe(sp.m_ai) != player.gameObject)
        continue;
      float dist = Vector3.Distance(sp.transform.position, player.transform.position);
      if (dist < closestDist)
      {
        closestDist = dist;
        closest = sp;
      }
    }
    return closest;
  }

  /// <summary>
  /// Only acts when the parrot has AI and no follow target. It goes through Tameable.Command when a
  /// Tameable is present; otherwise it sets the target directly, and the warning notes that this
  /// change is not synced.
  /// </summary>
  private static void EnsureFollow(ShoulderParrot target, Player player)
  {
    if (target.m_ai != null && ParrotCompat.GetFollowTargetSafe(target.m_ai) == null)
    {
      Tameable tameable = target.GetComponent<Tameable>();
      if (tameable != null)
      {
        tameable.Command(player, false);
        ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger, "[Shoulder] Whistle overrides STAY → Follow (via Tameable.Command RPC)");
      }
      else
      {
        ParrotCompat.SetFollowTargetSafe(target.m_ai, player.gameObject);
        ParrotsPlugin.ParrotsLogger.LogWarning("[Shoulder] Whistle follow: no Tameable found, direct set (not synced)");
      }
    }
  }

  /// <summary>
  /// Picks the closest callable parrot and makes it follow. At 3 m, with nothing perched, it mounts
  /// at once; at 12 m it asks the flight behaviour to land nearby, plays the call sounds and shows
  /// the whistle message.
  /// </summary>
  private void HandleShortPress(Player player)
  {
    ShoulderParrot closest = FindClosestCallable(player);
    if (closest == null) return;
    EnsureFollow(closest, player);
    float dist = Vector3.Distance(closest.transform.position, player.transform.position);
    if (dist < MountRange && MountedParrot == null)
    {
      closest.Mount();
    }
    else
    {
      var flightBehavior = closest.GetComponent<ParrotFlightBehavior>();
      if (flightBehavior != null)
      {
        flightBehavior.CommandLandNearby(false);
        PlayCallSFX(closest.transform.position);
        player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$parrot_whistle"), 0, null);
      }
    }
  }

  /// <summary>
  /// Like the short press, but a far parrot is summoned: CommandLandNearby gets true and the parrot
  /// is flagged so it perches on arrival. The sound and message play whether it mounts or is
  /// summoned.
  /// </summary>
  private void HandleLongPress(Player player)
  {
    if (MountedParrot != null)
      return;
    ShoulderParrot closest = FindClosestCallable(player);
    if (closest == null) return;
    EnsureFollow(closest, player);
    float dist = Vector3.Distance(closest.transform.position, player.transform.position);
    if (dist < MountRange)
    {
      closest.Mount();
    }
    else
    {
      var flightBehavior = closest.GetComponent<ParrotFlightBehavior>();
      if (flightBehavior != null)
      {
        flightBehavior.CommandLandNearby(true);
      }
      closest.m_summonedToShoulder = true;
    }
    PlayCallSFX(closest.transform.position);
    player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$parrot_call_shoulder"), 0, null);
  }

  /// <summary>
  /// A pending summon is dropped if another parrot got perched first. The 10 m arrival radius is
  /// wider than MountRange, so a summoned parrot perches sooner than a whistled one could.
  /// </summary>
  private void CheckSummonedArrival(Player player)
  {
    if (!m_summonedToShoulder || m_onShoulder) return;
    if (MountedParrot != null)
    {
      m_summonedToShoulder = false;
      return;
    }
    float dist = Vector3.Distance(transform.position, player.transform.position);
    if (dist < 10f)
    {
      m_summonedToShoulder = false;
      Mount();
      player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$parrot_perched"), 0, null);
    }
  }

  /// <summary>
  /// Spawns the whistle at the local player, schedules a chirp at the called parrot's position 0.4
  /// s later, then broadcasts an RPC to every client; the coroutine runs on this instance, not the
  /// called one.
  /// </summary>
  private void PlayCallSFX(Vector3 parrotPosition)
  {
    ZNetScene zns = ZNetScene.instance;
    if (zns == null) return;

    Player player = Player.m_localPlayer;
    if (player != null)
    {
      GameObject whistlePrefab = zns.GetPrefab("PR_SFX_Whistle");
      if (whistlePrefab != null)
      {
        UnityEngine.Object.Instantiate(whistlePrefab, player.transform.position, Quaternion.identity);
      }
    }

    StartCoroutine(DelayedChirpResponse(parrotPosition, 0.4f));

    if (m_nview != null && m_nview.IsValid())
    {
      m_nview.InvokeRPC(ZNetView.Everybody, "RPC_PlayWhistleSFX", 1);
    }
  }

  /// <summary>
  /// The position is captured at call time, so the chirp plays where the parrot was when it was
  /// called.
  /// </summary>
  private static System.Collections.IEnumerator DelayedChirpResponse(Vector3 position, float delay)
  {
    yield return new WaitForSeconds(delay);
    var zns = ZNetScene.instance;
    if (zns == null) yield break;
    GameObject chirp = zns.GetPrefab("PR_SFX_Chirp");
    if (chirp != null)
    {
      UnityEngine.Object.Instantiate(chirp, position, Quaternion.identity);
    }
  }

  /// <summary>
  /// On each timer expiry: reroll the interval, then require the parrot within 2.5 m, the parrot
  /// moving at most 0.5 m/s and the player at most 1 m/s, then pass a 25% roll. A failed check
  /// waits a full new interval.
  /// </summary>
  private void CheckAutoMount(Player player)
  {
    if (MountedParrot != null) return;

    m_autoMountTimer -= Time.deltaTime;
    if (m_autoMountTimer > 0f) return;

    // The interval is rerolled before the checks, so a failing check does not retry every frame.
    m_autoMountTimer = UnityEngine.Random.Range(AutoMountMinInterval, AutoMountMinInterval * 1.5f);

    if (Vector3.Distance(transform.position, player.transform.position) > AutoMountMaxDist) return;
    if (m_body != null && m_body.linearVelocity.magnitude > 0.5f) return;
    if (player.GetVelocity().magnitude > 1f) return;

    if (UnityEngine.Random.value < AutoMountChance)
    {
      Mount();
      string key = GetKeyDisplayName();
      player.Message(MessageHud.MessageType.Center, "[" + key + "] " + Localization.instance.Localize("$parrot_perched"), 0, null);
    }
  }

  /// <summary>
  /// Sets the perch state and ZDO flags, disables every component that could move the parrot, then
  /// starts the flight arc that UpdateShoulderPosition plays out.
  /// </summary>
  private void Mount()
  {
    Player player = Player.m_localPlayer;
    if (player == null) return;

    ParrotsPlugin.ParrotsLogger.LogDebug($"[Shoulder] Mount START - pos={transform.position}, isKinematic={m_body?.isKinematic}, useGravity={m_body?.useGravity}");

    m_onShoulder = true;
    MountedParrot = this;
    m_loggedKinematicReset = false;
    m_loggedCharacterReset = false;

    // Ownership is claimed first: only the owner's Update reads the key that dismounts it, and only
    // the owner writes the keys below.
    if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
      m_nview.ClaimOwnership();

    // ZDO-Sync: Schultersitz-Status broadcasten
    if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
    {
      m_nview.GetZDO().Set(ZDO_ON_SHOULDER, true);
      ZNetView playerView = player.GetComponent<ZNetView>();
      if (playerView != null && playerView.IsValid())
        m_nview.GetZDO().Set(ZDO_SHOULDER_OWNER, playerView.GetZDO().m_uid);
    }

    // A missing chest bone leaves this null, and ComputeShoulderPosForPlayer then uses the fixed
    // fallback offsets.
    m_shoulderBone = null;
    Animator playerAnim = player.GetComponentInChildren<Animator>();
    if (playerAnim != null)
    {
      m_shoulderBone = playerAnim.GetBoneTransform(HumanBodyBones.Chest);
      ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger, "[Shoulder] Bone tracking: " + (m_shoulderBone != null ? m_shoulderBone.name : "NOT FOUND, using fallback"));
    }

    // Before the AI is turned off: leaving follow flight turns the AI back on.
    ParrotFlightBehavior flightBehavior = GetComponent<ParrotFlightBehavior>();
    if (flightBehavior != null)
    {
      flightBehavior.enabled = false;
    }

    if (m_ai != null)
    {
      m_savedFollowTarget = ParrotCompat.GetFollowTargetSafe(m_ai);
      // The AI is stopped so it does not steer the parrot while LateUpdate writes its position.
      m_ai.enabled = false;
      ParrotsPlugin.ParrotsLogger.LogDebug("[Shoulder] MonsterAI disabled (was following: " + (m_savedFollowTarget != null ? m_savedFollowTarget.name : "null") + ")");
    }

    if (m_parrot != null)
    {
      // Clearing the flying flag and disabling Character keeps the character's own movement from
      // fighting the shoulder position.
      m_parrot.m_flying = false;
      m_parrot.enabled = false;
      ParrotsPlugin.ParrotsLogger.LogDebug("[Shoulder] Character component disabled");
    }

    if (m_body != null)
    {
      m_body.linearVelocity = Vector3.zero;
      m_body.angularVelocity = Vector3.zero;
      // Kinematic without gravity lets the transform be set directly without physics pulling it
      // away.
      m_body.isKinematic = true;
      m_body.useGravity = false;
      ParrotsPlugin.ParrotsLogger.LogDebug($"[Shoulder] Rigidbody set kinematic - isKinematic={m_body.isKinematic}, useGravity={m_body.useGravity}");
    }

    if (m_collider != null)
    {
      // With the collider off, the perched parrot cannot push against the player.
      m_collider.enabled = false;
      ParrotsPlugin.ParrotsLogger.LogDebug("[Shoulder] CapsuleCollider disabled");
    }

    m_savedLayer = gameObject.layer;
    // Unity's built-in Ignore Raycast layer is applied to the whole hierarchy so raycasts pass
    // through the parrot.
    SetLayerRecursive(gameObject, LayerMask.NameToLayer("Ignore Raycast"));
    ParrotsPlugin.ParrotsLogger.LogDebug($"[Shoulder] Layer changed from {m_savedLayer} to Ignore Raycast");

    // Mount-Transition: Parrot fliegt mit Animation zur Schulter
    m_mountStartOffset = transform.position - player.transform.position;
    // The start offset is stored relative to the player, so the arc begins from where the parrot
    // was even if the player moves.
    m_mountTransitionTimer = 0f;
    float mountDist = m_mountStartOffset.magnitude;
    // Example: starting 4 m away gives Clamp01(0.4) = 0.4 and a duration of 0.3 + 0.4 × 0.9 = 0.66
    // s.
    m_mountTransitionDuration = Mathf.Lerp(MountTransitionMinDuration, MountTransitionMaxDuration,
      Mathf.Clamp01(mountDist / 10f));
    m_mountTransition = true;

    Transform visual = transform.Find("Visual");
    if (visual != null)
    {
      Animator anim = visual.GetComponent<Animator>();
      if (anim != null)
      {
        // The flying pose plays during the approach; UpdateShoulderPosition switches it off on
        // arrival.
        anim.SetBool("flying", true);
        anim.SetFloat("forward_speed", 2f);
      }
    }

    ParrotsPlugin.ParrotsLogger.LogDebug($"[Shoulder] Mount COMPLETE - pos={transform.position}, isKinematic={m_body?.isKinematic}, Character.enabled={m_parrot?.enabled}");
  }

  /// <summary>
  /// Chooses takeoff when the player moves faster than 1 m/s, otherwise a hop to the ground.
  /// Components stay disabled until FinalizeDismount ends the animation.
  /// </summary>
  private void Dismount()
  {
    ParrotsPlugin.ParrotsLogger.LogDebug($"[Shoulder] Dismount START - pos={transform.position}");

    Player player = Player.m_localPlayer;
    float playerSpeed = player != null
      ? player.GetVelocity().magnitude
      : 0f;
    m_dismountToFlight = playerSpeed > 1f;

    m_onShoulder = false;
    MountedParrot = null;
    m_dismountCooldown = 1f;
    m_summonedToShoulder = false;

    // ZDO-Sync: Schultersitz-Status beenden
    if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
    {
      m_nview.GetZDO().Set(ZDO_ON_SHOULDER, false);
      // Clearing the keys makes remote copies release the parrot on their next SyncRemoteShoulder.
      m_nview.GetZDO().Set(ZDO_SHOULDER_OWNER, ZDOID.None);
    }

    m_dismountStartPos = transform.position;
    m_dismountStartRot = transform.rotation;

    if (m_dismountToFlight)
    {
      // The takeoff target is 1.5 m up, 1.5 m to the player's right and 0.5 m ahead of the perch
      // position.
      m_dismountTargetPos = player != null
        ? m_dismountStartPos + Vector3.up * 1.5f + player.transform.right * 1.5f + player.transform.forward * 0.5f
        : m_dismountStartPos + Vector3.up * 1.5f;
    }
    else
    {
      Vector3 playerPos = player != null
        ? player.transform.position + player.transform.right * 1.5f
        : transform.position + Vector3.right * 1.5f;
      // The hop lands 1.5 m to the player's right at terrain height; without a ZoneSystem the
      // target height becomes 0.
      float groundY = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(playerPos) : 0f;
      playerPos.y = groundY;
      m_dismountTargetPos = playerPos;
    }

    m_dismountTransitionTimer = 0f;
    m_dismountTransition = true;

    Transform visual = transform.Find("Visual");
    if (visual != null)
    {
      Animator anim = visual.GetComponent<Animator>();
      if (anim != null)
      {
        anim.SetBool("flying", true);
        anim.SetFloat("forward_speed", m_dismountToFlight ? 3f : 1f);
      }
    }

    ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger, "[Shoulder] Dismount transition: " + (m_dismountToFlight ? "TAKEOFF" : "HOP"));
  }

  /// <summary>
  /// Aborts straight to FinalizeDismount if the player or parrot dies. Smoothstep eases the glide,
  /// and the parabola 4t(1−t)·h peaks at t = 0.5; for a hop at t = 0.5 the parrot is halfway across
  /// and 0.4 m above the line.
  /// </summary>
  private void UpdateDismountTransition()
  {
    Player player = Player.m_localPlayer;
    if (player == null || player.IsDead() || m_parrot == null || m_parrot.IsDead())
    {
      FinalizeDismount();
      return;
    }

    float duration = m_dismountToFlight ? DismountTakeoffDuration : DismountHopDuration;
    float arcHeight = m_dismountToFlight ? DismountTakeoffArcHeight : DismountHopArcHeight;

    m_dismountTransitionTimer += Time.deltaTime;
    float t = Mathf.Clamp01(m_dismountTransitionTimer / duration);
    float smoothT = t * t * (3f - 2f * t);

    float arc = 4f * t * (1f - t) * arcHeight;

    Vector3 pos = Vector3.Lerp(m_dismountStartPos, m_dismountTargetPos, smoothT);
    pos.y += arc;

    transform.position = pos;

    Vector3 flatDir = m_dismountTargetPos - m_dismountStartPos;
    // Damping the vertical part keeps the steep takeoff from tilting the parrot nose-up too far.
    if (m_dismountToFlight) flatDir.y *= 0.3f;
    // LookRotation needs a non-zero direction, so turning is skipped when start and target are
    // under 0.1 m apart.
    if (flatDir.sqrMagnitude > 0.01f)
    {
      Quaternion targetRot = Quaternion.LookRotation(flatDir.normalized);
      transform.rotation = Quaternion.Slerp(m_dismountStartRot, targetRot, smoothT);
    }

    if (t >= 1f)
    {
      FinalizeDismount();
    }
  }

  /// <summary>
  /// Reverses Mount: re-enables Character and the AI with the saved follow target, restores
  /// physics, the collider, the layer and the flight behaviour, then finishes as a takeoff or a
  /// landing.
  /// </summary>
  private void FinalizeDismount()
  {
    m_dismountTransition = false;
    m_shoulderBone = null;

    if (m_parrot != null)
    {
      m_parrot.enabled = true;
    }

    if (m_ai != null)
    {
      m_ai.enabled = true;
      ParrotCompat.SetFollowTargetSafe(m_ai, m_savedFollowTarget);
    }

    if (m_body != null)
    {
      m_body.isKinematic = false;
      m_body.useGravity = true;
    }

    if (m_collider != null)
    {
      m_collider.enabled = true;
    }

    SetLayerRecursive(gameObject, m_savedLayer);

    ParrotFlightBehavior flightBehavior = GetComponent<ParrotFlightBehavior>();
    if (flightBehavior != null)
    {
      flightBehavior.enabled = true;
    }

    if (m_dismountToFlight)
    {
      if (m_parrot != null)
        m_parrot.m_flying = true;
      if (m_body != null)
      {
        Player player = Player.m_localPlayer;
        // With a player, the launch points mostly up, slightly ahead and right of the player; the
        // speed is the character's slow fly speed, or 7 without a character.
        Vector3 dir = player != null
          ? (player.transform.forward * 0.5f + Vector3.up + player.transform.right * 0.3f).normalized
          : Vector3.up;
        float speed = m_parrot != null ? m_parrot.m_flySlowSpeed : 7f;
        m_body.linearVelocity = dir * speed;
      }
      if (flightBehavior != null)
        flightBehavior.CommandTakeoff();
      ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger, "[Shoulder] Dismount TAKEOFF complete — entering orbit");
    }
    else
    {
      if (m_parrot != null)
        m_parrot.m_flying = false;

      Transform visual = transform.Find("Visual");
      if (visual != null)
      {
        Animator anim = visual.GetComponent<Animator>();
        if (anim != null)
        {
          anim.SetBool("flying", false);
          anim.SetFloat("forward_speed", 0f);
        }
      }

      if (flightBehavior != null)
        flightBehavior.SuppressTakeoff(UnityEngine.Random.Range(3f, 6f));

      ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger, "[Shoulder] Dismount HOP complete — grounded");
    }
  }

  /// <summary>
  /// Each frame it re-applies kinematic physics and the disabled Character, because other code may
  /// switch them back on, then follows the shoulder, animated or snapped.
  /// </summary>
  private void UpdateShoulderPosition()
  {
    Player player = Player.m_localPlayer;
    if (player == null || player.IsDead())
    {
      Dismount();
      return;
    }

    if (m_body != null && !m_body.isKinematic)
    {
      if (!m_loggedKinematicReset)
      {
        ParrotsPlugin.ParrotsLogger.LogWarning("[Shoulder] Kinematic was reset by external system, re-applying.");
        m_loggedKinematicReset = true;
      }
      m_body.linearVelocity = Vector3.zero;
      m_body.angularVelocity = Vector3.zero;
      m_body.isKinematic = true;
      m_body.useGravity = false;
    }

    if (m_parrot != null && m_parrot.enabled)
    {
      if (!m_loggedCharacterReset)
      {
        ParrotsPlugin.ParrotsLogger.LogWarning("[Shoulder] Character was re-enabled by external system, disabling.");
        m_loggedCharacterReset = true;
      }
      m_parrot.enabled = false;
    }

    Vector3 shoulderPos = ComputeShoulderPos(player);

    if (m_mountTransition)
    {
      m_mountTransitionTimer += Time.deltaTime;
      float t = Mathf.Clamp01(m_mountTransitionTimer / m_mountTransitionDuration);
      // SmoothStep: langsamer Start + Ankunft
      float smoothT = t * t * (3f - 2f * t);

      float ascent = 4f * t * (1f - t) * MountArcHeight;

      // The start point is the player's current position plus the stored offset, so the arc tracks
      // a walking player while the end point follows the bone.
      Vector3 pos = Vector3.Lerp(player.transform.position + m_mountStartOffset, shoulderPos, smoothT);
      pos.y += ascent;

      transform.position = pos;
      // Slerping from the current rotation, not a stored one, makes the turn converge faster than
      // smoothT alone.
      transform.rotation = Quaternion.Slerp(transform.rotation, player.transform.rotation, smoothT);

      // On arrival the animator drops to the idle, non-flying pose, and later frames just snap to
      // the shoulder.
      if (t >= 1f)
      {
        m_mountTransition = false;
        Transform visual = transform.Find("Visual");
        if (visual != null)
        {
          Animator anim = visual.GetComponent<Animator>();
          if (anim != null)
          {
            anim.SetFloat("forward_speed", 0f);
            anim.SetBool("flying", false);
          }
        }
      }
    }
    else
    {
      transform.position = shoulderPos;
      transform.rotation = player.transform.rotation;
    }
  }

  private Vector3 ComputeShoulderPos(Player player)
  {
    return ComputeShoulderPosForPlayer(player, m_shoulderBone);
  }

  /// <summary>
  /// With a bone, the result is the bone position plus the local offset along the bone's axes.
  /// Without one it is the player root raised 1.62 m, 0.27 m to the right and 0.03 m back.
  /// </summary>
  private Vector3 ComputeShoulderPosForPlayer(Player player, Transform shoulderBone)
  {
    if (shoulderBone != null)
    {
      return shoulderBone.position
           + shoulderBone.right * ShoulderLocalOffset.x
           + shoulderBone.up * ShoulderLocalOffset.y
           + shoulderBone.forward * ShoulderLocalOffset.z;
    }
    return player.transform.position
         + player.transform.up * ShoulderHeight
         + player.transform.right * ShoulderRight
         + player.transform.forward * ShoulderForward;
  }

  /// <summary>
  /// Returns null for ZDOID.None or when no instance with that id is loaded on this client.
  /// </summary>
  private static Player FindPlayerByZDOID(ZDOID playerZDOID)
  {
    if (playerZDOID == ZDOID.None)
      return null;

    ZNetScene zns = ZNetScene.instance;
    GameObject go = zns != null ? zns.FindInstance(playerZDOID) : null;
    if (go != null)
      return go.GetComponent<Player>();

    return null;
  }

  /// <summary>
  /// Acts only on changes of the ZDO flag. If the perching player is not loaded yet, it returns
  /// before setting m_remoteOnShoulder, so the mount is retried on the next frame.
  /// </summary>
  private void SyncRemoteShoulder()
  {
    if (m_nview == null || !m_nview.IsValid()) return;
    bool onShoulder = m_nview.GetZDO().GetBool(ZDO_ON_SHOULDER, false);
    ZDOID ownerZDOID = m_nview.GetZDO().GetZDOID(ZDO_SHOULDER_OWNER);

    if (onShoulder && !m_remoteOnShoulder)
    {
      m_remoteOwnerPlayer = FindPlayerByZDOID(ownerZDOID);
      if (m_remoteOwnerPlayer == null)
        return;

      m_remoteOnShoulder = true;

      // Bone-Tracking wie im Owner-Client aufbauen
      m_remoteShoulderBone = null;
      Animator anim = m_remoteOwnerPlayer.GetComponentInChildren<Animator>();
      if (anim != null)
        m_remoteShoulderBone = anim.GetBoneTransform(HumanBodyBones.Chest);

      // Physik/Collider deaktivieren (wie Owner)
      if (m_collider != null)
        m_collider.enabled = false;

      // The layer is saved here too, since RemoteUnmount restores it on this client.
      m_savedLayer = gameObject.layer;
      SetLayerRecursive(gameObject, LayerMask.NameToLayer("Ignore Raycast"));

      if (m_body != null)
      {
        m_body.linearVelocity = Vector3.zero;
        m_body.angularVelocity = Vector3.zero;
        m_body.isKinematic = true;
        m_body.useGravity = false;
      }

      Transform visual = transform.Find("Visual");
      if (visual != null)
      {
        Animator v = visual.GetComponent<Animator>();
        if (v != null) { v.SetBool("flying", false); v.SetFloat("forward_speed", 0f); }
      }

      ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger,
        "[Shoulder] Remote mount: parrot on " + m_remoteOwnerPlayer.GetPlayerName() + "'s shoulder");
    }
    else if (!onShoulder && m_remoteOnShoulder)
    {
      ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger, "[Shoulder] Remote dismount");
      RemoteUnmount();
    }
  }

  /// <summary>
  /// Remote copies have no mount animation and snap to the shoulder every frame; physics is
  /// re-forced if something made the body dynamic again.
  /// </summary>
  private void UpdateRemoteShoulderPosition()
  {
    if (m_remoteOwnerPlayer == null || m_remoteOwnerPlayer.IsDead())
    {
      RemoteUnmount();
      return;
    }

    transform.position = ComputeShoulderPosForPlayer(m_remoteOwnerPlayer, m_remoteShoulderBone);
    transform.rotation = m_remoteOwnerPlayer.transform.rotation;

    if (m_body != null && !m_body.isKinematic)
    {
      m_body.linearVelocity = Vector3.zero;
      m_body.isKinematic = true;
      m_body.useGravity = false;
    }
  }

  /// <summary>
  /// Undoes only what SyncRemoteShoulder changed; the AI and Character are not touched on this
  /// path.
  /// </summary>
  private void RemoteUnmount()
  {
    m_remoteOnShoulder = false;
    m_remoteOwnerPlayer = null;
    m_remoteShoulderBone = null;

    if (m_collider != null)
      m_collider.enabled = true;
    SetLayerRecursive(gameObject, m_savedLayer);

    if (m_body != null)
    {
      m_body.isKinematic = false;
      m_body.useGravity = true;
    }
  }

  /// <summary>
  /// Depth-first: the object and all of its descendants receive the same layer.
  /// </summary>
  private static void SetLayerRecursive(GameObject go, int layer)
  {
    go.layer = layer;
    foreach (Transform child in go.transform)
      SetLayerRecursive(child.gameObject, layer);
  }

  /// <summary>
  /// Restores components on an object destroyed mid-perch or mid-dismount. The perched branch also
  /// releases MountedParrot, if it is this parrot, so other parrots can mount again.
  /// </summary>
  private void OnDestroy()
  {
    if (m_remoteOnShoulder)
      RemoteUnmount();
    if (m_onShoulder)
    {
      if (m_parrot != null)
        m_parrot.enabled = true;
      if (m_collider != null)
        m_collider.enabled = true;
      if (m_body != null)
      {
        m_body.isKinematic = false;
        m_body.useGravity = true;
      }
      SetLayerRecursive(gameObject, m_savedLayer);
      m_onShoulder = false;
      if (MountedParrot == this)
        MountedParrot = null;
    }
    else if (m_dismountTransition)
    {
      m_dismountTransition = false;
      if (m_parrot != null)
        m_parrot.enabled = true;
      if (m_ai != null)
        m_ai.enabled = true;
      if (m_collider != null)
        m_collider.enabled = true;
      if (m_body != null)
      {
        m_body.isKinematic = false;
        m_body.useGravity = true;
      }
      SetLayerRecursive(gameObject, m_savedLayer);
    }
  }
}
