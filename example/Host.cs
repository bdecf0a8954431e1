// The example host's part (shared/STANDIN.md): what BepInEx and the game do around the plug-in,
// no more. Program runs it once; the tests build their rounds with it.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using GameNetcodeStuff;
using LethalLib.Modules;
using M1911Mod;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.UI;

public static class Host
{
    // 1 and 2: BepInEx's folders under root, then the loader adds the plug-in to its object.
    public static Plugin LoadPlugin(string root)
    {
        // Both folders are set before the plug-in is added, so they already point under root when
        // its Awake runs inside AddComponent.
        Paths.PluginPath = Path.Combine(root, "BepInEx", "plugins");
        Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
        // CreateDirectory succeeds without change when a folder already exists, so loading again
        // under the same root works.
        Directory.CreateDirectory(Paths.PluginPath);
        Directory.CreateDirectory(Paths.ConfigPath);
        var manager = new GameObject("BepInEx_Manager");
        // The manager is not in any Round's list of made objects, so the plug-in outlives every
        // round that Dispose takes down.
        Object.DontDestroyOnLoad(manager);
        return manager.AddComponent<Plugin>();
    }
}

// 3: a round as the game builds it. Dispose takes it down again.
public sealed class Round : System.IDisposable
{
    /// <summary>
    /// Every root object that Make creates, plus each bought copy. Objects made by Child are not
    /// listed; they go when their root is destroyed.
    /// </summary>
    readonly List<GameObject> _made = new List<GameObject>();
    public readonly NetworkManager Network;
    public readonly GameNetworkManager Game;
    public readonly HUDManager Hud;
    public readonly RoundManager Rounds;
    public readonly List<PlayerControllerB> Players = new List<PlayerControllerB>();
    public StartOfRound Start { get; private set; }
    /// <summary>
    /// Seat 0 is the player the constructor adds, so this is the local player.
    /// </summary>
    public PlayerControllerB Player => Players[0];

    // The network as host, the managers and the local player.
    public Round(string saveFile = "LCSaveFile1")
    {
        // The network is made and set as Singleton first, because AddPlayer spawns a NetworkObject
        // right after.
        Network = Make("NetworkManager").AddComponent<NetworkManager>();
        Network.IsServer = true;
        Network.IsListening = true;
        NetworkManager.Singleton = Network;
        Game = Make("GameNetworkManager").AddComponent<GameNetworkManager>();
        Game.currentSaveFileName = saveFile;
        var hud = Make("HUD");
        Hud = hud.AddComponent<HUDManager>();
        var lines = new List<TextMeshProUGUI>();
        var icons = new List<Image>();
        // Four rows, with i pairing each control-tip line with the slot icon of the same index.
        for (int i = 0; i < 4; i++)
        {
            lines.Add(Child(hud.transform, "ControlTip" + i).AddComponent<TextMeshProUGUI>());
            icons.Add(Child(hud.transform, "SlotIcon" + i).AddComponent<Image>());
        }
        Hud.controlTipLines = lines.ToArray();
        Hud.itemSlotIcons = icons.ToArray();
        Hud.holdingTwoHandedItem = Child(hud.transform, "TwoHanded").AddComponent<Image>();
        Hud.chatText = Child(hud.transform, "Chat").AddComponent<TextMeshProUGUI>();
        var rounds = Make("RoundManager");
        rounds.transform.position = new Vector3(0f, -100f, 0f);
        Rounds = rounds.AddComponent<RoundManager>();
        Rounds.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
        // The local player takes seat 0 with client id 0. Start is still null here, so seating
        // waits for Wake.
        Game.localPlayerController = AddPlayer(0, "Employee", Vector3.zero);
    }

