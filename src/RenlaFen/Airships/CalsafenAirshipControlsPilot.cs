/*
 * Provides the control point on a vehicle: plain interact starts piloting, and Shift or alt
 * interact passes fuel to CalsafenAirshipFuelSystem. StartPilot claims network ownership,
 * registers this component as the player's doodad controller, writes the pilot's ID to the ZDO
 * under PilotKey, and seats the player when the vehicle is a broom. While piloting, the game
 * passes input to ApplyControlls. It is stored here and exposed through the clamped input
 * properties for other code to read. OnUseStop undoes the seating and clears the ZDO key. The fuel
 * reference can be injected through Configure; otherwise it is looked up on the same GameObject at
 * several entry points.
 */
using System;
using UnityEngine;

namespace RenlaFen.Airships
{
	public sealed class CalsafenAirshipControlsPilot : MonoBehaviour, Hoverable, Interactable, IDoodadController
	{
		/// <summary>
		/// ZDO key that holds the pilot's player ID while piloted and 0L after stop. Only the
		/// owning client writes it.
		/// </summary>
		private const string PilotKey = "calsafen_airship_pilot";
		/// <summary>
		/// Seat offsets are forced onto the seat transform once, when it is first resolved, even if
		/// the seat is an existing child.
		/// </summary>
		private static readonly Vector3 RunebroomSeatLocalPosition = new Vector3(0f, -0.26f, 0.25f);
		private static readonly Vector3 RunebroomSeatLocalRotation = new Vector3(0f, 0f, 0f);
		private static readonly Vector3 RunebroomDetachOffset = new Vector3(0f, 0.5f, 0f);
		private const string RunebroomSeatName = "Calsafen_Runebroom_RiderSeat";
		private const string RunebroomAttachAnimation = "attach_chair";

		private ZNetView _nview;

		private CalsafenAirshipFuelSystem _fuel;

		/// <summary>
		/// Local field only; other clients learn of the pilot only through the ZDO key.
		/// </summary>
		private Player _pilot;

		private Transform _runebroomSeat;

		/// <summary>
		/// True when no child matched and an empty seat object had to be created. It is used only
		/// in logs.
		/// </summary>
		private bool _runebroomSeatFallbackCreated;

		private Vector3 _controlMove;

		private bool _controlRun;

		private bool _controlBlock;

		public bool IsLocalPilot
		{
			get
			{
				if (_pilot != null)
				{
					return _pilot == Player.m_localPlayer;
				}
				return false;
			}
		}

		/// <summary>
		/// Clamped to -1..1. For example, moveDir (0.3, 0, 1.4) gives ForwardInput 1 and TurnInput
		/// 0.3.
		/// </summary>
		public float ForwardInput => Mathf.Clamp(_controlMove.z, -1f, 1f);

		public float TurnInput => Mathf.Clamp(_controlMove.x, -1f, 1f);

		public bool RunInput => _controlRun;

		public bool BlockInput => _controlBlock;

		/// <summary>
		/// Awake and the later lookups fill _fuel only while it is null, so a value injected here
		/// is kept.
		/// </summary>
		public void Configure(CalsafenAirshipFuelSystem fuel)
		{
			_fuel = fuel;
		}

		private void Awake()
		{
			_nview = GetComponent<ZNetView>();
			if (_fuel is null)
			{
				_fuel = GetComponent<CalsafenAirshipFuelSystem>();
			}
		}

		private void Start()
		{
			// Lookups are repeated so that components added after Awake are still found.
			if (_nview is null)
			{
				_nview = GetComponent<ZNetView>();
			}
			if (_fuel is null)
			{
				_fuel = GetComponent<CalsafenAirshipFuelSystem>();
			}
		}

		public bool Interact(Humanoid user, bool hold, bool alt)
		{
			if (_nview is null)
			{
				_nview = GetComponent<ZNetView>();
			}
			if (_fuel is null)
			{
				_fuel = GetComponent<CalsafenAirshipFuelSystem>();
			}
			Player player = user as Player;
			string userName = player is not null ? player.GetPlayerName() : user != null ? user.name : "NULL";
			long userId = player is not null ? player.GetPlayerID() : 0;
			bool leftShift = Input.GetKey(KeyCode.LeftShift);
			bool rightShift = Input.GetKey(KeyCode.RightShift);
			// Fuel is chosen when the game passes alt, or when either Shift key is read as held
			// through Unity Input.
			bool shiftHeld = alt || leftShift || rightShift;
			CalsafenAirshipDebug.Log($"[CalsafenAirships] Interact vehicle={gameObject.name} user={userName}/{userId} hold={hold} alt={alt} leftShift={leftShift} rightShift={rightShift} shiftHeld={shiftHeld} fuel={_fuel != null} nview={_nview != null}");
			// A held interaction, or a user that is not a Player, does nothing and returns false.
			if (hold || player is null)
			{
				return false;
			}
			if (shiftHeld)
			{
				CalsafenAirshipDebug.Log($"[CalsafenAirships] Interact chose fuel vehicle={gameObject.name} player={player.GetPlayerName()}/{player.GetPlayerID()}");
				// Returns false when no fuel system is present.
				return _fuel != null && _fuel.AddFuel(player);
			}
			CalsafenAirshipDebug.Log($"[CalsafenAirships] Interact chose pilot vehicle={gameObject.name} player={player.GetPlayerName()}/{player.GetPlayerID()}");
			return StartPilot(player);
		}

