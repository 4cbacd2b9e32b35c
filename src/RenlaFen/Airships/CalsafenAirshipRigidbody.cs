/*
 * Adds flight physics to airship prefabs at runtime. CalsafenAirshipRuntimeBootstrap waits two
 * frames, resolves its config, pilot and fuel references (falling back to the shared static
 * config), sets Rigidbody mass and interpolation, then adds and configures
 * CalsafenAirshipRigidbody. On each physics step, that component applies forward, vertical and yaw
 * motion, but only while the pilot reports a local pilot and the fuel system reports fuel. It
 * reads pilot inputs first and keyboard keys as a fallback. Missing pilot and fuel references are
 * looked up again in Awake, Start and FixedUpdate, so references passed to Configure and ones
 * found on the same GameObject both end up used.
 */
using System.Collections;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace RenlaFen.Airships
{
    /// <summary>
    /// Guarantees a Rigidbody; Awake then freezes X and Z rotation so the craft can only yaw.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class CalsafenAirshipRigidbody : MonoBehaviour
    {
        /// <summary>
        /// Fallbacks used when no config holder is set: the forces are accelerations and the turn
        /// speed is in degrees per second.
        /// </summary>
        private const float DefaultLiftForce = 18f;
        private const float DefaultCruiseForce = 10f;
        private const float DefaultTurnSpeed = 55f;

        private Rigidbody _body;
        private CalsafenAirshipControlsPilot _pilot;
        private CalsafenAirshipFuelSystem _fuel;
        private CalsafenAirshipConfigHolder _config;
        private ZNetView _nview;

        /// <summary>
        /// When called right after AddComponent, Awake has already run its GetComponent lookups,
        /// and these values replace them.
        /// </summary>
        public void Configure(CalsafenAirshipConfigHolder config, CalsafenAirshipControlsPilot pilot, CalsafenAirshipFuelSystem fuel)
        {
            _config = config;
            _pilot = pilot;
            _fuel = fuel;
        }

        private void Awake()
        {
            _body = GetComponent<Rigidbody>();
            if (_pilot is null)
            {
                _pilot = GetComponent<CalsafenAirshipControlsPilot>();
            }

            if (_fuel is null)
            {
                _fuel = GetComponent<CalsafenAirshipFuelSystem>();
            }

            _nview = GetComponent<ZNetView>();
            _body.useGravity = true;
            _body.linearDamping = 0.35f;
            _body.angularDamping = 1.5f;
            // Leaves yaw as the only rotation physics can change, matching the Y-only MoveRotation
            // in FixedUpdate.
            _body.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
        }

        private void Start()
        {
            if (_pilot is null)
            {
                _pilot = GetComponent<CalsafenAirshipControlsPilot>();
            }

            if (_fuel is null)
            {
                _fuel = GetComponent<CalsafenAirshipFuelSystem>();
            }

            if (_nview is null)
            {
                _nview = GetComponent<ZNetView>();
            }

            CalsafenAirshipDebug.Log($"[CalsafenAirships] Rigidbody init vehicle={gameObject.name} pilot={_pilot != null} fuel={_fuel != null} config={_config != null} nview={_nview != null}");
        }

        private void FixedUpdate()
        {
            if (_pilot is null)
            {
                _pilot = GetComponent<CalsafenAirshipControlsPilot>();
            }

            if (_fuel is null)
            {
                _fuel = GetComponent<CalsafenAirshipFuelSystem>();
            }

            // Unless this client is the local pilot and fuel remains, no force is applied, not
            // even the idle lift, so the ship falls under gravity.
            if (_body == null || _pilot == null || _fuel == null || !_pilot.IsLocalPilot || !_fuel.HasFuel)
            {
                return;
            }

            // Requests network ownership when the view is valid but owned elsewhere; forces are
            // still applied in this same step.
            if (_nview != null && _nview.IsValid() && !_nview.IsOwner())
            {
                _nview.ClaimOwnership();
            }

            // Pilot input wins when its magnitude exceeds 0.01; otherwise W gives 1 and S gives
            // -1, and W takes precedence when both are held. Turn uses D and A the same way.
            float forward = Mathf.Abs(_pilot.ForwardInput) > 0.01f
                ? _pilot.ForwardInput
                : (Input.GetKey(KeyCode.W) ? 1f : Input.GetKey(KeyCode.S) ? -1f : 0f);
            float turn = Mathf.Abs(_pilot.TurnInput) > 0.01f
                ? _pilot.TurnInput
                : (Input.GetKey(KeyCode.D) ? 1f : Input.GetKey(KeyCode.A) ? -1f : 0f);
            bool upHeld = Input.GetKey(KeyCode.Space);
            bool downHeld = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.C);
            // Space takes priority over the descend keys, so holding both yields 1.
            float lift = upHeld ? 1f : (downHeld ? -1f : 0f);

            // Each value falls back to its default constant when no config holder was set.
            float cruiseForce = _config?.CruiseForce.Value ?? DefaultCruiseForce;
            float liftForce = _config?.LiftForce.Value ?? DefaultLiftForce;
            float turnSpeed = _config?.TurnSpeed.Value ?? DefaultTurnSpeed;

            _body.AddForce(transform.forward * forward * cruiseForce, ForceMode.Acceleration);
            // A constant bias of 35% of the lift force is always added: with 18, idle gives 6.3,
            // Space gives 24.3 and descend gives -11.7 upward acceleration.
            _body.AddForce(Vector3.up * (lift * liftForce + liftForce * 0.35f), ForceMode.Acceleration);
            // Turn speed in degrees per second is scaled by the step: 55 at a 0.02 s step rotates
            // 1.1 degrees per step about Y.
            _body.MoveRotation(_body.rotation * Quaternion.Euler(0f, turn * turnSpeed * Time.fixedDeltaTime, 0f));
        }
    }

    public sealed class CalsafenAirshipRuntimeBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Set through ConfigureShared; it must be set before an instance reaches Awake or its
        /// deferred setup for that instance to use it.
        /// </summary>
        internal static CalsafenAirshipConfigHolder s_config;

        private CalsafenAirshipConfigHolder _config;
        private CalsafenAirshipControlsPilot _pilot;
        private CalsafenAirshipFuelSystem _fuel;
        private bool _started;

        public static void ConfigureShared(CalsafenAirshipConfigHolder config)
        {
            s_config = config;
        }

        public void Configure(CalsafenAirshipConfigHolder config, CalsafenAirshipControlsPilot pilot, CalsafenAirshipFuelSystem fuel)
        {
            _config = config;
            _pilot = pilot;
            _fuel = fuel;
        }

        private void Awake()
        {
            if (_config == null)
            {
                _config = s_config;
            }

            if (_pilot is null)
            {
                _pilot = GetComponent<CalsafenAirshipControlsPilot>();
            }

            if (_fuel is null)
            {
                _fuel = GetComponent<CalsafenAirshipFuelSystem>();
            }
        }

        private void Start()
        {
            if (_started)
            {
                return;
            }

            _started = true;
            StartCoroutine(EnsureFlightPhysicsDeferred());
        }

        /// <summary>
        /// Waits two frames before the lookups; if any reference is still missing, it logs an error
        /// and adds no physics.
        /// </summary>
        private IEnumerator EnsureFlightPhysicsDeferred()
        {
            yield return null;
            yield return null;

            if (_config == null)
            {
                _config = s_config;
            }

            if (_pilot is null)
            {
                _pilot = GetComponent<CalsafenAirshipControlsPilot>();
            }

            if (_fuel is null)
            {
                _fuel = GetComponent<CalsafenAirshipFuelSystem>();
            }

            if (_config == null || _pilot == null || _fuel == null)
            {
                Debug.LogError($"[CalsafenAirships] Runtime physics bootstrap failed prefab={gameObject.name} config={_config != null} pilot={_pilot != null} fuel={_fuel != null}");
                yield break;
            }

            // Unity keeps the prefab name as a prefix on clones, so an object whose name starts
            // with Calsafen_MagicBroom gets mass 40 and every other ship gets 600.
            Rigidbody body = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
            body.mass = gameObject.name.StartsWith("Calsafen_MagicBroom") ? 40f : 600f;
            body.interpolation = RigidbodyInterpolation.Interpolate;

            // Reuses an existing flight component if one is present; otherwise AddComponent runs
            // its Awake before returning, and Configure then supplies the resolved references.
            CalsafenAirshipRigidbody flight = GetComponent<CalsafenAirshipRigidbody>() ?? gameObject.AddComponent<CalsafenAirshipRigidbody>();
            flight.Configure(_config, _pilot, _fuel);

            CalsafenAirshipDebug.Log($"[CalsafenAirships] Runtime physics bootstrap OK prefab={gameObject.name} config={_config != null} pilot={_pilot != null} fuel={_fuel != null}");
        }
    }
}
