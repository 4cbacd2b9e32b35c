using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RenlaFen.Parrots
{
    /// <summary>
    /// MonoBehaviour that fixes parrot flight physics, animation parameters, and ConsumeItems.
    ///
    /// Hierarchy (3-stage):
    ///   1. Animation params (turn_speed, normalized_speed, anim_speed) - every frame
    ///   2. Wild flight suppression (no follow target → MonsterAI flight control)
    ///   3. Tamed follow-flight (orbits with XZ+Y steering)
    /// </summary>
    public class ParrotFlightBehavior : MonoBehaviour
    {

        // --- ZDO constants ---
        private const string ZDO_FLIGHT_MODE = "PR_flightMode";

        /// <summary>Returns true if the character is in follow-flight (disables monster attack abilities).</summary>
        public static bool IsInFollowFlight(Character character)
        {
            // The set is static and shared by all parrots. A character is in it only between the
            // Grounded-to-airborne transition and the return to Grounded or OnDisable.
            return character != null && s_followFlightCharacters.Contains(character);
        }
        private Character m_character;
        private MonsterAI m_monsterAI;
        private Rigidbody m_body;
        private Animator m_animator;
        private ZNetView m_nview;
        private float m_debugLogTimer;
        private const float DebugLogInterval = 5f;

        // Animation params
        private float m_lastActualSpeed;   // physics velocity magnitude, stored in LateUpdate for next frame's param updates
        private float m_smoothNormalizedSpeed;
        private float m_smoothTurnSpeed;
        /// <summary>
        /// Tamed speeds give Lerp(7, 14, 0.25) = 8.75. Wild speeds give Lerp(5, 10, 0.25) = 6.25.
        /// </summary>
        private float m_maxFlightSpeed = 8.75f; // Lerp(flySlowSpeed, flyFastSpeed, 0.25) — set in CacheReferences
        private bool m_flightSuppressed;
        private float m_flightSuppressionCheckTimer;
        private const float FlightSuppressionCheckInterval = 1f;
        private bool m_tamedSettingsApplied;

        // --- Tamed follow-flight system ---
        private FollowFlightState m_followState = FollowFlightState.Grounded;
        private bool m_isInFollowFlight;
        private RigidbodyInterpolation m_savedInterpolation;

        private float m_followFlightTimer;
        private float m_orbitAngle;
        private float m_playerStillTimer;
        private float m_landingSpiral;
        private bool m_summonedLanding;
        private bool m_nonOwnerFollowFlight;

        // --- Orbit tuning ---
        private const float OrbitRadius = 6f;
        private const float OrbitSpeed = 0.9f;
        private const float OrbitAltitudeBase = 7f;
        private const float OrbitAltitudeRipple = 1f;
        private const float OrbitAltitudeSweep = 2.5f;    // dramatic up/down sweep (full cycle ~35s)
        private const float OrbitAltitudeSweepSpeed = 0.18f; // slow sweep frequency (rad/s)
        private const float PlayerStillThreshold = 12f;    // wait longer before trying to land
        private const float LandingSpiralDuration = 4f;    // descent duration
        private const float PhysicsTurnFactor = 5f;        // physics facing interpolation rate

        // Previous forward vector for turn_speed tracking
        private Vector3 m_prevForward;

        // Occasional diving swoop
        private float m_swoopTimer;
        private float m_swoopPhase; // 0 = not swooping, 0-1 = active dive cycle
        private const float SwoopInterval = 18f;  // average seconds between swoops
        private const float SwoopDuration = 4f;    // seconds for full dive + recovery
        private const float SwoopDepth = 4f;       // meters lower than orbit altitude at bottom of dive

        /// <summary>
        /// Entries are added in TransitionTo and removed in TransitionTo(Grounded) and OnDisable.
        /// </summary>
        private static readonly HashSet<Character> s_followFlightCharacters = new HashSet<Character>();

        // Deferred consume items fix
        private bool m_consumeItemsFixed;
        /// <summary>
        /// The first attempt waits 5 s. While ObjectDB is missing, retries come every 3 s.
        /// </summary>
        private float m_consumeFixTimer = 5f;

        // Diagnostics
        private float m_followFlightDiagTimer;

        private static string[] RequiredFoodItems { get { return ParrotsPlugin.FoodItemNames; } }

        // ==================== LIFECYCLE ====================

        private void Awake()
        {
            CacheReferences();

            // Register RPCs for multiplayer
            if (m_nview != null)
            {
                // These names must match the strings passed to InvokeRPC in the command methods.
                m_nview.Register<bool>("RPC_CommandLand", RPC_CommandLand);
                m_nview.Register("RPC_CommandTakeoff", RPC_CommandTakeoff);
                m_nview.Register<int>("RPC_PlayWhistleSFX", RPC_PlayWhistleSFX);
            }

            // Initialize animator speed params — these must be set for the BlendTree
            // states to play properly. Character.UpdateBaseAI handles anim_speed for
            // ground states, but flight states need normalized_speed + anim_turn_speed.
            if (m_animator != null)
                m_animator.SetFloat("anim_speed", 1f);

            // Debug: check animator state on Awake with diagnostics
            if (m_animator != null)
            {
                var ctrl = m_animator.runtimeAnimatorController;
                ParrotsPlugin.ParrotsLogger.LogDebug(
                    $"[ParrotFlight] Animator DIAG: " +
                    $"enabled={m_animator.enabled}, " +
                    $"controller={(ctrl != null ? ctrl.name : "NULL")}, " +
                    $"paramCount={m_animator.parameterCount}, " +
                    $"layerCount={m_animator.layerCount}, " +
                    $"isHuman={m_animator.isHuman}, " +
                    $"hasAvatar={m_animator.avatar != null}, " +
                    $"avatarName={(m_animator.avatar != null ? m_animator.avatar.name : "NULL")}, " +
                    $"clipCount={(ctrl != null ? ctrl.animationClips.Length : 0)}");

                if (ctrl != null && ctrl.animationClips.Length > 0)
                {
                    foreach (var clip in ctrl.animationClips)
                    {
                        ParrotsPlugin.ParrotsLogger.LogDebug(
                            $"[ParrotFlight]   Clip: {(clip != null ? clip.name : "NULL")} " +
                            $"length={(clip != null ? clip.length : 0f):F2}s loop={clip != null && clip.isLooping}");
                    }
                }
                else
                {
                    ParrotsPlugin.ParrotsLogger.LogWarning(
                        "[ParrotFlight] Animator has NO controller or NO clips!");
                }

                var stateInfo = m_animator.GetCurrentAnimatorStateInfo(0);
                ParrotsPlugin.ParrotsLogger.LogDebug(
                    $"[ParrotFlight] Animator state: " +
                    $"hash={stateInfo.fullPathHash}, length={stateInfo.length:F2}, " +
                    $"normalizedTime={stateInfo.normalizedTime:F2}, speed={stateInfo.speed:F2}");
            }
            else
            {
                ParrotsPlugin.ParrotsLogger.LogWarning(
                    "[ParrotFlight] NO Animator found on Visual child!");
            }

            ParrotsPlugin.ParrotsLogger.LogDebug($"[ParrotFlight] Awake on {gameObject.name} - " +
                $"character={m_character != null}, monsterAI={m_monsterAI != null}, " +
                $"body={m_body != null}, animator={m_animator != null}");
        }

        private void OnEnable()
        {
            // Re-cache if needed (handles clone instantiation where components may not be ready)
            if (m_character == null)
                CacheReferences();

            // Starting from 0 makes the flight blend rise from Idle after a re-enable.
            m_smoothNormalizedSpeed = 0f;
        }

        private void OnDisable()
        {
            if (m_character != null)
                s_followFlightCharacters.Remove(m_character);
            if (m_isInFollowFlight && m_monsterAI != null)
            {
                m_isInFollowFlight = false;
                m_monsterAI.enabled = true;
                if (m_body != null)
                {
                    m_body.useGravity = true;
                    m_body.interpolation = m_savedInterpolation;
                }
            }
            if (m_nonOwnerFollowFlight)
            {
                m_nonOwnerFollowFlight = false;
                if (m_monsterAI != null)
                    m_monsterAI.enabled = true;
                if (m_body != null)
                    m_body.useGravity = true;
            }
        }

        private void CacheReferences()
        {
            m_character = GetComponent<Character>();
            m_monsterAI = GetComponent<MonsterAI>();
            m_body = GetComponent<Rigidbody>();
            m_nview = GetComponent<ZNetView>();

            // Cache Visual child's Animator
            var visual = transform.Find("Visual");
            // The Animator lives on the "Visual" child. If it is missing, every animation update
            // returns early.
            if (visual != null)
                m_animator = visual.GetComponent<Animator>();

            // MaxFlightSpeed = Mathf.Lerp(flySlowSpeed, flyFastSpeed, 0.25f)
            if (m_character != null && m_character.m_flySlowSpeed > 0f)
                m_maxFlightSpeed = Mathf.Lerp(m_character.m_flySlowSpeed, m_character.m_flyFastSpeed, 0.25f);
        }

        // ==================== CONSUME ITEMS FIX ====================

        /// <summary>
        /// Fixes MonsterAI.m_consumeItems being empty due to Valheim data init order.
        /// Retries until ObjectDB is available.
        /// </summary>
        private void TryFixConsumeItems()
        {
            if (m_consumeItemsFixed) return;

            m_consumeFixTimer -= Time.deltaTime;
            if (m_consumeFixTimer > 0f) return;

            // Set before the remaining checks, so a missing MonsterAI or missing prefabs end the
            // attempts for good. Only a null ObjectDB resets it for another try.
            m_consumeItemsFixed = true; // Only attempt once

            if (m_monsterAI == null) return;

            ObjectDB objDB = ObjectDB.instance;
            if (objDB == null)
            {
                ParrotsPlugin.ParrotsLogger.LogError("[ParrotFlight] ObjectDB not available yet!");
                m_consumeItemsFixed = false; // Retry
                m_consumeFixTimer = 3f;
                return;
            }

            // Ensure list exists (instance field may be null or empty)
            if (m_monsterAI.m_consumeItems == null)
                m_monsterAI.m_consumeItems = new List<ItemDrop>();

            string beforeItems = "";
            foreach (var item in m_monsterAI.m_consumeItems)
                beforeItems += (item != null ? item.name : "null") + ", ";
            ParrotsPlugin.ParrotsLogger.LogDebug(
                $"[ParrotFlight] ConsumeItems before fix ({m_monsterAI.m_consumeItems.Count}): [{beforeItems}]");

            // Build hash of existing item names to avoid duplicates
            HashSet<string> existingNames = new HashSet<string>();
            foreach (var item in m_monsterAI.m_consumeItems)
            {
                if (item != null)
                    existingNames.Add(item.name);
            }

            // Add missing food items
            int addedCount = 0;
            foreach (string foodName in RequiredFoodItems)
            {
                // Existing entries are matched by prefab name, so items already present are not
                // added twice.
                if (existingNames.Contains(foodName))
                    continue;

                GameObject itemPrefab = objDB.GetItemPrefab(foodName);
                if (itemPrefab == null)
                {
                    // Try hash-based lookup as fallback
                    int fallbackCode = RenlaFen.Parrots.ParrotStringExtensions.GetStableHashCode(foodName);
                    itemPrefab = objDB.GetItemPrefab(fallbackCode);
                    if (itemPrefab != null)
                    {
                        ParrotsPlugin.ParrotsLogger.LogDebug(
                            $"[ParrotFlight] Found '{foodName}' via hash lookup (actual name: {itemPrefab.name})");
                    }
                }

                if (itemPrefab != null)
                {
                    ItemDrop itemDrop = itemPrefab.GetComponent<ItemDrop>();
                    if (itemDrop != null)
                    {
                        m_monsterAI.m_consumeItems.Add(itemDrop);
                        addedCount++;
                        ParrotsPlugin.ParrotsLogger.LogDebug(
                            $"[ParrotFlight] Added missing consume item: {foodName} (prefab={itemPrefab.name})");
                    }
                    else
                        ParrotsPlugin.ParrotsLogger.LogWarning($"[ParrotFlight] No ItemDrop on prefab: {foodName}");
                }
                else
                {
                    ParrotsPlugin.ParrotsLogger.LogWarning($"[ParrotFlight] Food prefab NOT FOUND: '{foodName}'");
                }
            }

            string afterItems = "";
            foreach (var item in m_monsterAI.m_consumeItems)
                afterItems += (item != null ? item.name : "null") + ", ";
            ParrotsPlugin.ParrotsLogger.LogDebug(
                $"[ParrotFlight] ConsumeItems after fix ({m_monsterAI.m_consumeItems.Count}, added {addedCount}): [{afterItems}]");
        }

        // ==================== DEBUG LOGGING ====================

        private void PeriodicDebugLog()
        {
            m_debugLogTimer -= Time.deltaTime;
            if (m_debugLogTimer > 0f) return;
            m_debugLogTimer = DebugLogInterval;

            string state = IsCharacterFlying() ? "FLYING" : "GROUND";
            // In follow-flight, speed comes from the previous LateUpdate.
            float speed = m_isInFollowFlight ? m_lastActualSpeed : (m_body != null ? m_body.linearVelocity.magnitude : 0f);

            string aiInfo = "no AI";
            if (m_monsterAI != null)
            {
                Tameable tameable = GetComponent<Tameable>();
                bool isTamed = tameable != null && tameable.GetComponent<Character>() != null &&
                               tameable.GetComponent<Character>().IsTamed();
                bool isHungry = tameable != null && tameable.IsHungry();

                bool isAlerted = m_monsterAI.IsAlerted();
                // -1 means the list is null, as distinct from an empty list.
                int itemCount = m_monsterAI.m_consumeItems != null ? m_monsterAI.m_consumeItems.Count : -1;
                string foodInfo = "none";
                if (m_monsterAI.m_consumeItems != null && m_monsterAI.m_consumeItems.Count > 0)
                {
                    int layerItem = LayerMask.GetMask("item");
                    Collider[] cols = Physics.OverlapSphere(transform.position, m_monsterAI.m_consumeSearchRange, layerItem);
                    float bestDist = float.MaxValue;
                    string bestName = "";
                    foreach (var col in cols)
                    {
                        if (col.attachedRigidbody == null) continue;
                        ItemDrop item = col.attachedRigidbody.GetComponent<ItemDrop>();
                        if (item == null) continue;
                        float dist = Vector3.Distance(transform.position, item.transform.position);
                        if (dist >= bestDist) continue;
                        foreach (var target in m_monsterAI.m_consumeItems)
                        {
                            // Items are matched by the shared item name, not the prefab name used
                            // in TryFixConsumeItems.
                            if (target != null && item.m_itemData.m_shared.m_name == target.m_itemData.m_shared.m_name)
                            {
                                bestDist = dist;
                                bestName = item.name;
                                break;
                            }
                        }
                    }
                    if (bestDist < float.MaxValue)
                        foodInfo = $"{bestName} at {bestDist:F1}m";
                }

                float playerDist = -1f;
                if (Player.m_localPlayer != null)
                    playerDist = Vector3.Distance(transform.position, Player.m_localPlayer.transform.position);

                string consumeState = "idle";

                string followInfo = isTamed ? $", followFlight={m_followState}" : "";

                aiInfo = $"alerted={isAlerted}, playerDist={playerDist:F1}m, " +
                         $"consumeItems={itemCount}, consume={consumeState}, " +
                         $"tamed={isTamed}, hungry={isHungry}, nearbyFood={foodInfo}{followInfo}";
            }

            string altInfo = "";
            if (m_body != null)
            {
                float groundY = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(transform.position) : 0f;
                float altAboveGround = transform.position.y - groundY;
                altInfo = $", alt={transform.position.y:F1} (ground+{altAboveGround:F1}), velY={m_body.linearVelocity.y:F2}";

                // During follow-flight, also show altitude relative to player
                if (m_isInFollowFlight && Player.m_localPlayer != null)
                {
                    float relAlt = transform.position.y - Player.m_localPlayer.transform.position.y;
                    altInfo += $", player+{relAlt:F1}";
                }
            }

            ParrotsPlugin.ParrotsLogger.LogDebug(
                $"[ParrotFlight] {gameObject.name}: state={state}, " +
                $"speed={speed:F1}m/s{altInfo}, " +
                $"AI[{aiInfo}]");
        }

        // ==================== UPDATE ====================

        private void Update()
        {
            if (m_character == null) return;
            // Until the network view is valid, neither ownership nor the ZDO can be read, so
            // nothing runs.
            if (m_nview != null && !m_nview.IsValid()) return;

            // Non-owners only sync ZDO flightMode and manage enabled/disabled state
            if (m_nview != null && !m_nview.IsOwner())
            {
                SyncNonOwnerFlightMode();
                return;
            }

            // Order matters: tamed speeds and suppression are set before follow-flight reads them,
            // and the follow state is updated before the orbit angle advances.
            ManageFlightSuppression();
            ManageConsumeForFlight();
            ManageTamedFollowFlight();
            UpdateFollowFlightAngle();
            OrientTowardOwner();
            TryFixConsumeItems();
            PeriodicDebugLog();
        }

        // ==================== LATEUPDATE ====================

        private void LateUpdate()
        {
            if (m_character == null) return;
            if (m_nview != null && !m_nview.IsValid()) return;

            // Non-owners: skip all physics to prevent conflicts with owner's state
            if (m_nview != null && !m_nview.IsOwner()) return;

            // --- Follow-flight physics, then animation parameters ---
            ApplyFollowFlightPhysics();

            // These read the velocity that follow-flight physics has just written this frame.
            UpdateTurnSpeed();
            UpdateNormalizedSpeed();
            UpdateAnimSpeed();

            // --- Store actual physics speed for next frame's animation/debug ---
            if (m_body != null)
            {
                Vector3 vel = m_body.linearVelocity;
                m_lastActualSpeed = vel.magnitude;
            }
        }

        // ==================== ANIMATION SPEED PARAMS ====================

        /// <summary>
        /// Computes turn_speed from the body's yaw change between frames:
        /// Vector3.SignedAngle(prevForward, forward, up) / deltaTime, then Clamp(that / flyTurnSpeed, -1, 1).
        /// Decays toward 0 when not flying.
        /// </summary>
        private void UpdateTurnSpeed()
        {
            if (m_animator == null) return;

            Vector3 currentForward = transform.forward;
            float dt = Time.deltaTime;

            if (IsCharacterFlying())
            {
                if (m_prevForward.sqrMagnitude > 0.01f && dt > 0.001f)
                {
                    // Vector3.SignedAngle returns degrees, so this value is in degrees per second.
                    // Example: a 0.5° yaw in a 0.016 s frame gives about 31°/s.
                    float deltaAngleRadPerSec = Vector3.SignedAngle(m_prevForward, currentForward, Vector3.up) / dt;
                    // Ignore tiny rotations (< 2°/s) to prevent minor physics jitter from causing
                    // visible drift or flap/wings-folded jitter on frame 1 after transition.
                    if (Mathf.Abs(deltaAngleRadPerSec) < 2f)
                        deltaAngleRadPerSec = 0f;
                    // Dividing by flyTurnSpeed and clamping maps the turn rate to -1..1. Example:
                    // 31°/s / 12 = 2.6, which clamps to 1.
                    float rawTurnSpeed = Mathf.Clamp(deltaAngleRadPerSec / m_character.m_flyTurnSpeed, -1f, 1f);
                    // The lerp factor 3·dt closes about a third of the gap per second. It is
                    // clamped to 1 if a frame is longer than 1/3 s.
                    m_smoothTurnSpeed = Mathf.Lerp(m_smoothTurnSpeed, rawTurnSpeed, 3f * dt);
                }
                else
                {
                    m_smoothTurnSpeed = Mathf.Lerp(m_smoothTurnSpeed, 0f, 3f * dt);
                }
                m_animator.SetFloat("turn_speed", m_smoothTurnSpeed);
            }
            else
            {
                m_smoothTurnSpeed = Mathf.Lerp(m_smoothTurnSpeed, 0f, 4f * dt);
                m_animator.SetFloat("turn_speed", m_smoothTurnSpeed);
            }

            // Updated every frame, even on the ground, so the first flying frame compares against
            // the last grounded facing. The initial zero vector is skipped by the sqrMagnitude
            // check.
            m_prevForward = currentForward;
        }

        /// <summary>
        /// Computes normalized_speed as Min(1, speed / MaxFlightSpeed) with a floor while flying.
        /// We smooth-lerp to the target (flying) or 0 (grounded) for clean state transitions.
        /// </summary>
        private void UpdateNormalizedSpeed()
        {
            if (m_animator == null) return;

            if (IsCharacterFlying())
            {
                float speed = m_body != null ? m_body.linearVelocity.magnitude : 0f;
                // Example: with a max of 8.75, 7 m/s gives 0.8. 2 m/s gives 0.23, raised to the
                // 0.35 floor during follow-flight.
                float targetNormalized = Mathf.Clamp01(speed / m_maxFlightSpeed);

                // Floor at 0.25 to prevent Idle re-entry during low-speed flight.
                // During follow-flight, raise floor to 0.35.
                float speedFloor = m_isInFollowFlight ? 0.35f : 0.25f;
                targetNormalized = Mathf.Max(targetNormalized, speedFloor);

                // Smooth transition: fast rise off ground, slower decay in flight
                m_smoothNormalizedSpeed = Mathf.Lerp(m_smoothNormalizedSpeed, targetNormalized, 5f * Time.deltaTime);
            }
            else
            {
                m_smoothNormalizedSpeed = Mathf.Lerp(m_smoothNormalizedSpeed, 0f, 3f * Time.deltaTime);
            }

            m_animator.SetFloat("normalized_speed", m_smoothNormalizedSpeed);
        }

        /// <summary>
        /// Computes anim_speed with a smooth lerp for clean transitions between grounded and flight states.
        /// Flight: lerp(1.5, 3) based on normalized_speed.
        /// Grounded: lerp(1, 1.5) based on horizontal velocity.
        /// </summary>
        private void UpdateAnimSpeed()
        {
            if (m_animator == null) return;

            float targetAnimSpeed;
            // Flight anim speed runs from 1.5 to 3. With the 0.35 follow-flight floor it never
            // drops below about 2.03.
            if (IsCharacterFlying())
            {
                // Always use ascent speed — parrot never actually glides
                targetAnimSpeed = Mathf.Lerp(1.5f, 3f, m_smoothNormalizedSpeed);
            }
            else
            {
                Vector2 horizontalVel = m_body != null ? new Vector2(m_body.linearVelocity.x, m_body.linearVelocity.z) : Vector2.zero;
                float horizontalSpeed = horizontalVel.magnitude;
                // Example: tamed runSpeed 6 and 3 m/s horizontal give 0.5, so anim_speed 1.25.
                float baseSpeed = m_character != null ? m_character.m_runSpeed : 4f;
                float normalizedRun = Mathf.Clamp01(horizontalSpeed / baseSpeed);
                targetAnimSpeed = Mathf.Lerp(1f, 1.5f, normalizedRun);
            }

            m_smoothAnimSpeed = Mathf.Lerp(m_smoothAnimSpeed, targetAnimSpeed, 3f * Time.deltaTime);
            m_animator.SetFloat("anim_speed", m_smoothAnimSpeed);
        }
        /// <summary>
        /// Starts at 1 to match the anim_speed that Awake sets.
        /// </summary>
        private float m_smoothAnimSpeed = 1f;

        // ==================== FOLLOW FLIGHT PHYSICS ====================

        /// <summary>
        /// Full custom velocity control for follow-flight. Bypasses Character.UpdateFlight().
        /// Target-velocity approach with turret-style facing interpolation.
        /// Body faces movement direction only when moving (not during hover).
        /// </summary>
        private void ApplyFollowFlightPhysics()
        {
            // Both the follow-flight flag and m_flying must be set. Otherwise velocity is left to
            // the vanilla Character flight.
            if (!m_isInFollowFlight || !IsCharacterFlying() || m_body == null || m_character == null) return;

            Player player = GetFollowPlayer();
            if (player == null) return;

            float dt = Time.deltaTime;
            if (dt < 0.0001f) return;

            Vector3 desiredVel = ComputeDesiredVelocity(player);

            // Rate-limited convergence toward the desired velocity.
            // Horizontal: 20 m/s² per axis. Vertical has a lower rate (15 m/s²) for stable altitude.
            Vector3 currentVel = m_body.linearVelocity;
            // Per-axis limits. At 60 fps that is about 0.33 m/s change per frame horizontally and
            // 0.25 m/s vertically. From rest to 9 m/s takes about 0.45 s.
            float accelRate = 20f * dt;
            float decelRate = 15f * dt;
            Vector3 newVel;
            // Each horizontal axis is limited on its own, so the combined horizontal change can
            // reach about 28 m/s² (√2 × 20) when moving diagonally.
            newVel.x = Mathf.MoveTowards(currentVel.x, desiredVel.x, accelRate);
            newVel.z = Mathf.MoveTowards(currentVel.z, desiredVel.z, accelRate);
            newVel.y = Mathf.MoveTowards(currentVel.y, desiredVel.y, decelRate);
            m_body.linearVelocity = newVel;

            // Turret-style facing: lerp toward movement direction.
            // Only faces when moving significantly (speed > 0.5 m/s) — no facing during hover.
            // Vertical component reduced (30%) so it points mostly forward during vertical moves.
            Vector3 afterVel = m_body.linearVelocity;
            // 0.25 is 0.5², so facing only turns above 0.5 m/s.
            if (afterVel.sqrMagnitude > 0.25f)
            {
                // Scaling Y by 0.3 flattens the pitch. Example: 5 m/s forward with 5 m/s climb
                // points about 17° up, not 45°.
                Vector3 yawDir = new Vector3(afterVel.x, afterVel.y * 0.3f, afterVel.z);
                // Near-vertical motion leaves yawDir tiny, and LookRotation needs a non-zero
                // direction.
                if (yawDir.sqrMagnitude > 0.01f)
                {
                    Quaternion targetRotation = Quaternion.LookRotation(yawDir.normalized);
                    m_body.MoveRotation(Quaternion.Slerp(m_body.rotation, targetRotation, PhysicsTurnFactor * dt));
                }
            }

            // Drive animator directly
            if (m_animator != null)
            {
                Vector3 vel = m_body.linearVelocity;
                float actualSpeed = vel.magnitude;
                m_animator.SetFloat("forward_speed", actualSpeed);
                m_animator.SetBool("flying", true);
            }
        }

        /// <summary>
        /// Computes desired flight velocity based on current state. Player-relative XZ + absolute Y.
        /// All states return velocity vectors (never force vectors) for clean clamping.
        /// Zero desired velocity = hover.
        /// </summary>
        private Vector3 ComputeDesiredVelocity(Player player)
        {
            Vector3 playerPos = player.transform.position;
            float playerFlyFast = m_character.m_flyFastSpeed;
            float playerFlySlow = m_character.m_flySlowSpeed;

            switch (m_followState)
            {
                case FollowFlightState.Approaching:
                    // Approaching aims at a point on the orbit circle, 7 ± 2.5 m above the player.
                    // m_orbitAngle does not advance in this state, so the point stays fixed
                    // relative to the player.
                    float approachYBase = OrbitAltitudeBase + Mathf.Sin(Time.time * OrbitAltitudeSweepSpeed) * OrbitAltitudeSweep;
                    Vector3 approachTarget = playerPos + new Vector3(
                        Mathf.Sin(m_orbitAngle) * OrbitRadius,
                        approachYBase,
                        Mathf.Cos(m_orbitAngle) * OrbitRadius);
                    Vector3 approachDiff = approachTarget - transform.position;
                    float approachDist = approachDiff.magnitude;
                    // Speed scales with distance over 0 to 10 m. With tamed speeds: 7 m/s at the
                    // target, 10.5 at 5 m, 14 at 10 m or more.
                    float approachTargetSpeed = Mathf.Lerp(playerFlySlow, playerFlyFast, Mathf.Clamp01(approachDist / 10f));
                    // Inside 0.5 m the velocity is proportional to the offset (at most 1 m/s), so
                    // it reaches zero at the target instead of staying at full speed.
                    return approachDist > 0.5f ? approachDiff.normalized * approachTargetSpeed : approachDiff * 2f;

                case FollowFlightState.Orbiting:
                    // Multi-directional desired velocity: includes radial correction + directed altitude.
                    Vector3 radialDir = new Vector3(transform.position.x - playerPos.x, 0f, transform.position.z - playerPos.z);
                    float radialDist = radialDir.magnitude;
                    // Directly over the player the radial direction is undefined, so
                    // Vector3.forward stands in to avoid dividing by near zero.
                    Vector3 radialToward = radialDist > 0.1f ? radialDir / radialDist : Vector3.forward;

                    // Tangential = perpendicular to radial = circular movement
                    Vector3 tangential = new Vector3(-radialToward.z, 0, radialToward.x);
                    // Tangential speed modulation: ±30% for organic variation
                    float tangentialSpeedFactor = 1f + 0.3f * Mathf.Sin(m_orbitAngle * 2f);
                    // Base tangential speed is 6 × 0.9 = 5.4 m/s. The ±30% modulation gives a
                    // range of 3.78 to 7.02 m/s, twice per revolution.
                    float effectiveTangentialSpeed = OrbitRadius * OrbitSpeed * tangentialSpeedFactor;
                    Vector3 desiredVel = tangential * effectiveTangentialSpeed;

                    // Add inward correction when too far, outward when too close
                    float radialError = radialDist - OrbitRadius;
                    // The gain is 2 m/s per metre of radius error, capped at flyFastSpeed.
                    // Example: 9 m out gives an error of 3 and 6 m/s inward. 4 m out gives 4 m/s
                    // outward.
                    desiredVel -= radialToward * Mathf.Clamp(radialError * 2f, -playerFlyFast, playerFlyFast);

                    // Altitude: slow sweep + occasional dive, Y component only (zero gravity — facing handles pitch)
                    float altitudeRipple = Mathf.Sin(m_orbitAngle * 0.5f) * OrbitAltitudeRipple;
                    // Period is 2π / 0.18 ≈ 35 s. It is driven by Time.time, so every parrot
                    // sweeps in phase.
                    float altitudeSweep = Mathf.Sin(Time.time * OrbitAltitudeSweepSpeed) * OrbitAltitudeSweep;

                    float swoopOffset = 0f;
                    if (m_swoopPhase > 0f)
                    {
                        // The offset goes 0 → -4 m at phase 0.5 → 0 again, over SwoopDuration (4
                        // s).
                        swoopOffset = -SwoopDepth * Mathf.Sin(m_swoopPhase * Mathf.PI);
                    }

                    // The target ranges from 0.5 m (ripple and sweep low, full dive) to 10.5 m
                    // above the player.
                    float orbitTargetAlt = playerPos.y + OrbitAltitudeBase + altitudeRipple + altitudeSweep + swoopOffset;
                    // Vertical gain is 3 m/s per metre of error, clamped to ±flySlowSpeed.
                    // Example: 1 m low gives 3 m/s up. 5 m low is capped at 7 m/s with tamed
                    // speeds.
                    float altDiffOrb = orbitTargetAlt - transform.position.y;
                    // Cap to flySlowSpeed: vertical velocity must not exceed vanilla gameplay speeds.
                    desiredVel.y = Mathf.Clamp(altDiffOrb * 3f, -m_character.m_flySlowSpeed, m_character.m_flySlowSpeed);
                    return desiredVel;

                case FollowFlightState.Landing:
                    // Radius shrinks linearly from 4.8 m to 2 m over the spiral.
                    float landingOrbitRadius = Mathf.Lerp(4.8f, 2f, m_landingSpiral); // 80% of orbit → ground
                    // The descent follows the square of the spiral, so height drops slowly at
                    // first. At spiral 0.5 only 25% of the drop toward 1.5 m above the player is
                    // done.
                    float landingYBase = Mathf.Lerp(OrbitAltitudeBase + Mathf.Sin(Time.time * OrbitAltitudeSweepSpeed) * OrbitAltitudeSweep, 1.5f, m_landingSpiral * m_landingSpiral);

                    Vector3 landingTarget = playerPos + new Vector3(
                        Mathf.Sin(m_orbitAngle) * landingOrbitRadius,
                        landingYBase,
                        Mathf.Cos(m_orbitAngle) * landingOrbitRadius);

                    // Safety floor: keep target at least 1.5m above terrain
                    float groundHeight = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(landingTarget) : 0f;
                    // The terrain floor is applied to the target only. If ZoneSystem is absent,
                    // ground is taken as 0.
                    landingTarget.y = Mathf.Max(landingTarget.y, groundHeight + 1.5f);

                    Vector3 landingDiff = landingTarget - transform.position;
                    float landingDist = landingDiff.magnitude;
                    // Speed eases from flySlowSpeed at 4 m or more down to 1 m/s at the target.
                    // Inside 0.1 m it returns zero, which means hover.
                    float landingMaxSpeed = Mathf.Lerp(1f, playerFlySlow, Mathf.Clamp01(landingDist / 4f));
                    return landingDist > 0.1f ? landingDiff.normalized * landingMaxSpeed : Vector3.zero;

                default: // Grounded
                    return Vector3.zero;
            }
        }

        private void UpdateFollowFlightAngle()
        {
            if (!m_isInFollowFlight) return;

            switch (m_followState)
            {
                case FollowFlightState.Orbiting:
                    // At 0.9 rad/s one revolution takes about 7 s.
                    m_orbitAngle += OrbitSpeed * Time.deltaTime;

                    // Diving swoop on a random timer
                    if (m_swoopPhase > 0f)
                    {
                        m_swoopPhase += Time.deltaTime / SwoopDuration;
                        if (m_swoopPhase >= 1f)
                            m_swoopPhase = 0f;
                    }
                    else
                    {
                        m_swoopTimer -= Time.deltaTime;
                        if (m_swoopTimer <= 0f)
                        {
                            // Any positive phase marks an active dive. 0.01 starts it just above
                            // zero.
                            m_swoopPhase = 0.01f;
                            // The next dive comes 14 to 24 s after this one ends its countdown.
                            m_swoopTimer = SwoopInterval + UnityEngine.Random.Range(-4f, 6f);
                        }
                    }
                    break;

                case FollowFlightState.Landing:
                    // Angular rate falls from 1.17 rad/s at the spiral start to 0 at the end. At
                    // spiral 0.5 it is 0.75 × 1.17 ≈ 0.88 rad/s.
                    float spiralMult = 1f - m_landingSpiral * m_landingSpiral;
                    m_orbitAngle += OrbitSpeed * 1.3f * spiralMult * Time.deltaTime;
                    break;
            }
        }

        // ==================== STAGE 2: FLIGHT SUPPRESSION ====================

        private void ManageFlightSuppression()
        {
            if (m_monsterAI == null) return;

            m_flightSuppressionCheckTimer -= Time.deltaTime;
            if (m_flightSuppressionCheckTimer > 0f)
                return;
            // Suppression is evaluated at most once per second.
            m_flightSuppressionCheckTimer = FlightSuppressionCheckInterval;

            Character character = m_character ?? GetComponent<Character>();
            if (character != null && character.IsTamed())
            {
                // TAMED: Apply MonsterAI settings and boosted speeds ONCE (first transition from wild → tamed).
                // After that, ManageTamedFollowFlight() takes over for ongoing flight behavior.
                if (!m_tamedSettingsApplied)
                {
                    // Applied once per wild-to-tamed change. The flag is cleared only by the wild
                    // branch below.
                    m_tamedSettingsApplied = true;
                    m_monsterAI.m_fleeIfNotAlerted = false;
                    m_monsterAI.m_fleeIfLowHealth = 0f;


                    m_flightSuppressed = false;

                    // Speed-boost for tamed flight behavior
                    m_character.m_speed = 4f;
                    m_character.m_runSpeed = 6f;
                    m_character.m_flySlowSpeed = 7f;
                    m_character.m_flyFastSpeed = 14f;
                    m_character.m_flyTurnSpeed = 12f;
                    m_character.m_acceleration = 3f;

                    // Update m_maxFlightSpeed for anim_speed scaling
                    m_maxFlightSpeed = Mathf.Lerp(m_character.m_flySlowSpeed, m_character.m_flyFastSpeed, 0.25f);

                    ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger,
                        $"[ParrotFlight] {gameObject.name}: TAMED! Speeds boosted (ground=4/6, fly=7/14, turn=12, accel=3, maxFlight={m_maxFlightSpeed:F1})");
                }

                // While follow-flight is active, do NOT touch MonsterAI.
                if (m_isInFollowFlight) return;

                // Only disable random fly if no follow target; let follow-flight manage it when active
                if (ParrotCompat.GetFollowTargetSafe(m_monsterAI) == null)
                {
                    // A tamed parrot with no follow target is kept grounded, and random flight is
                    // turned off.
                    m_monsterAI.m_randomFly = false;
                    m_monsterAI.m_randomMoveRange = 0f;
                    if (IsCharacterFlying())
                        m_character.m_flying = false;
                }
                else
                {
                    // Ensure random fly stays on so follow-flight can work
                    m_monsterAI.m_randomFly = true;
                }
                // Tamed parrots never reach the wild suppression checks below.
                return;
            }

            // Not tamed: reset speeds back to prefab defaults for wild parrots
            // (ensures wild parrots don't inherit tamed speeds)
            if (m_tamedSettingsApplied || m_character.m_flyFastSpeed > 10.5f)
            {
                m_tamedSettingsApplied = false;
                m_character.m_speed = 1.5f;
                m_character.m_runSpeed = 3f;
                m_character.m_flySlowSpeed = 5f;
                m_character.m_flyFastSpeed = 10f;
                m_character.m_flyTurnSpeed = 6f;
                m_character.m_acceleration = 0.6f;
                // Lerp(5, 10, 0.25) = 6.25, matching the wild speeds set just above.
                m_maxFlightSpeed = Mathf.Lerp(5f, 10f, 0.25f);
                ParrotsPlugin.ParrotsLogger.LogWarning(
                    $"[ParrotFlight] {gameObject.name}: wild parrot had tamed speeds (flyFast={m_character.m_flyFastSpeed})! Reset to prefab values.");
            }

            // WILD: Suppress flight when taming or food is nearby
            bool shouldSuppress = false;
            string suppressReason = "";

            // Check if currently being tamed
            Tameable tameable = GetComponent<Tameable>();
            if (tameable != null)
            {
                // Any taming progress above zero keeps a wild parrot on the ground.
                float tamingProgress = Mathf.Clamp01(ParrotCompat.GetTamenessSafe(tameable));
                if (tamingProgress > 0f)
                {
                    shouldSuppress = true;
                    suppressReason = $"taming in progress ({tamingProgress * 100f:F0}%)";
                }
            }

            // Check if food is nearby (within consume range → stay grounded to eat)
            if (!shouldSuppress && m_monsterAI.m_consumeItems != null && m_monsterAI.m_consumeItems.Count > 0)
            {
                // Uses twice the consume range, so the parrot stays down before it is close enough
                // to eat.
                float nearRange = m_monsterAI.m_consumeRange * 2f; // Generous detection range for suppression
                int layerItem = LayerMask.GetMask("item");
                Collider[] cols = Physics.OverlapSphere(transform.position, nearRange, layerItem);
                foreach (var col in cols)
                {
                    if (col.attachedRigidbody == null) continue;
                    ItemDrop item = col.attachedRigidbody.GetComponent<ItemDrop>();
                    if (item == null) continue;

                    foreach (var target in m_monsterAI.m_consumeItems)
                    {
                        if (target != null && item.m_itemData.m_shared.m_name == target.m_itemData.m_shared.m_name)
                        {
                            shouldSuppress = true;
                            suppressReason = $"food nearby ({item.name})";
                            break;
                        }
                    }
                    if (shouldSuppress) break;
                }
            }

            // Acts only on a change, so m_randomFly is not rewritten every check.
            if (shouldSuppress && !m_flightSuppressed)
            {
                m_monsterAI.m_randomFly = false;
                m_flightSuppressed = true;
                ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger,
                    $"[ParrotFlight] {gameObject.name}: Flight SUPPRESSED ({suppressReason}) - staying grounded");
            }
            else if (!shouldSuppress && m_flightSuppressed)
            {
                m_monsterAI.m_randomFly = true;
                m_flightSuppressed = false;
                ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger,
                    $"[ParrotFlight] {gameObject.name}: Flight RESTORED - no food nearby, not fleeing");
            }
        }

        // ==================== STAGE 2b: CONSUME ====================

        private void ManageConsumeForFlight()
        {
            if (m_monsterAI == null || m_character == null) return;
            if (m_character.IsTamed()) return;

            if (IsCharacterFlying())
            {
                // 999 s between searches keeps MonsterAI from searching for food while flying.
                // Grounded parrots search every 2 s.
                m_monsterAI.m_consumeSearchInterval = 999f;
            }
            else
            {
                m_monsterAI.m_consumeSearchInterval = 2f;
            }
        }

        // ==================== STAGE 3: FOLLOW-FLIGHT ====================

        private void ManageTamedFollowFlight()
        {
            if (m_character == null || m_monsterAI == null || !m_character.IsTamed()) return;

            // Diagnostics: log state every 5s
            m_followFlightDiagTimer -= Time.deltaTime;
            if (m_followFlightDiagTimer <= 0f)
            {
                m_followFlightDiagTimer = 5f;
                ShoulderParrot shoulderDiag = GetComponent<ShoulderParrot>();
                bool onShoulderDiag = shoulderDiag != null && shoulderDiag.IsOnShoulder;
                ParrotsPlugin.ParrotsLogger.LogDebug(
                    $"[FollowFlight] DIAG {gameObject.name}: state={m_followState}, " +
                    $"isInFollowFlight={m_isInFollowFlight}, flying={IsCharacterFlying()}, " +
                    $"follow={(ParrotCompat.GetFollowTargetSafe(m_monsterAI) != null ? ParrotCompat.GetFollowTargetSafe(m_monsterAI).name : "NULL")}, " +
                    $"onShoulder={onShoulderDiag}, " +
                    $"monsterAI.enabled={m_monsterAI.enabled}, " +
                    $"Y={transform.position.y:F1}");
            }

            // Losing the follow target clears the summoned flag and drops follow-flight at once.
            if (ParrotCompat.GetFollowTargetSafe(m_monsterAI) == null)
            {
                m_summonedLanding = false;
                if (m_followState != FollowFlightState.Grounded)
                {
                    TransitionTo(FollowFlightState.Grounded);
                    if (IsCharacterFlying())
                        m_character.m_flying = false;
                }
                return;
            }

            // Skip follow-flight while perched on player's shoulder
            ShoulderParrot shoulder = GetComponent<ShoulderParrot>();
            // While perched, nothing below runs, including the still-timer tracking.
            if (shoulder != null && shoulder.IsOnShoulder) return;

            // Recovery: follow-flight state set but follow-flight not active (ownership change, state loss).
            // Reset state to Grounded so follow-flight re-engages on a later check.
            if (!m_isInFollowFlight && m_followState != FollowFlightState.Grounded)
            {
                ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger,
                    $"[ParrotFlight] Ownership recovery: state={m_followState} but not in follow-flight. Resetting to Grounded.");
                // Sets the field directly rather than through TransitionTo, so no ZDO write
                // happens and MonsterAI is not touched here.
                m_followState = FollowFlightState.Grounded;
                m_followFlightTimer = 0f;
            }

            // --- ZDO-based ownership recovery ---
            // When ownership transfers to this client, the ZDO may still say flightMode = flying
            // while the parrot is airborne without follow-flight state: re-enter orbit.
            if (!m_isInFollowFlight && m_nview != null && m_nview.IsValid() && m_nview.IsOwner()
                && m_nview.GetZDO().GetInt(ZDO_FLIGHT_MODE, 0) == 1 && IsCharacterFlying())
            {
                // Recovery runs when the ZDO still says flying and the character is airborne, but
                // this client holds no follow-flight state.
                Player recoveryPlayer = GetFollowPlayer();
                if (recoveryPlayer != null)
                {
                    ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger,
                        $"[ParrotFlight] Ownership recovery: ZDO flightMode=1, re-entering follow-flight orbit.");
                    // Resetting both fields makes TransitionTo(Orbiting) count as a fresh takeoff,
                    // so this client disables MonsterAI and gravity on itself after taking
                    // ownership.
                    m_followState = FollowFlightState.Grounded;
                    m_isInFollowFlight = false;
                    TransitionTo(FollowFlightState.Orbiting);
                    InitOrbit(recoveryPlayer);
                }
                else
                {
                    // No follow player: clear ZDO
                    ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger,
                        $"[ParrotFlight] Ownership recovery: ZDO flightMode=1 but no follow player. Landing.");
                    // Only the ZDO flag is cleared; local flight state is left as it is.
                    m_nview.GetZDO().Set(ZDO_FLIGHT_MODE, 0);
                }
            }

            Player player = GetFollowPlayer();
            if (player == null) return;

            float dist = Vector3.Distance(transform.position, player.transform.position);
            Vector3 playerVel = player.GetVelocity();
            // Below 0.3 m/s counts as standing still. Any faster frame resets the timer.
            float playerSpeed = playerVel.magnitude;

            // Track how long player has been still
            if (playerSpeed < 0.3f)
                m_playerStillTimer += Time.deltaTime;
            else
                m_playerStillTimer = 0f;

            switch (m_followState)
            {
                case FollowFlightState.Grounded:
                    // A positive timer is a cooldown after landing or SuppressTakeoff, and keeps
                    // the parrot on the ground.
                    if (m_followFlightTimer > 0f)
                    {
                        if (IsCharacterFlying())
                        {
                            m_character.m_flying = false;
                            m_monsterAI.m_randomFly = false;
                        }
                        m_followFlightTimer -= Time.deltaTime;
                        if (m_followFlightTimer <= 0f)
                        {
                            // If the player has been still for more than 2 s, takeoff is rechecked
                            // in 1 s instead.
                            if (m_playerStillTimer > 2f)
                            {
                                m_followFlightTimer = 1f;
                            }
                            else
                            {
                                // Transition to flying
                                m_monsterAI.m_randomFly = true;
                                // Random flight is turned on even when the roll below fails.
                                m_followFlightTimer = UnityEngine.Random.Range(3f, 6f);
                                // 70% chance to take off when more than 8 m away, otherwise 50%,
                                // rolled every 3 to 6 s.
                                float chance = dist > 8f ? 0.7f : 0.5f;
                                if (UnityEngine.Random.value < chance)
                                {
                                    TransitionTo(FollowFlightState.Orbiting);
                                    m_character.m_flying = true;
                                    InitOrbit(player);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Check if parrot is flying but state is Grounded (e.g. after commanded takeoff)
                        if (IsCharacterFlying())
                        {
                            // A parrot already flying while Grounded (for example after a
                            // commanded takeoff) goes straight into orbit.
                            TransitionTo(FollowFlightState.Orbiting);
                            InitOrbit(player);
                            break;
                        }
                        // Beyond 12 m the parrot flies to catch up instead of rolling.
                        if (dist > PlayerStillThreshold)
                        {
                            TransitionTo(FollowFlightState.Approaching);
                            m_character.m_flying = true;
                        }
                        else
                        {
                            // In this branch the timer is already zero or below, so the decrement
                            // keeps it negative and the roll happens on this same frame. After
                            // that, rolls repeat every 3 to 6 s.
                            m_followFlightTimer -= Time.deltaTime;
                            if (m_followFlightTimer <= 0f)
                            {
                                m_followFlightTimer = UnityEngine.Random.Range(3f, 6f);
                                float chance = dist > 8f ? 0.7f : 0.5f;
                                if (UnityEngine.Random.value < chance)
                                {
                                    TransitionTo(FollowFlightState.Orbiting);
                                    m_character.m_flying = true;
                                    InitOrbit(player);
                                }
                            }
                        }
                    }
                    break;

                case FollowFlightState.Approaching:
                    // Orbit begins inside 15 m (2.5 × radius).
                    if (dist < OrbitRadius * 2.5f)
                    {
                        TransitionTo(FollowFlightState.Orbiting);
                        InitOrbit(player);
                    }
                    break;

                case FollowFlightState.Orbiting:
                    // After 12 s of the player standing still, the landing spiral begins.
                    if (m_playerStillTimer > PlayerStillThreshold)
                    {
                        TransitionTo(FollowFlightState.Landing);
                        m_landingSpiral = 0f;
                    }
                    else if (dist > 25f)
                    {
                        // Beyond 25 m it goes back to Approaching. The 15 to 25 m gap keeps it
                        // from switching back and forth.
                        TransitionTo(FollowFlightState.Approaching);
                    }
                    break;

                case FollowFlightState.Landing:
                    // The spiral takes 4 s from 0 to 1.
                    m_landingSpiral += Time.deltaTime / LandingSpiralDuration;
                    // The spiral also ends early if something else cleared m_flying.
                    if (m_landingSpiral >= 1f || !IsCharacterFlying())
                    {
                        TransitionTo(FollowFlightState.Grounded);
                        if (IsCharacterFlying())
                            m_character.m_flying = false;
                        m_monsterAI.m_randomFly = false;
                        // A 3 to 6 s ground cooldown before the next takeoff roll.
                        m_followFlightTimer = UnityEngine.Random.Range(3f, 6f);
                        m_summonedLanding = false;
                    }
                    else if (playerSpeed > 1f && !m_summonedLanding) // Cancel landing if player moves (unless summoned)
                    {
                        // Walking faster than 1 m/s cancels the landing unless it was commanded.
                        TransitionTo(FollowFlightState.Orbiting);
                        InitOrbit(player);
                    }
                    break;
            }
        }

        private void TransitionTo(FollowFlightState newState)
        {
            // Repeating the current state does nothing: no log, no ZDO write and no MonsterAI
            // change. Callers that need the side effects set m_followState to Grounded first.
            if (m_followState == newState) return;

            ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger,
                $"[ParrotFlight] Follow state: {m_followState} -> {newState}");

            // Check if transitioning from Grounded to airborne (starting follow-flight)
            bool wasGrounded = m_followState == FollowFlightState.Grounded;
            bool nowAirborne = newState != FollowFlightState.Grounded;

            m_followState = newState;

            // Sync flight state to ZDO for multiplayer: other clients will follow this
            if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
            {
                // Approaching, Orbiting and Landing all write 1, and only Grounded writes 0.
                // Non-owners switch on this value alone.
                int flightMode = nowAirborne ? 1 : 0;
                m_nview.GetZDO().Set(ZDO_FLIGHT_MODE, flightMode);
            }

            // Disable MonsterAI when transitioning from Grounded to any airborne state
            // This prevents ground AI (wandering, landing logic) from fighting our physics
            if (wasGrounded && !nowAirborne == false && m_monsterAI != null)
            {
                // Runs only on the Grounded-to-airborne edge. Approaching-to-Orbiting and similar
                // moves skip it, so m_savedInterpolation keeps the value from before follow-flight
                // began.
                m_isInFollowFlight = true;
                m_monsterAI.enabled = false;
                if (m_character != null)
                    s_followFlightCharacters.Add(m_character);

                // Turn off gravity and interpolate for smooth physics movement
                if (m_body != null)
                {
                    m_body.useGravity = false;
                    m_savedInterpolation = m_body.interpolation;
                    m_body.interpolation = RigidbodyInterpolation.Interpolate;
                }

                ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger,
                    "[ParrotFlight] MonsterAI DISABLED for follow-flight, gravity OFF");
            }

            // Re-enable MonsterAI when transitioning back to Grounded
            if (newState == FollowFlightState.Grounded)
            {
                // Restore turn speed for vanilla flight behavior (exit follow-flight)
                if (m_character != null)
                    m_character.m_flyTurnSpeed = 12f;

                if (m_character != null)
                    s_followFlightCharacters.Remove(m_character);
                // MonsterAI, gravity and interpolation are restored only if this instance disabled
                // them on entry.
                if (m_monsterAI != null && m_isInFollowFlight)
                {
                    m_isInFollowFlight = false;
                    m_monsterAI.enabled = true;

                    // Restore gravity and interpolation
                    if (m_body != null)
                    {
                        m_body.useGravity = true;
                        // Restores the value captured on entry to follow-flight.
                        m_body.interpolation = m_savedInterpolation;
                    }

                    ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger,
                        "[ParrotFlight] MonsterAI RE-ENABLED (grounded), gravity ON");
                }
            }
        }

        /// <summary>
        /// Atan2(x, z) matches the Sin-for-x and Cos-for-z layout used by the orbit targets. The
        /// target therefore starts at the parrot's current bearing from the player instead of
        /// jumping across the circle.
        /// </summary>
        private void InitOrbit(Player player)
        {
            // Compute angle from player center to parrot
            m_orbitAngle = Mathf.Atan2(
                transform.position.x - player.transform.position.x,
                transform.position.z - player.transform.position.z);

            // Initialize swoop timer: random offset so swoops don't all happen at once
            m_swoopTimer = SwoopInterval * 0.5f + UnityEngine.Random.Range(0f, SwoopInterval * 0.5f);
            // The first dive comes 9 to 18 s after orbit entry, so parrots that enter together
            // spread out.
            m_swoopPhase = 0f;
        }

        // ==================== PUBLIC METHODS ====================

        /// <summary>
        /// Keeps the parrot grounded for the given duration.
        /// </summary>
        public void SuppressTakeoff(float duration)
        {
            // Writes the fields directly rather than through TransitionTo, so no ZDO write and no
            // MonsterAI, gravity or s_followFlightCharacters change happens here. The positive
            // timer then holds the Grounded branch in its cooldown path.
            m_followState = FollowFlightState.Grounded;
            m_isInFollowFlight = false;
            m_followFlightTimer = duration;
            if (m_monsterAI != null)
            {
                m_monsterAI.m_randomFly = false;
            }
        }

        /// <summary>Forces follow-flight ground landing. Routes through RPC if not owner.</summary>
        public void CommandLandNearby(bool toShoulder)
        {
            // Non-owners forward the command to the owner. With no valid view, it runs locally.
            if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
            {
                m_nview.InvokeRPC("RPC_CommandLand", toShoulder);
                return;
            }
            CommandLandNearbyInternal(toShoulder);
        }

        /// <summary>Internal local implementation — only called on owner.</summary>
        private void CommandLandNearbyInternal(bool toShoulder)
        {
            // Set before the early return, so a Landing already in progress can no longer be
            // cancelled by the player moving. It is cleared when Landing completes or the follow
            // target is lost.
            m_summonedLanding = true;

            if (m_followState == FollowFlightState.Grounded || m_followState == FollowFlightState.Landing)
                return;

            // Only reached in Approaching or Orbiting. When follow-flight is not active, this path
            // enters Orbiting first so that AI and gravity handling are set up before Landing.
            if (!m_isInFollowFlight)
            {
                if (m_character != null)
                    m_character.m_flying = true;
                TransitionTo(FollowFlightState.Orbiting);
                Player player = GetFollowPlayer();
                if (player != null)
                    InitOrbit(player);
            }

            TransitionTo(FollowFlightState.Landing);
            m_landingSpiral = 0f;
            ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger,
                $"[ParrotFlight] CommandLandNearby(toShoulder={toShoulder}): forcing Landing");
        }

        /// <summary>Forces takeoff into flight. Routes through RPC if not owner.</summary>
        public void CommandTakeoff()
        {
            if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
            {
                m_nview.InvokeRPC("RPC_CommandTakeoff");
                return;
            }
            CommandTakeoffInternal();
        }

        /// <summary>Internal local implementation — only called on owner.</summary>
        private void CommandTakeoffInternal()
        {
            if (m_character == null) return;
            Player player = GetFollowPlayer();
            // Without a follow player the takeoff command does nothing.
            if (player == null) return;

            m_character.m_flying = true;
            m_followFlightTimer = 0f;
            // Forcing Grounded first makes the next TransitionTo see a Grounded-to-airborne edge.
            // That edge disables MonsterAI, turns gravity off and writes flightMode 1, even if a
            // stale airborne state was left behind.
            m_followState = FollowFlightState.Grounded; // force re-entry to grounded
            m_isInFollowFlight = false;

            TransitionTo(FollowFlightState.Orbiting);
            InitOrbit(player);

            ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger,
                $"[ParrotFlight] CommandTakeoff: forced orbit entry from dismount");
        }

        /// <summary>
        /// Grounded facing check toward the follow target. Flight facing is handled in ApplyFollowFlightPhysics().
        /// </summary>
        private void OrientTowardOwner()
        {
            if (m_character == null || m_monsterAI == null) return;
            if (!m_character.IsTamed()) return;
            if (IsCharacterFlying()) return; // Physics yaw handles flight facing; skip to prevent conflict
            if (ParrotCompat.GetFollowTargetSafe(m_monsterAI) == null) return;

            ShoulderParrot shoulder = GetComponent<ShoulderParrot>();
            if (shoulder != null && shoulder.IsOnShoulder) return;

            Player player = GetFollowPlayer();
            if (player == null) return;

            float dist = Vector3.Distance(transform.position, player.transform.position);
            // Only between 0.5 and 5 m from the player.
            if (dist > 5f || dist < 0.5f) return;

            Vector3 directionToOwner = player.transform.position - transform.position;
            directionToOwner.y = 0f; // Horizontal orientation only
            if (directionToOwner.sqrMagnitude < 0.01f) return;
        }

        // ==================== NON-OWNER SYNC ====================

        /// <summary>
        /// Reads ZDO flightMode on non-owner clients to enable/disable follow-flight mode locally.
        /// Non-owners don't run follow-flight physics but must know when to DISABLE MonsterAI
        /// so follow-flight movement doesn't fight ground control.
        /// </summary>
        private void SyncNonOwnerFlightMode()
        {
            if (m_nview == null || !m_nview.IsValid()) return;

            // Any airborne follow state on the owner shows here as 1.
            bool shouldBeInFollowFlight = m_nview.GetZDO().GetInt(ZDO_FLIGHT_MODE, 0) == 1;

            // Acts only on a change of the ZDO value, so MonsterAI and gravity are not toggled
            // every frame.
            if (shouldBeInFollowFlight && !m_nonOwnerFollowFlight)
            {
                m_nonOwnerFollowFlight = true;
                if (m_monsterAI != null)
                    m_monsterAI.enabled = false;
                if (m_body != null)
                    m_body.useGravity = false;

                ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger,
                    "[ParrotFlight] Non-owner: follow-flight mode ON (AI disabled)");
            }
            else if (!shouldBeInFollowFlight && m_nonOwnerFollowFlight)
            {
                m_nonOwnerFollowFlight = false;
                if (m_monsterAI != null)
                    m_monsterAI.enabled = true;
                if (m_body != null)
                    m_body.useGravity = true;

                ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger,
                    "[ParrotFlight] Non-owner: follow-flight mode OFF (AI restored)");
            }
        }

        // ==================== RPC HANDLERS ====================

        /// <summary>Owner-side handler for CommandLandNearby. Only executes if sender is authorized.</summary>
        private void RPC_CommandLand(long sender, bool toShoulder)
        {
            // Dropped if ownership moved before the RPC arrived.
            if (m_nview == null || !m_nview.IsOwner()) return;
            if (!IsAuthorizedCommander(sender)) return;
            CommandLandNearbyInternal(toShoulder);
        }

        /// <summary>Owner-side handler for CommandTakeoff. Only executes if sender is authorized.</summary>
        private void RPC_CommandTakeoff(long sender)
        {
            if (m_nview == null || !m_nview.IsOwner()) return;
            if (!IsAuthorizedCommander(sender)) return;
            CommandTakeoffInternal();
        }

        /// <summary>Returns true if the sender is the parrot's current follow-target player.</summary>
        private bool IsAuthorizedCommander(long senderSessionId)
        {
            Player player = GetFollowPlayer();
            // With no follow player, or no valid view on it, any sender is accepted.
            if (player == null) return true; // no follow target, allow local-only scenario
            ZNetView playerNv = player.GetComponent<ZNetView>();
            if (playerNv == null || !playerNv.IsValid()) return true;
            // The sender must own the follow player's ZDO.
            return playerNv.GetZDO().GetOwner() == senderSessionId;
        }

        /// <summary>Client-side handler for SFX RPCs. Skips if sender is self (already played locally).</summary>
        private void RPC_PlayWhistleSFX(long sender, int sfxType)
        {
            // Skip if the sender is ourselves — SFX was already played locally
            if (sender == ZDOMan.GetSessionID()) return;

            // Only play SFX here
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;

            GameObject whistlePrefab = scene.GetPrefab("PR_SFX_Whistle");
            if (whistlePrefab != null)
                UnityEngine.Object.Instantiate(whistlePrefab, transform.position, Quaternion.identity);

            // Type 1 adds a chirp 0.4 s later at the position captured now.
            if (sfxType == 1) // Double whistle: delayed chirp echo
            {
                GameObject chirpPrefab = scene.GetPrefab("PR_SFX_Chirp");
                if (chirpPrefab != null)
                    StartCoroutine(DelayedRemoteSFX(chirpPrefab, transform.position, 0.4f));
            }
        }

        /// <summary>Plays a delayed SFX (used for double-whistle chirp echo from remote commands).</summary>
        private static IEnumerator DelayedRemoteSFX(GameObject prefab, Vector3 position, float delay)
        {
            // Stops if this component's GameObject is disabled or destroyed before the delay ends.
            yield return new WaitForSeconds(delay);
            UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        }

        // ==================== HELPERS ====================

        private bool IsCharacterFlying()
        {
            return m_character != null && m_character.m_flying;
        }

        private Player GetFollowPlayer()
        {
            if (m_monsterAI == null || ParrotCompat.GetFollowTargetSafe(m_monsterAI) == null) return null;
            return ParrotCompat.GetFollowTargetSafe(m_monsterAI).GetComponent<Player>();
        }

        // ==================== ENUM ====================

        private enum FollowFlightState
        {
            Grounded,
            Approaching,
            Orbiting,
            Landing
        }
    }
}
