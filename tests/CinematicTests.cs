/*
 * Tests the cinematic drop end to end. Each test starts a host with the cinematic option on,
 * lights a flare and steps simulated time with Engine.Run, then checks the messages the host sent
 * and the objects that appear under names such as CP_DropHeli, CP_FallingLuggage and CP_Parachute.
 * Sent messages are arrays read by index through Number. Visuals keeps only kinds above 2: the
 * flyby (kind 3, eleven values) and one crate drop per crate (kind 4, twelve values). The
 * helicopter reaches the flare about 20 seconds in, crates fall for about 5 seconds, and the
 * helicopter is gone about 40 seconds after lighting. The later tests call the static helpers of
 * DropVisuals directly for obstacles, the helicopter source, the rope offset and the live drop
 * start.
 */
using System;
using System.Linq;
using Care_Packages.Example;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Care_Packages.Tests
{
    /// <summary>The cinematic drop: the helicopter flyby, crates on parachutes, real crates on landing.</summary>
    public class CinematicTests : WorldTest
    {
        [Fact]
        public void TheHelicopterComesDropsCratesOnParachutesThatLandAsRealCratesAndGoes()
        {
            CarePackagesPlugin plugin = Start(cinematic: true, crates: 3);
            plugin.VolumeConfig.Value = 0.5f;
            var flare = new Vector3(10f, 0f, 20f);
            LitFlare(flare);

            object[] flyby = Assert.Single(Visuals());
            Assert.Equal(11, flyby.Length);
            // Index 5 is left unchecked. The other values are protocol 6, kind 3 and the flare
            // position 10, 0, 20, then 20, 20, 300, 120 in the order PlayHeli takes them, and 0 in
            // the last slot. The next asserts show that 300 is the flat start distance and 120 the
            // flight height.
            Assert.Equal(new[] { 6f, 3f, 10f, 0f, 20f, 20f, 20f, 300f, 120f, 0f }, new[] { 0, 1, 2, 3, 4, 6, 7, 8, 9, 10 }.Select(i => Number(flyby, i)));
            GameObject heli = Find("CP_DropHeli");
            Assert.InRange(FlatDistance(heli.transform.position, flare), 299f, 300f);
            Assert.True(heli.transform.position.y >= 119.9f);
            // The flyby copy carries no scripts, not even on inactive children, and its kinematic
            // Rigidbody keeps physics from moving it.
            Assert.Empty(heli.GetComponentsInChildren<MonoBehaviour>(true));
            Assert.True(heli.GetComponent<Rigidbody>().isKinematic);
            Assert.Equal(3, heli.GetComponentsInChildren<MeshRenderer>().Length);
            AudioSource audio = Assert.Single(heli.GetComponentsInChildren<AudioSource>());
            Assert.True(audio.isPlaying);
            // The rotor sound starts silent and has reached the configured 0.5 by the time the
            // helicopter is over the flare.
            Assert.Equal(0f, audio.volume);

            // At 19.9 seconds the helicopter is within 5 metres of the flare, but no crate message
            // has gone out yet; 0.2 seconds later the first falling crate exists.
            Engine.Run(19.9f);
            Assert.True(FlatDistance(heli.transform.position, flare) < 5f);
            Assert.Equal(0.5f, audio.volume, 3);
            Assert.Single(Visuals());
            Engine.Run(0.2f);
            GameObject falling = Find("CP_FallingLuggage");
            Luggage visual = falling.GetComponent<Luggage>();
            Assert.False(visual.enabled);
            // The falling crate is only a visual: its Luggage is disabled with both spawn flags
            // already set, it has no PhotonView and every collider is off.
            Assert.True(visual._hasTriedToSpawn && visual._hasSuccessfullySpawned);
            Assert.Empty(falling.GetComponentsInChildren<PhotonView>(true));
            Assert.All(falling.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
            Transform chute = falling.GetComponentsInChildren<Transform>().Single(t => t.name == "CP_Parachute");
            Assert.Equal("Open", chute.GetComponent<Animator>().playingState);

            Engine.Run(0.8f);
            // Skip(1) drops the flyby message, leaving the three crate messages, all sent by 20.9
            // seconds.
            object[][] drops = Visuals().Skip(1).ToArray();
            Assert.Equal(3, drops.Length);
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(12, drops[i].Length);
                // Index 3 is the drop start height: the flight height 120 plus the rope offset of
                // -2.5 gives 117.5. Index 6 is the landing height 0.15 and index 9 is 5, the fall
                // time the landings below bear out. Index 10 is a time stamp, 0.4 seconds apart
                // per crate: 20, 20.4 and 20.8.
                Assert.Equal(new[] { 6f, 4f, 117.5f, 0.15f, 5f, 20f + 0.4f * i }, new[] { 0, 1, 3, 6, 9, 10 }.Select(k => Number(drops[i], k)), new Close());
                Assert.Equal("LuggageEpic", drops[i][11]);
                // Indices 5 and 7 are the landing x and z, on the 3.4 metre ring around the flare.
                Assert.Equal(3.4f, FlatDistance(new Vector3(Number(drops[i], 5), 0f, Number(drops[i], 7)), flare), 3);
            }

            // Total time is now 24.96 s, just before the first crate lands at 20 + 5 = 25 s. One
            // more second passes all three landings, at 25, 25.4 and 25.8 s, after which the
            // falling visuals are gone.
            Engine.Run(4.06f);
            Assert.Empty(Crates());
            Engine.Run(1f);
            Assert.Null(Find("CP_FallingLuggage"));
            Luggage[] crates = Crates();
            Assert.Equal(3, crates.Length);
            foreach (object[] drop in drops)
            {
                var end = new Vector3(Number(drop, 5), Number(drop, 6), Number(drop, 7));
                // Each real crate stands on the end point its message named, to within a
                // millimetre.
                Luggage crate = Assert.Single(crates, c => (c.transform.position - end).magnitude < 0.001f);
                Assert.Equal(SpawnPool.LuggageJungle, crate.GetSpawnPool());
                Assert.NotNull(crate.GetComponent<CarePackageLuggage>());
            }

            // At 39.86 s the sound has nearly faded, and by 40.16 s the helicopter has been
            // removed.
            Engine.Run(13.9f);
            Assert.True(audio.volume < 0.05f);
            Engine.Run(0.3f);
            Assert.Null(Find("CP_DropHeli"));
        }

        /// <summary>
        /// Each case removes one piece the drop uses and still expects two crates. In the prefab
        /// case LuggageClown is the only enabled type: the falling object is named CP_CareParcel
        /// instead, and the landed crates still come out as LuggageEpic.
        /// </summary>
        [Theory]
        [InlineData("scene helicopter gone at light time")]
        [InlineData("no helicopter at all")]
        [InlineData("no prefab for the falling visual")]
        [InlineData("no character parachute")]
        public void TheDropGoesOnWhenAPartIsMissing(string missing)
        {
            CarePackagesPlugin plugin = Host.LoadPlugin();
            plugin.LuggageAmountMinConfig.Value = plugin.LuggageAmountMaxConfig.Value = 2;
            plugin.LoggingConfig.Value = true;
            SetType(plugin, "LuggageClown", missing == "no prefab for the falling visual");
            SetType(plugin, "LuggageEpic", missing != "no prefab for the falling visual");
            Engine.LoadScene("Level", () =>
            {
                Host.BuildScene();
                // A part whose name the helicopter scan matches; its copy in the template must
                // not become the source.
                Find("Body").name = "HeliBody";
                if (missing == "no helicopter at all")
                    Object.DestroyImmediate(Find("Helicopter"));
            });
            PhotonServer.CreateRoom();
            // The scene helicopter is removed here only after the room exists, yet the check below
            // still expects the flyby to have its three renderers.
            if (missing == "scene helicopter gone at light time")
                Object.DestroyImmediate(Find("Helicopter"));
            if (missing == "no character parachute")
                Object.DestroyImmediate(Find("Character"));
            LitFlare(new Vector3(5f, 0f, 5f));

            Engine.Run(0.1f);
            // Only the case with no helicopter at load time has no flyby; ?? 0 turns a missing
            // CP_DropHeli into a count of zero.
            Assert.Equal(missing == "no helicopter at all" ? 0 : 3, Find("CP_DropHeli")?.GetComponentsInChildren<MeshRenderer>().Length ?? 0);
            Engine.Run(20.5f);
            // At 20.6 s the falling crates exist, and CP_Parachute is attached to them only while
            // the Character is present.
            GameObject falling = Find(missing == "no prefab for the falling visual" ? "CP_CareParcel" : "CP_FallingLuggage");
            Assert.Equal(missing != "no character parachute", falling.GetComponentsInChildren<Transform>().Any(t => t.name == "CP_Parachute"));
            if (missing == "no helicopter at all")
            {
                Assert.Contains("Helicopter flyby skipped", Log);
                object[] drop = Visuals().Last();
                // Without a helicopter the drop starts at height 117 above the flare at (5, 0, 5),
                // three metres below the 120 flight height. This matches the three-metre rope
                // fallback tested at the end of the class.
                Assert.Equal(new[] { 5f, 117f, 5f }, new[] { 2, 3, 4 }.Select(i => Number(drop, i)), new Close());
            }
            // The missing parachute mesh is logged exactly once for the whole two-crate drop.
            Assert.Equal(missing == "no character parachute" ? 1 : 0, Log.Split('\n').Count(l => l.Contains("No auto-parachute mesh")));
            Engine.Run(5f);
            Assert.All(Crates(), c => Assert.StartsWith("CarePackage_LuggageEpic", c.name));
            Assert.Equal(2, Crates().Length);
        }

        [Fact]
        public void ASecondFlareTakesTheFirstHelicopterAway()
        {
            // The first flare's helicopter is replaced, not joined: one second after the second
            // flare only one CP_DropHeli exists, and 43 seconds after the first flare none is
            // left.
            Start(cinematic: true);
            LitFlare(new Vector3(10f, 0f, 20f));
            Engine.Run(1f);
            LitFlare(new Vector3(-40f, 0f, 0f));
            Engine.Run(1f);
            Assert.Single(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "CP_DropHeli");
            Engine.Run(41f);
            Assert.Null(Find("CP_DropHeli"));
        }

        [Theory]
        [InlineData(140f)]
        [InlineData(2000f)]
        public void AWallAheadMakesTheHelicopterClimbOverOrTurnAside(float wallTop)
        {
            Start(cinematic: true);
            // The wall spans x from -200 to 200 and z from -202 to -198. It lies across the path
            // from the start at z = -300, shown in the next test, to the mark at the origin.
            Box(new Vector3(0f, wallTop / 2f, -200f), new Vector3(400f, wallTop, 4f));
            DropVisuals.Instance.PlayHeli(Vector3.zero, 0f, 20f, 20f, 300f, 120f, PhotonNetwork.Time);
            Transform heli = Find("CP_DropHeli").transform;
            float maxY = 0f;
            // maxY keeps the highest point over all 500 frames, since the final height alone would
            // not show a climb that has already ended.
            for (int i = 0; i < 500; i++)
            {
                Engine.Frame();
                maxY = Math.Max(maxY, heli.position.y);
            }
            // A 140 m wall is passed by climbing above it and getting beyond its far face at z =
            // -198. A 2000 m wall is passed by veering out past x = 20.
            if (wallTop < 200f)
            {
                Assert.True(maxY > wallTop, $"{maxY}");
                Assert.True(heli.position.z > -198f);
            }
            else
            {
                Assert.True(heli.position.x > 20f, $"{heli.position}");
            }
        }

        [Fact]
        public void ABlockedStartIsLiftedIn22MetreSteps()
        {
            Start(cinematic: true);
            // A 20 m box centred on the start point (0, 120, -300) reaches up to y = 130. One 22 m
            // lift to y = 142 clears it, as the logged start shows.
            Box(new Vector3(0f, 120f, -300f), new Vector3(20f, 20f, 20f));
            DropVisuals.Instance.PlayHeli(Vector3.zero, 0f, 20f, 20f, 300f, 120f, PhotonNetwork.Time);
            Assert.Contains("Helicopter flyby start=(0.00, 142.00, -300.00)", Log);
        }

        [Fact]
        public void TheLiveRopePointIsUsedOnlyWithin48MetresOfTheMark()
        {
            Start(cinematic: true);
            var fallback = new Vector3(1f, 2f, 3f);
            // With no helicopter flying, the fallback comes back unchanged.
            Assert.Equal(fallback, DropVisuals.GetLiveDropStart(fallback, Vector3.zero, 48f));
            DropVisuals.Instance.PlayHeli(Vector3.zero, 0f, 20f, 20f, 300f, 120f, PhotonNetwork.Time);
            Engine.Run(1f);
            // The rope point sits 2.5 m below the helicopter's origin, the same -2.5 offset as the
            // rope spawn point of the default scene.
            Vector3 rope = Find("CP_DropHeli").transform.TransformPoint(new Vector3(0f, -2.5f, 0f));
            // Only the flat distance counts. A mark 50 m above and 47 m ahead of the rope point is
            // within the 48 m limit and gets the rope point, while one 49 m away on the flat gets
            // the fallback.
            Assert.Equal(rope, DropVisuals.GetLiveDropStart(fallback, rope + new Vector3(0f, 50f, 47f), 48f), new Close());
            Assert.Equal(fallback, DropVisuals.GetLiveDropStart(fallback, rope + new Vector3(0f, 0f, 49f), 48f));
        }

        /// <summary>
        /// For these pairs only a rock under a cliff counts as an obstacle. Fog, the edge wall, rig
        /// colliders, the drop helicopter's own parts and parts under a Character are all ignored.
        /// </summary>
        [Theory]
        [InlineData("Cliff", "Rock", true)]
        [InlineData("Map", "FogSphere_2", false)]
        [InlineData("EdgeWall", "Segment", false)]
        [InlineData("RigCollider", "Bone", false)]
        [InlineData("CP_DropHeli", "Body", false)]
        [InlineData("Character", "Body", false)]
        public void CharactersOurOwnObjectsAndFogEdgeAndRigCollidersAreNoObstacles(string parent, string child, bool obstacle)
        {
            var root = new GameObject(parent);
            if (parent == "Character")
                root.AddComponent<Character>();
            GameObject part = Box(Vector3.zero, Vector3.one).gameObject;
            part.name = child;
            part.transform.SetParent(root.transform);
            Assert.Equal(obstacle, DropVisuals.IsHeliObstacle(part.GetComponent<Collider>()));
        }

        [Fact]
        public void TheEndingCutsceneHelicopterIsNeverTheSource()
        {
            Engine.LoadScene("Level", () =>
            {
                Host.BuildScene();
                Object.DestroyImmediate(Find("Helicopter"));
                Heli("Helicopter_End", Find("PeakSequence").transform, 5);
                Heli("Helicopter", new GameObject("CutsceneEndingSpot").transform, 5);
            });
            // Helicopters under PeakSequence or CutsceneEndingSpot are passed over even with five
            // parts each, so once the scene helicopter is gone no source is found. A loose OldHeli
            // with a single part is then accepted, despite its name.
            Assert.Null(DropVisuals.FindHelicopterSource());
            Heli("OldHeli", null, 1);
            Assert.Equal("OldHeli", DropVisuals.FindHelicopterSource().name);
        }

        [Theory]
        [InlineData("rope spawn point", -2.5f, 0f)]
        [InlineData("helicopter underside", -1.5f, -3f)]
        [InlineData("no helicopter", -3f, 0f)]
        public void TheRopeOffsetComesFromTheRopePointTheUndersideOrThreeMetresBelow(string source, float y, float z)
        {
            Host.LoadPlugin();
            Engine.LoadScene("Level", () =>
            {
                Host.BuildScene();
                if (source != "rope spawn point")
                    Object.DestroyImmediate(Find("RopeSpawnPoint"));
                if (source == "no helicopter")
                    Object.DestroyImmediate(Find("Helicopter"));
            });
            // The default scene gives the rope point's offset. Without the rope point the offset
            // is the underside, (0, -1.5, -3); without any helicopter it is three metres below.
            Assert.Equal(new Vector3(0f, y, z), DropVisuals.GetRopeLocalOffset(), new Close());
            // Three metres below is not kept: a helicopter found later gives its underside.
            Heli("OldHeli", null, 1);
            // OldHeli is one unit cube at its origin, with its underside at y = -0.5, so that
            // becomes the offset once it is found. An offset taken from the scene stays as it was.
            Assert.Equal(source == "no helicopter" ? new Vector3(0f, -0.5f, 0f) : new Vector3(0f, y, z), DropVisuals.GetRopeLocalOffset(), new Close());
        }

        /// <summary>The helicopter and crate events sent, without the settings.</summary>
        private static object[][] Visuals() => PhotonServer.Sent.Select(Content).Where(c => Number(c, 1) > 2f).ToArray();

        /// <summary>
        /// Box makes a bare collider named Wall with no renderer; the obstacle test renames and
        /// reparents it.
        /// </summary>
        private static BoxCollider Box(Vector3 center, Vector3 size)
        {
            var go = new GameObject("Wall");
            go.transform.position = center;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            return box;
        }

        private static void Heli(string name, Transform parent, int parts)
        {
            var heli = new GameObject(name);
            // SetParent with false keeps the zero local position, so each part sits on the
            // helicopter's origin, and the helicopter on its parent's origin, or on the world
            // origin when parent is null.
            heli.transform.SetParent(parent, false);
            for (int i = 0; i < parts; i++)
                GameObject.CreatePrimitive(PrimitiveType.Cube).transform.SetParent(heli.transform, false);
        }
    }

    /// <summary>Numbers and vectors equal to a thousandth.</summary>
    internal sealed class Close : System.Collections.Generic.IEqualityComparer<float>, System.Collections.Generic.IEqualityComparer<Vector3>
    {
        public bool Equals(float a, float b) => Math.Abs(a - b) < 0.001f;

        public bool Equals(Vector3 a, Vector3 b) => (a - b).magnitude < 0.001f;

        /// <summary>
        /// Every value hashes to 0 so that hash-based lookups fall through to the tolerance in
        /// Equals; any real hash could separate two values less than a thousandth apart.
        /// </summary>
        public int GetHashCode(float f) => 0;

        public int GetHashCode(Vector3 v) => 0;
    }
}
