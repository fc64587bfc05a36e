/*
 * Shows the client-side visuals of a supply drop: a helicopter flyby and a falling crate under a
 * parachute, both timed from a shared PhotonNetwork.Time start so clients show the same phase. The
 * static Broadcast methods send the event through HostNet and also play it on the local singleton,
 * whose PlayHeli and PlayCrate start coroutines. The helicopter is a renderer-only clone of the
 * best-scoring scene helicopter, or an instance of a cached inactive template. Each frame it
 * steers with five raycast feelers and fades looping copied audio. The crate is a luggage prefab
 * copy stripped of networking, colliders and physics, or a primitive-box parcel, eased from start
 * to end; a cached rope offset ties the crate's start point to the helicopter's underside.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using Zorro.Core;

namespace Care_Packages;

internal sealed class DropVisuals : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy; the static entry points check it for null and fall
    /// back or do nothing when no component exists.
    /// </summary>
    internal static DropVisuals Instance { get; private set; }
    /// <summary>
    /// Handle of the running flyby coroutine; RunHeli resets it to null when it finishes or gives
    /// up, and PlayHeli stops it before starting another.
    /// </summary>
    private Coroutine _heliRoutine;
    /// <summary>
    /// The clone currently flying; GetLiveDropStart reads its rope point, and RunHeli clears it
    /// only if it still points at that routine's clone.
    /// </summary>
    private GameObject _liveHeli;
    /// <summary>
    /// Sources armed by PlayHeliAudio; TickHeliAudio does nothing while this is null.
    /// </summary>
    private AudioSource[] _heliAudio;
    /// <summary>
    /// Shared current volume of all flyby sources, moved toward a target by at most dt/2.4 per
    /// frame.
    /// </summary>
    private float _heliAudioVol;
    /// <summary>
    /// Collider paths already logged by ProbeRay; cleared at each flyby start, so each obstacle is
    /// logged at most once per flight.
    /// </summary>
    private readonly HashSet<string> _feelLog = new HashSet<string>();

    /// <summary>
    /// Filled lazily by EnsureMasterAudio, which stops searching once both this and the mixer group
    /// are non-null.
    /// </summary>
    private static MasterVolumeSetting _masterVolume;
    private static AudioMixerGroup _masterMixer;
    /// <summary>
    /// Inactive renderer-only clone kept so a flyby can still spawn after the scene helicopter can
    /// no longer be found.
    /// </summary>
    private static GameObject _heliTemplate;
    /// <summary>
    /// Once true, GetRopeLocalOffset stops searching and returns _ropeLocalOffset as is.
    /// </summary>
    private static bool _ropeOffsetReady;
    /// <summary>
    /// Limits the missing-parachute message to once per session.
    /// </summary>
    private static bool _loggedMissingParachute;
    /// <summary>
    /// Materials are built once and shared by every fallback parcel.
    /// </summary>
    private static Material _parcelMat;
    private static Material _strapMat;
    /// <summary>
    /// Shared result buffers for the non-allocating physics queries; any hits beyond the 24 slots
    /// are not reported.
    /// </summary>
    private static readonly RaycastHit[] ProbeHits = new RaycastHit[24];
    private static readonly Collider[] OverlapHits = new Collider[24];
    /// <summary>
    /// Fallback rope point three units below the helicopter pivot, used until CacheRopeOffset finds
    /// a better one.
    /// </summary>
    private static Vector3 _ropeLocalOffset = new Vector3(0f, -3f, 0f);

    /// <summary>
    /// All layers except layer 2, Unity's built-in Ignore Raycast layer.
    /// </summary>
    internal const int ProbeLayerMask = ~(1 << 2);

    /// <summary>
    /// Adds the component at most once per host; its Awake then publishes it as Instance.
    /// </summary>
    internal static void Ensure(GameObject host)
    {
        if (host.GetComponent<DropVisuals>() == null)
            host.AddComponent<DropVisuals>();
    }

    private void Awake()
    {
        // The most recently awakened component becomes the singleton.
        Instance = this;
    }

    private void OnDestroy()
    {
        // Only the current singleton clears Instance, so destroying an older duplicate leaves a
        // newer one in place.
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// photonStart is the PhotonNetwork.Time at which the flyby's t is zero; the event goes out
    /// through HostNet and, when a component exists, also plays here.
    /// </summary>
    internal static void BroadcastHeliFlyby(Vector3 over, float headingY, float arriveSeconds, float exitSeconds, float travelDistance, float flyHeight, double photonStart)
    {
        HostNet.BroadcastHeli(over, headingY, arriveSeconds, exitSeconds, travelDistance, flyHeight, photonStart);
        if (Instance != null)
            Instance.PlayHeli(over, headingY, arriveSeconds, exitSeconds, travelDistance, flyHeight, photonStart);
    }

    /// <summary>
    /// Same pattern as the flyby: send through HostNet, then play locally if a component exists.
    /// </summary>
    internal static void BroadcastCrateDrop(Vector3 start, Vector3 end, float rotY, float duration, double photonStart, string prefabName)
    {
        HostNet.BroadcastCrate(start, end, rotY, duration, photonStart, prefabName);
        if (Instance != null)
            Instance.PlayCrate(start, end, rotY, duration, photonStart, prefabName);
    }

    /// <summary>
    /// Predicts the rope point when the helicopter hovers over `over` at cruise height facing
    /// headingY. Example: flyHeight 10 is raised to 20, so the cruise point is over + (0,20,0);
    /// with the default offset (0,-3,0), which yaw does not change, the result is over + (0,17,0).
    /// The 20 floor matches RunHeli's, so the prediction lies on the flown path.
    /// </summary>
    internal static Vector3 GetCrateDropStart(Vector3 over, float headingY, float flyHeight)
    {
        flyHeight = Mathf.Max(20f, flyHeight);
        Vector3 inbound = Quaternion.Euler(0f, headingY, 0f) * Vector3.forward;
        Quaternion face = Quaternion.LookRotation(inbound, Vector3.up);
        Vector3 cruise = over + Vector3.up * flyHeight;
        return cruise + face * GetRopeLocalOffset();
    }

    /// <summary>
    /// Uses the fallback as both the failure result and the mark, with a 48-unit horizontal radius.
    /// </summary>
    internal static Vector3 GetLiveDropStart(Vector3 fallback)
    {
        return GetLiveDropStart(fallback, fallback, 48f);
    }

    /// <summary>
    /// Returns the live clone's rope point only if it lies within maxXZ of mark on the XZ plane,
    /// comparing squared lengths. Example: dx 30, dz 40 gives 2500, above 48² = 2304, so the
    /// fallback is returned. Without a live clone the fallback is returned as well.
    /// </summary>
    internal static Vector3 GetLiveDropStart(Vector3 fallback, Vector3 mark, float maxXZ)
    {
        if (Instance == null || Instance._liveHeli == null)
            return fallback;

        // TransformPoint applies the clone's current position, rotation and scale to the cached
        // local offset.
        Vector3 ropePoint = Instance._liveHeli.transform.TransformPoint(GetRopeLocalOffset());
        float dx = ropePoint.x - mark.x;
        float dz = ropePoint.z - mark.z;
        if (dx * dx + dz * dz > maxXZ * maxXZ)
            return fallback;
        return ropePoint;
    }

    internal void PlayHeli(Vector3 over, float headingY, float arriveSeconds, float exitSeconds, float travelDistance, float flyHeight, double photonStart)
    {
        // Only one flyby runs at a time. Starting a new one stops the previous routine, which
        // then never reaches its own cleanup, so its clone and audio go here.
        if (_heliRoutine != null)
        {
            StopCoroutine(_heliRoutine);
            if (_liveHeli != null)
                Destroy(_liveHeli);
            _liveHeli = null;
            _heliAudio = null;
        }
        // The handle is kept so the next PlayHeli can stop this flight.
        _heliRoutine = StartCoroutine(RunHeli(over, headingY, arriveSeconds, exitSeconds, travelDistance, flyHeight, photonStart));
    }

    /// <summary>
    /// Crate drops are not tracked; several can fall at once, and each coroutine destroys its own
    /// objects.
    /// </summary>
    internal void PlayCrate(Vector3 start, Vector3 end, float rotY, float duration, double photonStart, string prefabName)
    {
        StartCoroutine(RunCrate(start, end, rotY, duration, photonStart, prefabName));
    }

    /// <summary>
    /// Flies an inbound leg from travelDistance behind `over` toward the cruise point above it,
    /// then an exit leg toward a point travelDistance beyond. Shared Photon time decides the leg
    /// and the end, while position is integrated per frame from speed and steering. The clone is
    /// destroyed when t reaches arriveSeconds + exitSeconds.
    /// </summary>
    private IEnumerator RunHeli(Vector3 over, float headingY, float arriveSeconds, float exitSeconds, float travelDistance, float flyHeight, double photonStart)
    {
        // Floors keep the flight sane for tiny inputs; for example arriveSeconds 0.5 becomes 2 and
        // travelDistance 30 becomes 80.
        arriveSeconds = Mathf.Max(2f, arriveSeconds);
        exitSeconds = Mathf.Max(4f, exitSeconds);
        travelDistance = Mathf.Max(80f, travelDistance);
        flyHeight = Mathf.Max(20f, flyHeight);

        // headingY is degrees about world Y; 0 gives +Z and 90 gives +X.
        Vector3 inbound = Quaternion.Euler(0f, headingY, 0f) * Vector3.forward;
        Vector3 cruise = over + Vector3.up * flyHeight;
        // The start point is raised in 22-unit steps until nothing blocks a 3-unit sphere there.
        Vector3 from = LiftClear(cruise - inbound * travelDistance);
        // exitPoint sits at over's height, but only its XZ matters because the steering target's Y
        // is zeroed below.
        Vector3 exitPoint = over + inbound * travelDistance;
        Quaternion face = Quaternion.LookRotation(inbound, Vector3.up);

        GameObject heli = null;
        float waited = 0f;
        // Tries once immediately, then every 0.5 s while waited is at most 8, 17 attempts in all.
        // Each attempt prefers a fresh clone of the scene helicopter and otherwise instances the
        // cached template.
        while (heli == null && waited <= 8f)
        {
            Transform source = FindHelicopterSource();
            if (source != null)
                heli = CreateHelicopterClone(source, from, face, false);
            if (heli != null)
            {
                // A successful live clone is also cached as a template for later scenes.
                TryCacheHelicopter();
                break;
            }
            heli = SpawnCachedHeli(from, face);
            if (heli != null)
                break;
            yield return new WaitForSeconds(0.5f);
            waited += 0.5f;
        }

        // On timeout the routine handle is cleared so a later PlayHeli does not try to stop a
        // finished coroutine.
        if (heli == null)
        {
            CarePackagesPlugin.Log?.LogWarning("[CarePackages] Helicopter flyby skipped — PeakSequence/Helicopter not found in this scene yet.");
            _heliRoutine = null;
            yield break;
        }

        heli.name = "CP_DropHeli";
        _liveHeli = heli;
        // Starts a fresh once-per-flight log of feeler hits.
        _feelLog.Clear();
        PlayHeliAudio(heli);
        CarePackagesPlugin.Verbose("[CarePackages] Helicopter flyby start=" + from + " over=" + cruise + " end=" + exitPoint);

        // Feeler distances start above every avoidance threshold (50 forward, 26 down), so no
        // avoidance happens before the first probe.
        float yaw = headingY;
        float pitch = 0f;
        float y = from.y;
        float yawVel = 0f;
        float pitchVel = 0f;
        float yVel = 0f;
        float nextFeel = 0f;
        float feelFwd = 80f;
        float feelUp = 80f;
        float feelLeft = 80f;
        float feelRight = 80f;
        float feelDown = 40f;
        // Both legs use the inbound pace; for example 200 units over 10 s gives 20 units per
        // second.
        float cruiseSpeed = travelDistance / arriveSeconds;

        while (true)
        {
            // Elapsed shared time, so a client that starts late enters the same leg as the others.
            float t = (float)(PhotonNetwork.Time - photonStart);
            float dt = Time.deltaTime;
            // A zero delta (paused) is replaced with 0.02 so the SmoothDamp calls always get a
            // positive step.
            if (dt <= 0f)
                dt = 0.02f;

            // Raycasts are throttled to once per 0.18 s of unscaled time; the last readings are
            // reused in between.
            if (Time.unscaledTime >= nextFeel)
            {
                nextFeel = Time.unscaledTime + 0.18f;
                ProbeFeelers(heli.transform, 55f, 32f, out feelFwd, out feelUp, out feelLeft, out feelRight, out feelDown);
            }

            // Aims at the point above `over` while t is within arriveSeconds, then at the exit
            // point.
            bool inboundLeg = t <= arriveSeconds;
            Vector3 target = inboundLeg ? cruise : exitPoint;
            Vector3 pos = heli.transform.position;
            Vector3 toTarget = target - pos;
            toTarget.y = 0f;
            // Within about 0.1 units of the target horizontally the current yaw is kept, because
            // LookRotation needs a non-zero direction.
            if (toTarget.sqrMagnitude < 0.01f)
                toTarget = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;

            float wantYaw = Quaternion.LookRotation(toTarget, Vector3.up).eulerAngles.y;
            // cruise.y already equals over.y + flyHeight, so the baseline altitude is cruise
            // height.
            float desiredY = Mathf.Max(cruise.y, over.y + flyHeight);
            float speedMul = 1f;

            // Ground closer than 26 below climbs by the shortfall plus 10; for example feelDown 16
            // asks for at least pos.y + 20.
            if (feelDown < 26f)
                desiredY = Mathf.Max(desiredY, pos.y + (26f - feelDown) + 10f);

            // A forward obstacle within 50 slows the flight linearly from 0.4 at contact to full
            // speed at 50; feelFwd 25 gives 0.7. If the raised ray sees more than 6 units further,
            // it climbs 22; otherwise it turns 32 degrees toward the roomier side and climbs 12.
            if (feelFwd < 50f)
            {
                speedMul = Mathf.Lerp(0.4f, 1f, feelFwd / 50f);
                if (feelUp > feelFwd + 6f)
                {
                    desiredY = Mathf.Max(desiredY, pos.y + 22f);
                }
                else
                {
                    // Ties between the side feelers turn right.
                    float turn = feelRight >= feelLeft ? 32f : -32f;
                    wantYaw += turn;
                    desiredY = Mathf.Max(desiredY, pos.y + 12f);
                }
            }

            // Avoidance never asks for more than 160 above cruise height.
            desiredY = Mathf.Min(desiredY, over.y + flyHeight + 160f);

            // Yaw, pitch and height are eased with caps of 55 degrees per second, 25 degrees per
            // second and 28 units per second.
            yaw = Mathf.SmoothDampAngle(yaw, wantYaw, ref yawVel, 0.75f, 55f, dt);
            float climb = desiredY - y;
            // Negative X tilt (nose up) while climbing; a climb of 20 gives -5.6 degrees, clamped
            // to the range -16 to 10.
            float wantPitch = Mathf.Clamp(-climb * 0.28f, -16f, 10f);
            pitch = Mathf.SmoothDamp(pitch, wantPitch, ref pitchVel, 0.65f, 25f, dt);
            y = Mathf.SmoothDamp(y, desiredY, ref yVel, 0.9f, 28f, dt);

            Vector3 flatFwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // Horizontal motion follows the smoothed yaw only; the height comes from the
            // separately smoothed y.
            pos += flatFwd * (cruiseSpeed * speedMul * dt);
            pos.y = y;
            heli.transform.SetPositionAndRotation(pos, Quaternion.Euler(pitch, yaw, 0f));

            TickHeliAudio(pos, over, t, arriveSeconds, exitSeconds, dt);

            // The clone gets one last update at or after the end time before the loop exits.
            if (t >= arriveSeconds + exitSeconds)
                break;
            yield return null;
        }

        // Cleanup for a flight that ran to the end; a flight stopped by PlayHeli is cleaned up
        // there instead.
        if (_liveHeli == heli)
            _liveHeli = null;
        _heliAudio = null;
        Destroy(heli);
        _heliRoutine = null;
    }

    /// <summary>
    /// Places the crate from the shared time fraction each frame, so every client sees the same
    /// progress, then destroys the chute and crate once the fall completes.
    /// </summary>
    private IEnumerator RunCrate(Vector3 start, Vector3 end, float rotY, float duration, double photonStart, string prefabName)
    {
        // The 0.35 s floor keeps the time fraction finite.
        duration = Mathf.Max(0.35f, duration);
        GameObject crate = CreateFallingLuggage(prefabName, start, Quaternion.Euler(0f, rotY, 0f));
        GameObject chute = AttachParachuteVisual(crate);

        while (true)
        {
            // Example: duration 4 and 1 s elapsed give u 0.25; SmoothStep turns that into 0.15625
            // of the way, easing in and out, while yaw turns by up to 16 degrees over the fall.
            float u = duration <= 0f ? 1f : Mathf.Clamp01((float)((PhotonNetwork.Time - photonStart) / duration));
            // The crate may already be destroyed elsewhere; timing continues so the chute is still
            // removed at the end.
            if (crate != null)
            {
                float settle = Mathf.SmoothStep(0f, 1f, u);
                crate.transform.position = Vector3.Lerp(start, end, settle);
                crate.transform.rotation = Quaternion.Euler(4f, rotY + settle * 16f, -3f);
            }
            // Exits on the frame the crate reaches end, so the visual vanishes on landing.
            if (u >= 1f)
                break;
            yield return null;
        }

        if (chute != null)
            Destroy(chute);
        if (crate != null)
            Destroy(crate);
    }

    /// <summary>
    /// The prefab is made inactive before copying so the copy's own Awake and OnEnable cannot run
    /// before its networking and gameplay parts are removed. The prefab's original active state is
    /// then restored. A missing prefab falls back to the primitive parcel.
    /// </summary>
    private static GameObject CreateFallingLuggage(string prefabName, Vector3 pos, Quaternion rot)
    {
        GameObject prefab = LoadLuggagePrefab(prefabName);
        if (prefab == null)
        {
            CarePackagesPlugin.Log?.LogWarning("[CarePackages] Could not load luggage prefab '" + prefabName + "' for the falling visual.");
            return CreateParcelVisual(pos, rot);
        }

        bool wasActive = prefab.activeSelf;
        prefab.SetActive(false);
        GameObject visual = Instantiate(prefab, pos, rot);
        prefab.SetActive(wasActive);
        visual.name = "CP_FallingLuggage";
        StripNetworkAndGameplay(visual);
        visual.SetActive(true);
        return visual;
    }

    /// <summary>
    /// An empty name means "LuggageEpic". Lookup order: Resources under 0_Items/, Resources by bare
    /// name, then the DefaultPool cache under the same two keys. Any exception in the pool lookup
    /// results in null.
    /// </summary>
    private static GameObject LoadLuggagePrefab(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName))
            prefabName = "LuggageEpic";

        string itemPath = "0_Items/" + prefabName;
        GameObject prefab = Resources.Load<GameObject>(itemPath);
        if (prefab != null)
            return prefab;

        prefab = Resources.Load<GameObject>(prefabName);
        if (prefab != null)
            return prefab;

        try
        {
            DefaultPool pool = PhotonNetwork.PrefabPool as DefaultPool;
            if (pool != null && pool.ResourceCache != null)
            {
                GameObject cached;
                if (pool.ResourceCache.TryGetValue(itemPath, out cached) && cached != null)
                    return cached;
                if (pool.ResourceCache.TryGetValue(prefabName, out cached) && cached != null)
                    return cached;
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Turns a copy into pure visuals, covering inactive children too: PhotonViews are removed at
    /// once so none exist when the copy is activated. Luggage is marked as already spawned and
    /// disabled. Every behaviour named Luggage or containing Photon is disabled, colliders are
    /// disabled, and rigidbodies become kinematic without gravity or collisions.
    /// </summary>
    private static void StripNetworkAndGameplay(GameObject visual)
    {
        if (visual == null)
            return;

        PhotonView[] views = visual.GetComponentsInChildren<PhotonView>(true);
        for (int i = 0; i < views.Length; i++)
        {
            if (views[i] != null)
                DestroyImmediate(views[i]);
        }

        Luggage luggage = visual.GetComponent<Luggage>();
        if (luggage != null)
        {
            // Any exception from these assignments is ignored; the component is still disabled
            // below.
            try
            {
                luggage.spawnOnStart = false;
                luggage._hasTriedToSpawn = true;
                luggage._hasSuccessfullySpawned = true;
            }
            catch
            {
            }
            luggage.enabled = false;
        }

        MonoBehaviour[] behaviours = visual.GetComponentsInChildren<MonoBehaviour>(true);
        for (int i = 0; i < behaviours.Length; i++)
        {
            MonoBehaviour behaviour = behaviours[i];
            if (behaviour == null)
                continue;
            string typeName = behaviour.GetType().Name;
            if (typeName == "Luggage" || typeName.IndexOf("Photon", StringComparison.Ordinal) >= 0)
                behaviour.enabled = false;
        }

        Collider[] colliders = visual.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            if (colliders[i] != null)
                colliders[i].enabled = false;
        }

        Rigidbody[] bodies = visual.GetComponentsInChildren<Rigidbody>(true);
        for (int i = 0; i < bodies.Length; i++)
        {
            Rigidbody body = bodies[i];
            if (body == null)
                continue;
            body.isKinematic = true;
            body.useGravity = false;
            body.detectCollisions = false;
        }
    }

    /// <summary>
    /// Builds a box with a lid and two crossing straps from scaled cubes under one root. If the box
    /// or lid is missing it uses a single plain cube without a collider.
    /// </summary>
    private static GameObject CreateParcelVisual(Vector3 pos, Quaternion rot)
    {
        GameObject root = new GameObject("CP_CareParcel");
        root.transform.SetPositionAndRotation(pos, rot);
        GameObject box = MakeBox("Box", root.transform, Vector3.zero, new Vector3(0.95f, 0.62f, 0.72f), ParcelMat());
        GameObject lid = MakeBox("Lid", root.transform, new Vector3(0f, 0.36f, 0f), new Vector3(0.98f, 0.08f, 0.75f), ParcelMat());
        MakeBox("StrapA", root.transform, new Vector3(0f, 0.02f, 0f), new Vector3(0.12f, 0.66f, 0.76f), StrapMat());
        MakeBox("StrapB", root.transform, new Vector3(0f, 0.02f, 0f), new Vector3(0.98f, 0.66f, 0.12f), StrapMat());

        if (box == null || lid == null)
        {
            Destroy(root);
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.name = "CP_CareParcel";
            cube.transform.SetPositionAndRotation(pos, rot);
            cube.transform.localScale = new Vector3(0.9f, 0.55f, 0.7f);
            Collider col = cube.GetComponent<Collider>();
            if (col != null)
                Destroy(col);
            return cube;
        }
        return root;
    }

    /// <summary>
    /// The cube's size comes entirely from localScale; its collider is removed, with Destroy taking
    /// effect at the end of the frame. A null material leaves the primitive's default.
    /// </summary>
    private static GameObject MakeBox(string name, Transform parent, Vector3 localPos, Vector3 scale, Material mat)
    {
        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.name = name;
        box.transform.SetParent(parent, false);
        box.transform.localPosition = localPos;
        box.transform.localRotation = Quaternion.identity;
        box.transform.localScale = scale;
        Collider col = box.GetComponent<Collider>();
        if (col != null)
            Destroy(col);
        MeshRenderer renderer = box.GetComponent<MeshRenderer>();
        if (renderer != null && mat != null)
            renderer.sharedMaterial = mat;
        return box;
    }

    /// <summary>
    /// Created on first use; if MakeColorMat returns null, the next call tries again.
    /// </summary>
    private static Material ParcelMat()
    {
        if (_parcelMat == null)
            _parcelMat = MakeColorMat(new Color(0.72f, 0.42f, 0.14f));
        return _parcelMat;
    }

    private static Material StrapMat()
    {
        if (_strapMat == null)
            _strapMat = MakeColorMat(new Color(0.18f, 0.16f, 0.12f));
        return _strapMat;
    }

    /// <summary>
    /// Tries shaders from URP Lit down to Sprites/Default and returns null if none exist. Both
    /// colour property names are set because shaders expose one or the other.
    /// </summary>
    private static Material MakeColorMat(Color color)
    {
        Shader shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null)
            shader = Shader.Find("Standard");
        if (shader == null)
            shader = Shader.Find("Unlit/Color");
        if (shader == null)
            shader = Shader.Find("Sprites/Default");
        if (shader == null)
            return null;

        Material mat = new Material(shader);
        if (mat.HasProperty("_BaseColor"))
            mat.SetColor("_BaseColor", color);
        if (mat.HasProperty("_Color"))
            mat.SetColor("_Color", color);
        return mat;
    }

    /// <summary>
    /// Builds a new object holding only copies of the source's meshes, optionally its colliders as
    /// triggers, and its audio, so none of the source's scripts come along. Returns null when no
    /// mesh was copied. A kinematic, gravity-free rigidbody is added.
    /// </summary>
    private static GameObject CreateHelicopterClone(Transform source, Vector3 pos, Quaternion rot, bool keepColliders)
    {
        GameObject clone = new GameObject("CP_Heli");
        clone.transform.SetPositionAndRotation(pos, rot);
        if (!CopyRenderers(source.gameObject, source, clone.transform))
        {
            Destroy(clone);
            return null;
        }

        if (keepColliders)
            CopyColliders(source.gameObject, source, clone.transform);
        CopyAudioSources(source.gameObject, source, clone.transform);
        // Nearby helicopter sounds are borrowed only when the source itself had no audio with a
        // clip.
        if (clone.GetComponentsInChildren<AudioSource>(true).Length == 0)
            CopyNearbyHeliAudio(source, clone.transform);

        Rigidbody body = clone.GetComponent<Rigidbody>();
        if (body == null)
            body = clone.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        return clone;
    }

    /// <summary>
    /// Caches at most one template. It is parented under the singleton when one exists, otherwise
    /// kept across scene loads, and the rope offset is cached from the same source.
    /// </summary>
    internal static void TryCacheHelicopter()
    {
        if (_heliTemplate != null)
            return;
        Transform source = FindHelicopterSource();
        if (source == null)
            return;
        GameObject template = CreateHelicopterClone(source, Vector3.zero, Quaternion.identity, false);
        if (template == null)
            return;

        template.name = "CP_HeliTemplate";
        template.SetActive(false);
        if (Instance != null)
            template.transform.SetParent(Instance.transform, false);
        else
            DontDestroyOnLoad(template);
        _heliTemplate = template;
        CacheRopeOffset(source);
        CarePackagesPlugin.Verbose("[CarePackages] Cached helicopter template from " + GetPath(source));
    }

    /// <summary>
    /// Computes the offset lazily on first use.
    /// </summary>
    internal static Vector3 GetRopeLocalOffset()
    {
        if (!_ropeOffsetReady)
            CacheRopeOffset(FindHelicopterSource());
        return _ropeLocalOffset;
    }

    /// <summary>
    /// Three tiers: the rope spawn point in helicopter local space, else the bottom centre of the
    /// combined renderer bounds, else (0,-3,0). Example: an unrotated unit-scale helicopter at
    /// (0,100,0) with the spawn point at (0,96,2) gives (0,-4,2). Ready stays false when no
    /// helicopter exists, so later calls retry.
    /// </summary>
    private static void CacheRopeOffset(Transform heli)
    {
        Transform ropeSpawn = FindRopeSpawnPoint();
        if (heli != null && ropeSpawn != null)
        {
            _ropeLocalOffset = heli.InverseTransformPoint(ropeSpawn.position);
            _ropeOffsetReady = true;
            CarePackagesPlugin.Verbose("[CarePackages] Crate drop uses PeakSequence rope spawn (no rope spawned). localOffset=" + _ropeLocalOffset);
            return;
        }

        if (heli != null)
        {
            Renderer[] renderers = heli.GetComponentsInChildren<Renderer>(true);
            if (renderers != null && renderers.Length != 0 && renderers[0] != null)
            {
                Bounds bounds = renderers[0].bounds;
                for (int i = 1; i < renderers.Length; i++)
                {
                    if (renderers[i] != null)
                        bounds.Encapsulate(renderers[i].bounds);
                }
                // The combined bounds are world-space boxes; the chosen point is their centre in X
                // and Z at the lowest Y.
                _ropeLocalOffset = heli.InverseTransformPoint(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
                _ropeOffsetReady = true;
                CarePackagesPlugin.Verbose("[CarePackages] No ropeSpawnPoint; using heli underside " + _ropeLocalOffset);
                return;
            }
        }

        _ropeLocalOffset = new Vector3(0f, -3f, 0f);
        _ropeOffsetReady = heli != null;
    }

    /// <summary>
    /// Prefers the sequence's ropeSpawnPoint field, then the first child whose name contains
    /// "ropespawn". Exceptions or no match give null.
    /// </summary>
    private static Transform FindRopeSpawnPoint()
    {
        try
        {
            if (Singleton<PeakHandler>.Instance != null && Singleton<PeakHandler>.Instance.peakSequence != null)
            {
                PeakSequence sequence = Singleton<PeakHandler>.Instance.peakSequence.GetComponent<PeakSequence>();
                if (sequence != null && sequence.ropeSpawnPoint != null)
                    return sequence.ropeSpawnPoint;
            }
        }
        catch
        {
        }

        try
        {
            if (Singleton<PeakHandler>.Instance != null && Singleton<PeakHandler>.Instance.peakSequence != null)
            {
                Transform named = FindNamedChild(Singleton<PeakHandler>.Instance.peakSequence.transform, "ropespawn");
                if (named != null)
                    return named;
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// The template is stored inactive, so each instance is activated explicitly.
    /// </summary>
    private static GameObject SpawnCachedHeli(Vector3 pos, Quaternion rot)
    {
        TryCacheHelicopter();
        if (_heliTemplate == null)
            return null;
        GameObject heli = Instantiate(_heliTemplate, pos, rot);
        heli.SetActive(true);
        heli.name = "CP_DropHeli";
        return heli;
    }

    /// <summary>
    /// Picks the highest-scoring helicopter. Candidates are named children of the peak sequence,
    /// then every scene transform, inactive included, whose name contains Heli. Ties keep the first
    /// one scored.
    /// </summary>
    internal static Transform FindHelicopterSource()
    {
        Transform best = null;
        int bestScore = int.MinValue;

        try
        {
            if (Singleton<PeakHandler>.Instance != null && Singleton<PeakHandler>.Instance.peakSequence != null)
            {
                Transform sequenceRoot = Singleton<PeakHandler>.Instance.peakSequence.transform;
                Consider(FindNamedChild(sequenceRoot, "helicopter"), ref best, ref bestScore);
                if (best == null)
                    Consider(FindNamedChild(sequenceRoot, "heli"), ref best, ref bestScore);
            }
        }
        catch
        {
        }

        Transform[] all = FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            Transform candidate = all[i];
            if (candidate == null)
                continue;
            string name = candidate.name;
            // Skips CP_ objects and their parts, which keep the original part names, so the scan
            // never picks our own clones or the cached template.
            bool ours = false;
            for (Transform current = candidate; current != null && !ours; current = current.parent)
                ours = current.name.StartsWith("CP_", StringComparison.Ordinal);
            if (ours)
                continue;
            if (name.IndexOf("Helicopter", StringComparison.OrdinalIgnoreCase) < 0 && name.IndexOf("Heli", StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            Consider(candidate, ref best, ref bestScore);
        }
        return best;
    }

    /// <summary>
    /// Score is 10 per mesh or skinned renderer in the subtree, +5 in a valid scene, +100 if the
    /// path contains PeakSequence, +50 for the exact name Helicopter. Example: 3 renderers, in the
    /// scene, under PeakSequence, named Helicopter gives 185. CP_ objects, IsKilnCutsceneHeli
    /// matches and renderer-less objects are skipped.
    /// </summary>
    private static void Consider(Transform t, ref Transform best, ref int bestScore)
    {
        if (t == null || t.name.StartsWith("CP_", StringComparison.Ordinal))
            return;
        if (IsKilnCutsceneHeli(t))
            return;
        int rendererCount = CountRenderers(t.gameObject);
        if (rendererCount <= 0)
            return;

        int score = rendererCount * 10;
        if (t.gameObject.scene.IsValid())
            score += 5;
        string path = GetPath(t);
        if (path.IndexOf("PeakSequence", StringComparison.OrdinalIgnoreCase) >= 0)
            score += 100;
        if (string.Equals(t.name, "Helicopter", StringComparison.OrdinalIgnoreCase))
            score += 50;

        if (score > bestScore)
        {
            bestScore = score;
            best = t;
        }
    }

    /// <summary>
    /// Matches by the object's own name or anywhere in its ancestor path.
    /// </summary>
    private static bool IsKilnCutsceneHeli(Transform t)
    {
        if (string.Equals(t.name, "Helicopter_End", StringComparison.OrdinalIgnoreCase))
            return true;
        string path = GetPath(t);
        return path.IndexOf("Helicopter_End", StringComparison.OrdinalIgnoreCase) >= 0
            || path.IndexOf("CutsceneEndingSpot", StringComparison.OrdinalIgnoreCase) >= 0
            || path.IndexOf("Cutscene Ending", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Copies a scout's parachute under the same inactive-copy rule as luggage, strips it and
    /// removes its Parachute component. It is parented 0.85 above the crate pivot with its Animator
    /// restarted in the Open state. Without a source the crate falls without a chute.
    /// </summary>
    private static GameObject AttachParachuteVisual(GameObject crate)
    {
        if (crate == null)
            return null;

        Transform source = FindParachuteSource();
        if (source == null)
        {
            if (!_loggedMissingParachute)
            {
                _loggedMissingParachute = true;
                CarePackagesPlugin.Verbose("[CarePackages] No auto-parachute mesh on a scout yet; crate falls without a chute visual.");
            }
            return null;
        }

        bool wasActive = source.gameObject.activeSelf;
        source.gameObject.SetActive(false);
        GameObject chute = Instantiate(source.gameObject);
        source.gameObject.SetActive(wasActive);
        chute.name = "CP_Parachute";
        StripNetworkAndGameplay(chute);
        Parachute parachute = chute.GetComponent<Parachute>();
        if (parachute != null)
            DestroyImmediate(parachute);

        chute.transform.SetParent(crate.transform, false);
        chute.transform.localPosition = new Vector3(0f, 0.85f, 0f);
        chute.transform.localRotation = Quaternion.identity;
        chute.transform.localScale = Vector3.one;
        chute.SetActive(true);

        Animator animator = chute.GetComponent<Animator>();
        if (animator != null)
            animator.Play("Open", 0, 0f);
        return chute;
    }

    /// <summary>
    /// Returns the first character with a parachute reference; the search order is unspecified.
    /// </summary>
    private static Transform FindParachuteSource()
    {
        Character[] characters = FindObjectsByType<Character>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < characters.Length; i++)
        {
            Character character = characters[i];
            if (character == null || character.refs == null || character.refs.parachute == null)
                continue;
            return character.refs.parachute.transform;
        }
        return null;
    }

    /// <summary>
    /// Starts every clone source with a clip looping at volume zero; TickHeliAudio raises the
    /// volume afterwards. The stored array also holds sources without clips, which are never
    /// started.
    /// </summary>
    private static void PlayHeliAudio(GameObject heli)
    {
        if (heli == null || Instance == null)
            return;

        AudioSource[] sources = heli.GetComponentsInChildren<AudioSource>(true);
        int armed = 0;
        for (int i = 0; i < sources.Length; i++)
        {
            AudioSource source = sources[i];
            if (source == null || source.clip == null)
                continue;
            ConfigureFlybySource(source, source.clip, source.pitch, 0f);
            source.volume = 0f;
            source.Play();
            armed++;
            CarePackagesPlugin.Verbose("[CarePackages] Armed heli clip '" + source.clip.name + "' len=" + source.clip.length.ToString("0.00") + "s");
        }

        Instance._heliAudio = sources;
        Instance._heliAudioVol = 0f;
        if (armed == 0)
            CarePackagesPlugin.Log?.LogWarning("[CarePackages] Helicopter clone has no audio clips to play.");
    }

    /// <summary>
    /// Target volume is 0 beyond 220 units from `over` horizontally and rises linearly to 1 at 40;
    /// 130 gives 0.5. Near the end a linear fade caps it: arrive 10 and exit 12 start fading at 18,
    /// with the cap 0.5 at t 20. The ramp limit means going from 0 to 1 takes 2.4 s.
    /// </summary>
    private void TickHeliAudio(Vector3 pos, Vector3 over, float t, float arriveSeconds, float exitSeconds, float dt)
    {
        if (_heliAudio == null)
            return;

        float dx = pos.x - over.x;
        float dz = pos.z - over.z;
        float distance = Mathf.Sqrt(dx * dx + dz * dz);
        float target = distance >= 220f ? 0f : Mathf.InverseLerp(220f, 40f, distance);
        float fadeStart = arriveSeconds + Mathf.Max(0.5f, exitSeconds - 4f);
        if (t >= fadeStart)
            target = Mathf.Min(target, 1f - Mathf.InverseLerp(fadeStart, arriveSeconds + exitSeconds, t));
        target *= FlybyVolume();

        _heliAudioVol = Mathf.MoveTowards(_heliAudioVol, target, dt / 2.4f);
        EnsureMasterAudio();

        for (int i = 0; i < _heliAudio.Length; i++)
        {
            AudioSource source = _heliAudio[i];
            if (source == null)
                continue;
            // Sources without a mixer group are routed to the master group once it is known.
            if (_masterMixer != null && source.outputAudioMixerGroup == null)
                source.outputAudioMixerGroup = _masterMixer;
            source.volume = _heliAudioVol;
        }
    }

    /// <summary>
    /// Casts five rays from 1.5 above the helicopter: flat forward, forward tilted about 27 degrees
    /// up, about 31 degrees left and right, and straight down. Each reading is the nearest obstacle
    /// distance, or the ray length when clear.
    /// </summary>
    private void ProbeFeelers(Transform heli, float look, float downLook, out float forward, out float up, out float left, out float right, out float down)
    {
        Vector3 origin = heli.position + Vector3.up * 1.5f;
        Vector3 fwd = heli.forward;
        fwd.y = 0f;
        if (fwd.sqrMagnitude < 0.01f)
            fwd = heli.forward;
        fwd.Normalize();
        Vector3 side = Vector3.Cross(Vector3.up, fwd);
        if (side.sqrMagnitude < 0.01f)
            side = heli.right;
        side.Normalize();

        forward = ProbeRay(origin, fwd, look);
        up = ProbeRay(origin, (fwd + Vector3.up * 0.5f).normalized, look);
        left = ProbeRay(origin, (fwd - side * 0.6f).normalized, look);
        right = ProbeRay(origin, (fwd + side * 0.6f).normalized, look);
        down = ProbeRay(origin, Vector3.down, downLook);
    }

    /// <summary>
    /// Returns the nearest hit that counts as an obstacle, or dist when there is none. Characters,
    /// CP_ objects and fog or boundary names are passed over, so the flyby ignores them.
    /// </summary>
    private float ProbeRay(Vector3 origin, Vector3 dir, float dist)
    {
        int hitCount = Physics.RaycastNonAlloc(origin, dir, ProbeHits, dist, ProbeLayerMask, QueryTriggerInteraction.Ignore);
        float nearest = dist;
        Collider nearestCollider = null;
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = ProbeHits[i];
            if (!IsHeliObstacle(hit.collider))
                continue;
            if (hit.distance < nearest)
            {
                nearest = hit.distance;
                nearestCollider = hit.collider;
            }
        }

        if (nearestCollider != null && CarePackagesPlugin.LoggingOn)
        {
            string path = GetHitPath(nearestCollider);
            if (_feelLog.Add(path))
                CarePackagesPlugin.Verbose("[CarePackages] Heli feeler hit " + path + " at " + nearest.ToString("0.0") + "m");
        }
        return nearest;
    }

    /// <summary>
    /// False for null, anything under a Character, and anything whose own or ancestor name starts
    /// with CP_ or matches the ignore list; every other collider counts.
    /// </summary>
    internal static bool IsHeliObstacle(Collider col)
    {
        if (col == null)
            return false;

        try
        {
            if (col.GetComponentInParent<Character>() != null)
                return false;
        }
        catch
        {
        }

        for (Transform current = col.transform; current != null; current = current.parent)
        {
            string name = current.name ?? string.Empty;
            if (name.StartsWith("CP_", StringComparison.Ordinal))
                return false;
            if (IsIgnoredHeliName(name))
                return false;
        }
        return true;
    }

    private static bool IsIgnoredHeliName(string name)
    {
        return name.IndexOf("Fogwall", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("FogOrigin", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("FogSphere", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("EdgeWall", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("RigCollider", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    internal static string GetHitPath(Collider col)
    {
        if (col == null)
            return "(null)";
        return GetPath(col.transform);
    }

    /// <summary>
    /// Checks up to 12 heights 22 units apart. If all are blocked it returns the point 264 above
    /// the input without a further check.
    /// </summary>
    private static Vector3 LiftClear(Vector3 pos)
    {
        for (int attempt = 0; attempt < 12; attempt++)
        {
            int count = Physics.OverlapSphereNonAlloc(pos, 3f, OverlapHits, ProbeLayerMask, QueryTriggerInteraction.Ignore);
            bool blocked = false;
            for (int i = 0; i < count; i++)
            {
                if (IsHeliObstacle(OverlapHits[i]))
                {
                    blocked = true;
                    break;
                }
            }
            if (!blocked)
                return pos;
            pos += Vector3.up * 22f;
        }
        return pos;
    }

    /// <summary>
    /// Prefers a group named Master in the mixer of the master volume setting, falling back to that
    /// setting's own group. Exceptions leave the fields unchanged, so a later call tries again.
    /// </summary>
    private static void EnsureMasterAudio()
    {
        if (_masterMixer != null && _masterVolume != null)
            return;

        try
        {
            if (GameHandler.Instance == null || GameHandler.Instance.SettingsHandler == null)
                return;
            _masterVolume = GameHandler.Instance.SettingsHandler.GetSetting<MasterVolumeSetting>();
            if (_masterVolume == null || _masterVolume.mixerGroup == null)
                return;

            AudioMixer mixer = _masterVolume.mixerGroup.audioMixer;
            if (mixer != null)
            {
                AudioMixerGroup[] groups = mixer.FindMatchingGroups("Master");
                if (groups != null && groups.Length != 0 && groups[0] != null)
                    _masterMixer = groups[0];
            }
            if (_masterMixer == null)
                _masterMixer = _masterVolume.mixerGroup;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Config volume clamped to 0–1, defaulting to 1. Without a master mixer group it is multiplied
    /// by the master setting; config 0.8 and master 0.5 give 0.4. With a mixer group it is returned
    /// unscaled.
    /// </summary>
    private static float FlybyVolume()
    {
        float volume = 1f;
        if (CarePackagesPlugin.Instance != null && CarePackagesPlugin.Instance.VolumeConfig != null)
            volume = Mathf.Clamp01(CarePackagesPlugin.Instance.VolumeConfig.Value);

        EnsureMasterAudio();
        if (_masterMixer != null)
            return volume;
        if (_masterVolume != null)
            return volume * Mathf.Clamp01(_masterVolume.Value);
        return volume;
    }

    /// <summary>
    /// Loops with low spatial blend, no Doppler and linear rolloff from 420 to 2500, so distance
    /// barely changes loudness. The audible fade comes from TickHeliAudio. Sources keep playing
    /// while the listener is paused.
    /// </summary>
    private static void ConfigureFlybySource(AudioSource copy, AudioClip clip, float pitch, float volume)
    {
        copy.clip = clip;
        copy.loop = true;
        copy.playOnAwake = false;
        copy.spatialBlend = 0.28f;
        copy.dopplerLevel = 0f;
        copy.pitch = pitch;
        copy.minDistance = 420f;
        copy.maxDistance = 2500f;
        copy.rolloffMode = AudioRolloffMode.Linear;
        copy.volume = volume;
        copy.ignoreListenerPause = true;
        EnsureMasterAudio();
        if (_masterMixer != null)
            copy.outputAudioMixerGroup = _masterMixer;
    }

    /// <summary>
    /// Each source with a clip becomes a new "&lt;name&gt;_Audio" child placed at the same relative
    /// pose; only clip and pitch are carried over.
    /// </summary>
    private static void CopyAudioSources(GameObject source, Transform sourceRoot, Transform destRoot)
    {
        AudioSource[] sources = source.GetComponentsInChildren<AudioSource>(true);
        for (int i = 0; i < sources.Length; i++)
        {
            AudioSource original = sources[i];
            if (original == null || original.clip == null)
                continue;
            GameObject holder = new GameObject(original.name + "_Audio");
            holder.transform.SetParent(destRoot, false);
            SetLocalFromWorld(sourceRoot, original.transform, holder.transform);
            ConfigureFlybySource(holder.AddComponent<AudioSource>(), original.clip, original.pitch, FlybyVolume());
        }
    }

    /// <summary>
    /// Searches under the peak sequence root, else the helicopter's parent, else the helicopter
    /// itself. Matching sources are copied to the clone's origin.
    /// </summary>
    private static void CopyNearbyHeliAudio(Transform heli, Transform destRoot)
    {
        Transform searchRoot = heli;
        try
        {
            if (Singleton<PeakHandler>.Instance != null && Singleton<PeakHandler>.Instance.peakSequence != null)
                searchRoot = Singleton<PeakHandler>.Instance.peakSequence.transform;
            else if (heli.parent != null)
                searchRoot = heli.parent;
        }
        catch
        {
        }

        AudioSource[] sources = searchRoot.GetComponentsInChildren<AudioSource>(true);
        for (int i = 0; i < sources.Length; i++)
        {
            AudioSource original = sources[i];
            if (original == null || original.clip == null || !IsHeliAudio(original))
                continue;
            GameObject holder = new GameObject(original.name + "_Audio");
            holder.transform.SetParent(destRoot, false);
            holder.transform.localPosition = Vector3.zero;
            AudioSource copy = holder.AddComponent<AudioSource>();
            ConfigureFlybySource(copy, original.clip, original.pitch, FlybyVolume());
        }
    }

    /// <summary>
    /// Matches on the source's own name or any ancestor's, so anything under an "SFX" parent
    /// qualifies.
    /// </summary>
    private static bool IsHeliAudio(AudioSource src)
    {
        for (Transform current = src.transform; current != null; current = current.parent)
        {
            string name = current.name ?? string.Empty;
            if (name.IndexOf("heli", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("chopper", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("rotor", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("SFX", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Builds a slash-joined path from the scene root, such as "PeakSequence/Helicopter/Body".
    /// </summary>
    private static string GetPath(Transform t)
    {
        string path = t.name;
        for (Transform current = t.parent; current != null; current = current.parent)
            path = current.name + "/" + path;
        return path;
    }

    private static int CountRenderers(GameObject go)
    {
        int count = 0;
        MeshRenderer[] meshRenderers = go.GetComponentsInChildren<MeshRenderer>(true);
        if (meshRenderers != null)
            count += meshRenderers.Length;
        SkinnedMeshRenderer[] skinnedRenderers = go.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        if (skinnedRenderers != null)
            count += skinnedRenderers.Length;
        return count;
    }

    /// <summary>
    /// Depth-first search that checks the root before its children and returns the first match. A
    /// match rejected by IsKilnCutsceneHeli does not end the search.
    /// </summary>
    private static Transform FindNamedChild(Transform root, string needle)
    {
        if (root == null || string.IsNullOrEmpty(needle))
            return null;
        if (root.name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0 && !IsKilnCutsceneHeli(root))
            return root;

        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindNamedChild(root.GetChild(i), needle);
            if (found != null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Copies each mesh flat under destRoot with its relative pose and shared materials. Skinned
    /// meshes are drawn by a plain MeshRenderer, so bones do not deform them. Returns true when at
    /// least one part was made.
    /// </summary>
    private static bool CopyRenderers(GameObject source, Transform sourceRoot, Transform destRoot)
    {
        if (source == null || sourceRoot == null || destRoot == null)
            return false;

        bool copiedAny = false;

        MeshRenderer[] meshRenderers = source.GetComponentsInChildren<MeshRenderer>(true);
        for (int i = 0; i < meshRenderers.Length; i++)
        {
            MeshRenderer original = meshRenderers[i];
            if (original == null)
                continue;
            MeshFilter filter = original.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null)
                continue;

            GameObject part = new GameObject(original.name);
            part.transform.SetParent(destRoot, false);
            SetLocalFromWorld(sourceRoot, original.transform, part.transform);
            part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = original.sharedMaterials;
            copiedAny = true;
        }

        SkinnedMeshRenderer[] skinnedRenderers = source.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < skinnedRenderers.Length; i++)
        {
            SkinnedMeshRenderer original = skinnedRenderers[i];
            if (original == null || original.sharedMesh == null)
                continue;

            GameObject part = new GameObject(original.name);
            part.transform.SetParent(destRoot, false);
            SetLocalFromWorld(sourceRoot, original.transform, part.transform);
            part.AddComponent<MeshFilter>().sharedMesh = original.sharedMesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = original.sharedMaterials;
            copiedAny = true;
        }

        return copiedAny;
    }

    /// <summary>
    /// Box, sphere, capsule and mesh colliders are copied as triggers, meshes as convex. Any other
    /// type leaves an empty holder object.
    /// </summary>
    private static void CopyColliders(GameObject source, Transform sourceRoot, Transform destRoot)
    {
        Collider[] colliders = source.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider original = colliders[i];
            if (original == null)
                continue;

            GameObject holder = new GameObject(original.name + "_Col");
            holder.transform.SetParent(destRoot, false);
            SetLocalFromWorld(sourceRoot, original.transform, holder.transform);

            BoxCollider box = original as BoxCollider;
            if (box != null)
            {
                BoxCollider copy = holder.AddComponent<BoxCollider>();
                copy.center = box.center;
                copy.size = box.size;
                copy.isTrigger = true;
                continue;
            }

            SphereCollider sphere = original as SphereCollider;
            if (sphere != null)
            {
                SphereCollider copy = holder.AddComponent<SphereCollider>();
                copy.center = sphere.center;
                copy.radius = sphere.radius;
                copy.isTrigger = true;
                continue;
            }

            CapsuleCollider capsule = original as CapsuleCollider;
            if (capsule != null)
            {
                CapsuleCollider copy = holder.AddComponent<CapsuleCollider>();
                copy.center = capsule.center;
                copy.radius = capsule.radius;
                copy.height = capsule.height;
                copy.direction = capsule.direction;
                copy.isTrigger = true;
                continue;
            }

            MeshCollider meshCol = original as MeshCollider;
            if (meshCol != null && meshCol.sharedMesh != null)
            {
                MeshCollider copy = holder.AddComponent<MeshCollider>();
                copy.sharedMesh = meshCol.sharedMesh;
                copy.convex = true;
                copy.isTrigger = true;
            }
        }
    }

    /// <summary>
    /// Expresses a world pose relative to root so the copy can sit under a new parent. Scale is the
    /// per-axis ratio of lossy scales; a root scaled 2 with a part at 4 gives 2.
    /// </summary>
    private static void SetLocalFromWorld(Transform root, Transform world, Transform dest)
    {
        dest.localPosition = root.InverseTransformPoint(world.position);
        dest.localRotation = Quaternion.Inverse(root.rotation) * world.rotation;
        Vector3 rootScale = root.lossyScale;
        Vector3 worldScale = world.lossyScale;
        dest.localScale = new Vector3(SafeDiv(worldScale.x, rootScale.x), SafeDiv(worldScale.y, rootScale.y), SafeDiv(worldScale.z, rootScale.z));
    }

    /// <summary>
    /// Divisors under 0.0001 yield 1 rather than a huge scale.
    /// </summary>
    private static float SafeDiv(float a, float b)
    {
        if (Mathf.Abs(b) < 0.0001f)
            return 1f;
        return a / b;
    }
}