		public string GetHoverText()
		{
			if (_fuel is null)
			{
				_fuel = GetComponent<CalsafenAirshipFuelSystem>();
			}
			// Fixed fallback text when no fuel system is found.
			string text = _fuel?.StatusText() ?? "Ancient Core: 0/300";
			return "<color=yellow>Calsafen Airship Controls</color>\n" + text + "\n[<color=yellow><b>E</b></color>] Pilot\n[<color=yellow><b>Shift+E</b></color>] Fill fuel tank";
		}

		public string GetHoverName()
		{
			return "Calsafen Airship Controls";
		}

		public float GetHoverOffset()
		{
			return 0f;
		}

		public Component GetControlledComponent()
		{
			return this;
		}

		public bool IsValid()
		{
			// Unity's overloaded null check covers a destroyed component; an inactive or disabled
			// one gives false.
			if (this != null && gameObject != null)
			{
				return isActiveAndEnabled;
			}
			return false;
		}

		public Vector3 GetPosition()
		{
			if (!IsRunebroom())
			{
				return transform.position;
			}
			// On a broom, the reported position is the seat, which is found or created on demand.
			return EnsureRunebroomSeat().position;
		}

		public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
		{
			// lookDir and autoRun are not stored.
			_controlMove = moveDir;
			_controlRun = run;
			_controlBlock = block;
		}

		public void OnUseStop(Player player)
		{
			// Only the current pilot can end piloting; calls for any other player are ignored.
			if (_pilot == player)
			{
				DetachRunebroomPilot(player);
				CalsafenAirshipDebug.Log($"[CalsafenAirships] Pilot stopped vehicle={gameObject.name} player={player.GetPlayerName()}/{player.GetPlayerID()}");
				_pilot = null;
				// The ZDO key is cleared only when this client owns the object; otherwise the
				// stored ID stays.
				if (_nview != null && _nview.IsValid() && _nview.GetZDO() != null && _nview.IsOwner())
				{
					_nview.GetZDO().Set(PilotKey, 0L);
				}
			}
		}

		public bool UseItem(Humanoid user, ItemDrop.ItemData item)
		{
			if (_fuel is null)
			{
				_fuel = GetComponent<CalsafenAirshipFuelSystem>();
			}
			string itemName = item?.m_shared != null ? item.m_shared.m_name : "NULL";
			string prefabName = item?.m_dropPrefab != null ? item.m_dropPrefab.name : "NULL";
			bool isFuel = CalsafenAirshipFuelSystem.IsFuelItem(item);
			CalsafenAirshipDebug.Log($"[CalsafenAirships] UseItem vehicle={gameObject.name} item={itemName} prefab={prefabName} isFuel={isFuel} fuel={_fuel != null}");
			// Non-players and non-fuel items return false without touching fuel.
			if (!(user is Player player) || !isFuel)
			{
				return false;
			}
			if (_fuel == null)
			{
				// A fuel item is reported as used even when there is no fuel system to take it.
				return true;
			}
			return _fuel.AddFuel(player);
		}

		private bool StartPilot(Player player)
		{
			if (_nview is null)
			{
				_nview = GetComponent<ZNetView>();
			}
			// Ownership is claimed before the ZDO write below, which only happens while this
			// client is the owner.
			if (_nview != null && _nview.IsValid() && !_nview.IsOwner())
			{
				_nview.ClaimOwnership();
			}
			_pilot = player;
			bool doodadControl = false;
			// If doodad control fails, the failure is logged and piloting still proceeds; the
			// method returns true either way.
			try
			{
				player.StartDoodadControl(this);
				doodadControl = true;
			}
			catch (Exception ex)
			{
				Debug.LogWarning($"[CalsafenAirships] StartDoodadControl failed vehicle={gameObject.name} player={player.GetPlayerName()}/{player.GetPlayerID()} error={ex.GetType().Name}: {ex.Message}");
			}
			bool zdoPilotSet = false;
			if (_nview != null && _nview.IsValid() && _nview.GetZDO() != null && _nview.IsOwner())
			{
				_nview.GetZDO().Set(PilotKey, player.GetPlayerID());
				zdoPilotSet = true;
			}
			AttachRunebroomPilot(player);
			CalsafenAirshipDebug.Log($"[CalsafenAirships] Pilot started vehicle={gameObject.name} player={player.GetPlayerName()}/{player.GetPlayerID()} doodadControl={doodadControl} zdoPilotSet={zdoPilotSet}");
			return true;
		}

