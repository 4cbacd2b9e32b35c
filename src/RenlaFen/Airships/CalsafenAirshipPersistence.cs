/*
 * Saves and restores an airship's position and rotation through its ZDO. Awake caches the sibling
 * components and marks the ZNetView persistent. Start restores a saved transform once, starts a
 * deferred check that a ZDO appears, and forces a save. Update saves every 5 s and OnDestroy saves
 * once more. Saves happen only on the owner and store the transform, a saved flag and whether this
 * client was piloting. The fuel component is read only for logging.
 */
using System.Collections;
using UnityEngine;

namespace RenlaFen.Airships
{
    public sealed class CalsafenAirshipPersistence : MonoBehaviour
    {
        private const string HasTransformKey = "calsafen_airship_has_transform";
        private const string EngineKey = "calsafen_airship_engine";
        private const float SaveInterval = 5f;

        private ZNetView _nview;
        private CalsafenAirshipFuelSystem _fuel;
        private CalsafenAirshipControlsPilot _pilot;
        private float _saveTimer;
        /// <summary>
        /// Limits the restore to one run per component instance.
        /// </summary>
        private bool _restored;
        /// <summary>
        /// Keeps the validation coroutine to a single start.
        /// </summary>
        private bool _validationStarted;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _fuel = GetComponent<CalsafenAirshipFuelSystem>();
            _pilot = GetComponent<CalsafenAirshipControlsPilot>();
            if (_nview != null)
            {
                _nview.m_persistent = true;
                _nview.m_type = ZDO.ObjectType.Default;
            }

            CalsafenAirshipDebug.Log($"[CalsafenAirships] Persistence Awake prefab='{gameObject.name}' znet={_nview != null} persistent={(_nview != null && _nview.m_persistent)} pos={transform.position}");
        }

        private void Start()
        {
            if (_nview == null)
                _nview = GetComponent<ZNetView>();
            if (_fuel == null)
                _fuel = GetComponent<CalsafenAirshipFuelSystem>();
            if (_pilot == null)
                _pilot = GetComponent<CalsafenAirshipControlsPilot>();

            // The restore must run before the forced save below; otherwise the save would
            // overwrite the stored transform with the spawn transform.
            RestoreTransformIfSaved();
            LogState("Start/reload");
            if (!_validationStarted)
            {
                _validationStarted = true;
                StartCoroutine(ValidateRuntimeInstanceDeferred());
            }
            SaveState(force: true);
        }

        private void Update()
        {
            _saveTimer += Time.deltaTime;
            if (_saveTimer < SaveInterval)
                return;

            _saveTimer = 0f;
            SaveState(force: false);
        }

        private void OnDestroy()
        {
            SaveState(force: true);
            LogState("OnDestroy/save-last");
        }

        private void RestoreTransformIfSaved()
        {
            if (_restored || _nview == null || !_nview.IsValid() || _nview.GetZDO() == null)
                return;

            var zdo = _nview.GetZDO();
            // No saved flag, as on a freshly built vehicle, means the current transform is kept
            // and the restore is marked done.
            if (!zdo.GetBool(HasTransformKey, false))
            {
                _restored = true;
                return;
            }

            var position = zdo.GetPosition();
            var rotation = zdo.GetRotation();
            transform.SetPositionAndRotation(position, rotation);

            // The Rigidbody gets the same pose and zero velocities, so no leftover motion carries
            // on after the move.
            var body = GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = position;
                body.rotation = rotation;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }

            _restored = true;
            CalsafenAirshipDebug.Log($"[CalsafenAirships] Persistence restored prefab='{gameObject.name}' zdoPos={position} zdoRot={rotation.eulerAngles}");
        }

        private void SaveState(bool force)
        {
            // Non-owners write nothing, so only the owning client's transform is persisted.
            if (_nview == null || !_nview.IsValid() || _nview.GetZDO() == null || !_nview.IsOwner())
                return;

            var zdo = _nview.GetZDO();
            zdo.Set(HasTransformKey, true);
            zdo.SetPosition(transform.position);
            zdo.SetRotation(transform.rotation);
            // Records whether this client was piloting at save time; LogState reads it back.
            zdo.Set(EngineKey, _pilot != null && _pilot.IsLocalPilot);
            if (force)
                LogState("Save/force");
        }

        private IEnumerator ValidateRuntimeInstanceDeferred()
        {
            // Waits two frames before the first check.
            yield return null;
            yield return null;

            // Checks about every 0.2 s for roughly two seconds and exits on the first valid ZDO.
            // Falling out of the loop means none appeared, and an error is logged.
            for (float elapsed = 0f; elapsed <= 2f; elapsed += 0.2f)
            {
                if (_nview == null)
                    _nview = GetComponent<ZNetView>();

                if (_nview != null && _nview.IsValid() && _nview.GetZDO() != null)
                {
                    var owner = _nview.IsOwner();
                    CalsafenAirshipDebug.Log($"[CalsafenAirships] Vehicle persistence OK prefab='{gameObject.name}' owner={owner}");
                    yield break;
                }

                yield return new WaitForSeconds(0.2f);
            }

            bool hasZdo = _nview != null && _nview.IsValid() && _nview.GetZDO() != null;
            Debug.LogError($"[CalsafenAirships] INVALID VEHICLE INSTANCE - NO ZDO - WILL NOT PERSIST prefab='{gameObject.name}' root='{transform.root.name}' znet={(_nview != null)} zdo={hasZdo} persistent={(_nview != null && _nview.m_persistent)} pos={transform.position}");
        }

        private void LogState(string reason)
        {
            bool hasZdo = _nview != null && _nview.IsValid() && _nview.GetZDO() != null;
            bool owner = _nview != null && _nview.IsValid() && _nview.IsOwner();
            bool persistent = _nview != null && _nview.m_persistent;
            bool engine = false;
            bool hasSavedTransform = false;
            // Without a ZDO the log shows the live transform in the zdo fields. Fuel is logged as
            // -1/-1 when there is no fuel component.
            var zdoPosition = transform.position;
            var zdoRotation = transform.rotation;

            if (hasZdo)
            {
                var zdo = _nview.GetZDO();
                engine = zdo.GetBool(EngineKey, false);
                hasSavedTransform = zdo.GetBool(HasTransformKey, false);
                zdoPosition = zdo.GetPosition();
                zdoRotation = zdo.GetRotation();
            }

            CalsafenAirshipDebug.Log($"[CalsafenAirships] Persistence {reason} prefab='{gameObject.name}' znet={(_nview != null)} zdo={hasZdo} persistent={persistent} owner={owner} pos={transform.position} zdoPos={zdoPosition} zdoRot={zdoRotation.eulerAngles} savedTransform={hasSavedTransform} fuel={(_fuel != null ? _fuel.CurrentFuel : -1)}/{(_fuel != null ? _fuel.Capacity : -1)} engine={engine}");
        }
    }
}
