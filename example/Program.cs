// The start: plays the host's part as BepInEx and the game do it. It loads the plugin as the
// chainloader does, loads a level built in code, joins a Photon room (the stand-in server), lights
// a flare, runs the frames and prints what the world holds after.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

namespace Care_Packages.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            bool client = args.Contains("--client");
            // Must be set before Host.LoadPlugin, because the BaseUnityPlugin constructor reads
            // Paths.ConfigPath to open the <guid>.cfg file. The log source also writes
            // LogOutput.log into this folder's parent.
            Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            Console.WriteLine("Config: " + Path.Combine(Paths.ConfigPath, CarePackagesPlugin.PluginGuid + ".cfg"));

            // The plugin is loaded before the level, on a manager kept by DontDestroyOnLoad.
            // LoadScene's unloading therefore leaves it alive, and it is already awake when
            // sceneLoaded is raised after BuildScene.
            Host.LoadPlugin();
            Console.WriteLine("CarePackagesPlugin.AllowsTrappedCarePackages() = " + CarePackagesPlugin.AllowsTrappedCarePackages());
            Engine.LoadScene("Level", Host.BuildScene);
            // With --client this process joins as actor 2 under master actor 1, so
            // PhotonNetwork.IsMasterClient is false and InstantiateRoomObject refuses with an
            // error and returns null. Otherwise it is actor 1 and master, and actor 2 enters after
            // OnCreatedRoom and OnJoinedRoom.
            if (client)
            {
                PhotonServer.JoinRoom();
                Console.WriteLine("Joined a room that another player hosts.");
            }
            else
            {
                PhotonServer.CreateRoom();
                PhotonServer.PlayerEnters();
                Console.WriteLine("Created a room as master; another player entered.");
            }

            // The flare sits at the origin, which is why the crate listing below measures distance
            // and bearing from plain p.x and p.z.
            Action_Flare flare = Host.PutFlare(Vector3.zero);
            // Runs 50 frames before lighting. The later Run(1f, 45f) runs 2200 more frames.
            Run(0f, 1f);
            Console.WriteLine("[t=1.00] Lighting the flare through Action_Flare.RunAction.");
            // This stub call sets the flare's Lit data to true and then calls EnableFlareVisuals.
            flare.RunAction();
            Run(1f, 45f);

            Console.WriteLine("Crates in the scene:");
            foreach (Luggage luggage in UnityEngine.Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None))
            {
                Vector3 p = luggage.transform.position;
                // Strips both pieces wherever they appear. CarePackage_LuggageBig(Clone) gives
                // LuggageBig, and the level's plain Luggage stays Luggage.
                string prefab = luggage.name.Replace("CarePackage_", "").Replace("(Clone)", "");
                // Distance is horizontal only, since height is ignored. Bearing is Atan2(x, z) in
                // degrees, measured from +z toward +x and shifted into 0..360. For the level
                // luggage at (30, 0.3, 0): 30.00 m, Atan2(30, 0) = 90°, so bearing 90.
                Console.WriteLine(F("  {0} prefab={1} at {2} {3:F2} m from the flare, bearing {4:F0}°, pool={5}, marker={6}",
                    luggage.name, prefab, p, Math.Sqrt(p.x * p.x + p.z * p.z), (Math.Atan2(p.x, p.z) * 180 / Math.PI + 360) % 360,
                    luggage.GetSpawnPool(), luggage.GetComponent<CarePackageLuggage>() != null));
            }
            Console.WriteLine("Sent to the other players:");
            // Each recorded content is cast to object[]. Every element is printed with up to three
            // decimals in the invariant culture, so 12.3456 prints as 12.346.
            foreach (SentEvent sent in PhotonServer.Sent)
                Console.WriteLine($"  code {sent.Code} to {sent.Receivers}: [{string.Join(", ", ((object[])sent.Content).Select(v => F("{0:0.###}", v)))}]");

            // Quitting destroys every object, the plugin with its patches among them.
            Engine.Reset();
            Console.WriteLine("Done.");
        }

        /// <summary>Runs the frames from one time to another and reports the drop's objects as they come and go.</summary>
        private static void Run(float from, float to)
        {
            // A fresh set on every call, so objects still alive from the previous Run are reported
            // with + again at its first frame.
            var seen = new HashSet<Transform>();
            // The half-frame margin absorbs float drift from adding 0.02 repeatedly. Run(0, 1)
            // gives exactly 50 frames (t = 0 … 0.98), and Run(1, 45) gives 2200.
            for (float t = from; t < to - Engine.FrameSeconds / 2; t += Engine.FrameSeconds)
            {
                Engine.Frame();
                // The time at the end of the frame just run, matching the clock that Engine.Frame
                // has just advanced.
                float now = t + Engine.FrameSeconds;
                // Only root objects whose names start with CP_ or CarePackage_ count, so child
                // parts and the level's own objects are never reported.
                var live = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                    .Where(x => x.parent == null && (x.name.StartsWith("CP_") || x.name.StartsWith("CarePackage_"))).ToList();
                // HashSet.Add is true only the first time, so each object is printed with + once
                // per Run.
                foreach (Transform x in live.Where(x => seen.Add(x)))
                    Console.WriteLine(F("[t={0:F2}] + {1} at {2}", now, x.name, x.position));
                // Under UnityEngine.Object equality a destroyed object compares equal to null
                // while the set still holds it. ToList copies the matches first because the loop
                // removes them from seen.
                foreach (Transform x in seen.Where(x => x == null).ToList())
                {
                    Console.WriteLine(F("[t={0:F2}] - {1}", now, x.name));
                    seen.Remove(x);
                }
                // Rounded because now carries float drift. For example, now = 2.00 gives frame
                // 100, so the helicopter line prints every 100 frames, that is every 2 s.
                int frame = (int)Math.Round(now / Engine.FrameSeconds);
                foreach (Transform x in live.Where(x => x.name == "CP_DropHeli" && frame % 100 == 0))
                {
                    // GetComponentsInChildren also searches the object itself. With no AudioSource
                    // the volume prints as 0.
                    AudioSource audio = x.GetComponentsInChildren<AudioSource>().FirstOrDefault();
                    Console.WriteLine(F("[t={0:F2}]   CP_DropHeli at {1}, volume {2:F2}", now, x.position, audio?.volume ?? 0f));
                }
            }
        }

        /// <summary>
        /// Formats in the invariant culture, so decimals use a dot whatever the machine's locale.
        /// </summary>
        private static string F(string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);
    }

    /// <summary>What BepInEx and the game do around the plugin.</summary>
    public static class Host
    {
        /// <summary>
        /// Registered under 0_Items/&lt;name&gt;, the same prefix that
        /// PhotonNetwork.InstantiateItemRoom adds to an item name.
        /// </summary>
        public static readonly string[] ItemPrefabs = { "LuggageSmall", "LuggageBig", "LuggageEpic", "LuggageAncient" };

        /// <summary>As BepInEx's chainloader: a manager object kept across scenes, the plugin added to it.</summary>
        public static CarePackagesPlugin LoadPlugin()
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<CarePackagesPlugin>();
        }

        /// <summary>The level: ground, item prefabs, level luggage, biome, the peak's helicopter, a character, the master volume.</summary>
        public static void BuildScene()
        {
            var ground = new GameObject("Ground");
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            // The box is centred at y = -0.5 and is 1 high, so its top surface is at y = 0 and it
            // spans ±1000 on x and z.
            ground.AddComponent<BoxCollider>().size = new Vector3(2000f, 1f, 2000f);

            // The game lacks a LuggageClown prefab here.
            foreach (string item in ItemPrefabs)
            {
                var prefab = new GameObject(item);
                // Built inactive, so that no message runs before it becomes an asset.
                prefab.SetActive(false);
                AddLuggageParts(prefab);
                // Register turns the prefab into an asset and takes it out of the live scene
                // objects, so it is never listed or updated as a crate itself.
                Resources.Register("0_Items/" + item, prefab);
                // Activated only after it is an asset, so copies made by Instantiate start active:
                // CopyTree copies the active flag.
                prefab.SetActive(true);
            }

            var level = new GameObject("Luggage");
            // y = 0.3 is half the 0.6 collider height, so the box rests on the ground's top at y =
            // 0, 30 m east of the flare.
            level.transform.position = new Vector3(30f, 0.3f, 0f);
            AddLuggageParts(level).spawnPool = SpawnPool.LuggageJungle;

            // MapHandler.Instance is set in Awake, so this one object becomes the biome source
            // that the singleton reports.
            new GameObject("MapHandler").AddComponent<MapHandler>().currentBiome = Biome.BiomeType.Alpine;

            PeakSequence sequence = new GameObject("PeakSequence").AddComponent<PeakSequence>();
            sequence.transform.position = new Vector3(600f, 400f, 600f);
            var heli = new GameObject("Helicopter");
            // SetParent with false keeps the local values. The helicopter therefore sits at the
            // sequence's position (600, 400, 600).
            heli.transform.SetParent(sequence.transform, false);
            Part(heli, "Body", Vector3.zero, new Vector3(3f, 3f, 8f));
            Part(heli, "Tail", new Vector3(0f, 0.5f, -7f), new Vector3(0.8f, 0.8f, 6f));
            Part(heli, "Rotor", new Vector3(0f, 1.8f, 0f), new Vector3(12f, 0.1f, 0.4f));
            var sound = new GameObject("RotorSFX");
            sound.transform.SetParent(heli.transform, false);
            sound.AddComponent<AudioSource>().clip = new AudioClip { name = "heli_loop", length = 6f };
            var rope = new GameObject("RopeSpawnPoint");
            rope.transform.SetParent(heli.transform, false);
            // 2.5 below the helicopter's origin, which gives (600, 397.5, 600) in the world.
            rope.transform.localPosition = new Vector3(0f, -2.5f, 0f);
            sequence.ropeSpawnPoint = rope.transform;
            new GameObject("PeakHandler").AddComponent<PeakHandler>().peakSequence = sequence;

            Character character = new GameObject("Character").AddComponent<Character>();
            character.transform.position = new Vector3(-20f, 0f, 15f);
            // The parachute is a child of the character placed 2 above its feet, and it starts
            // inactive.
            GameObject chute = Part(character.gameObject, "Parachute", new Vector3(0f, 2f, 0f), new Vector3(3f, 0.3f, 3f));
            chute.SetActive(false);
            character.refs.parachute = chute.AddComponent<Parachute>();
            chute.AddComponent<Animator>();

            // A mixer with two groups. FindMatchingGroups matches name prefixes
            // case-insensitively, so "SFX" picks only the SFX group, and [0] is that group.
            var mixer = new AudioMixer("Master", "SFX");
            new GameObject("GameHandler").AddComponent<GameHandler>().SettingsHandler =
                new SettingsHandler(new MasterVolumeSetting { Value = 1f, mixerGroup = mixer.FindMatchingGroups("SFX")[0] });
        }

        /// <summary>A flare on the ground, as a player puts one down.</summary>
        public static Action_Flare PutFlare(Vector3 position)
        {
            var go = new GameObject("Flare");
            go.transform.position = position;
            Flare flare = go.AddComponent<Flare>();
            flare.trackable = go.AddComponent<TrackableNetworkObject>();
            Action_Flare action = go.AddComponent<Action_Flare>();
            action.flare = flare;
            return action;
        }

        /// <summary>
        /// The PhotonView lets InstantiateRoomObject give each copy a fresh ViewID. The 0.9 × 0.6 ×
        /// 0.7 box is shared by the item prefabs and the level luggage.
        /// </summary>
        private static Luggage AddLuggageParts(GameObject go)
        {
            go.AddComponent<PhotonView>();
            go.AddComponent<BoxCollider>().size = new Vector3(0.9f, 0.6f, 0.7f);
            return go.AddComponent<Luggage>();
        }

        /// <summary>A cube mesh without a collider.</summary>
        private static GameObject Part(GameObject parent, string name, Vector3 localPosition, Vector3 scale)
        {
            GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = name;
            // DestroyImmediate removes the primitive's collider at once. Destroy would only queue
            // it for the end of the next frame, leaving it present until then.
            UnityEngine.Object.DestroyImmediate(part.GetComponent<BoxCollider>());
            part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = scale;
            return part;
        }
    }
}