		private bool IsRunebroom()
		{
			string name = gameObject.name;
			// Case-insensitive substring test on the GameObject name; for example
			// "Calsafen_MagicBroom(Clone)" counts as a broom.
			if (name.IndexOf("MagicBroom", StringComparison.OrdinalIgnoreCase) < 0)
			{
				return name.IndexOf("Runebroom", StringComparison.OrdinalIgnoreCase) >= 0;
			}
			return true;
		}

		private Transform EnsureRunebroomSeat()
		{
			// Once resolved, the seat is cached, so the offsets below are applied only on the
			// first call.
			if (_runebroomSeat != null)
			{
				return _runebroomSeat;
			}
			_runebroomSeat = FindExistingRunebroomSeat();
			if (_runebroomSeat == null)
			{
				GameObject seat = new GameObject(RunebroomSeatName);
				// worldPositionStays is false, so the seat offsets are local to the vehicle.
				seat.transform.SetParent(transform, false);
				_runebroomSeat = seat.transform;
				_runebroomSeatFallbackCreated = true;
			}
			Vector3 previousLocalPosition = _runebroomSeat.localPosition;
			Vector3 previousLocalRotation = _runebroomSeat.localEulerAngles;
			_runebroomSeat.localPosition = RunebroomSeatLocalPosition;
			_runebroomSeat.localEulerAngles = RunebroomSeatLocalRotation;
			CalsafenAirshipDebug.Log($"[CalsafenAirships] Runebroom seat path={GetTransformPath(_runebroomSeat)} previousLocalPosition={previousLocalPosition} previousLocalRotation={previousLocalRotation} localPosition={_runebroomSeat.localPosition} localRotation={_runebroomSeat.localEulerAngles}");
			return _runebroomSeat;
		}

		private Transform FindExistingRunebroomSeat()
		{
			// Keywords are tried in this order, and each one is checked against every child before
			// the next. For children "SeatMesh" and "RiderAttach", "attach" comes first, so
			// RiderAttach wins.
			string[] keywords = { RunebroomSeatName, "attach", "rider", "seat", "chair", "sit", "pilot", "saddle", "vassoura" };
			// Includes inactive children, and also the root itself, which the loop skips.
			Transform[] children = GetComponentsInChildren<Transform>(true);
			foreach (string keyword in keywords)
			{
				foreach (Transform child in children)
				{
					if (child != transform && child.name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
					{
						return child;
					}
				}
			}
			return null;
		}

		private void AttachRunebroomPilot(Player player)
		{
			if (IsRunebroom())
			{
				Transform seat = EnsureRunebroomSeat();
				// An attach failure is logged, but _pilot and the ZDO key stay set.
				try
				{
					player.AttachStart(seat, gameObject, true, false, true, RunebroomAttachAnimation, RunebroomDetachOffset, null);
					Vector3 playerRelativeToSeat = seat.InverseTransformPoint(player.transform.position);
					CalsafenAirshipDebug.Log($"[CalsafenAirships] Runebroom pilot attach success vehicle={gameObject.name} player={player.GetPlayerName()}/{player.GetPlayerID()} seatPath={GetTransformPath(seat)} fallbackSeat={_runebroomSeatFallbackCreated} playerRelativeToSeat={playerRelativeToSeat}");
				}
				catch (Exception ex)
				{
					Debug.LogWarning($"[CalsafenAirships] Runebroom pilot attach failed vehicle={gameObject.name} player={player.GetPlayerName()}/{player.GetPlayerID()} seatPath={GetTransformPath(seat)} error={ex.GetType().Name}: {ex.Message}");
				}
			}
		}

		private void DetachRunebroomPilot(Player player)
		{
			if (!IsRunebroom())
			{
				return;
			}
			try
			{
				player.AttachStop();
				// Puts the player at local (0.8, 0.6, 0) of the vehicle, including its scale,
				// after leaving the seat.
				Vector3 safePosition = transform.TransformPoint(new Vector3(0.8f, 0.6f, 0f));
				player.transform.position = safePosition;
				CalsafenAirshipDebug.Log($"[CalsafenAirships] Runebroom pilot detach success vehicle={gameObject.name} player={player.GetPlayerName()}/{player.GetPlayerID()} safePosition={safePosition}");
			}
			catch (Exception ex)
			{
				Debug.LogWarning($"[CalsafenAirships] Runebroom pilot detach failed vehicle={gameObject.name} player={player.GetPlayerName()}/{player.GetPlayerID()} error={ex.GetType().Name}: {ex.Message}");
			}
		}

		/// <summary>
		/// Builds a root-first path such as "Broom/Model/Seat" by walking up the parents.
		/// </summary>
		private static string GetTransformPath(Transform target)
		{
			if (target == null)
			{
				return "NULL";
			}
			string path = target.name;
			Transform parent = target.parent;
			while (parent != null)
			{
				path = parent.name + "/" + path;
				parent = parent.parent;
			}
			return path;
		}
	}
}
