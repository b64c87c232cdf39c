// Stand-in only: the host's side of the game (no part of the game's own API). The example and the
// tests drive the game through these: boot, land and take off, items, looking, damage, credits,
// ship storage, saving and loading the ship, the terminal and the scan.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class HostGame
{
    // The stand-in world's layers, and the factory's floor far below each moon's surface.
    const int PlayerLayer = 3, PropsLayer = 6, RoomLayer = 8, CollidersLayer = 9, PlaceableLayer = 10;
    const float FactoryY = -200f;

    public static PlayerControllerB Player => GameNetworkManager.Instance.localPlayerController;
    public static Terminal Terminal { get; private set; }

    static readonly List<Item> scrap = new List<Item>();
    static readonly List<(int item, Vector3 position, int value, int data)> savedItems = new List<(int, Vector3, int, int)>();

    // Boots as the game does, once the loader has loaded the plug-in: the network manager with the
    // game's prefabs, GameNetworkManager (starts on the first frame), hosting, the settings, the
    // ship with its terminal, the local player, the HUD, RoundManager, then StartOfRound (wakes,
    // and on the next frame loads the ship's unlockables).
    public static void Boot()
    {
        LayerMask.Names[PlayerLayer] = "Player"; LayerMask.Names[PropsLayer] = "Props"; LayerMask.Names[RoomLayer] = "Room";
        LayerMask.Names[CollidersLayer] = "Colliders"; LayerMask.Names[PlaceableLayer] = "PlaceableShipObjects";
        var nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        var prefabs = new GameObject("GamePrefabs");
        prefabs.SetActive(false);

        var items = ScriptableObject.CreateInstance<AllItemsList>();
        scrap.Clear();
        scrap.Add(MakeItem(prefabs.transform, nm, "Mug", 1, true, 20, 50, typeof(PhysicsProp)));
        scrap.Add(MakeItem(prefabs.transform, nm, "Bottles", 2, true, 30, 70, typeof(PhysicsProp)));
        scrap.Add(MakeItem(prefabs.transform, nm, "Gear", 3, true, 15, 40, typeof(PhysicsProp)));
        items.itemsList.AddRange(scrap);
        items.itemsList.Add(MakeItem(prefabs.transform, nm, "Key", 4, false, 3, 3, typeof(KeyItem)));

        // A locker, placed on the ship: a ship object with its build-mode placement collider.
        var locker = new GameObject("Locker");
        locker.transform.SetParent(prefabs.transform, false);
        locker.AddComponent<NetworkObject>().GlobalObjectIdHash = 0x100;
        var ap = locker.AddComponent<AutoParentToShip>();
        var place = Box(locker.transform, "Placement", new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 0.6f), PlaceableLayer);
        var placeable = place.gameObject.AddComponent<PlaceableShipObject>();
        placeable.parentObject = ap;
        placeable.mainTransform = place.transform;
        placeable.placeObjectCollider = place;
        placeable.placeObjectSFX = AudioClip.Create("place", 4410, 1, 44100, false);
        nm.AddNetworkPrefab(locker);
        var unlockables = ScriptableObject.CreateInstance<UnlockablesList>();
        unlockables.unlockables.Add(new UnlockableItem { unlockableName = "Locker", prefabObject = locker, unlockableType = 1, IsPlaceable = true,
            spawnPrefab = true, alreadyUnlocked = true, canBeStored = true, maxNumber = 1, placed = true, placedPosition = new Vector3(-4f, 0f, 2.5f) });

        var spider = Enemy(prefabs.transform, nm, "Spider", false, 0x201);
        var giant = Enemy(prefabs.transform, nm, "Giant", true, 0x202);
        var levels = new[] { Level("Rock", 0, spider, giant), Level("Marsh", 1, spider), Level("CompanyBuilding", 3) };

        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        PlayerLoop.Frame();
        nm.StartHost();

        var input = new GameObject("IngamePlayerSettings").AddComponent<PlayerInput>();
        input.gameObject.AddComponent<IngamePlayerSettings>().playerInput = input;
        input.actions = ScriptableObject.CreateInstance<InputActionAsset>();
        input.actions.list.Add(new InputAction("Interact", binding: "<Keyboard>/e"));

        // The ship: a floor, its room, and the terminal with its screen.
        var ship = new GameObject("Ship").transform;
        Box(ship, "Floor", new Vector3(0f, -0.1f, 0f), new Vector3(12f, 0.2f, 6f), RoomLayer);
        var room = Box(ship, "ShipInnerRoom", new Vector3(0f, 1.6f, 0f), new Vector3(12f, 3.2f, 6f), 2);
        room.isTrigger = true;
        var term = Box(ship, "Terminal", new Vector3(4f, 0.7f, 2.5f), new Vector3(1f, 1.4f, 0.6f), CollidersLayer).transform;
        term.localRotation = Quaternion.Euler(0f, 180f, 0f);
        Terminal = term.gameObject.AddComponent<Terminal>();
        Terminal.terminalAudio = term.gameObject.AddComponent<AudioSource>();
        Terminal.keyboardClips = new[] { AudioClip.Create("keyboard", 2205, 1, 44100, false) };
        Terminal.groupCredits = 60;
        Terminal.terminalUIScreen = Ui("TerminalScreen", term);
        Terminal.terminalUIScreen.AddComponent<Canvas>();
        Terminal.screenText = Ui("ScreenText", Terminal.terminalUIScreen.transform).AddComponent<TMP_InputField>();
        Terminal.scrollBarVertical = Ui("Scrollbar", Terminal.terminalUIScreen.transform).AddComponent<Scrollbar>();
        Terminal.terminalUIScreen.SetActive(false);

        // The player: camera and lights at the eyes, a head with its costume container, the body.
        var player = new GameObject("Player").AddComponent<PlayerControllerB>();
        player.gameObject.layer = PlayerLayer;
        player.playerUsername = "Host";
        player.isPlayerControlled = true;
        player.gameplayCamera = Child(player.transform, "Camera", new Vector3(0f, 1.6f, 0f)).gameObject.AddComponent<Camera>();
        (player.helmetLight = Child(player.gameplayCamera.transform, "HelmetLight", Vector3.zero).gameObject.AddComponent<Light>()).enabled = false;
        (player.nightVision = Child(player.gameplayCamera.transform, "NightVision", Vector3.zero).gameObject.AddComponent<Light>()).enabled = false;
        var spine = Child(player.transform, "Spine", new Vector3(0f, 1f, 0f));
        player.playerGlobalHead = Child(spine, "Head", new Vector3(0f, 0.6f, 0f));
        player.headCostumeContainer = Child(player.playerGlobalHead, "HeadCostumes", Vector3.zero);
        player.thisPlayerModel = Child(player.transform, "Body", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        player.thisPlayerModel.sharedMesh = BodyMesh();
        player.thisPlayerModel.bones = new[] { spine, player.playerGlobalHead };
        player.thisPlayerModel.rootBone = spine;
        player.quickMenuManager = player.gameObject.AddComponent<QuickMenuManager>();

        var hudRoot = Ui("HUD", null);
        hudRoot.AddComponent<Canvas>();
        var hud = hudRoot.AddComponent<HUDManager>();
        hud.chatText = Text(hudRoot.transform, "Chat");
        hud.chatText.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        var tip = Ui("Tip", hudRoot.transform);
        hud.tipsHeader = Text(tip.transform, "Header");
        hud.tipsBody = Text(tip.transform, "Body");
        tip.SetActive(false);
        hud.controlTipText = Text(hudRoot.transform, "ControlTips");
        hud.healthText = Text(hudRoot.transform, "Health");
        hud.healthText.text = "Health 100";
        hud.scanText = Text(hudRoot.transform, "Scan");
        hud.scanText.gameObject.SetActive(false);
        var slots = Ui("Inventory", hudRoot.transform);
        hud.itemSlotIconFrames = Enumerable.Range(0, player.ItemSlots.Length).Select(i =>
        {
            var frame = Ui("Slot" + i, slots.transform).AddComponent<Image>();
            frame.rectTransform.anchoredPosition = new Vector2(-105f + 70f * i, 40f);
            return frame;
        }).ToArray();
        hud.UIAudio = hudRoot.AddComponent<AudioSource>();
        hud.levelIncreaseSFX = AudioClip.Create("levelIncrease", 22050, 1, 44100, false);

        new GameObject("RoundManager").AddComponent<RoundManager>();

        // Made inactive so that its fields are in place when it wakes, as a scene's are.
        var sorObject = new GameObject("StartOfRound");
        sorObject.SetActive(false);
        var sor = sorObject.AddComponent<StartOfRound>();
        sor.allPlayerScripts = new[] { player };
        sor.allItemsList = items;
        sor.unlockablesList = unlockables;
        sor.levels = levels;
        sor.elevatorTransform = ship;
        sor.shipInnerRoomBounds = room;
        sor.ship3DAudio = ship.gameObject.AddComponent<AudioSource>();
        sor.collidersAndRoomMask = 1 << RoomLayer | 1 << CollidersLayer;
        sor.collidersAndRoomMaskAndDefault = sor.collidersAndRoomMask | 1;
        sorObject.SetActive(true);
        PlayerLoop.Frame();
        PlayerLoop.Frame();
    }

    // Lands on the level whose scene name starts with `moon` ("company" for the Company
    // building): its scene with the ground; at the Company the deposit desk and shipping
    // containers; on a moon the factory far below with its AI nodes, the main entrance on both
    // sides, outside nodes, and scrap laid out inside and out, which the game then spawns.
    // False when the ship has already landed or there is no such level.
    public static bool Land(string moon)
    {
        var sor = StartOfRound.Instance;
        var rm = RoundManager.Instance;
        var level = sor.levels.FirstOrDefault(l => l.sceneName.StartsWith(moon, StringComparison.OrdinalIgnoreCase));
        if (!sor.inShipPhase || level == null) return false;
        SceneManager.LoadScene(level.sceneName);
        var root = new GameObject(level.sceneName).transform;
        SceneManager.MoveGameObjectToScene(root.gameObject, SceneManager.GetSceneByName(level.sceneName));
        Box(root, "Ground", new Vector3(0f, -0.5f, 0f), new Vector3(300f, 1f, 300f), RoomLayer);
        rm.spawnedScrapContainer = Child(root, "Scrap", Vector3.zero);
        rm.currentLevel = sor.currentLevel = level;
        sor.randomMapSeed = UnityEngine.Random.Range(1, 100000000);
        sor.inShipPhase = false;
        sor.shipHasLanded = true;
        rm.insideAINodes = rm.outsideAINodes = new GameObject[0];
        if (level.levelID == 3)
        {
            Box(root, "DepositDesk", new Vector3(0f, 0.6f, 25f), new Vector3(3f, 1.2f, 1f), CollidersLayer).gameObject.AddComponent<DepositItemsDesk>();
            foreach (float x in new[] { -9f, 9f })
            {
                var container = GameObject.CreatePrimitive(PrimitiveType.Cube);
                container.name = "ShippingContainer";
                container.layer = CollidersLayer;
                container.transform.SetParent(root, false);
                container.transform.localPosition = new Vector3(x, 1.3f, 32f);
                container.transform.localScale = new Vector3(2.4f, 2.6f, 6f);
            }
            return true;
        }
        Box(root, "FactoryFloor", new Vector3(0f, FactoryY - 0.5f, 0f), new Vector3(80f, 1f, 80f), RoomLayer);
        rm.insideAINodes = Nodes(root, "AINode", new Vector3(0f, FactoryY, 0f), 20f, 10);
        rm.outsideAINodes = Nodes(root, "OutsideAINode", Vector3.zero, 30f, 8);
        Child(root, "MainEntrance", new Vector3(0f, 0f, 40f)).gameObject.AddComponent<EntranceTeleport>();
        Child(root, "MainEntranceInside", new Vector3(0f, FactoryY, -35f)).gameObject.AddComponent<EntranceTeleport>();
        foreach (var node in rm.insideAINodes.Take(6))
            rm.scrapToSpawn.Add((scrap[UnityEngine.Random.Range(0, scrap.Count)], node.transform.position + Vector3.up * 0.5f, true));
        foreach (var node in rm.outsideAINodes.Take(2))
            rm.scrapToSpawn.Add((scrap[UnityEngine.Random.Range(0, scrap.Count)], node.transform.position + Vector3.up * 0.5f, false));
        rm.SpawnScrapInLevel();
        return true;
    }

    // Leaves the level: its scene goes with all left in it (what is on the ship or held stays), a
    // day passes, and the player, dead or alive, is back on the ship at full health.
    public static void TakeOff()
    {
        var sor = StartOfRound.Instance;
        if (sor.inShipPhase) return;
        SceneManager.UnloadScene(sor.currentLevel.sceneName);
        sor.inShipPhase = true;
        sor.shipHasLanded = false;
        sor.gameStats.daysSpent++;
        var p = Player;
        if (!p.isInHangarShipRoom || p.isPlayerDead) p.transform.position = sor.elevatorTransform.position;
        p.isPlayerDead = p.criticallyInjured = p.isInsideFactory = false;
        p.health = 100;
        HUDManager.Instance.UpdateHealthUI(100, false);
    }

    // Puts the player there (inside the factory when that is far below the surface).
    public static void GoTo(Vector3 position)
    {
        Player.transform.position = position;
        Player.isInsideFactory = position.y < FactoryY / 2f;
    }

    // Turns the player toward the point and aims the camera at it; the mouse does nothing while
    // look input is disabled.
    public static bool LookAt(Vector3 point)
    {
        var p = Player;
        if (p.disableLookInput) return false;
        Vector3 flat = point - p.transform.position;
        flat.y = 0f;
        if (flat.sqrMagnitude > 1e-6f) p.transform.rotation = Quaternion.LookRotation(flat);
        p.gameplayCamera.transform.LookAt(point);
        return true;
    }

    public static bool Grab(GrabbableObject item) => Player.GrabObject(item);

    public static void Drop() => Player.DiscardHeldObject();

    // A left click with the held item: false with nothing in hand, or while typing or at the terminal.
    public static bool Use()
    {
        var p = Player;
        var held = p.currentlyHeldObjectServer;
        if (held == null || p.isPlayerDead || p.isTypingChat || p.inTerminalMenu) return false;
        held.ItemActivate(true, true);
        return true;
    }

    public static void Damage(int amount, bool fall = false)
        => Player.DamagePlayer(amount, true, true, fall ? CauseOfDeath.Gravity : CauseOfDeath.Unknown, 0, fall);

    public static void SetCredits(int credits) => Terminal.groupCredits = credits;

    public static void Scan() => HUDManager.Instance.PingScan();

    public static void EnterTerminal() => Terminal.BeginUsingTerminal();

    public static void LeaveTerminal() => Terminal.QuitTerminal();

    // Types the line into the terminal and presses Enter; a read-only screen takes no text.
    public static void Type(string line)
    {
        if (!Terminal.terminalInUse) return;
        if (!Terminal.screenText.readOnly)
        {
            Terminal.screenText.text += line;
            Terminal.textAdded += line.Length;
        }
        Terminal.OnSubmit();
    }

    // Puts the named ship object into storage: it leaves the ship. False when it can't be stored.
    public static bool Store(string unlockableName)
    {
        var list = StartOfRound.Instance.unlockablesList.unlockables;
        int id = list.FindIndex(u => u.unlockableName == unlockableName);
        if (id < 0 || !list[id].canBeStored) return false;
        list[id].inStorage = true;
        foreach (var a in Object.FindObjectsOfType<AutoParentToShip>())
            if (a.unlockableID == id) a.GetComponent<NetworkObject>().Despawn(true);
        return true;
    }

    // Saves the ship: each item lying in its room (which item, where, its value and, when its item
    // keeps one, its save data), and where each ship object stands. Returns the items saved.
    public static int SaveShip()
    {
        var sor = StartOfRound.Instance;
        Transform ship = sor.elevatorTransform;
        savedItems.Clear();
        foreach (var g in Object.FindObjectsOfType<GrabbableObject>())
            if (g.isInShipRoom && g.playerHeldBy == null && g.IsSpawned)
                savedItems.Add((sor.allItemsList.itemsList.IndexOf(g.itemProperties), ship.InverseTransformPoint(g.transform.position),
                                g.scrapValue, g.itemProperties.saveItemVariable ? g.GetItemDataToSave() : 0));
        foreach (var a in Object.FindObjectsOfType<AutoParentToShip>())
        {
            var u = sor.unlockablesList.unlockables[a.unlockableID];
            u.placed = true;
            u.placedPosition = ship.InverseTransformPoint(a.transform.position);
            u.placedRotation = (Quaternion.Inverse(ship.rotation) * a.transform.rotation).eulerAngles;
        }
        return savedItems.Count;
    }

    // Loads the saved ship as a new session does: the ship is cleared, StartOfRound wakes again, the
    // saved items come back (each given its save data) and the ship objects load.
    public static void ReloadShip()
    {
        var sor = StartOfRound.Instance;
        Transform ship = sor.elevatorTransform;
        foreach (var g in Object.FindObjectsOfType<GrabbableObject>())
            if (g.isInShipRoom && g.playerHeldBy == null) Object.DestroyImmediate(g.gameObject);
        foreach (var a in Object.FindObjectsOfType<AutoParentToShip>()) Object.DestroyImmediate(a.gameObject);
        sor.Awake();
        foreach (var s in savedItems)
        {
            var item = sor.allItemsList.itemsList[s.item];
            var g = Object.Instantiate(item.spawnPrefab, ship.TransformPoint(s.position), ship.rotation, ship).GetComponent<GrabbableObject>();
            g.isInShipRoom = g.isInElevator = true;
            g.NetworkObject.Spawn();
            g.SetScrapValue(s.value);
            if (item.saveItemVariable) g.LoadItemSaveData(s.data);
        }
        sor.LoadUnlockables();
    }

    // ------------------------------------------------------------------ building the world

    // A one-handed item: a small box on the props layer with a scan node, registered for spawning.
    static Item MakeItem(Transform holder, NetworkManager nm, string name, int id, bool isScrap, int min, int max, Type kind)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.itemId = id;
        item.isScrap = isScrap;
        item.minValue = min;
        item.maxValue = max;
        var go = new GameObject(name);
        go.transform.SetParent(holder, false);
        go.layer = PropsLayer;
        go.AddComponent<NetworkObject>().GlobalObjectIdHash = (uint)id;
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.15f, 0f);
        box.size = Vector3.one * 0.3f;
        var g = (GrabbableObject)go.AddComponent(kind);
        g.itemProperties = item;
        var mesh = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Object.DestroyImmediate(mesh.GetComponent<BoxCollider>());
        mesh.transform.SetParent(go.transform, false);
        mesh.transform.localPosition = box.center;
        mesh.transform.localScale = box.size;
        g.mainObjectRenderer = mesh.GetComponent<MeshRenderer>();
        var scan = Box(go.transform, "ScanNode", box.center, Vector3.one, 2);
        scan.isTrigger = true;
        scan.gameObject.AddComponent<ScanNodeProperties>();
        item.spawnPrefab = go;
        nm.AddNetworkPrefab(go);
        return item;
    }

    static EnemyType Enemy(Transform holder, NetworkManager nm, string name, bool outside, uint hash)
    {
        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.name = type.enemyName = name;
        type.isOutsideEnemy = outside;
        type.enemyPrefab = new GameObject(name);
        type.enemyPrefab.transform.SetParent(holder, false);
        type.enemyPrefab.AddComponent<NetworkObject>().GlobalObjectIdHash = hash;
        nm.AddNetworkPrefab(type.enemyPrefab);
        return type;
    }

    static SelectableLevel Level(string sceneName, int id, params EnemyType[] enemies)
    {
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.name = level.sceneName = sceneName;
        level.levelID = id;
        level.Enemies = enemies.Select(e => new SpawnableEnemyWithRarity { enemyType = e }).ToList();
        return level;
    }

    // `count` nodes on a circle of `radius` around `center`, tagged `tag`.
    static GameObject[] Nodes(Transform parent, string tag, Vector3 center, float radius, int count)
        => Enumerable.Range(0, count).Select(i =>
        {
            var node = Child(parent, tag + i, center + Quaternion.Euler(0f, i * 360f / count, 0f) * Vector3.forward * radius).gameObject;
            node.tag = tag;
            return node;
        }).ToArray();

    // The player's body mesh: a box for the suit and a sphere for the helmet around the eyes.
    static Mesh BodyMesh()
    {
        var verts = new List<Vector3>();
        var tris = new List<int>();
        foreach (var (type, size, at) in new[] { (PrimitiveType.Cube, new Vector3(0.5f, 1.3f, 0.3f), new Vector3(0f, 0.7f, 0f)),
                                                 (PrimitiveType.Sphere, Vector3.one * 0.46f, new Vector3(0f, 1.65f, -0.02f)) })
        {
            var prim = GameObject.CreatePrimitive(type);
            var m = prim.GetComponent<MeshFilter>().sharedMesh;
            tris.AddRange(m.triangles.Select(t => t + verts.Count));
            verts.AddRange(m.vertices.Select(v => Vector3.Scale(v, size) + at));
            Object.DestroyImmediate(prim);
        }
        var mesh = new Mesh { name = "Body", vertices = verts.ToArray() };
        mesh.triangles = tris.ToArray();
        return mesh;
    }

    static BoxCollider Box(Transform parent, string name, Vector3 localPosition, Vector3 size, int layer)
    {
        var box = Child(parent, name, localPosition).gameObject.AddComponent<BoxCollider>();
        box.gameObject.layer = layer;
        box.size = size;
        return box;
    }

    static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPosition;
        return t;
    }

    static GameObject Ui(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    static TextMeshProUGUI Text(Transform parent, string name) => Ui(name, parent).AddComponent<TextMeshProUGUI>();
}
