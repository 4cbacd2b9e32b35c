// Stand-in for the game's own start-up, world and save code, as the host drives it (game stand-in;
// see README). The plug-in never calls ValheimHost; the example host and the tests do.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public static class ValheimHost
{
    private static readonly List<GameObject> s_worldObjects = new List<GameObject>();
    private static List<ZDO> s_savedZDOs;
    private static bool s_savedPlayer;
    private static Vector3 s_savedPlayerPosition;
    private static string s_savedPlayerName;

    /// <summary>The local peer's session id; ZDOMan.GetSessionID() returns it. Tests switch it to act as another peer.</summary>
    public static long SessionID { get; set; } = 1001L;

    /// <summary>Opens the main menu: English words, then FejdStartup (Awake sets up the menu ObjectDB). Ends a running world first.</summary>
    public static FejdStartup StartMainMenu()
    {
        StopWorld();
        EndMainMenu();
        Localization.instance.SetupLanguage("English");
        GameObject menu = new GameObject("_FejdStartup");
        menu.SetActive(false);
        FejdStartup startup = menu.AddComponent<FejdStartup>();
        startup.m_objectDBPrefab = VanillaCatalog.ObjectDBPrefab;
        menu.SetActive(true);
        return startup;
    }

    /// <summary>
    /// Starts a new world: ends the main menu, opens a ZDOMan session, then activates "_GameMain"
    /// (ObjectDB with the vanilla items, then ZNetScene with the vanilla prefabs) and adds the
    /// ZoneSystem, MessageHud and Console objects.
    /// </summary>
    public static void StartWorld()
    {
        StopWorld();
        EndMainMenu();
        if (Localization.instance.GetSelectedLanguage() == null)
        {
            Localization.instance.SetupLanguage("English");
        }

        s_savedZDOs = null;
        s_savedPlayer = false;
        ZDOMan.instance = new ZDOMan();

        GameObject main = new GameObject("_GameMain");
        main.SetActive(false);
        ObjectDB objectDB = main.AddComponent<ObjectDB>();
        ObjectDB vanillaDB = VanillaCatalog.ObjectDBPrefab.GetComponent<ObjectDB>();
        objectDB.m_items = new List<GameObject>(vanillaDB.m_items);
        objectDB.m_recipes = new List<Recipe>(vanillaDB.m_recipes);
        ZNetScene scene = main.AddComponent<ZNetScene>();
        scene.m_prefabs = new List<GameObject>(VanillaCatalog.ScenePrefabs);
        s_worldObjects.Add(main);
        main.SetActive(true);

        AddWorldObject<ZoneSystem>("_ZoneSystem");
        AddWorldObject<MessageHud>("_MessageHud");
        AddWorldObject<Console>("_Console");
    }

    /// <summary>Instantiates the ZNetScene "Player" prefab at the position and makes it the local player.</summary>
    public static Player SpawnPlayer(Vector3 position, string name = "Tester")
    {
        if (ZNetScene.instance == null)
        {
            throw new InvalidOperationException("SpawnPlayer needs a running world (StartWorld).");
        }

        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetPlayerID(SessionID, name);
        player.SetLocalPlayer();
        return player;
    }

    /// <summary>Snapshots the ZDOs of persistent views (data, pose, prefab hash, owner) and where the local player stands.</summary>
    public static void SaveWorld()
    {
        RequireWorld();
        s_savedZDOs = new List<ZDO>();
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            ZNetView view = ZNetScene.instance.FindView(zdo);
            if (view != null)
            {
                if (!IsWorldObject(view.gameObject))
                {
                    continue;
                }

                zdo.Persistent = view.m_persistent;
            }

            if (zdo.Persistent)
            {
                s_savedZDOs.Add(zdo.Clone());
            }
        }

        Player local = Player.m_localPlayer;
        s_savedPlayer = local != null;
        if (s_savedPlayer)
        {
            s_savedPlayerPosition = local.transform.position;
            s_savedPlayerName = local.GetPlayerName();
        }
    }

    /// <summary>
    /// Loads the last save: destroys every world object that has a ZDO (registered prefabs and
    /// objects outside the active scene stay), re-creates each saved ZDO's prefab at its pose with
    /// that ZDO, and respawns the local player where it stood at the save (or, if it
    /// was spawned after the save, where it stands now).
    /// </summary>
    public static void ReloadWorld()
    {
        RequireWorld();
        if (s_savedZDOs == null)
        {
            throw new InvalidOperationException("ReloadWorld needs a SaveWorld first.");
        }

        Player local = Player.m_localPlayer;
        bool respawn = s_savedPlayer || local != null;
        Vector3 position = s_savedPlayer ? s_savedPlayerPosition : (local != null ? local.transform.position : Vector3.zero);
        string playerName = s_savedPlayer ? s_savedPlayerName : (local != null ? local.GetPlayerName() : null);
        DestroyWorldInstances();
        HashSet<ZDO> kept = new HashSet<ZDO>();
        foreach (ZNetView view in ZNetScene.instance.GetInstances())
        {
            kept.Add(view.GetZDO());
        }

        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (!kept.Contains(zdo))
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        foreach (ZDO saved in s_savedZDOs)
        {
            ZDO zdo = saved.Clone();
            ZDOMan.instance.AddZDO(zdo);
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (prefab == null)
            {
                Debug.LogWarning("ValheimHost.ReloadWorld: no prefab for saved ZDO " + zdo.m_uid + " (hash " + zdo.GetPrefab() + ")");
                continue;
            }

            ZNetView.s_loadingZDO = zdo;
            try
            {
                Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            }
            finally
            {
                ZNetView.s_loadingZDO = null;
            }
        }

        if (respawn)
        {
            SpawnPlayer(position, playerName);
        }
    }

    /// <summary>Destroys the world's objects and its ObjectDB, ZNetScene, ZoneSystem, MessageHud and Console; ends the ZDOMan session.</summary>
    public static void StopWorld()
    {
        if (ZNetScene.instance != null)
        {
            DestroyWorldInstances();
        }

        foreach (GameObject go in s_worldObjects)
        {
            if (go != null)
            {
                Object.DestroyImmediate(go);
            }
        }

        s_worldObjects.Clear();
        ZDOMan.instance = null;
    }

    private static void AddWorldObject<T>(string name) where T : Component
    {
        GameObject go = new GameObject(name);
        go.AddComponent<T>();
        s_worldObjects.Add(go);
    }

    private static void EndMainMenu()
    {
        if (FejdStartup.instance != null)
        {
            Object.DestroyImmediate(FejdStartup.instance.gameObject);
        }
    }

    private static void RequireWorld()
    {
        if (ZDOMan.instance == null || ZNetScene.instance == null)
        {
            throw new InvalidOperationException("No world runs (StartWorld).");
        }
    }

    /// <summary>A scene object of the world, not a registered prefab and not parked under an inactive parent.</summary>
    private static bool IsWorldObject(GameObject go)
    {
        return go != null && go.activeInHierarchy && !ZNetScene.instance.IsPrefabObject(go);
    }

    private static void DestroyWorldInstances()
    {
        foreach (ZNetView view in ZNetScene.instance.GetInstances())
        {
            if (view != null && IsWorldObject(view.gameObject))
            {
                Object.DestroyImmediate(view.gameObject);
            }
        }
    }
}
