// Stand-in for the host game's own classes (GameNetcodeStuff and the game's global types); not the
// real game. Methods the plug-in patches are real, not inlined, and called where the game calls them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

/// <summary>
/// Imitates the game's item, enemy, round and player types with just enough behaviour for the
/// plug-in to run against them. An item reaches a player through GrabItem, which fills the slot,
/// sets ownership and parents the item to the local or server item holder that LateUpdate then
/// follows with the item's offsets, while UseItemOnClient gates ItemActivate behind the use
/// cooldown. Damage reaches an enemy either directly through HitEnemy or through the collision
/// trigger's IHittable.Hit, and KilledAtZero turns health of zero or less into a single KillEnemy.
/// Scrap spawning rolls against the summed rarities, and played noises and shown tips are only
/// recorded in lists.
/// </summary>
public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public class ItemGroup : ScriptableObject { }

public class Item : ScriptableObject
{
    public string itemName;
    public int itemId, creditsWorth, highestSalePercentage, minValue, maxValue;
    public float weight = 1f, verticalOffset, grabAnimationTime;
    public Sprite itemIcon;
    public bool isScrap, twoHanded, twoHandedAnimation, canBeGrabbedBeforeGameStart, allowDroppingAheadOfPlayer,
        requiresBattery, holdButtonUse, itemIsTrigger, itemSpawnsOnGround, isDefensiveWeapon, syncUseFunction,
        syncInteractLRFunction, saveItemVariable, isConductiveMetal, disableHandsOnWall;
    public Vector3 restingRotation, rotationOffset, positionOffset;
    public List<ItemGroup> spawnPositionTypes;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public AudioClip[] clinkAudios;
    public string grabAnim, useAnim, pocketAnim, throwAnim;
    public AudioClip grabSFX, dropSFX, pocketSFX, throwSFX;
    public string[] toolTips;
    public GameObject spawnPrefab;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
    public SpawnableItemWithRarity(Item spawnableItem, int rarity) { this.spawnableItem = spawnableItem; this.rarity = rarity; }
}

public class SelectableLevel : ScriptableObject
{
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public int minScrap, maxScrap;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int maxRange, minRange, creatureScanID, nodeType;
    public bool requiresLineOfSight;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class ItemDropship : NetworkBehaviour { }

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable, grabbableToEnemies, isHeld, isPocketed, deactivated, isInShipRoom, isInElevator, hasBeenHeld;
    public float useCooldown;
    public MeshRenderer mainObjectRenderer;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;

    public virtual void Start() { }
    public virtual void Update() { }

    // A held item follows the holder's item holder, with the item's offsets.
    public virtual void LateUpdate()
    {
        if (parentObject == null) return;
        transform.rotation = parentObject.rotation * Quaternion.Euler(itemProperties.rotationOffset);
        transform.position = parentObject.position + parentObject.rotation * itemProperties.positionOffset;
    }

    float _usableAt;

    // A pull of the trigger on the holder's client: nothing while the use cooldown runs, else the
    // cooldown starts and the item is used.
    public void UseItemOnClient(bool buttonDown = true)
    {
        if (Time.time < _usableAt) return;
        _usableAt = Time.time + useCooldown;
        ItemActivate(true, buttonDown);
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void ItemInteractLeftRight(bool right) { }

    public virtual void EquipItem() { isHeld = true; isPocketed = false; }
    public virtual void PocketItem() { isPocketed = true; }
    public virtual void DiscardItem()
    {
        isHeld = false;
        isPocketed = false;
        playerHeldBy = null;
        parentObject = null;
    }

    public void DiscardItemOnClient() => DiscardItem();

    public virtual void SetControlTipsForItem()
    {
        if (HUDManager.Instance != null) HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties);
    }

    public virtual int GetItemDataToSave() => 0;
    public virtual void LoadItemSaveData(int saveData) { }

    // Nothing in the stand-in sells scrap, so the value is not kept.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetScrapValue(int setValueTo) { }
}

public class GunAmmo : GrabbableObject
{
    public int ammoType;
}

public class ShotgunItem : GrabbableObject
{
    public AudioClip[] gunShootSFX;
    public AudioClip noAmmoSFX, switchSafetyOffSFX, switchSafetyOnSFX, gunReloadSFX, gunReloadFinishSFX;
    public AudioSource gunAudio;
    public ParticleSystem gunShootParticle;
    public Transform shotgunRayPoint;
}

