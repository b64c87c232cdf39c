// Stand-in for the host game's classes as the plug-in calls them: the round and the ship with its
// unlockables, the level, items, the terminal, the HUD and settings. Written from the plug-in's calls.
// The player is in Game.Player.cs, the host's own entry points in Game.Host.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public enum CauseOfDeath { Unknown, Gravity }

// ------------------------------------------------------------------ items

public class Item : ScriptableObject
{
    public string itemName;
    public int itemId;
    public GameObject spawnPrefab;
    public bool isScrap, twoHanded, twoHandedAnimation, canBeGrabbedBeforeGameStart;
    public bool saveItemVariable, syncUseFunction, holdButtonUse;
    public int minValue, maxValue;
    public float weight = 1f, verticalOffset;
    public string[] toolTips = new string[0];
    public Vector3 restingRotation;
    public Sprite itemIcon;
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
}

public class ItemGroup : ScriptableObject { }

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, isHeld, hasBeenHeld, isPocketed, heldByPlayerOnServer, isHeldByEnemy;
    public bool isInFactory, isInShipRoom, isInElevator;
    public PlayerControllerB playerHeldBy;
    public int scrapValue;
    // Below 1 the item is still falling: the next Update sets it down on the floor below.
    public float fallTime = 1f;
    public Vector3 originalScale = Vector3.one;
    public MeshRenderer mainObjectRenderer;
    public string customGrabTooltip;

    public virtual void Start()
    {
        var scan = GetComponentInChildren<ScanNodeProperties>(true);
        if (scan != null && string.IsNullOrEmpty(scan.headerText) && itemProperties != null) scan.headerText = itemProperties.itemName;
    }

    // Held: in front of the holder's camera. Loose and falling: onto the first solid surface below.
    public virtual void Update()
    {
        if (playerHeldBy != null)
        {
            if (isPocketed || playerHeldBy.gameplayCamera == null) return;
            Transform cam = playerHeldBy.gameplayCamera.transform;
            transform.SetPositionAndRotation(cam.position + cam.forward * 0.5f - cam.up * 0.3f, cam.rotation);
            return;
        }
        if (fallTime >= 1f) return;
        fallTime = 1f;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : Physics.DefaultRaycastLayers;
        float best = float.MaxValue;
        foreach (var h in Physics.RaycastAll(new Ray(transform.position + Vector3.up * 0.05f, Vector3.down), 50f, mask, QueryTriggerInteraction.Ignore))
            if (!h.collider.transform.IsChildOf(transform)) best = Mathf.Min(best, h.distance);
        if (best < float.MaxValue)
            transform.position += Vector3.up * (0.05f - best + (itemProperties != null ? itemProperties.verticalOffset : 0f));
        // Where it comes to rest tells whether it lies in the ship's room.
        var room = StartOfRound.Instance != null ? StartOfRound.Instance.shipInnerRoomBounds : null;
        if (room == null) return;
        Vector3 p = room.transform.InverseTransformPoint(transform.position) - room.center;
        isInShipRoom = isInElevator = Mathf.Abs(p.x) <= room.size.x / 2f && Mathf.Abs(p.y) <= room.size.y / 2f && Mathf.Abs(p.z) <= room.size.z / 2f;
    }

    // The item's own use; the base item has none.
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    public virtual void SetControlTipsForItem()
    {
        if (HUDManager.Instance != null) HUDManager.Instance.ChangeControlTipMultiple(itemProperties != null ? itemProperties.toolTips : null, true, itemProperties);
    }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        var scan = GetComponentInChildren<ScanNodeProperties>(true);
        if (scan != null) scan.subText = "Value: $" + setValueTo;
    }

    public virtual int GetItemDataToSave() => 0;
    public virtual void LoadItemSaveData(int saveData) { }
}

public class PhysicsProp : GrabbableObject { }

public class KeyItem : GrabbableObject
{
    // A key opens locked doors; the stand-in's levels have none, so its own use finds nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ItemActivate(bool used, bool buttonDown = true) => base.ItemActivate(used, buttonDown);
}

// ------------------------------------------------------------------ the ship's unlockables

[Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public GameObject prefabObject;
    public int unlockableType, maxNumber;
    public bool IsPlaceable, spawnPrefab, alreadyUnlocked, canBeStored;
    // The ship's record of it: put away in storage, or placed on the ship (the spot is in the
    // ship's frame), as the save keeps it.
    public bool inStorage, placed;
    public Vector3 placedPosition, placedRotation;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

// Keeps a ship object on the ship: it rides under the ship's transform.
public class AutoParentToShip : MonoBehaviour
{
    public int unlockableID;

    void Awake()
    {
        if (StartOfRound.Instance != null) transform.SetParent(StartOfRound.Instance.elevatorTransform, true);
    }
}

public class PlaceableShipObject : MonoBehaviour
{
    public AutoParentToShip parentObject;
    public MeshFilter mainMesh;
    public Transform mainTransform;
    public Collider placeObjectCollider;
    public float yOffset;
    public AudioClip placeObjectSFX;
    public int unlockableID;
}

// ------------------------------------------------------------------ levels

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool isOutsideEnemy;
}

[Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
}

public class SelectableLevel : ScriptableObject
{
    public string sceneName;
    public int levelID;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
}

public class EntranceTeleport : MonoBehaviour
{
    // 0 is the main entrance.
    public int entranceId;
}

public class DepositItemsDesk : MonoBehaviour { }

public class InteractTrigger : MonoBehaviour { }

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;
    public PlayerInput playerInput;

    void Awake() => Instance = this;
}

public class GameStats
{
    public int daysSpent;
}

// ------------------------------------------------------------------ managers

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => Instance = this;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public bool inShipPhase = true, shipHasLanded;
    public int randomMapSeed;
    public GameStats gameStats = new GameStats();
    public Transform elevatorTransform;
    // The ship's room: who stands in this box is in the ship.
    public BoxCollider shipInnerRoomBounds;
    public AudioSource ship3DAudio;
    public int collidersAndRoomMask, collidersAndRoomMaskAndDefault;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        Instance = this;
        if (localPlayerController == null && allPlayerScripts.Length > 0) localPlayerController = allPlayerScripts[0];
        for (int i = 0; i < allPlayerScripts.Length; i++)
            if (allPlayerScripts[i].isPlayerControlled) ClientPlayerList[allPlayerScripts[i].actualClientId] = i;
        if (GameNetworkManager.Instance != null) GameNetworkManager.Instance.localPlayerController = localPlayerController;
    }

    void Start()
    {
        if (IsServer) LoadUnlockables();
    }

    // Spawns the unlockables placed on the ship and not in storage that aren't there yet.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadUnlockables()
    {
        var there = FindObjectsOfType<AutoParentToShip>().Select(a => a.unlockableID).ToList();
        for (int i = 0; i < unlockablesList.unlockables.Count; i++)
        {
            var u = unlockablesList.unlockables[i];
            if (!u.spawnPrefab || !u.placed || u.inStorage || u.prefabObject == null || there.Contains(i)) continue;
            var go = Instantiate(u.prefabObject, elevatorTransform.TransformPoint(u.placedPosition),
                                 elevatorTransform.rotation * Quaternion.Euler(u.placedRotation));
            go.GetComponent<NetworkObject>().Spawn();
        }
    }

    // Takes it out of storage; it comes back onto the ship the next time the ship loads.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReturnUnlockableFromStorageServerRpc(int unlockableID)
    {
        unlockablesList.unlockables[unlockableID].inStorage = false;
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public SelectableLevel currentLevel;
    public Transform spawnedScrapContainer;
    public GameObject[] insideAINodes = new GameObject[0], outsideAINodes = new GameObject[0];
    // Stand-in only: the scrap the host laid out in the level, spawned by SpawnScrapInLevel.
    public List<(Item item, Vector3 position, bool inFactory)> scrapToSpawn = new List<(Item, Vector3, bool)>();

    void Awake() => Instance = this;

    // Spawns the laid-out scrap, each at a value in its item's range.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        var spawned = new List<NetworkObjectReference>();
        var values = new List<int>();
        foreach (var s in scrapToSpawn)
        {
            var go = Instantiate(s.item.spawnPrefab, s.position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), spawnedScrapContainer);
            var g = go.GetComponent<GrabbableObject>();
            g.isInFactory = s.inFactory;
            g.fallTime = 0f;
            var no = go.GetComponent<NetworkObject>();
            no.Spawn();
            spawned.Add(no);
            values.Add(UnityEngine.Random.Range(s.item.minValue, s.item.maxValue + 1));
        }
        scrapToSpawn.Clear();
        SyncScrapValuesClientRpc(spawned.ToArray(), values.ToArray());
    }

    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length; i++)
            if (spawnedScrap[i].TryGet(out var no)) no.GetComponent<GrabbableObject>().SetScrapValue(allScrapValue[i]);
    }

    // Into the current level's scene, so it goes when the ship leaves.
    public void SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType)
    {
        var go = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        if (currentLevel != null) SceneManager.MoveGameObjectToScene(go, SceneManager.GetSceneByName(currentLevel.sceneName));
        go.GetComponent<NetworkObject>().Spawn(destroyWithScene: true);
    }
}

// ------------------------------------------------------------------ the terminal

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType;
    public string terminalEvent;
    public int playSyncedClip = -1;
}

public class Terminal : NetworkBehaviour
{
    public TMP_InputField screenText;
    // What the screen showed before the player typed.
    public string currentText = "";
    // How many characters the player has typed since.
    public int textAdded;
    public bool modifyingText;
    public Scrollbar scrollBarVertical;
    // The screen's canvas, shown while someone uses the terminal.
    public GameObject terminalUIScreen;
    public AudioSource terminalAudio;
    public AudioClip[] keyboardClips = new AudioClip[0];
    public int groupCredits, numberOfItemsInDropship;
    public bool terminalInUse;

