/*
 * Keeps a vehicle's fuel count as a float in its networked object's ZDO. A player adds one fuel
 * item per interaction, and one unit burns per interval while the local player is piloting.
 * Capacity comes from Configure or, when that is missing or not positive, from the object's name;
 * EnsureCapacity fills it lazily, so Capacity, StatusText and SetFuel work even if Configure never
 * ran. Start loads the stored value and Update re-reads it each frame. Every change goes through
 * SetFuel, which clamps to the capacity and writes back only when this client owns the view.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace RenlaFen.Airships
{
    public sealed class CalsafenAirshipFuelSystem : MonoBehaviour
    {
        private const string FuelKey = "calsafen_airship_fuel";
        private const string FuelPrefabName = "FloatingYellowOrb";
        private const string FuelDisplayName = "Ancient Core";
        private const float DefaultFuelInterval = 30f;

        private ZNetView _nview;
        private CalsafenAirshipConfigHolder _config;
        private CalsafenAirshipControlsPilot _pilot;
        private int _capacity;
        private float _fuel;
        private float _timer;
        private ManualLogSource _log;

        /// <summary>
        /// Anything at or below 0.01 counts as empty, which stops the burn in Update.
        /// </summary>
        public bool HasFuel => _fuel > 0.01f;
        /// <summary>
        /// Floored for display and comparisons, so 2.7 units read as 2.
        /// </summary>
        public int CurrentFuel => Mathf.FloorToInt(_fuel);
        /// <summary>
        /// Reading this can compute and store the name-based default capacity if none is set yet.
        /// </summary>
        public int Capacity => EnsureCapacity();

        /// <summary>
        /// Awake fills the pilot and config only while they are still null, so values passed here
        /// before Awake are kept, and a later call replaces them. A capacity of zero or less falls
        /// back to the default for this object's name.
        /// </summary>
        public void Configure(CalsafenAirshipConfigHolder config, CalsafenAirshipControlsPilot pilot, int capacity, ManualLogSource log)
        {
            _config = config;
            _pilot = pilot;
            _capacity = capacity > 0 ? capacity : DefaultCapacityFor(gameObject.name);
            _log = log;
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (_pilot == null)
                _pilot = GetComponent<CalsafenAirshipControlsPilot>();
            if (_config == null)
                _config = CalsafenAirshipRuntimeBootstrap.s_config;
            EnsureCapacity();
        }

        private void Start()
        {
            EnsureCapacity();
            // The stored value defaults to 0, so a vehicle with nothing saved starts empty.
            if (_nview != null && _nview.IsValid() && _nview.GetZDO() != null)
                _fuel = _nview.GetZDO().GetFloat(FuelKey, 0f);
            CalsafenAirshipDebug.Log($"[CalsafenAirships] FuelSystem init prefab='{gameObject.name}' maxFuel={_capacity} current={CurrentFuel} nview={_nview != null} pilot={_pilot != null}");
        }

        private void Update()
        {
            // The shared value is read every frame, so fuel that another player added or burned
            // shows here too.
            if (_nview != null && _nview.IsValid() && _nview.GetZDO() != null)
                _fuel = _nview.GetZDO().GetFloat(FuelKey, _fuel);
            if (_pilot == null)
                _pilot = GetComponent<CalsafenAirshipControlsPilot>();
            // Only the client whose player is the local pilot burns fuel. The timer keeps its
            // value, not reset, while nobody pilots or the tank is empty.
            if (_pilot == null || !_pilot.IsLocalPilot || !HasFuel)
                return;

            _timer += Time.deltaTime;
            var interval = _config?.FuelInterval.Value ?? DefaultFuelInterval;
            // With a 30 s interval, one unit burns after 30 s of piloting. The timer then goes
            // back to 0 rather than keeping the overshoot from the last frame.
            if (_timer >= interval)
            {
                _timer = 0f;
                SetFuel(_fuel - 1f);
            }
        }

        /// <summary>
        /// Returns true on every path, including refusals, so the caller always treats the
        /// interaction as handled. The checks run in order: full tank, then missing item. Only
        /// after both pass does it take ownership, remove one item and add exactly one unit.
        /// </summary>
        public bool AddFuel(Player player)
        {
            var maxFuel = EnsureCapacity();
            // Adds to the shared value, not to what this client read earlier.
            if (_nview != null && _nview.IsValid() && _nview.GetZDO() != null)
                _fuel = _nview.GetZDO().GetFloat(FuelKey, _fuel);
            // The shift states are only written to the debug log below; they do not change how
            // much fuel is added.
            bool leftShift = Input.GetKey(KeyCode.LeftShift);
            bool rightShift = Input.GetKey(KeyCode.RightShift);
            var inventory = player.GetInventory();
            var item = inventory.GetAllItems().FirstOrDefault(IsFuelItem);
            // These counts are of inventory entries (stacks), not item units, and serve only the
            // debug line.
            int prefabCount = inventory.GetAllItems().Count(entry => entry.m_dropPrefab != null && entry.m_dropPrefab.name == FuelPrefabName);
            int ancientCoreCount = inventory.GetAllItems().Count(entry => IsFuelDisplayName(entry, FuelDisplayName));
            int oldAncientOrbCount = inventory.GetAllItems().Count(entry => IsFuelDisplayName(entry, "Ancient Orb"));
            int goldenCoreCount = inventory.GetAllItems().Count(entry => IsFuelDisplayName(entry, "Golden Core"));
            string matched = item == null ? "none" : DescribeFuelItem(item);
            LogInventoryFuelDebug(inventory);
            CalsafenAirshipDebug.Log($"[CalsafenAirships] Fuel interact prefab='{gameObject.name}' player='{player.GetPlayerName()}' id={player.GetPlayerID()} leftShift={leftShift} rightShift={rightShift} expectedPrefab='{FuelPrefabName}' prefabCount={prefabCount} ancientCoreCount={ancientCoreCount} ancientOrbCount={oldAncientOrbCount} goldenCoreCount={goldenCoreCount} matched='{matched}' current={CurrentFuel} max={maxFuel}");

            if (maxFuel <= 0)
            {
                Debug.LogWarning("[CalsafenAirships] Fuel result=blocked reason=invalid-capacity.");
                return true;
            }
            // Compares the floored value, so 299.5 of 300 still allows one more item; the Min
            // below then caps the result at 300.
            if (CurrentFuel >= maxFuel)
            {
                player.Message(MessageHud.MessageType.Center, "Calsafen fuel tank is full.");
                CalsafenAirshipDebug.Log("[CalsafenAirships] Fuel result=tank-full.");
                return true;
            }
            if (item == null)
            {
                player.Message(MessageHud.MessageType.Center, "You need Ancient Core.");
                CalsafenAirshipDebug.Log("[CalsafenAirships] Fuel result=no-fuel-item.");
                return true;
            }

            // SetFuel writes the ZDO only for the owner, so ownership is claimed first to let the
            // new value be stored for everyone.
            if (_nview != null && _nview.IsValid() && !_nview.IsOwner())
                _nview.ClaimOwnership();

            int oldFuel = CurrentFuel;
            // Exactly one item leaves the matched stack, whatever its size, for one unit of fuel.
            inventory.RemoveOneItem(item);
            SetFuel(Mathf.Min(maxFuel, _fuel + 1f));
            player.Message(MessageHud.MessageType.Center, "Added Ancient Core fuel.");
            CalsafenAirshipDebug.Log($"[CalsafenAirships] Fuel result=added amount=1 item='{matched}' oldFuel={oldFuel} newFuel={CurrentFuel} max={maxFuel}.");
            return true;
        }

        public string StatusText()
        {
            var maxFuel = EnsureCapacity();
            return $"{FuelDisplayName}: {CurrentFuel}/{maxFuel}";
        }

        /// <summary>
        /// An item qualifies by its drop prefab name first, then by an exact, case-sensitive match
        /// of its shared name against three accepted names. A null item or null shared data does
        /// not match.
        /// </summary>
        public static bool IsFuelItem(ItemDrop.ItemData item)
        {
            if (item == null)
                return false;

            if (item.m_dropPrefab != null && item.m_dropPrefab.name == FuelPrefabName)
                return true;

            return IsYellowFuelName(item.m_shared?.m_name);
        }

        private static bool IsYellowFuelName(string name)
        {
            return name == FuelDisplayName || name == "Ancient Orb" || name == "Golden Core";
        }

        /// <summary>
        /// Unlike the counts in AddFuel, this sums stack sizes of matching items, so two stacks of
        /// 5 log a count of 10.
        /// </summary>
        private static void LogInventoryFuelDebug(Inventory inventory)
        {
            int ancientCoreCount = 0;
            foreach (var item in inventory.GetAllItems())
            {
                bool match = IsFuelItem(item);
                if (match)
                    ancientCoreCount += item.m_stack;

                string shared = item.m_shared != null ? item.m_shared.m_name : "NULL";
                string dropPrefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "NULL";
                CalsafenAirshipDebug.Log($"[CalsafenAirships] Fuel inventory item shared='{shared}' localized='{shared}' dropPrefab='{dropPrefab}' stack={item.m_stack} match={match}");
            }

            CalsafenAirshipDebug.Log($"[CalsafenAirships] Fuel inventory valid Ancient Core count={ancientCoreCount}");
        }

        private int EnsureCapacity()
        {
            // DefaultCapacityFor returns a positive number for any name, so after this the
            // capacity is positive.
            if (_capacity <= 0)
                _capacity = DefaultCapacityFor(gameObject.name);
            return _capacity;
        }

        /// <summary>
        /// Exact names are checked first. A case-insensitive substring match then catches suffixed
        /// names, so "Calsafen_AirShipTwo(Clone)" gives 500. Unknown names get 300.
        /// </summary>
        private static int DefaultCapacityFor(string prefabName)
        {
            switch (prefabName)
            {
                case "Calsafen_AirShipOne":
                case "AirShipOne":
                    return 300;
                case "Calsafen_AirShipTwo":
                case "AirShipTwo":
                    return 500;
                case "Calsafen_AirShipThree":
                case "AirShipThree":
                    return 500;
                case "Calsafen_MagicBroom":
                case "MagicBroom":
                    return 200;
            }

            if (prefabName.IndexOf("AirShipOne", StringComparison.OrdinalIgnoreCase) >= 0) return 300;
            if (prefabName.IndexOf("AirShipTwo", StringComparison.OrdinalIgnoreCase) >= 0) return 500;
            if (prefabName.IndexOf("AirShipThree", StringComparison.OrdinalIgnoreCase) >= 0) return 500;
            if (prefabName.IndexOf("MagicBroom", StringComparison.OrdinalIgnoreCase) >= 0) return 200;

            return 300;
        }

        private static bool IsFuelDisplayName(ItemDrop.ItemData item, string displayName)
        {
            return item?.m_shared != null && string.Equals(item.m_shared.m_name, displayName, StringComparison.Ordinal);
        }

        private static string DescribeFuelItem(ItemDrop.ItemData item)
        {
            var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "null";
            var name = item.m_shared != null ? item.m_shared.m_name : "null";
            return $"prefab={prefab},name={name},stack={item.m_stack}";
        }

        /// <summary>
        /// The local value changes on every call, clamped to 0..capacity. The ZDO is written only
        /// by the owner; on a non-owner the next Update read replaces the local value with the
        /// stored one.
        /// </summary>
        private void SetFuel(float value)
        {
            var maxFuel = EnsureCapacity();
            _fuel = Mathf.Clamp(value, 0f, maxFuel);
            if (_nview != null && _nview.IsValid() && _nview.GetZDO() != null && _nview.IsOwner())
                _nview.GetZDO().Set(FuelKey, _fuel);
        }
    }
}
