/*
 * Registers a custom pistol and its magazine as shop items, building both prefabs at load time
 * from a model file and bound config values. Awake binds the config, loads the model, takes grip,
 * trigger, muzzle and light-lens points from its parts, builds and registers the items, then
 * installs Harmony patches and starts background sound loading. Most settings live in static
 * fields that other classes read. Models start with one shared placeholder material; when
 * StartOfRound wakes, a postfix copies arm poses, sounds, a lit material template and a mixer
 * group from vanilla items found in the game's item list.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LethalLib.Modules;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace M1911Mod
{
    /// <summary>
    /// LethalLib must be present for this plugin to load. The second plugin is a soft dependency:
    /// it only orders loading when present, and Awake checks for it to decide which feedback
    /// patches to skip.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("pelmetix.boltactioncrits", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so every patch installed below is grouped under
        /// this id.
        /// </summary>
        public const string Guid = "pelmetix.m1911";
        public const string Name = "WelreRix";
        public const string Version = "2.5.4";

        internal static ManualLogSource Log;

        /// <summary>
        /// Integer settings, bound in BindConfig before anything else reads them.
        /// </summary>
        internal static ConfigEntry<int> Price, MagPrice, MagSize, EnemyDamage, FarEnemyDamage,
            AmmoTypeId, MultMin, MultMax, FarMultMax, CritAt;
        internal static ConfigEntry<float> Range, FalloffDistance, FireDelay, Spread, Recoil, ReloadTime;
        internal static ConfigEntry<bool> FriendlyFire;
        internal static ConfigEntry<float> JamChance;
        internal static ConfigEntry<bool> LightEnabled;
        internal static ConfigEntry<float> LightLumens, LightRange, LightAngle;
        internal static ConfigEntry<string> HoldLike, HoldOffset, HoldRotation;
        internal static ConfigEntry<string> GripPosition, GunAngle, SupportHand;
        /// <summary>
        /// Parsed copies of the comma-separated vector settings. ReadPose refreshes the first three
        /// when their entries change; HoldRotationV is set once in BindConfig.
        /// </summary>
        internal static Vector3 GripPositionV, GunAngleV, SupportHandV, HoldRotationV;
        internal static ConfigEntry<bool> UseAimPose, TwoHanded, PoseDiagnostics;
        internal static ConfigEntry<float> BobAmount, SwayAmount, RecoilKick;
        /// <summary>
        /// Model-space default, replaced in Awake by the centre of the trigger parts when the model
        /// has any.
        /// </summary>
        internal static Vector3 TriggerPoint = new Vector3(0f, -0.038f, -0.039f);
        internal static ConfigEntry<float> ModelScale, MagItemScale, Volume;
        internal static ConfigEntry<bool> ReticleOn, AmmoCounterOn;
        internal static ConfigEntry<float> ReticleSize;
        internal static ConfigEntry<string> ReticleColor;
        /// <summary>
        /// Kept when the configured hex colour fails to parse.
        /// </summary>
        internal static Color ReticleColorV = new Color(1f, 1f, 1f, 0.85f);

        /// <summary>
        /// Parses the vector settings into their cached fields. BindConfig calls it before
        /// HoldRotation is bound, so the null check skips that entry on the first call.
        /// </summary>
        static void ReadPose()
        {
            GripPositionV = ParseV3(GripPosition.Value);
            GunAngleV = ParseV3(GunAngle.Value);
            SupportHandV = ParseV3(SupportHand.Value);
            if (HoldRotation != null) HoldRotationV = ParseV3(HoldRotation.Value);
        }

        /// <summary>
        /// Set by Awake and BuildItems; they stay null if model loading fails, which
        /// StartOfRoundAwake checks through GunItem.
        /// </summary>
        internal static Item GunItem, MagItem;
        internal static GameObject GunPrefab, MagPrefab;
        internal static Bapm Model;
        internal static AudioClip FireClip, ReloadClip;

        internal static Vector3 GripPoint;                                        // wood grip centre
        /// <summary>
        /// Model-space point just past the front of the barrel guard, computed in Awake and used to
        /// place the Muzzle child.
        /// </summary>
        internal static Vector3 MuzzlePoint;
        internal static Vector3 LensPoint;                                        // idle light lens position
        internal static Vector3 LensForward = Vector3.forward;                   // idle light beam direction

        /// <summary>
        /// Single shared placeholder material, created on first use by PlaceholderMaterial.
        /// </summary>
        static Material _placeholder;
        /// <summary>
        /// Set by StartOfRoundAwake; null until a StartOfRound wakes, or when the item list holds
        /// no plain ShotgunItem.
        /// </summary>
        internal static ShotgunItem VanillaShotgun;

        void Awake()
        {
            // The logger is stored first because every later step, including config binding, may
            // log.
            Log = Logger;
            BindConfig();

            string dir = Path.GetDirectoryName(Info.Location);
            // On a missing or unreadable model, Awake returns here, so no items, patches, sound
            // loader or reticle are created.
            try { Model = Bapm.Load(Path.Combine(dir, "m1911.bapm")); }
            catch (Exception e)
            {
                Log.LogError("Could not load m1911.bapm next to the DLL: " + e.Message + ". The M1911 is disabled.");
                return;
            }
            var wood = Model.BoundsOf(p => p.Name.EndsWith("_Wood"));
            // An empty bounds result means no part name ends in _Wood, so a fixed model-space grip
            // point is used instead.
            GripPoint = wood.size == Vector3.zero ? new Vector3(0f, -0.065f, -0.085f) : wood.center;
            var push = Model.BoundsOf(p => p.Name.Contains("_E_Trigger"));
            if (push.size != Vector3.zero) TriggerPoint = push.center;
            var barrel = Model.BoundsOf(p => p.Name.Contains("BarrelGuard"));
            // The muzzle sits on the centre line, slightly below it, 6 mm past the furthest
            // forward z of the barrel guard parts.
            MuzzlePoint = new Vector3(0f, -0.004f, barrel.max.z + 0.006f);
            System.Collections.Generic.KeyValuePair<Vector3, Vector3> lens;
            // The anchor stores a position as Key and a direction as Value. A zero-length
            // direction keeps the default forward beam.
            if (Model.Anchors.TryGetValue("LightLens", out lens))
            {
                LensPoint = lens.Key;
                if (lens.Value.sqrMagnitude > 0f) LensForward = lens.Value.normalized;
            }
            else LensPoint = new Vector3(0f, -0.039f, 0.09f);

            try
            {
                // Items are registered only after BuildItems succeeds; any exception here stops
                // Awake before patching.
                BuildItems(dir);
                LethalLib.Modules.Items.RegisterShopItem(GunItem, Price.Value);
                LethalLib.Modules.Items.RegisterShopItem(MagItem, MagPrice.Value);
            }
            catch (Exception e) { Log.LogError("M1911 setup failed: " + e); return; }

            var harmony = new Harmony(Guid);
            // Bind runs even when the other plugin is present, so the config entries always exist;
            // only patching is skipped.
            CombatStats.Bind(Config);
            if (Chainloader.PluginInfos.ContainsKey("pelmetix.boltactioncrits"))
                Log.LogInfo("BetterArmoryPlus found: it draws the hit markers, kill feed and scoreboard.");
            else
                try { CombatStats.Patch(harmony); }
                catch (Exception e) { Log.LogWarning("Combat feedback failed to start: " + e.Message); }

            MonsterReactions.Bind(Config);
            if (!Chainloader.PluginInfos.ContainsKey("pelmetix.boltactioncrits"))
                try { MonsterReactions.Patch(harmony); }
                catch (Exception e) { Log.LogWarning("Monster reactions failed to start: " + e.Message); }
            // This postfix is installed unconditionally and outside a try block, unlike the
            // optional patches around it.
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "Awake"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(StartOfRoundAwake)));

            LootSpawns.Bind(Config);
            try { LootSpawns.Patch(harmony); }
            catch (Exception e) { Log.LogWarning("M1911 loot rules unavailable: " + e.Message); }
            try { AmmoReserve.Patch(harmony); }
            catch (Exception e) { Log.LogWarning("Ammo reserve saving unavailable: " + e.Message); }
            try { AimPose.Patch(harmony); }
            catch (Exception e) { Log.LogWarning("Aim pose unavailable: " + e.Message); }

            // sound loader host (survives the menu->game scene load via DontDestroyOnLoad)
            var host = new GameObject("M1911_SoundLoader");
            // DontDestroyOnLoad lets the object and its coroutines outlive scene loads;
            // HideAndDontSave hides it from the hierarchy and scene saving.
            Object.DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            var loader = host.AddComponent<CoroutineHost>();
            host.AddComponent<Reticle>();
            // Clips arrive asynchronously, so FireClip and ReloadClip stay null until loading
            // finishes, or for good when no file is found.
            loader.StartCoroutine(LoadSound("m1911_fire", c => FireClip = c));
            loader.StartCoroutine(LoadSound("m1911_reload", c => ReloadClip = c));

            Log.LogInfo("M1911 " + Version + " loaded: shop price " + Price.Value + ", magazines " + MagPrice.Value + " (" + MagSize.Value + " rounds).");
        }

        void BindConfig()
        {
            Price = Config.Bind("Gun", "Price", 300, "Shop price of the M1911.");
            // A stored value of exactly 60 is replaced with 300 and written back to the entry;
            // MagPrice and MagSize below do the same for 12 and 7.
            if (Price.Value == 60) Price.Value = 300;
            MagPrice = Config.Bind("Gun", "Magazine Price", 25, "Shop price of one M1911 magazine.");
            if (MagPrice.Value == 12) MagPrice.Value = 25;
            MagSize = Config.Bind("Gun", "Magazine Size", 8, "Rounds per magazine (the gun and each M1911 Mag).");
            if (MagSize.Value == 7) MagSize.Value = 8;

            EnemyDamage = Config.Bind("Damage", "Base Damage", 1, "Base damage per hit to monsters, before the random multiplier (a Bracken has 3 health, a Thumper 4).");
            FarEnemyDamage = Config.Bind("Damage", "Far Base Damage", 1, "Base damage per hit past the falloff distance.");
            MultMin = Config.Bind("Damage", "Multiplier Min", 1, "Each hit multiplies the base damage by a random whole number from Min to Max.");
            MultMax = Config.Bind("Damage", "Multiplier Max", 4, "Highest random multiplier. Higher rolls are rarer.");
            FarMultMax = Config.Bind("Damage", "Far Multiplier Max", 2, "Highest multiplier past the falloff distance.");
            CritAt = Config.Bind("Damage", "Critical At", 3, "A roll of this multiplier or higher is a critical hit (the crosshair glows).");
            FalloffDistance = Config.Bind("Gun", "Falloff Distance", 30f, "Metres before damage drops to Far Enemy Damage.");
            Range = Config.Bind("Gun", "Range", 90f, "Maximum range in metres.");
            FireDelay = Config.Bind("Gun", "Fire Delay", 0.16f, "Minimum seconds between shots.");
            Spread = Config.Bind("Gun", "Spread", 0.6f, "Random aim spread in degrees.");
            Recoil = Config.Bind("Gun", "Recoil", 1.4f, "How far the view kicks up per shot (degrees).");
            ReloadTime = Config.Bind("Gun", "Reload Time", 0f, "Seconds a reload takes. 0 = length of the reload sound.");
            FriendlyFire = Config.Bind("Gun", "Friendly Fire", true, "Shots can hurt other players (20 damage).");
            JamChance = Config.Bind("Gun", "Jam Chance", 0.03f, "Chance (0-1) per shot that the M1911 jams. Press E to clear it (costs one round). 0 = never.");
            AmmoTypeId = Config.Bind("Gun", "Ammo Type Id", 1911, "Internal id linking the gun to its magazines. Only change if another mod uses 1911.");

            LightEnabled = Config.Bind("Light", "Enabled", true, "The weapon light can be switched on with the item's left interact key (Q by default).");
            LightLumens = Config.Bind("Light", "Brightness (lumens)", 1100f, "How bright the beam is.");
            LightRange = Config.Bind("Light", "Range", 40f, "How far the beam reaches (metres).");
            LightAngle = Config.Bind("Light", "Beam Angle", 50f, "Width of the beam cone (degrees).");

            UseAimPose = Config.Bind("Aim Pose", "Enabled", true, "Hold the pistol up in front of you with both hands (first person). Off = the Hold Like item's pose.");
            TwoHanded = Config.Bind("Aim Pose", "Support Hand", false, "Left hand also holds the grip (off = one-handed; the left hand still does the reload).");
            GripPosition = Config.Bind("Aim Pose", "Grip Position", "0.115,-0.20,0.50", "Where the gun's grip sits relative to your eyes (x right, y up, z forward, metres).");
            GunAngle = Config.Bind("Aim Pose", "Gun Angle", "-4,-6,-3", "Gun tilt relative to your view (pitch, yaw, roll degrees).");
            SupportHand = Config.Bind("Aim Pose", "Support Hand Offset", "-0.05,-0.02,0.01", "Left wrist position relative to the right wrist, in the gun's frame.");
            BobAmount = Config.Bind("Aim Pose", "Walk Bob", 1f, "How much the gun bobs while walking (0 = none).");
            SwayAmount = Config.Bind("Aim Pose", "Look Sway", 1f, "How much the gun lags behind when you turn (0 = none).");
            RecoilKick = Config.Bind("Aim Pose", "Recoil Kick", 1f, "How hard the gun kicks back in your hand when firing (0 = none).");
            PoseDiagnostics = Config.Bind("Aim Pose", "Log Diagnostics", false, "Write hand/gun positions to the log a few times (for tuning).");
            // Vectors are parsed once now and again on each change to the three entries below.
            ReadPose();
            foreach (var e in new[] { GripPosition, GunAngle, SupportHand })
                e.SettingChanged += (o, a) => ReadPose();

            HoldLike = Config.Bind("Holding", "Hold Like", "Pro-flashlight", "Vanilla item whose arm pose the M1911 uses (e.g. Pro-flashlight, Flashlight, Shotgun, Zap gun).");
            HoldOffset = Config.Bind("Holding", "Hold Offset", "0,0,0", "Moves the gun in your hand (x right, y up, z forward, metres).");
            HoldRotation = Config.Bind("Holding", "Hold Rotation", "0,0,0", "Tilts the gun (degrees).");
            // Parsed here because HoldRotation was still null when ReadPose ran above.
            HoldRotationV = ParseV3(HoldRotation.Value);
            ModelScale = Config.Bind("Holding", "Model Scale", 1.4f, "Size of the gun model.");
            MagItemScale = Config.Bind("Holding", "Magazine Item Scale", 1.269f, "Extra size for the M1911 Mag item (on the floor and in your hand), on top of Model Scale.");

            Volume = Config.Bind("Sounds", "Volume", 1.0f, "Gun sound volume.");
            ReticleOn = Config.Bind("Reticle", "Enabled", true, "Show a crosshair while holding the M1911.");
            ReticleSize = Config.Bind("Reticle", "Size", 1.0f, "Crosshair size.");
            AmmoCounterOn = Config.Bind("Reticle", "Ammo Counter", true, "Show rounds in the gun and in your magazines (bottom right) while holding the M1911.");
            ReticleColor = Config.Bind("Reticle", "Colour", "FFFFFFD9", "Crosshair colour as hex RRGGBBAA.");
            Color rc;
            // Whitespace and any leading '#' are stripped, then one '#' is added, so "FFFFFFD9"
            // and "#FFFFFFD9" both give white with alpha D9/255, about 0.85. The colour is read
            // only at bind time.
            if (ColorUtility.TryParseHtmlString("#" + ReticleColor.Value.Trim().TrimStart('#'), out rc)) ReticleColorV = rc;
        }

        /// <summary>
        /// Builds both Item assets and their network prefabs. The gun uses every model part; the
        /// magazine uses only parts on the Mag bone, recentred on the prefab origin.
        /// </summary>
        void BuildItems(string dir)
        {
            Sprite icon = null;
            string iconPath = Path.Combine(dir, "m1911_icon.png");
            if (File.Exists(iconPath))
            {
                // LoadImage resizes the 2x2 texture to the image's own size, so the sprite rect
                // below uses the loaded width and height. Without the file, the gun has no icon.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(tex, File.ReadAllBytes(iconPath), false);
                Object.DontDestroyOnLoad(tex);
                icon = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                Object.DontDestroyOnLoad(icon);
            }

            GunItem = ScriptableObject.CreateInstance<Item>();
            GunItem.name = "M1911Item";
            SetCommon(GunItem, "M1911", 61911, Price.Value, 1.03f, icon);
            GunItem.isDefensiveWeapon = true;
            GunItem.syncUseFunction = true;
            GunItem.syncInteractLRFunction = true;
            GunItem.saveItemVariable = true;
            GunItem.isConductiveMetal = true;                  // shocked by storms
            GunItem.toolTips = new[] { "Shoot : [LMB]", "Reload : [E]", "Light : [Q]" };

            GunPrefab = NetworkPrefabs.CreateNetworkPrefab("M1911");
            var gunAudio = GunPrefab.AddComponent<AudioSource>();
            // The lens and muzzle transforms are children of the scaled model, so their
            // model-space positions scale with Model Scale.
            var gunModel = AddModel(GunPrefab.transform, p => true, Vector3.zero);
            var lens = new GameObject("LightLens").transform;
            lens.SetParent(gunModel, false);
            lens.localPosition = LensPoint;
            lens.localRotation = Quaternion.LookRotation(LensForward, Vector3.up);   // idle beam direction
            var muzzle = new GameObject("Muzzle").transform;
            muzzle.SetParent(gunModel, false);
            muzzle.localPosition = MuzzlePoint;
            // FinishPrefab needs the AudioSource added above, and the collider it builds measures
            // gunModel at its final scale.
            FinishPrefab(GunPrefab, gunModel, "M1911");
            var behaviour = GunPrefab.AddComponent<M1911Item>();
            behaviour.itemProperties = GunItem;
            behaviour.grabbable = true;
            behaviour.grabbableToEnemies = true;
            // The cooldown is never under 0.05 s: the default 0.16 stays 0.16, and a setting of 0
            // becomes 0.05.
            behaviour.useCooldown = Mathf.Max(0.05f, FireDelay.Value);
            behaviour.mainObjectRenderer = gunModel.GetComponentInChildren<MeshRenderer>();

            GunItem.spawnPrefab = GunPrefab;

            // magazine item
            MagItem = ScriptableObject.CreateInstance<Item>();
            MagItem.name = "M1911MagItem";
            // SetCommon sets minValue and maxValue to 0, so the values written just below must
            // come after this call.
            SetCommon(MagItem, "M1911 Mag", 61912, MagPrice.Value, 1.01f, null);
            MagItem.toolTips = new[] { "Add rounds to reserve : [E]" };
            MagItem.syncInteractLRFunction = true;
            MagItem.minValue = 10;
            MagItem.maxValue = 25;
            MagItem.saveItemVariable = true;

            MagPrefab = NetworkPrefabs.CreateNetworkPrefab("M1911Mag");
            var magAudio = MagPrefab.AddComponent<AudioSource>();
            // Shifting every magazine part by minus the centre of the Mag parts' bounds puts the
            // magazine's middle at the prefab origin.
            var magModel = AddModel(MagPrefab.transform, p => p.Bone == "Mag", -Model.BoundsOf(p => p.Bone == "Mag").center);
            // The extra magazine scale is applied before FinishPrefab, so the collider fits the
            // final size. With the defaults, 1.4 × 1.269 gives about 1.78.
            magModel.localScale *= Mathf.Clamp(MagItemScale.Value, 0.2f, 5f);
            FinishPrefab(MagPrefab, magModel, "M1911 Mag");
            MagPrefab.AddComponent<PaintOnStart>();
            var magBehaviour = MagPrefab.AddComponent<M1911Mag>();
            magBehaviour.ammoType = AmmoTypeId.Value;
            magBehaviour.itemProperties = MagItem;
            magBehaviour.grabbable = true;
            magBehaviour.grabbableToEnemies = true;
            magBehaviour.mainObjectRenderer = magModel.GetComponentInChildren<MeshRenderer>();

            MagItem.spawnPrefab = MagPrefab;
        }

        /// <summary>
        /// Fills the fields both items share with fixed defaults. Animation names and sounds stay
        /// empty here until CopyHandling fills them from vanilla items.
        /// </summary>
        static void SetCommon(Item it, string name, int id, int price, float weight, Sprite icon)
        {
            it.itemName = name;
            it.itemId = id;
            it.creditsWorth = price;
            it.weight = weight;
            it.itemIcon = icon;
            it.isScrap = false;
            it.twoHanded = false;
            it.twoHandedAnimation = false;
            it.canBeGrabbedBeforeGameStart = true;
            it.allowDroppingAheadOfPlayer = true;
            it.highestSalePercentage = 80;
            it.minValue = 0;
            it.maxValue = 0;
            it.requiresBattery = false;
            it.holdButtonUse = false;
            it.itemIsTrigger = false;
            it.itemSpawnsOnGround = true;
            it.restingRotation = new Vector3(0f, 0f, 90f);
            it.rotationOffset = Vector3.zero;
            it.positionOffset = Vector3.zero;
            it.verticalOffset = 0.03f;
            it.grabAnimationTime = 0f;                       // animations synced later from their source item
            it.spawnPositionTypes = new List<ItemGroup>();
            it.meshVariants = new Mesh[0];
            it.materialVariants = new Material[0];
            it.clinkAudios = new AudioClip[0];
            it.grabAnim = string.Empty;
            it.useAnim = string.Empty;
            it.pocketAnim = string.Empty;
            it.throwAnim = string.Empty;
            Object.DontDestroyOnLoad(it);
        }

        /// <summary>
        /// Creates a child named Model scaled by Model Scale, clamped to 0.2–5, with one child per
        /// selected part. Each part gets the shared placeholder material and a PartMaterial that
        /// records the part's material index for the later material swap.
        /// </summary>
        static Transform AddModel(Transform root, Func<Bapm.Part, bool> which, Vector3 shift)
        {
            var model = new GameObject("Model").transform;
            model.SetParent(root, false);
            model.localScale = Vector3.one * Mathf.Clamp(ModelScale.Value, 0.2f, 5f);
            foreach (var p in Model.Parts)
            {
                if (!which(p)) continue;
                var part = new GameObject(p.Name);
                part.layer = 6;
                part.transform.SetParent(model, false);
                // Every part gets the same offset: zero for the gun, and a recentring shift for
                // the magazine.
                part.transform.localPosition = shift;
                part.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
                var r = part.AddComponent<MeshRenderer>();
                r.sharedMaterial = PlaceholderMaterial();
                var pm = part.AddComponent<PartMaterial>();
                pm.Index = p.Material;
            }
            return model;
        }

        /// <summary>
        /// Adds the physics collider, the scan node and 3D audio settings. The prefab must already
        /// have an AudioSource, because GetComponent below is used without a null check.
        /// </summary>
        static void FinishPrefab(GameObject prefab, Transform model, string scanName)
        {
            prefab.layer = 6;
            prefab.tag = "PhysicsProp";

            Bounds b = new Bounds();
            bool any = false;
            foreach (var f in model.GetComponentsInChildren<MeshFilter>(true))
            {
                Bounds mb = f.sharedMesh.bounds;
                // Each mesh's bounds centre is moved into prefab space through the part's local
                // position and the model's scale, rotation and position. Part rotations are not
                // applied.
                Vector3 c = model.localRotation * Vector3.Scale(f.transform.localPosition + mb.center, model.localScale) + model.localPosition;
                Vector3 s = Vector3.Scale(mb.size, model.localScale);
                var nb = new Bounds(c, s);
                if (!any) { b = nb; any = true; } else b.Encapsulate(nb);
            }
            var col = prefab.AddComponent<BoxCollider>();
            col.center = b.center;
            // Each axis is at least 6 cm. For example, a scaled size of (0.014, 0.14, 0.28)
            // becomes (0.06, 0.14, 0.28).
            col.size = Vector3.Max(b.size, new Vector3(0.06f, 0.06f, 0.06f));

            var node = new GameObject("ScanNode");
            node.layer = 22; // ScanNode
            node.transform.SetParent(prefab.transform, false);
            var nc = node.AddComponent<BoxCollider>();
            nc.isTrigger = true;
            nc.size = Vector3.one;
            var scan = node.AddComponent<ScanNodeProperties>();
            scan.headerText = scanName;
            scan.subText = string.Empty;
            scan.maxRange = 13;
            scan.minRange = 1;
            scan.requiresLineOfSight = true;
            scan.creatureScanID = -1;
            scan.nodeType = 0;

            var audio = prefab.GetComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.spatialBlend = 1f;
            audio.rolloffMode = AudioRolloffMode.Linear;
            audio.minDistance = 4f;
            audio.maxDistance = 60f;
            audio.dopplerLevel = 0f;
        }

        /// <summary>
        /// Prefers HDRP/Lit and falls back to Standard when that shader is not found. The result is
        /// cached, so every part shares one material instance.
        /// </summary>
        static Material PlaceholderMaterial()
        {
            if (_placeholder == null)
            {
                var shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
                _placeholder = new Material(shader);
                _placeholder.name = "M1911_Placeholder";
                Object.DontDestroyOnLoad(_placeholder);
            }
            return _placeholder;
        }

        /// <summary>
        /// Harmony postfix on StartOfRound.Awake, so it runs each time a StartOfRound wakes. The
        /// ammo reserve is cleared before the try block; everything after it only logs a warning on
        /// failure.
        /// </summary>
        static void StartOfRoundAwake(StartOfRound __instance)
        {
            AmmoReserve.Clear();
            try
            {
                if (GunItem == null || __instance.allItemsList == null) return;
                Item holdItem = null, magItem = null, shotgunItem = null;
                foreach (var item in __instance.allItemsList.itemsList)
                {
                    if (item == null || item.spawnPrefab == null) continue;
                    // Case-insensitive name match; if several items match, the last one in the
                    // list wins.
                    if (string.Equals(item.itemName, HoldLike.Value, StringComparison.OrdinalIgnoreCase))
                        holdItem = item;
                    var sh = item.spawnPrefab.GetComponent<ShotgunItem>();
                    // Only the exact ShotgunItem type counts, not subclasses. The first match is
                    // kept unless an item named exactly "Shotgun" appears later, which then takes
                    // over.
                    if (sh != null && sh.GetType() == typeof(ShotgunItem) && (shotgunItem == null || item.itemName == "Shotgun"))
                        shotgunItem = item;
                    var gunAmmo = item.spawnPrefab.GetComponent<GunAmmo>();
                    // Only exact GunAmmo components of another ammo type count, which skips this
                    // plugin's own magazine, with an item named "Ammo" preferred.
                    if (gunAmmo != null && gunAmmo.GetType() == typeof(GunAmmo) && gunAmmo.ammoType != AmmoTypeId.Value
                        && (magItem == null || item.itemName == "Ammo")) magItem = item;
                }
                if (shotgunItem != null) VanillaShotgun = shotgunItem.spawnPrefab.GetComponent<ShotgunItem>();
                if (holdItem == null)
                {
                    // May still be null when no shotgun was found; CopyHandling then returns
                    // without changes, though the warning is still logged.
                    holdItem = shotgunItem;
                    Log.LogWarning("Hold Like item '" + HoldLike.Value + "' not found; using the shotgun pose.");
                }
                CopyHandling(holdItem, GunItem);
                // Without a vanilla ammo item, the magazine copies the pistol's handling source.
                CopyHandling(magItem ?? holdItem, MagItem);

                // Runs after CopyHandling so the shotgun's drop sound replaces the one copied from
                // the hold item.
                if (shotgunItem != null && shotgunItem.dropSFX != null) GunItem.dropSFX = shotgunItem.dropSFX;

                // use the shotgun's material: Plugin.Opaque keeps the HDRP/Lit
                // opaque ones and skips glass/transparents
                PartMaterial.Template = FindLitTemplate(__instance);
                // Template and Ready are set before ApplyAll so both prefabs are updated with the
                // new template.
                PartMaterial.Ready = true;
                PartMaterial.ApplyAll(GunPrefab);
                PartMaterial.ApplyAll(MagPrefab);

                // route the gun sounds through the shotgun's mixer group
                AudioMixerGroup out0 = VanillaShotgun != null && VanillaShotgun.gunAudio != null
                    ? VanillaShotgun.gunAudio.outputAudioMixerGroup : null;
                // When no shotgun or gun audio source is found, both prefabs keep their default
                // output routing.
                if (out0 != null)
                {
                    GunPrefab.GetComponent<AudioSource>().outputAudioMixerGroup = out0;
                    MagPrefab.GetComponent<AudioSource>().outputAudioMixerGroup = out0;
                }
            }
            catch (Exception e) { Log.LogWarning("M1911 vanilla hookup failed: " + e); }
        }

        /// <summary>
        /// Accepts only HDRP/Lit materials with a _BaseColor property, a render queue below Unity's
        /// AlphaTest queue (2450), and a surface type of 0, which is opaque in HDRP. The name
        /// filter also rejects this plugin's own materials, such as M1911_Placeholder, which could
        /// otherwise be picked from its registered items.
        /// </summary>
        static bool Opaque(Material m)
        {
            if (m == null || m.shader == null || m.shader.name != "HDRP/Lit" || !m.HasProperty("_BaseColor")) return false;
            if (m.renderQueue >= 2450) return false;
            if (m.HasProperty("_SurfaceType") && m.GetFloat("_SurfaceType") != 0f) return false;
            string n = m.name.ToLowerInvariant();
            return !(n.Contains("glass") || n.Contains("particle") || n.Contains("decal") || n.Contains("m1911"));
        }

        /// <summary>
        /// Tries the vanilla shotgun's main material first, then the first opaque material on any
        /// non-scrap item prefab, including inactive renderers. It returns null when none
        /// qualifies.
        /// </summary>
        static Material FindLitTemplate(StartOfRound sor)
        {
            Material template = null;
            if (VanillaShotgun != null && VanillaShotgun.mainObjectRenderer != null &&
                Opaque(VanillaShotgun.mainObjectRenderer.sharedMaterial))
                template = VanillaShotgun.mainObjectRenderer.sharedMaterial;
            if (template == null && sor != null && sor.allItemsList != null)
                foreach (var item in sor.allItemsList.itemsList)
                {
                    if (item == null || item.spawnPrefab == null || item.isScrap) continue;
                    foreach (var r in item.spawnPrefab.GetComponentsInChildren<MeshRenderer>(true))
                        if (Opaque(r.sharedMaterial)) { template = r.sharedMaterial; break; }
                    if (template != null) break;
                }
            Log.LogInfo("M1911 materials based on '" + (template != null
                ? template.name + "' (" + template.shader.name + ")" : "nothing', using a new HDRP/Lit"));
            return template;
        }

        /// <summary>
        /// Copies animations, hand and wall behaviour, and the four item sounds. Either item may be
        /// null, in which case nothing changes.
        /// </summary>
        static void CopyHandling(Item from, Item to)
        {
            if (from == null || to == null) return;
            to.grabAnim = from.grabAnim;
            to.useAnim = string.Empty;          // the vanilla use clip would steal the arms every shot
            to.pocketAnim = from.pocketAnim;
            to.throwAnim = from.throwAnim;
            to.grabAnimationTime = from.grabAnimationTime;
            to.twoHandedAnimation = from.twoHandedAnimation;
            to.disableHandsOnWall = from.disableHandsOnWall;
            to.grabSFX = from.grabSFX;
            to.dropSFX = from.dropSFX;
            to.pocketSFX = from.pocketSFX;
            to.throwSFX = from.throwSFX;
            // The gun keeps the zero position and rotation offsets from SetCommon; only the
            // magazine takes the source item's offsets.
            if (to != GunItem)
            {
                to.positionOffset = from.positionOffset;
                to.rotationOffset = from.rotationOffset;
            }
        }

        /// <summary>
        /// Looks for the first existing file named after the sound. The folders are searched in
        /// order, and within each folder ogg comes before wav, which comes before mp3. So
        /// CustomSounds/m1911_fire.wav wins over an m1911_fire.ogg beside the DLL.
        /// </summary>
        static IEnumerator LoadSound(string baseName, Action<AudioClip> done)
        {
            string pluginDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            string[] dirs = {
                Path.Combine(pluginDir, "CustomSounds"),
                pluginDir,
                Path.Combine(Paths.PluginPath, "M1911-CustomSounds"),
                Path.Combine(Paths.PluginPath, "BetterArmoryPlus-CustomSounds"),
            };
            string path = null;
            AudioType type = AudioType.UNKNOWN;
            foreach (var d in dirs)
            {
                foreach (var ext in new[] { (".ogg", AudioType.OGGVORBIS), (".wav", AudioType.WAV), (".mp3", AudioType.MPEG) })
                {
                    string p = Path.Combine(d, baseName + ext.Item1);
                    if (File.Exists(p)) { path = p; type = ext.Item2; break; }
                }
                if (path != null) break;
            }
            // With no file found, the coroutine ends quietly and the callback is never called.
            if (path == null) yield break;
            // The local path is turned into a file URI so UnityWebRequest can read it.
            using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type))
            {
                ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = false;
                // Setting streamAudio to false makes the download decode the whole clip before
                // GetContent runs.
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Log.LogWarning("Custom sound failed to load (" + path + "): " + req.error);
                    yield break;
                }
                var clip = DownloadHandlerAudioClip.GetContent(req);
                if (clip == null) yield break;
                clip.name = "M1911_" + baseName;
                done(clip);
                Log.LogInfo("Custom sound loaded: " + path + " (" + clip.length.ToString("0.00") + " s).");
            }
        }

        /// <summary>
        /// Splits on commas and parses the first three parts with the invariant culture, so '.' is
        /// always the decimal point. "0.115,-0.20,0.50" gives (0.115, -0.2, 0.5). Null, fewer than
        /// three parts, or a bad number all give Vector3.zero, and extra parts are ignored.
        /// </summary>
        internal static Vector3 ParseV3(string s)
        {
            try
            {
                var p = (s ?? string.Empty).Split(',');
                var inv = CultureInfo.InvariantCulture;
                return new Vector3(float.Parse(p[0], inv), float.Parse(p[1], inv), float.Parse(p[2], inv));
            }
            catch { return Vector3.zero; }
        }
    }
}