    // Stand-in only (the terminal's trigger and the quit key call these): the local player takes
    // the terminal or leaves it.
    public void BeginUsingTerminal()
    {
        terminalInUse = true;
        GameNetworkManager.Instance.localPlayerController.inTerminalMenu = true;
        terminalUIScreen.SetActive(true);
        var welcome = ScriptableObject.CreateInstance<TerminalNode>();
        welcome.displayText = "\n\nShip terminal. Type HELP for the commands.\n\n";
        welcome.clearPreviousText = true;
        LoadNewNode(welcome);
    }

    public void QuitTerminal()
    {
        terminalInUse = false;
        GameNetworkManager.Instance.localPlayerController.inTerminalMenu = false;
        terminalUIScreen.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSubmit()
    {
        if (!terminalInUse) return;
        var node = ParsePlayerSentence();
        if (node != null) LoadNewNode(node);
    }

    // Reads the freshly typed words: HELP lists the commands, CREDITS tells the group's credits.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string all = screenText.text;
        string typed = all.Substring(all.Length - Mathf.Clamp(textAdded, 0, all.Length)).Trim().ToLowerInvariant();
        var n = ScriptableObject.CreateInstance<TerminalNode>();
        n.clearPreviousText = true;
        n.displayText = typed == "help" ? "\n\nHELP: this list.\nCREDITS: the crew's credits.\n\n"
            : typed == "credits" ? "\n\nThe crew has $" + groupCredits + ".\n\n"
            : "\n\n[There is no command \"" + typed + "\".]\n\n";
        return n;
    }

    public void LoadNewNode(TerminalNode node)
    {
        modifyingText = true;
        screenText.text = (node.clearPreviousText ? "" : screenText.text) + node.displayText;
        currentText = screenText.text;
        textAdded = 0;
        modifyingText = false;
    }

    public void SyncGroupCreditsClientRpc(int newGroupCredits, int itemsInDropship)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = itemsInDropship;
    }
}

// ------------------------------------------------------------------ the HUD

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public TextMeshProUGUI chatText;
    public Image[] itemSlotIconFrames = new Image[0];
    public AudioSource UIAudio;
    public AudioClip levelIncreaseSFX;
    // The HUD's other texts: the tip panel (header and body under one object), the control tips,
    // health and the scan read-out.
    public TextMeshProUGUI tipsHeader, tipsBody, controlTipText, healthText, scanText;
    readonly List<string> chatLines = new List<string>();
    readonly HashSet<string> tipsSeen = new HashSet<string>();
    float tipUntil, scanUntil;

    void Awake() => Instance = this;

    void Update()
    {
        if (Time.time > tipUntil) tipsHeader.transform.parent.gameObject.SetActive(false);
        if (Time.time > scanUntil) scanText.gameObject.SetActive(false);
    }

    // Shows for 5 s; with useSave, only the first time for its prefsKey.
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "")
    {
        if (useSave && !tipsSeen.Add(prefsKey)) return;
        tipsHeader.text = headerText;
        tipsHeader.color = isWarning ? new Color(1f, 0.25f, 0.25f) : Color.white;
        tipsBody.text = bodyText;
        tipsHeader.transform.parent.gameObject.SetActive(true);
        tipUntil = Time.time + 5f;
    }

    // The chat shows its last 8 lines.
    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "")
    {
        chatLines.Add(string.IsNullOrEmpty(nameOfUserWhoTyped) ? chatMessage : nameOfUserWhoTyped + ": " + chatMessage);
        if (chatLines.Count > 8) chatLines.RemoveAt(0);
        chatText.text = string.Join("\n", chatLines);
    }

    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        controlTipText.text = allLines != null ? string.Join("\n", allLines) : "";
    }

    public void UpdateHealthUI(int health, bool hurtPlayer = true)
    {
        healthText.text = "Health " + health;
    }

    // Stand-in only (the game's scan key): for 5 s, the scan nodes within 20 m in front of the
    // local player's camera, nearest first.
    public void PingScan()
    {
        Transform cam = GameNetworkManager.Instance.localPlayerController.gameplayCamera.transform;
        var seen = FindObjectsOfType<ScanNodeProperties>()
            .Where(s => Vector3.Distance(s.transform.position, cam.position) < 20f && Vector3.Dot(s.transform.position - cam.position, cam.forward) > 0f)
            .OrderBy(s => Vector3.Distance(s.transform.position, cam.position));
        scanText.text = string.Join("\n", seen.Select(s => s.headerText + ": " + s.subText));
        scanText.gameObject.SetActive(true);
        scanUntil = Time.time + 5f;
    }
}