    // A player in the next seat: body collider on the player layer, camera at eye height with the
    // first-person item holder and arms rig, and a hand for the item holder others see.
    public PlayerControllerB AddPlayer(ulong clientId, string name, Vector3 at)
    {
        // The name comes from the seat count before this player is added, so the first body is
        // Player0.
        var body = Make("Player" + Players.Count);
        body.layer = 3;
        body.transform.position = at;
        // The owner is set before Spawn, so the object spawns already owned by this client.
        body.AddComponent<NetworkObject>().OwnerClientId = clientId;
        body.GetComponent<NetworkObject>().Spawn();
        var box = body.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1f, 0f);
        box.size = new Vector3(0.6f, 2f, 0.6f);
        var p = body.AddComponent<PlayerControllerB>();
        // The seat index and the network id are kept apart. For example, AddPlayer(5, ...) as the
        // second player gives playerClientId 1 and actualClientId 5, and Seat then maps
        // ClientPlayerList[5] to 1.
        p.playerClientId = (ulong)Players.Count;
        p.actualClientId = clientId;
        // The seat index is added to a fixed base, so each seat gets its own id.
        p.playerSteamId = 76561190000000001UL + (ulong)Players.Count;
        p.playerUsername = name;
        p.isPlayerControlled = true;
        p.thisController = body.AddComponent<CharacterController>();
        p.itemAudio = body.AddComponent<AudioSource>();
        p.playerBodyAnimator = body.AddComponent<Animator>();
        p.quickMenuManager = body.AddComponent<QuickMenuManager>();
        var cam = Child(body.transform, "Camera");
        // The eyes sit at 1.6 m inside the body box. The box is centred at 1 m with a height of 2
        // m, so it spans 0 to 2 m.
        cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        p.gameplayCamera = cam.AddComponent<Camera>();
        p.localItemHolder = Child(cam.transform, "LocalItemHolder").transform;
        p.localItemHolder.localPosition = new Vector3(0.2f, -0.2f, 0.4f);
        // The arms under a metarig on the camera: shoulders 0.2 m to each side of and 0.25 m below
        // the eyes, 0.3 m bones pointing forward, and the five two-bone fingers of the right hand.
        p.playerModelArmsMetarig = Child(cam.transform, "metarig").transform;
        foreach (var side in new[] { "R", "L" })
        {
            var upper = Bone(p.playerModelArmsMetarig, "arm." + side + "_upper", new Vector3(side == "R" ? 0.2f : -0.2f, -0.25f, 0f));
            // A 90° turn about x points each bone's local up axis forward. The lower arm and hand,
            // placed 0.3 m along up, therefore extend ahead of the shoulder.
            upper.localRotation = Quaternion.Euler(90f, 0f, 0f);
            Bone(Bone(upper, "arm." + side + "_lower", Vector3.up * 0.3f), "hand." + side, Vector3.up * 0.3f);
        }
        // This path must match the names built in the loop above. Find gives null if they differ.
        var fingers = p.playerModelArmsMetarig.Find("arm.R_upper/arm.R_lower/hand.R");
        for (int f = 1; f <= 5; f++)
            Bone(Bone(fingers, "finger" + f + ".R", new Vector3(0.04f - 0.016f * f, f == 1 ? 0.03f : 0.09f, 0f)), "finger" + f + ".R.001", Vector3.up * 0.04f);
        // This hand.R hangs from the body, not the camera. The server item holder is its child, so
        // moving this hand moves the item other players see.
        p.serverItemHolder = Child(Bone(body.transform, "hand.R", new Vector3(0.25f, 1.2f, 0.4f)), "ServerItemHolder").transform;
        // The check keeps ConnectedClientsIds free of duplicates when a client id is seated twice.
        if (!Network.ConnectedClientsIds.Contains(clientId)) Network.ConnectedClientsIds.Add(clientId);
        Players.Add(p);
        // Before Wake, Wake seats everyone at once. After it, each new player is seated here as
        // they are added.
        if (Start != null) Seat(p);
        return p;
    }

    void Seat(PlayerControllerB p)
    {
        // The whole array is rebuilt from Players, so it always holds every seat so far.
        Start.allPlayerScripts = Players.ToArray();
        Start.ClientPlayerList[p.actualClientId] = (int)p.playerClientId;
    }

    // StartOfRound with the game's items; it wakes once its fields are set.
    public StartOfRound Wake(IEnumerable<Item> items)
    {
        // The object is made inactive so the items and seats are in place before it wakes.
        // SetActive(true) at the end is what wakes it.
        var go = Make("StartOfRound", false);
        Start = go.AddComponent<StartOfRound>();
        Start.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        Start.allItemsList.itemsList.AddRange(items);
        // This seats the players added before Wake. Later ones are seated by AddPlayer.
        foreach (var p in Players) Seat(p);
        go.SetActive(true);
        return Start;
    }

    // The three items the plug-in looks for.
    public Item[] VanillaItems() => new[]
    {
        VanillaItem("Pro-flashlight", typeof(GrabbableObject), Lit("FlashlightBody")),
        Shotgun(Lit("ShotgunMetal")),
        VanillaItem("Ammo", typeof(GunAmmo), Lit("AmmoBox")),
    };

    public static Material Lit(string name) => new Material(Shader.Find("HDRP/Lit")) { name = name };

    /// <summary>
    /// A silent mono clip at 44.1 kHz. For 0.1 s it has 4410 samples, and the count is truncated
    /// for odd lengths.
    /// </summary>
    public static AudioClip Clip(string name, float seconds = 0.5f) =>
        AudioClip.Create(name, (int)(44100 * seconds), 1, 44100, false);

    // An item with an inactive prefab: the item behaviour and a body renderer with the material.
    public Item VanillaItem(string name, System.Type behaviour, Material material)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.itemName = name;
        // The name drops hyphens: "Pro-flashlight" becomes "ProflashlightItem", and the animation
        // names below become "HoldProflashlightItem" and so on.
        item.name = name.Replace("-", string.Empty) + "Item";
        item.grabAnim = "Hold" + item.name;
        item.useAnim = "Use" + item.name;
        item.pocketAnim = "Pocket" + item.name;
        item.throwAnim = "Throw" + item.name;
        item.grabAnimationTime = 0.4f;
        item.grabSFX = Clip(name + "Grab");
        item.dropSFX = Clip(name + "Drop");
        item.pocketSFX = Clip(name + "Pocket");
        item.throwSFX = Clip(name + "Throw");
        // The prefab is inactive, so its behaviour does not run as a template. Only copies made by
        // Buy are used.
        var prefab = Make(item.name, false);
        // The behaviour type must derive from GrabbableObject, or this cast throws
        // InvalidCastException.
        var grabbable = (GrabbableObject)prefab.AddComponent(behaviour);
        grabbable.itemProperties = item;
        grabbable.mainObjectRenderer = Child(prefab.transform, "Body").AddComponent<MeshRenderer>();
        grabbable.mainObjectRenderer.sharedMaterial = material;
        item.spawnPrefab = prefab;
        return item;
    }

    // The shotgun: its sounds, its audio through the game's mixer group, and its shot effect.
    public Item Shotgun(Material material)
    {
        // VanillaItem already added a ShotgunItem to the prefab, so GetComponent finds it.
        var item = VanillaItem("Shotgun", typeof(ShotgunItem), material);
        var gun = item.spawnPrefab.GetComponent<ShotgunItem>();
        gun.gunShootSFX = new[] { Clip("ShotgunBlast1"), Clip("ShotgunBlast2") };
        gun.noAmmoSFX = Clip("ShotgunNoAmmo", 0.1f);
        gun.switchSafetyOffSFX = Clip("SafetyOff", 0.1f);
        gun.switchSafetyOnSFX = Clip("SafetyOn", 0.1f);
        gun.gunReloadSFX = Clip("ShotgunReload", 1.4f);
        gun.gunReloadFinishSFX = Clip("ShotgunReloadFinish", 0.2f);
        gun.gunAudio = item.spawnPrefab.AddComponent<AudioSource>();
        gun.gunAudio.outputAudioMixerGroup = new AudioMixerGroup { name = "SFX" };
        gun.shotgunRayPoint = Child(item.spawnPrefab.transform, "RayPoint").transform;
        var shot = Child(item.spawnPrefab.transform, "ShotParticle");
        gun.gunShootParticle = shot.AddComponent<ParticleSystem>();
        // The muzzle effect starts at 3, the pellets child at 40 and the smoke child at 1.5. The
        // smoke fires one burst of 6.
        gun.gunShootParticle.startSpeed = new ParticleSystem.MinMaxCurve(3f);
        var pellets = Child(shot.transform, "Pellets").AddComponent<ParticleSystem>();
        pellets.startSpeed = new ParticleSystem.MinMaxCurve(40f);
        pellets.gameObject.AddComponent<ParticleSystemRenderer>();
        var smoke = Child(shot.transform, "Smoke").AddComponent<ParticleSystem>();
        smoke.startSpeed = new ParticleSystem.MinMaxCurve(1.5f);
        smoke.bursts = new[] { new ParticleSystem.Burst { count = new ParticleSystem.MinMaxCurve(6f) } };
        return item;
    }

    // Buys an item from the shop list into a player's hands (the local player's by default).
    public GrabbableObject Buy(string itemName, PlayerControllerB player = null, int slot = 0)
    {
        // An unregistered name gives a null entry, so the next line throws NullReferenceException.
        // The shop list is filled only through Items.RegisterShopItem.
        var entry = Items.shopItems.Find(s => s.item.itemName == itemName);
        var go = Object.Instantiate(entry.item.spawnPrefab);
        // The copy is listed so that Dispose destroys it with the round.
        _made.Add(go);
        go.GetComponent<NetworkObject>().Spawn();
        var item = go.GetComponent<GrabbableObject>();
        (player ?? Player).GrabItem(item, slot);
        return item;
    }

    // A monster of the facility: its AI on the enemy layer, hit through its collision trigger.
    public EnemyAI AddMonster(string enemyName, Vector3 at, int health, bool outside = false)
    {
        var go = Make(enemyName);
        // Both the root and the hitbox child are put on this layer.
        go.layer = 19;
        go.transform.position = at;
        go.AddComponent<NetworkObject>().Spawn();
        var ai = go.AddComponent<EnemyAI>();
        ai.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        ai.enemyType.enemyName = enemyName;
        ai.enemyHP = health;
        ai.isOutside = outside;
        ai.agent = go.AddComponent<NavMeshAgent>();
        var hitbox = Child(go.transform, "Collision");
        hitbox.layer = 19;
        var box = hitbox.AddComponent<BoxCollider>();
        // The trigger is 1 × 2 × 1 m and centred 1 m up, so it spans ground level to 2 m.
        box.isTrigger = true;
        box.center = new Vector3(0f, 1f, 0f);
        box.size = new Vector3(1f, 2f, 1f);
        // This links the hitbox to its AI, so a hit on the trigger reaches this EnemyAI.
        hitbox.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
        // Adding the AI to RoundManager's list lets code that walks the spawned enemies find it.
        Rounds.SpawnedEnemies.Add(ai);
        return ai;
    }

    public GameObject Make(string name, bool active = true)
    {
        var go = new GameObject(name);
        // The active state is set at creation, so an inactive object never wakes before its fields
        // are filled.
        go.SetActive(active);
        _made.Add(go);
        return go;
    }

    static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        // Passing false keeps the local pose at zero, so a new child starts exactly at its parent.
        go.transform.SetParent(parent, false);
        return go;
    }

    static Transform Bone(Transform parent, string name, Vector3 at)
    {
        var t = Child(parent, name).transform;
        // The position is local, so the bone follows every later turn or move of its parent.
        t.localPosition = at;
        return t;
    }

    public void Dispose()
    {
        // Destroying the roots takes their children too. The BepInEx manager is not in the list
        // and stays. Clearing Singleton lets the next Round set its own.
        foreach (var go in _made) Object.Destroy(go);
        NetworkManager.Singleton = null;
    }
}