public class WalkieTalkie : GrabbableObject
{
    // No walkie-talkies are on in the stand-in, so nothing is passed on.
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f) { }
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead, movingTowardsTargetPlayer, isOutside, inSpecialAnimation;
    public int currentBehaviourStateIndex;
    public PlayerControllerB targetPlayer;
    public NavMeshAgent agent;
    public GameObject[] allAINodes;
    public Vector3 prevDestination;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (KilledAtZero()) return;
        DoAIInterval();
    }

    public virtual void DoAIInterval() { }

    // A hit takes force off enemyHP; the monster dies at 0 once the hit is done (right after it when
    // it came through its collision trigger, else at its next Update), so the hit is counted first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (!isEnemyDead) enemyHP -= force;
    }

    internal bool KilledAtZero()
    {
        if (isEnemyDead || enemyHP > 0) return false;
        KillEnemy();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (destroy) Destroy(gameObject);
    }

    // There are no clients to sync to in the stand-in.
    public void SyncPositionToClients() { }
}

public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;

    bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
    {
        mainScript.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        mainScript.KilledAtZero();
        return true;
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public AllItemsList allItemsList;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public bool hangarDoorsClosed, inShipPhase = true;
    // Default, Room and Colliders.
    public int collidersAndRoomMaskAndDefault = 1 << 0 | 1 << 8 | 1 << 11;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame() { inShipPhase = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip() { }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public SelectableLevel currentLevel;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    // Each noise that was played: the host reads them.
    public readonly List<(Vector3 position, float range, int id)> PlayedNoises = new List<(Vector3, float, int)>();

    void Awake() { Instance = this; }

    // Spawns minScrap..maxScrap items from the level's scrap into the level (under this object),
    // picked by rarity, each with a value.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        var pool = currentLevel.spawnableScrap.Where(s => s != null && s.spawnableItem != null && s.rarity > 0).ToList();
        int total = pool.Sum(s => s.rarity);
        if (total == 0) return;
        int count = Random.Range(currentLevel.minScrap, currentLevel.maxScrap + 1);
        for (int i = 0; i < count; i++)
        {
            int roll = Random.Range(0, total);
            var pick = pool.First(s => (roll -= s.rarity) < 0).spawnableItem;
            var go = Instantiate(pick.spawnPrefab, transform, false);
            go.GetComponent<NetworkObject>()?.Spawn();
            go.GetComponent<GrabbableObject>().SetScrapValue(Random.Range(pick.minValue, pick.maxValue));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        PlayedNoises.Add((noisePosition, noiseRange, noiseID));
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public Image holdingTwoHandedItem;
    public Image[] itemSlotIcons = new Image[0];
    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];
    public TextMeshProUGUI chatText;
    // Each tip shown: the host reads them.
    public readonly List<(string header, string body, bool isWarning)> Tips = new List<(string, string, bool)>();

    void Awake() { Instance = this; }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false) => Tips.Add((headerText, bodyText, isWarning));

    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        for (int i = 0; i < controlTipLines.Length; i++)
            controlTipLines[i].text = allLines != null && i < allLines.Length ? allLines[i] : string.Empty;
    }

    public void ClearControlTips()
    {
        foreach (var line in controlTipLines) line.text = string.Empty;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FillEndGameStats() { }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";

    void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveItemsInShip() { }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour, IHittable
    {
        public ulong playerClientId, actualClientId, playerSteamId;
        public string playerUsername = "Player";
        public bool isPlayerControlled, isPlayerDead, inTerminalMenu, isTypingChat, isHoldingObject, twoHanded,
            activatingItem, equippedUsableItemQE, performingEmote, isSprinting, inSpecialInteractAnimation, isClimbingLadder;
        public int health = 100, currentItemSlot;
        public float carryWeight = 1f;
        public float cameraUp;
        public QuickMenuManager quickMenuManager;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public Animator playerBodyAnimator;
        public AudioSource itemAudio;
        public CharacterController thisController;
        public Camera gameplayCamera;
        public Transform localItemHolder, serverItemHolder, playerModelArmsMetarig;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void LateUpdate() { }

        // Each point of force costs 20 health.
        bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
        {
            health = Mathf.Max(0, health - 20 * force);
            return true;
        }

        // The host runs as the server, so the call lands at once: a slot still holding an item loses it.
        public void DestroyItemInSlotServerRpc(int itemSlot)
        {
            var item = ItemSlots[itemSlot];
            if (item == null) return;
            ItemSlots[itemSlot] = null;
            Destroy(item.gameObject);
        }

        void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem) { }

        // The host's part of picking an item up: it goes into the slot and into this player's hands,
        // and the player owns it.
        public void GrabItem(GrabbableObject item, int slot)
        {
            if (currentlyHeldObjectServer != null && currentlyHeldObjectServer != item) currentlyHeldObjectServer.PocketItem();
            ItemSlots[slot] = item;
            currentItemSlot = slot;
            currentlyHeldObjectServer = item;
            isHoldingObject = true;
            if (item.NetworkObject != null) item.NetworkObject.OwnerClientId = actualClientId;
            item.playerHeldBy = this;
            bool local = GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this;
            item.parentObject = local ? localItemHolder : serverItemHolder;
            item.hasBeenHeld = true;
            item.EquipItem();
        }
    }
}
