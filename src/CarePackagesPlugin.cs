/*
 * Drops networked luggage crates near lit flares as a BepInEx plugin, hooked into the game through
 * Harmony. Two postfix patches and PollLitFlares all feed HandleLitFlare. It acts only on the
 * Photon master client and starts one RunFlareCycle coroutine per flare id. That cycle waits for
 * the helicopter arrival time or the configured delay, follows the flare's position and cancels if
 * the flare goes out. Cinematic drops broadcast a flyby and per-crate falls through DropVisuals,
 * then spawn each crate when network time reaches its landing. Plain drops spawn at once on ring
 * slots around the flare. Every spawned crate has its spawn flags reset, gets a loot pool if it
 * lacks a usable one, and is tagged with CarePackageLuggage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Care_Packages
{
    /// <summary>
    /// Drops networked luggage crates when a flare is lit.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("PEAK.exe")]
    public class CarePackagesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// PluginGuid is also the Harmony instance id, so UnpatchSelf in OnDestroy removes only the
        /// patches made under this id.
        /// </summary>
        public const string PluginGuid = "telvedex.Care_Packages";
        public const string PluginName = "Care Packages";
        public const string PluginVersion = "1.0.0";

        /// <summary>Helicopter cruise height.</summary>
        internal const float HeliFlyHeight = 120f;

        /// <summary>
        /// The arrival time also sets how long a cinematic cycle waits before dropping. The exit
        /// time and travel distance are only passed on to BroadcastHeliFlyby.
        /// </summary>
        internal const float HeliArriveSeconds = 20f;
        internal const float HeliExitSeconds = 20f;
        internal const float HeliTravelDistance = 300f;

        /// <summary>Seconds to fall from dropper to ground.</summary>
        internal const float DropFallSeconds = 5f;

        /// <summary>
        /// Used when no crate type is eligible, when a prefab name is empty, and as an early entry
        /// in the spawn fallback list.
        /// </summary>
        private const string DefaultPrefabName = "LuggageEpic";
        internal const string CursedPrefabName = "LuggageCursed";
        /// <summary>
        /// RollLuggageCount clamps both the minimum and the maximum to this cap.
        /// </summary>
        private const int LuggageAmountCap = 100;

        /// <summary>Spacing between concentric rings when dropping multiple crates at one flare.</summary>
        private const float LuggageRingSpacing = 3.4f;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy. The static helpers and both patches null-check
        /// it, so calls after teardown do nothing.
        /// </summary>
        internal static CarePackagesPlugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }

        /// <summary>
        /// Bound in Awake before any patch is applied, so a patched flare callback always finds
        /// these entries set.
        /// </summary>
        internal ConfigEntry<bool> EnabledConfig;
        internal ConfigEntry<float> SpawnDelayConfig;
        internal ConfigEntry<float> VolumeConfig;
        internal ConfigEntry<bool> CinematicDropConfig;
        internal ConfigEntry<bool> LoggingConfig;
        internal ConfigEntry<bool> TrappedCarePackagesConfig;
        internal ConfigEntry<int> LuggageAmountMinConfig;
        internal ConfigEntry<int> LuggageAmountMaxConfig;

        private Harmony _harmony;
        /// <summary>
        /// Holds one entry per BindLuggage call, in the order Awake makes them. That order is the
        /// order in which PickLuggagePrefab adds up weights.
        /// </summary>
        private readonly List<LuggageChoice> _luggageChoices = new List<LuggageChoice>();
        /// <summary>
        /// A shared buffer that every FillDropSlots call overwrites. A cinematic drop copies it
        /// before its first wait so that another flare's cycle refilling it cannot move the
        /// remaining landing spots.
        /// </summary>
        private readonly List<Vector3> _dropSlots = new List<Vector3>(32);

        /// <summary>Per-flare coroutine guard.</summary>
        private readonly HashSet<int> _trackedFlareIds = new HashSet<int>();

        /// <summary>
        /// Set by LogFlarePatchErrorOnce after the first patch error is logged. Both patch classes
        /// share it.
        /// </summary>
        private bool _loggedFlarePatchError;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Every binding below only creates the entry or reads it from the config file. Nothing
            // is applied until a flare is handled.
            EnabledConfig = Config.Bind("General", "Enabled", true,
                "When enabled, lighting a flare has the host drop a real networked luggage crate after a delay.");
            LoggingConfig = Config.Bind("General", "Logging", false,
                "When true, writes Care Packages debug lines (flare tracking, feeler hits, spawns) to BepInEx LogOutput.log. Off by default.");
            CinematicDropConfig = Config.Bind("General", "CinematicDrop", true,
                "When true, lighting a flare flies in a helicopter and drops parachute crates. " +
                "When false, luggage just appears on the ground at the flare — no helicopter, parachute, or sky raycast.");
            TrappedCarePackagesConfig = Config.Bind("General", "TrappedCarePackages", false,
                "When true, Trapped Luggage may trap care-package crates. When false (default), those crates stay safe even if Trapped Luggage is installed.");
            SpawnDelayConfig = Config.Bind("Timing", "SpawnDelaySeconds", 10f,
                "Seconds after a flare is lit before the host spawns the crate. " +
                "Only used when CinematicDrop is off. Cinematic drops always wait 20 seconds for the helicopter.");
            VolumeConfig = Config.Bind("Audio", "Volume", 1f,
                "Helicopter loudness (0 mute, 1 full). Vanilla Master Volume still applies on top, so turning the game down also quiets the helicopter.");

            LuggageAmountMinConfig = Config.Bind("Luggage", "LuggageAmountMin", 1,
                "Minimum crates dropped (inclusive). Used for helicopter drops and flare-only spawns. Set both min and max to 1 for a single crate.");
            LuggageAmountMaxConfig = Config.Bind("Luggage", "LuggageAmountMax", 3,
                "Maximum crates dropped (inclusive, capped at 100). Rolls a random count from min to max. Extra crates fill rings around the flare so they do not stack.");

            BindLuggage("LuggageSmall", false, 1f, "Small luggage crate.");
            BindLuggage("LuggageBig", false, 1f, "Large luggage crate.");
            BindLuggage(DefaultPrefabName, true, 1f, "Gold / epic luggage crate. On by default.");
            BindLuggage("LuggageAncient", false, 1f, "Ancient luggage crate.");
            BindLuggage("LuggageClown", false, 1f, "Clown / trick luggage crate.");

            HostNet.Ensure();

            // Any setting change, whatever the entry, schedules a host broadcast. OnDestroy
            // removes this handler.
            Config.SettingChanged += OnSettingChanged;

            _harmony = new Harmony(PluginGuid);
            PatchAllResilient();

            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded. Enabled={EnabledConfig.Value} CinematicDrop={CinematicDropConfig.Value} TrappedCarePackages={TrappedCarePackagesConfig.Value}");
            if (!EnabledConfig.Value)
                Logger.LogWarning("[CarePackages] General.Enabled is false — lighting a flare will do nothing.");
        }

        private void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            HostNet.ScheduleBroadcast();
        }

        /// <summary>
        /// Each type in the plugin assembly is patched on its own. A type whose patch throws is
        /// logged and skipped, and the loop goes on with the rest.
        /// </summary>
        private void PatchAllResilient()
        {
            foreach (Type type in typeof(CarePackagesPlugin).Assembly.GetTypes())
            {
                try
                {
                    _harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    Logger.LogError($"[CarePackages] Harmony patch failed for {type.Name}: {ex.Message}");
                }
            }
        }

        private void OnDestroy()
        {
            Config.SettingChanged -= OnSettingChanged;
            _harmony?.UnpatchSelf();
            _trackedFlareIds.Clear();
            Instance = null;
            Log = null;
        }

        /// <summary>
        /// Checks Instance and the entry for null so that Verbose is a no-op before Awake binds
        /// config or after OnDestroy.
        /// </summary>
        internal static bool LoggingOn =>
            Instance != null && Instance.LoggingConfig != null && Instance.LoggingConfig.Value;

        internal static void Verbose(string message)
        {
            if (LoggingOn && Instance != null)
                Instance.Logger.LogInfo(message);
        }

        /// <summary>
        /// Any exception from Photon counts as not the master client, so no spawn path runs.
        /// </summary>
        internal static bool IsSpawnHost()
        {
            try { return PhotonNetwork.IsMasterClient; }
            catch { return false; }
        }

        internal bool ShouldHandleFlares() => EnabledConfig.Value;

        /// <summary>Whether Trapped Luggage may trap care-package crates.</summary>
        public static bool AllowsTrappedCarePackages() =>
            Instance != null && Instance.TrappedCarePackagesConfig != null && Instance.TrappedCarePackagesConfig.Value;

        internal void ApplyHostSnapshot(bool enabled, bool cinematic, bool trappedCarePackages)
        {
            Verbose($"[CarePackages] Host snapshot enabled={enabled} cinematic={cinematic} trapped={trappedCarePackages}");
        }

        /// <summary>
        /// The clamps give 1 ≤ min ≤ max ≤ 100. Random.Range on ints excludes its upper bound,
        /// hence max + 1. For example, min 0 and max 150 roll 1..100, and min 5 with max 2 always
        /// returns 5.
        /// </summary>
        internal int RollLuggageCount()
        {
            int min = LuggageAmountMinConfig != null ? LuggageAmountMinConfig.Value : 1;
            int max = LuggageAmountMaxConfig != null ? LuggageAmountMaxConfig.Value : 1;
            if (min < 1) min = 1;
            if (max < 1) max = 1;
            if (min > LuggageAmountCap) min = LuggageAmountCap;
            if (max > LuggageAmountCap) max = LuggageAmountCap;
            if (max < min) max = min;
            return min == max ? min : Random.Range(min, max + 1);
        }

        /// <summary>One spot per crate: the center for a single crate, otherwise rings outward around it.</summary>
        private void FillDropSlots(Vector3 center, int count)
        {
            _dropSlots.Clear();
            if (count <= 1)
            {
                _dropSlots.Add(center);
                return;
            }

            float angleOffset = Random.Range(0f, 360f);
            int remaining = count;
            int ring = 1;
            while (remaining > 0 && ring < 40)
            {
                int sector = 6 * ring;
                int inRing = Mathf.Min(remaining, sector);
                float radius = ring * LuggageRingSpacing;
                float step = 360f / inRing;
                float ringRotate = angleOffset + (ring - 1) * 22f;
                for (int i = 0; i < inRing; i++)
                    _dropSlots.Add(center + Quaternion.Euler(0f, ringRotate + step * i, 0f) * Vector3.forward * radius);
                remaining -= inRing;
                ring++;
            }
        }

        /// <summary>
        /// Binds two entries per prefab in the Luggage section: the prefab name as an on/off switch
        /// and the prefab name plus "Chance" as its weight.
        /// </summary>
        private void BindLuggage(string prefab, bool enabled, float chance, string description)
        {
            _luggageChoices.Add(new LuggageChoice
            {
                Prefab = prefab,
                Enabled = Config.Bind("Luggage", prefab, enabled,
                    description + " Toggle on to include it in the drop pool."),
                Chance = Config.Bind("Luggage", prefab + "Chance", chance,
                    "Relative weight when this crate is on. 0.1 and 0.9 with two types on is 10% / 90%. " +
                    "If this is the only type on, it always spawns.")
            });
        }

        /// <summary>
        /// A weighted roulette. Entries that are off or have a weight of 0 or less are skipped in
        /// both passes, so the total and the running sum match. Example: Small 0.1 and Epic 0.9 on
        /// give a total of 1.0. A roll of 0.5 passes 0.1 and stops at 1.0, so Epic is picked.
        /// Because pick takes each eligible prefab in turn, a roll equal to the total still returns
        /// the last eligible one.
        /// </summary>
        internal string PickLuggagePrefab()
        {
            float total = 0f;
            for (int i = 0; i < _luggageChoices.Count; i++)
            {
                LuggageChoice c = _luggageChoices[i];
                if (!c.Enabled.Value || c.Chance.Value <= 0f) continue;
                total += c.Chance.Value;
            }
            if (total <= 0f) return DefaultPrefabName;

            float roll = Random.Range(0f, total);
            float run = 0f;
            string pick = DefaultPrefabName;
            for (int i = 0; i < _luggageChoices.Count; i++)
            {
                LuggageChoice c = _luggageChoices[i];
                if (!c.Enabled.Value || c.Chance.Value <= 0f) continue;
                run += c.Chance.Value;
                pick = c.Prefab;
                if (roll <= run) break;
            }
            return pick;
        }

        internal void HandleLitFlare(Flare flare)
        {
            // Only the master client runs cycles. Clients return here, and disabled config stops
            // new cycles.
            if (flare == null || !ShouldHandleFlares() || !IsSpawnHost()) return;

            int id = GetFlareId(flare);
            // int.MinValue is what GetFlareId returns for null. A failed HashSet add means a cycle
            // already exists for this id, so both patches firing for one lighting start only one
            // cycle.
            if (id == int.MinValue || !_trackedFlareIds.Add(id)) return;

            Verbose($"[CarePackages] Tracking lit flare id={id} host=true pos={flare.transform.position}");
            StartCoroutine(RunFlareCycle(flare, id));
        }

        /// <summary>
        /// Scans every Flare in the scene and hands each lit one to HandleLitFlare, whose id guard
        /// stops a second cycle for flares already tracked.
        /// </summary>
        internal void PollLitFlares()
        {
            Flare[] flares = UnityEngine.Object.FindObjectsByType<Flare>(FindObjectsSortMode.None);
            for (int i = 0; i < flares.Length; i++)
            {
                Flare f = flares[i];
                if (f == null || !IsFlareLit(f)) continue;
                HandleLitFlare(f);
            }
        }

        /// <summary>
        /// Cinematic cycles wait HeliArriveSeconds. Plain cycles wait the configured delay with a
        /// floor of 0.5 s, so a delay of 0 waits 0.5 s. Network time is taken as the flyby start so
        /// every client can line up with the broadcast.
        /// </summary>
        private IEnumerator RunFlareCycle(Flare flare, int id)
        {
            Vector3 lastPos = flare != null ? flare.transform.position : Vector3.zero;

            if (!EnabledConfig.Value)
            {
                _trackedFlareIds.Remove(id);
                yield break;
            }

            bool cinematic = CinematicDropConfig.Value;
            float spawnAt = cinematic ? HeliArriveSeconds : Mathf.Max(0.5f, SpawnDelayConfig.Value);
            float heliHeading = Random.Range(0f, 360f);
            double heliStart = PhotonNetwork.Time;

            if (cinematic)
            {
                DropVisuals.BroadcastHeliFlyby(
                    lastPos,
                    heliHeading,
                    spawnAt,
                    HeliExitSeconds,
                    HeliTravelDistance,
                    HeliFlyHeight,
                    heliStart);
            }

            float start = Time.time;
            // Polls every 0.5 s and normally leaves by the break once spawnAt is reached. The
            // extra second only bounds the loop.
            while (Time.time - start < spawnAt + 1f)
            {
                // Keeps lastPos on the flare while it can be found, so crates land where the flare
                // is at drop time even if it was moved. If it cannot be found, the last known
                // position is used.
                if (TryGetFlarePosition(id, flare, out Vector3 pos, out Flare live))
                {
                    lastPos = pos;
                    flare = live;

                    // Unlit readings during the first 1.5 s are ignored. After that, an unlit
                    // flare cancels the drop and frees its id.
                    if (live != null && !IsFlareLit(live) && Time.time - start > 1.5f)
                    {
                        Verbose($"[CarePackages] Flare id={id} went out, cancelling drop.");
                        _trackedFlareIds.Remove(id);
                        yield break;
                    }
                }

                if (Time.time - start >= spawnAt) break;
                yield return new WaitForSeconds(0.5f);
            }

            // Host status is checked again because the master client can change during the wait. A
            // non-host ends the cycle without spawning and without removing the id.
            if (IsSpawnHost())
            {
                if (cinematic)
                    yield return StartCoroutine(CinematicDropAndSpawn(lastPos, id, heliHeading));
                else
                    SpawnNonCinematicPackages(lastPos, id);
            }
        }

        /// <summary>
        /// The stagger is 2.8 / (count − 1) clamped to 0.05–0.4 s. For example, 2 to 8 crates use
        /// 0.4 s, 15 use 0.2 s, and 100 hit the 0.05 s floor, spreading over 4.95 s.
        /// </summary>
        private IEnumerator CinematicDropAndSpawn(Vector3 flarePosition, int flareId, float heliHeading)
        {
            int count = RollLuggageCount();
            FillDropSlots(flarePosition, count);
            Vector3[] slots = _dropSlots.ToArray();

            float duration = DropFallSeconds;
            float stagger = count <= 1 ? 0f : Mathf.Clamp(2.8f / (count - 1), 0.05f, 0.4f);
            Vector3 planned = DropVisuals.GetCrateDropStart(flarePosition, heliHeading, HeliFlyHeight);

            for (int i = 0; i < count; i++)
            {
                Vector3 landHint = i < slots.Length ? slots[i] : flarePosition;
                Vector3 start = DropVisuals.GetLiveDropStart(planned, flarePosition, 48f);
                // The ground ray starts at the slot's x and z at the drop start height, so each
                // crate lands below its own ring slot rather than below the helicopter.
                Vector3 end = FindGroundBelow(new Vector3(landHint.x, start.y, landHint.z), landHint);

                string prefab = PickLuggagePrefab();
                float rotY = Random.Range(0f, 360f);
                double photonStart = PhotonNetwork.Time;
                Verbose($"[CarePackages] Parcel drop flare id={flareId} crate={i + 1}/{count} prefab={prefab} start={start} land={end}");
                DropVisuals.BroadcastCrateDrop(start, end, rotY, duration, photonStart, prefab);

                // Each crate's spawn runs in its own coroutine, timed on the same network clock as
                // its broadcast fall, so the staggered loop does not wait for landings.
                StartCoroutine(SpawnAfterLand(end, flareId, prefab, photonStart + duration));

                if (i < count - 1)
                    yield return new WaitForSeconds(stagger);
            }
        }

        /// <summary>
        /// Spawns every crate in the same frame, with no broadcast. FillDropSlots makes exactly
        /// count slots, so the loop covers every rolled crate.
        /// </summary>
        private void SpawnNonCinematicPackages(Vector3 flarePosition, int flareId)
        {
            int count = RollLuggageCount();
            FillDropSlots(flarePosition, count);

            for (int i = 0; i < _dropSlots.Count; i++)
            {
                Verbose($"[CarePackages] Flare spawn {i + 1}/{count} around flare id={flareId}");
                SpawnCarePackage(FindGroundNearFlare(_dropSlots[i]), flareId, PickLuggagePrefab());
            }
        }

        /// <summary>
        /// Checks network time once per frame until the landing time. Host status is checked again
        /// before spawning.
        /// </summary>
        private IEnumerator SpawnAfterLand(Vector3 end, int flareId, string prefab, double landAt)
        {
            while (PhotonNetwork.Time < landAt)
                yield return null;

            if (IsSpawnHost())
                SpawnCarePackage(end, flareId, prefab);
        }

        /// <summary>
        /// Needs a Photon room. The crate is configured before it is tagged, and a spawn with no
        /// Luggage component is left untagged.
        /// </summary>
        private void SpawnCarePackage(Vector3 spawnPos, int flareId, string prefabName)
        {
            if (!PhotonNetwork.InRoom)
            {
                Logger.LogWarning("[CarePackages] Not in a Photon room, skip spawn.");
                return;
            }

            if (string.IsNullOrEmpty(prefabName)) prefabName = DefaultPrefabName;

            Quaternion rot = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            Verbose($"[CarePackages] Host spawning {prefabName} at {spawnPos} for flare id={flareId}");

            GameObject spawned = SpawnLuggagePrefab(prefabName, spawnPos, rot);

            if (spawned == null)
            {
                Logger.LogError($"[CarePackages] Luggage spawn failed. Prefab '{prefabName}' was not in the Photon item pool.");
                return;
            }

            Luggage luggage = spawned.GetComponent<Luggage>();
            if (luggage == null)
            {
                Logger.LogWarning($"[CarePackages] Spawned '{spawned.name}' but it has no Luggage component.");
                return;
            }

            ConfigureSpawnedLuggage(luggage, spawnPos);
            MarkCarePackage(spawned);
            Verbose($"[CarePackages] Spawned {spawned.name} pool={luggage.GetSpawnPool()} as a room object.");
        }

        /// <summary>
        /// Tries the item-room call first, then room objects for the given name with and without
        /// the "0_Items/" prefix, then the epic, big and small crates. The crate that spawns can
        /// therefore be a different type from the one picked.
        /// </summary>
        private GameObject SpawnLuggagePrefab(string configured, Vector3 pos, Quaternion rot)
        {
            if (string.IsNullOrEmpty(configured)) configured = DefaultPrefabName;

            GameObject go = TryInstantiateItemRoom(configured, pos, rot);
            if (go != null) return go;

            string[] fallbacks = { configured, "0_Items/" + configured, DefaultPrefabName, "0_Items/LuggageEpic",
                "LuggageBig", "0_Items/LuggageBig", "LuggageSmall", "0_Items/LuggageSmall" };
            for (int i = 0; i < fallbacks.Length; i++)
            {
                go = TryInstantiateRoomObject(fallbacks[i], pos, rot);
                if (go != null) return go;
            }
            return null;
        }

        /// <summary>
        /// Logs and returns null on any exception so SpawnLuggagePrefab can go on to its fallbacks.
        /// </summary>
        private GameObject TryInstantiateItemRoom(string prefabName, Vector3 pos, Quaternion rot)
        {
            try
            {
                GameObject go = PhotonNetwork.InstantiateItemRoom(prefabName, pos, rot, true);
                if (go != null) Verbose($"[CarePackages] InstantiateItemRoom('{prefabName}') ok.");
                return go;
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[CarePackages] InstantiateItemRoom('{prefabName}') failed: {ex.Message}");
                return null;
            }
        }

        private GameObject TryInstantiateRoomObject(string prefabName, Vector3 pos, Quaternion rot)
        {
            try
            {
                GameObject go = PhotonNetwork.InstantiateRoomObject(prefabName, pos, rot, 0, null);
                if (go != null) Verbose($"[CarePackages] InstantiateRoomObject('{prefabName}') ok.");
                return go;
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[CarePackages] InstantiateRoomObject('{prefabName}') failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Adds the marker only if it is missing and prefixes the name only if "CarePackage" is not
        /// already in it, so a second call changes nothing.
        /// </summary>
        private static void MarkCarePackage(GameObject go)
        {
            if (go == null) return;
            if (go.GetComponent<CarePackageLuggage>() == null)
                go.AddComponent<CarePackageLuggage>();

            if (go.name.IndexOf("CarePackage", StringComparison.OrdinalIgnoreCase) < 0)
                go.name = "CarePackage_" + go.name;
        }

        /// <summary>
        /// Clears the spawn-on-start flags first. The prefab's own pool is kept if
        /// IsUsableLuggagePool accepts it. Otherwise the pool comes from ResolveLootPool. Each step
        /// catches its own exceptions, so a failure leaves the crate with its earlier values.
        /// </summary>
        private void ConfigureSpawnedLuggage(Luggage luggage, Vector3 spawnPos)
        {
            try
            {
                luggage.spawnOnStart = false;
                luggage._hasTriedToSpawn = false;
                luggage._hasSuccessfullySpawned = false;
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[CarePackages] Could not clear spawn-on-start flags: {ex.Message}");
            }

            SpawnPool pool = 0;
            try { pool = luggage.GetSpawnPool(); }
            catch { }

            if (IsUsableLuggagePool(pool))
                return;

            SpawnPool resolved = ResolveLootPool(spawnPos);
            if (resolved == 0)
            {
                Logger.LogWarning("[CarePackages] No biome luggage pool found; crate will use whatever the prefab already has.");
                return;
            }

            try
            {
                luggage.spawnMode = Spawner.SpawnMode.Pool;
                luggage.spawnPool = resolved;
                Verbose($"[CarePackages] Assigned loot pool {resolved}");
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[CarePackages] Could not assign loot pool: {ex.Message}");
            }
        }

        /// <summary>
        /// Takes the pool of the nearest existing luggage whose pool is usable, comparing squared
        /// distances. If a luggage object throws, it is skipped. If the scan itself throws, the
        /// best found so far is kept, and the current biome is the last resort.
        /// </summary>
        private static SpawnPool ResolveLootPool(Vector3 spawnPos)
        {
            SpawnPool best = 0;
            float bestSq = float.MaxValue;

            try
            {
                List<Luggage> all = Luggage.ALL_LUGGAGE;
                if (all != null)
                {
                    for (int i = 0; i < all.Count; i++)
                    {
                        Luggage l = all[i];
                        if (l == null) continue;
                        SpawnPool p;
                        try { p = l.GetSpawnPool(); }
                        catch { continue; }
                        if (!IsUsableLuggagePool(p)) continue;

                        float sq = (l.transform.position - spawnPos).sqrMagnitude;
                        if (sq < bestSq)
                        {
                            bestSq = sq;
                            best = p;
                        }
                    }
                }
            }
            catch { }

            if (best != 0) return best;

            return PoolForCurrentBiome();
        }

        /// <summary>
        /// Maps the current biome to a luggage pool. No map handler, an unlisted biome or an
        /// exception gives LuggageBeach.
        /// </summary>
        private static SpawnPool PoolForCurrentBiome()
        {
            try
            {
                if (Zorro.Core.Singleton<MapHandler>.Instance == null)
                    return SpawnPool.LuggageBeach;

                Biome.BiomeType b = Zorro.Core.Singleton<MapHandler>.Instance.GetCurrentBiome();
                switch (b)
                {
                    case Biome.BiomeType.Shore: return SpawnPool.LuggageBeach;
                    case Biome.BiomeType.Tropics: return SpawnPool.LuggageJungle;
                    case Biome.BiomeType.Alpine: return SpawnPool.LuggageTundra;
                    case Biome.BiomeType.Volcano: return SpawnPool.LuggageCaldera;
                    case Biome.BiomeType.Mesa: return SpawnPool.LuggageMesa;
                    case Biome.BiomeType.Roots: return SpawnPool.LuggageRoots;
                    case Biome.BiomeType.TheKiln: return SpawnPool.LuggageArchives;
                    case Biome.BiomeType.Cabin: return SpawnPool.LuggageOutrights;
                    case Biome.BiomeType.Peak: return SpawnPool.LuggageClimber;
                    default: return SpawnPool.LuggageBeach;
                }
            }
            catch { return SpawnPool.LuggageBeach; }
        }

        /// <summary>
        /// A pool counts only if it is nonzero, its enum name starts with "Luggage", and it is not
        /// the cursed or trap pool.
        /// </summary>
        private static bool IsUsableLuggagePool(SpawnPool pool)
        {
            if (pool == 0) return false;
            string n = pool.ToString();
            if (!n.StartsWith("Luggage", StringComparison.Ordinal)) return false;
            if (pool == SpawnPool.LuggageCursed || pool == SpawnPool.LuggageTrap) return false;
            return true;
        }

        /// <summary>
        /// Called with the slot's x and z at the drop start height. A hit is raised 0.15 so the
        /// crate rests just above the surface.
        /// </summary>
        private Vector3 FindGroundBelow(Vector3 origin, Vector3 flareFallback)
        {
            // ProbeLayerMask masks out only layer 2, Unity's Ignore Raycast layer. RaycastAll
            // returns hits unordered, so they are sorted nearest-first and the first collider
            // DropVisuals accepts is used.
            RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, 400f,
                DropVisuals.ProbeLayerMask, QueryTriggerInteraction.Ignore);

            if (hits != null && hits.Length > 0)
            {
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                for (int i = 0; i < hits.Length; i++)
                {
                    if (!DropVisuals.IsHeliObstacle(hits[i].collider)) continue;
                    Verbose($"[CarePackages] Drop ground hit '{hits[i].collider.name}' path={DropVisuals.GetHitPath(hits[i].collider)} at {hits[i].point}");
                    return hits[i].point + Vector3.up * 0.15f;
                }
            }

            // With no accepted hit, the crate lands 0.35 above the flare's own position.
            Logger.LogWarning("[CarePackages] Drop raycast missed; using the flare.");
            return flareFallback + Vector3.up * 0.35f;
        }

        /// <summary>
        /// The ray starts 3 above the slot and runs 8 down, so it only finds ground from 3 above to
        /// 5 below the slot. For a slot at y = 10, that means surfaces between 13 and 5. Otherwise
        /// the crate goes 0.35 above the slot.
        /// </summary>
        private static Vector3 FindGroundNearFlare(Vector3 flarePosition)
        {
            Vector3 origin = flarePosition + Vector3.up * 3f;
            RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, 8f,
                DropVisuals.ProbeLayerMask, QueryTriggerInteraction.Ignore);
            if (hits != null && hits.Length > 0)
            {
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                for (int i = 0; i < hits.Length; i++)
                {
                    if (!DropVisuals.IsHeliObstacle(hits[i].collider)) continue;
                    return hits[i].point + Vector3.up * 0.15f;
                }
            }
            return flarePosition + Vector3.up * 0.35f;
        }

        /// <summary>
        /// Prefers the trackable instance id, then the PhotonView id, then Unity's instance id, and
        /// swallows errors on the trackable path. Only trackable ids can be found again by
        /// TryGetFlarePosition once the Flare reference is lost.
        /// </summary>
        private static int GetFlareId(Flare flare)
        {
            if (flare == null) return int.MinValue;
            try
            {
                TrackableNetworkObject net = flare.trackable;
                if (net == null) net = flare.GetComponent<TrackableNetworkObject>();
                if (net != null) return net.instanceID;
            }
            catch { }

            PhotonView pv = flare.GetComponent<PhotonView>();
            if (pv != null) return pv.ViewID;
            return flare.GetInstanceID();
        }

        /// <summary>
        /// A live reference wins. Once Unity destroys it, the reference compares as null, and the
        /// flare is searched for by trackable instance id. False leaves the caller's last position
        /// unchanged.
        /// </summary>
        private static bool TryGetFlarePosition(int id, Flare known, out Vector3 position, out Flare live)
        {
            live = known;
            if (known != null)
            {
                position = known.transform.position;
                return true;
            }

            TrackableNetworkObject[] all = UnityEngine.Object.FindObjectsByType<TrackableNetworkObject>(FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                TrackableNetworkObject t = all[i];
                if (t == null || t.instanceID != id) continue;
                position = t.transform.position;
                live = t.GetComponent<Flare>();
                return true;
            }

            position = Vector3.zero;
            return false;
        }

        /// <summary>
        /// A missing Lit entry, a null value or any exception counts as unlit.
        /// </summary>
        internal static bool IsFlareLit(Flare flare)
        {
            if (flare == null) return false;
            try
            {
                if (!flare.HasData(DataEntryKey.Lit)) return false;
                BoolItemData d = flare.GetData<BoolItemData>(DataEntryKey.Lit);
                return d != null && d.Value;
            }
            catch { return false; }
        }

        /// <summary>
        /// Only the first exception from either patch is logged. Later ones are dropped without a
        /// message.
        /// </summary>
        internal void LogFlarePatchErrorOnce(Exception ex)
        {
            if (_loggedFlarePatchError) return;
            _loggedFlarePatchError = true;
            Logger.LogError($"[CarePackages] Flare patch failed (logged once): {ex}");
        }
    }

    /// <summary>
    /// Runs after the game enables flare visuals. Exceptions are caught here, so they never reach
    /// the game's call.
    /// </summary>
    [HarmonyPatch(typeof(Flare), nameof(Flare.EnableFlareVisuals))]
    internal static class FlareEnableVisualsPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Flare __instance)
        {
            try
            {
                if (CarePackagesPlugin.Instance == null || __instance == null) return;
                CarePackagesPlugin.Instance.HandleLitFlare(__instance);
            }
            catch (Exception ex)
            {
                CarePackagesPlugin.Instance?.LogFlarePatchErrorOnce(ex);
            }
        }
    }

    /// <summary>
    /// A second entry point for the same flare. HandleLitFlare's id guard stops this and the
    /// visuals patch from starting two cycles.
    /// </summary>
    [HarmonyPatch(typeof(Action_Flare), nameof(Action_Flare.RunAction))]
    internal static class ActionFlareRunPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Action_Flare __instance)
        {
            try
            {
                if (CarePackagesPlugin.Instance == null || __instance == null || __instance.flare == null) return;
                CarePackagesPlugin.Instance.HandleLitFlare(__instance.flare);
            }
            catch (Exception ex)
            {
                CarePackagesPlugin.Instance?.LogFlarePatchErrorOnce(ex);
            }
        }
    }

    /// <summary>Marks luggage spawned as a care package.</summary>
    public sealed class CarePackageLuggage : MonoBehaviour { }

    /// <summary>
    /// Holds the live config entries rather than their values, so edits to on/off or weight take
    /// effect at the next pick.
    /// </summary>
    internal sealed class LuggageChoice
    {
        public string Prefab;
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<float> Chance;
    }
}
