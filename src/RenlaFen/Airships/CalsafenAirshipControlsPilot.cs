using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RenlaFen.Airships
{
	/// <summary>
	/// Pilot point of a vehicle. E starts piloting. Shift+E, or the alt interaction, adds fuel.
	/// While the player is piloting, their movement input arrives through ApplyControlls.
	/// </summary>
	public sealed class CalsafenAirshipControlsPilot : MonoBehaviour, Hoverable, Interactable, IDoodadController
	{
		/// <summary>
		/// The ZDO reads and writes below spell this key inline. Both spellings must stay equal.
		/// </summary>
		private const string PilotKey = "calsafen_airship_pilot";
		private static readonly Vector3 RunebroomSeatLocalPosition = new Vector3(0f, -0.26f, 0.25f);
		private static readonly Vector3 RunebroomSeatLocalRotation = new Vector3(0f, 0f, 0f);
		private static readonly Vector3 RunebroomDetachOffset = new Vector3(0f, 0.5f, 0f);
		private const string RunebroomSeatName = "Calsafen_Runebroom_RiderSeat";
		private const string RunebroomAttachAnimation = "attach_chair";

		private ZNetView _nview;

		private CalsafenAirshipFuelSystem _fuel;

		private Player _pilot;

		private Transform _runebroomSeat;

		private bool _runebroomSeatFallbackCreated;

		private Vector3 _controlMove;

		private bool _controlRun;

		private bool _controlBlock;

		public bool IsLocalPilot
		{
			get
			{
				if ((Object)_pilot != (Object)null)
				{
					return (Object)_pilot == (Object)Player.m_localPlayer;
				}
				return false;
			}
		}

		/// <summary>
		/// Clamped so a longer move vector cannot exceed full input. For example, z = 1.4 gives 1.
		/// </summary>
		public float ForwardInput => Mathf.Clamp(_controlMove.z, -1f, 1f);

		public float TurnInput => Mathf.Clamp(_controlMove.x, -1f, 1f);

		public bool RunInput => _controlRun;

		public bool BlockInput => _controlBlock;

		public void Configure(CalsafenAirshipFuelSystem fuel)
		{
			_fuel = fuel;
		}

		private void Awake()
		{
			_nview = ((Component)this).GetComponent<ZNetView>();
			// Missing references are fetched again in each entry point, so the component works
			// whether or not Configure was called.
			if ((object)_fuel == null)
			{
				_fuel = ((Component)this).GetComponent<CalsafenAirshipFuelSystem>();
			}
		}

		private void Start()
		{
			if ((object)_nview == null)
			{
				_nview = ((Component)this).GetComponent<ZNetView>();
			}
			if ((object)_fuel == null)
			{
				_fuel = ((Component)this).GetComponent<CalsafenAirshipFuelSystem>();
			}
		}

		public bool Interact(Humanoid user, bool hold, bool alt)
		{
			if ((object)_nview == null)
			{
				_nview = ((Component)this).GetComponent<ZNetView>();
			}
			if ((object)_fuel == null)
			{
				_fuel = ((Component)this).GetComponent<CalsafenAirshipFuelSystem>();
			}
			// Used only for logging: player name, else object name, else "NULL". The ID is 0 for
			// non-players.
			string arg = ((!((object)user is Player player)) ? (((Object)(object)user != (Object)null) ? ((Object)user).name : "NULL") : player.GetPlayerName());
			long arg2 = ((!((object)user is Player player2)) ? 0 : player2.GetPlayerID());
			bool flag = Input.GetKey(KeyCode.LeftShift);
			bool flag2 = Input.GetKey(KeyCode.RightShift);
			// Either Shift key or the game's alt interaction selects fueling over piloting.
			bool flag3 = alt || flag || flag2;
			CalsafenAirshipDebug.Log($"[CalsafenAirships] Interact vehicle={((Object)((Component)this).gameObject).name} user={arg}/{arg2} hold={hold} alt={alt} leftShift={flag} rightShift={flag2} shiftHeld={flag3} fuel={_fuel != null} nview={_nview != null}");
			// Held-key repeats and non-player users are ignored, so holding E does not keep
			// starting the pilot.
			if (hold || user is not Player player3)
			{
				return false;
			}
			if (flag3)
			{
				CalsafenAirshipDebug.Log($"[CalsafenAirships] Interact chose fuel vehicle={((Object)((Component)this).gameObject).name} player={player3.GetPlayerName()}/{player3.GetPlayerID()}");
				return _fuel != null && _fuel.AddFuel(player3);
			}
			CalsafenAirshipDebug.Log($"[CalsafenAirships] Interact chose pilot vehicle={((Object)((Component)this).gameObject).name} player={player3.GetPlayerName()}/{player3.GetPlayerID()}");
			return StartPilot(player3);
		}

		public string GetHoverText()
		{
			if ((object)_fuel == null)
			{
				_fuel = ((Component)this).GetComponent<CalsafenAirshipFuelSystem>();
			}
			// Without a fuel system, the hover text shows an empty tank of 300.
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

		/// <summary>
		/// Reports invalid once the component is disabled or its object destroyed.
		/// </summary>
		public bool IsValid()
		{
			if ((Object)this != (Object)null && (Object)((Component)this).gameObject != (Object)null)
			{
				return ((Behaviour)this).isActiveAndEnabled;
			}
			return false;
		}

		public Vector3 GetPosition()
		{
			// For the runebroom, the seat's position is reported instead. The first call may
			// create the seat.
			if (!IsRunebroom())
			{
				return ((Component)this).transform.position;
			}
			Transform obj = EnsureRunebroomSeat();
			return obj.position;
		}

		/// <summary>
		/// Only stores the input. Look direction and autorun are ignored.
		/// </summary>
		public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
		{
			_controlMove = moveDir;
			_controlRun = run;
			_controlBlock = block;
		}

		public void OnUseStop(Player player)
		{
			// Calls for anyone other than the current pilot are ignored.
			if ((Object)_pilot == (Object)player)
			{
				DetachRunebroomPilot(player);
				CalsafenAirshipDebug.Log($"[CalsafenAirships] Pilot stopped vehicle={((Object)((Component)this).gameObject).name} player={player.GetPlayerName()}/{player.GetPlayerID()}");
				_pilot = null;
				// Only the owner writes the ZDO. A pilot ID of 0 means no pilot.
				if ((Object)_nview != (Object)null && _nview.IsValid() && _nview.GetZDO() != null && _nview.IsOwner())
				{
					_nview.GetZDO().Set("calsafen_airship_pilot", 0L);
				}
			}
		}

		public bool UseItem(Humanoid user, ItemDrop.ItemData item)
		{
			if ((object)_fuel == null)
			{
				_fuel = ((Component)this).GetComponent<CalsafenAirshipFuelSystem>();
			}
			string arg = ((item?.m_shared != null) ? item.m_shared.m_name : "NULL");
			string arg2 = ((item?.m_dropPrefab != null) ? ((Object)item.m_dropPrefab).name : "NULL");
			bool flag = CalsafenAirshipFuelSystem.IsFuelItem(item);
			CalsafenAirshipDebug.Log($"[CalsafenAirships] UseItem vehicle={((Object)((Component)this).gameObject).name} item={arg} prefab={arg2} isFuel={flag} fuel={_fuel != null}");
			if (!(user is Player player) || !flag)
			{
				return false;
			}
			// A fuel item still counts as handled even though nothing is stored.
			if (_fuel == null)
			{
				return true;
			}
			return _fuel.AddFuel(player);
		}

		private bool StartPilot(Player player)
		{
			if ((object)_nview == null)
			{
				_nview = ((Component)this).GetComponent<ZNetView>();
			}
			// Ownership is claimed first so that the owner-only write of the pilot ID below can
			// succeed.
			if ((Object)_nview != (Object)null && _nview.IsValid() && !_nview.IsOwner())
			{
				_nview.ClaimOwnership();
			}
			// The pilot is set before StartDoodadControl. If that call throws, piloting still
			// counts as started and true is returned.
			_pilot = player;
			bool flag = false;
			try
			{
				player.StartDoodadControl(this);
				flag = true;
			}
			catch (Exception ex)
			{
				Debug.LogWarning($"[CalsafenAirships] StartDoodadControl failed vehicle={((Object)((Component)this).gameObject).name} player={player.GetPlayerName()}/{player.GetPlayerID()} error={ex.GetType().Name}: {ex.Message}");
			}
			bool flag2 = false;
			if ((Object)_nview != (Object)null && _nview.IsValid() && _nview.GetZDO() != null && _nview.IsOwner())
			{
				_nview.GetZDO().Set("calsafen_airship_pilot", player.GetPlayerID());
				flag2 = true;
			}
			AttachRunebroomPilot(player);
			CalsafenAirshipDebug.Log($"[CalsafenAirships] Pilot started vehicle={((Object)((Component)this).gameObject).name} player={player.GetPlayerName()}/{player.GetPlayerID()} doodadControl={flag} zdoPilotSet={flag2}");
			return true;
		}

		private bool IsRunebroom()
		{
			string name = ((Object)((Component)this).gameObject).name;
			// Case-insensitive substring match on either name, so clone suffixes still match.
			if (name.IndexOf("MagicBroom", StringComparison.OrdinalIgnoreCase) < 0)
			{
				return name.IndexOf("Runebroom", StringComparison.OrdinalIgnoreCase) >= 0;
			}
			return true;
		}

		/// <summary>
		/// Cached after the first call. If no child matches, an empty child seat is created. A
		/// found or created seat is always moved to the fixed local position and rotation,
		/// overriding the prefab's.
		/// </summary>
		private Transform EnsureRunebroomSeat()
		{
			if ((Object)_runebroomSeat != (Object)null)
			{
				return _runebroomSeat;
			}
			_runebroomSeat = FindExistingRunebroomSeat();
			if ((Object)_runebroomSeat == (Object)null)
			{
				GameObject val = new GameObject(RunebroomSeatName);
				val.transform.SetParent(((Component)this).transform, false);
				_runebroomSeat = val.transform;
				_runebroomSeatFallbackCreated = true;
			}
			Vector3 localPosition = _runebroomSeat.localPosition;
			Vector3 localEulerAngles = _runebroomSeat.localEulerAngles;
			_runebroomSeat.localPosition = RunebroomSeatLocalPosition;
			_runebroomSeat.localEulerAngles = RunebroomSeatLocalRotation;
			CalsafenAirshipDebug.Log($"[CalsafenAirships] Runebroom seat path={GetTransformPath(_runebroomSeat)} previousLocalPosition={localPosition} previousLocalRotation={localEulerAngles} localPosition={_runebroomSeat.localPosition} localRotation={_runebroomSeat.localEulerAngles}");
			return _runebroomSeat;
		}

		private Transform FindExistingRunebroomSeat()
		{
			// Keywords are tried in this order, and the first keyword with any match wins
			// regardless of child order. For example, a child named "rider" is chosen over one
			// named "seat". Matching is a case-insensitive substring test, and the broom root
			// itself is excluded.
			string[] array = new string[9] { "Calsafen_Runebroom_RiderSeat", "attach", "rider", "seat", "chair", "sit", "pilot", "saddle", "vassoura" };
			Transform[] componentsInChildren = ((Component)this).GetComponentsInChildren<Transform>(true);
			string[] array2 = array;
			foreach (string value in array2)
			{
				Transform[] array3 = componentsInChildren;
				foreach (Transform val in array3)
				{
					if (!((Object)val == (Object)((Component)this).transform) && ((Object)val).name.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
					{
						return val;
					}
				}
			}
			return null;
		}

		private void AttachRunebroomPilot(Player player)
		{
			if (IsRunebroom())
			{
				Transform val = EnsureRunebroomSeat();
				try
				{
					((Character)player).AttachStart(val, ((Component)this).gameObject, true, false, true, RunebroomAttachAnimation, RunebroomDetachOffset, (Transform)null);
					Vector3 arg = val.InverseTransformPoint(((Component)player).transform.position);
					CalsafenAirshipDebug.Log($"[CalsafenAirships] Runebroom pilot attach success vehicle={((Object)((Component)this).gameObject).name} player={player.GetPlayerName()}/{player.GetPlayerID()} seatPath={GetTransformPath(val)} fallbackSeat={_runebroomSeatFallbackCreated} playerRelativeToSeat={arg}");
				}
				catch (Exception ex)
				{
					Debug.LogWarning($"[CalsafenAirships] Runebroom pilot attach failed vehicle={((Object)((Component)this).gameObject).name} player={player.GetPlayerName()}/{player.GetPlayerID()} seatPath={GetTransformPath(val)} error={ex.GetType().Name}: {ex.Message}");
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
				((Character)player).AttachStop();
				// Places the player 0.8 to the side and 0.6 up in the broom's local space, scaled
				// with the broom's transform.
				Vector3 val = ((Component)this).transform.TransformPoint(new Vector3(0.8f, 0.6f, 0f));
				((Component)player).transform.position = val;
				CalsafenAirshipDebug.Log($"[CalsafenAirships] Runebroom pilot detach success vehicle={((Object)((Component)this).gameObject).name} player={player.GetPlayerName()}/{player.GetPlayerID()} safePosition={val}");
			}
			catch (Exception ex)
			{
				Debug.LogWarning($"[CalsafenAirships] Runebroom pilot detach failed vehicle={((Object)((Component)this).gameObject).name} player={player.GetPlayerName()}/{player.GetPlayerID()} error={ex.GetType().Name}: {ex.Message}");
			}
		}

		/// <summary>
		/// Builds a "Root/Child/Seat" path for logs, or "NULL" for a missing transform.
		/// </summary>
		private static string GetTransformPath(Transform target)
		{
			if ((Object)target == (Object)null)
			{
				return "NULL";
			}
			string text = ((Object)target).name;
			Transform parent = target.parent;
			while ((Object)parent != (Object)null)
			{
				text = ((Object)parent).name + "/" + text;
				parent = parent.parent;
			}
			return text;
		}
	}
}
