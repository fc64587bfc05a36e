/*
 * Tests the host's plain drop. A lit flare yields real crates after the spawn delay, laid out in
 * rings around it, with their count, type, loot pool and fallback prefab taken from the plugin's
 * settings and the scene. The tests light flares, advance simulated time, then count and inspect
 * the crates that Crates returns. A few tests call RollLuggageCount and PickLuggagePrefab directly
 * and check how their results spread over many calls.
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
    /// <summary>The host's drop at the flare, with the cinematic drop off.</summary>
    public class DropTests : WorldTest
    {
        [Fact]
        public void TheHostStandsCratesAroundTheLitFlareAfterTheDelay()
        {
            Start(crates: 4);
            Luggage prefab = Resources.Load<GameObject>("0_Items/LuggageEpic").GetComponent<Luggage>();
            // The spawn flags are set on the prefab itself to show that the spawned crates have
            // them cleared again.
            prefab.spawnOnStart = prefab._hasTriedToSpawn = prefab._hasSuccessfullySpawned = true;
            Engine.Run(1f);
            Vector3 flare = LitFlare(new Vector3(5f, 0f, -5f)).transform.position;

            // The flare is lit at 1 s. Nothing has spawned 2.96 s later, and all four crates exist
            // by 3.02 s, about three seconds after lighting.
            Engine.Run(2.96f);
            Assert.Empty(Crates());
            Engine.Run(0.06f);
            Luggage[] crates = Crates();
            Assert.Equal(4, crates.Length);
            foreach (Luggage crate in crates)
            {
                Assert.StartsWith("CarePackage_LuggageEpic", crate.name);
                Assert.NotNull(crate.GetComponent<CarePackageLuggage>());
                Assert.False(crate.spawnOnStart || crate._hasTriedToSpawn || crate._hasSuccessfullySpawned);
                Assert.Equal(SpawnPool.LuggageJungle, crate.GetSpawnPool());
                // Each crate stands 3.4 m from the flare on the flat, at height 0.15.
                Assert.Equal(3.4f, FlatDistance(crate.transform.position, flare), 3);
                Assert.Equal(0.15f, crate.transform.position.y, 3);
            }
            // Bearing turns each offset into degrees from +z toward +x, in the range 0 to 360; for
            // example (-1, 0, 0) gives -90 + 360 = 270. Four crates sorted by bearing must
            // therefore be 360 / 4 = 90 degrees apart.
            float[] bearings = crates.Select(c => Bearing(c.transform.position - flare)).OrderBy(b => b).ToArray();
            for (int i = 1; i < 4; i++)
                Assert.Equal(90f, bearings[i] - bearings[i - 1], 1);
        }

        [Fact]
        public void OneLitFlareGivesOneDropOnlyWhileThisPlayerIsMaster()
        {
            Start();
            // Four flares stand 40 m apart. One is lit by LitFlare, one is put down with PutFlare
            // and marked Lit directly, one is put out after two seconds, and one is destroyed
            // after one second.
            Action_Flare both = LitFlare(new Vector3(0f, 0f, 0f));
            Action_Flare noPostfix = Host.PutFlare(new Vector3(40f, 0f, 0f));
            noPostfix.flare.GetData<BoolItemData>(DataEntryKey.Lit).Value = true;
            Action_Flare putOut = LitFlare(new Vector3(-40f, 0f, 0f));
            Action_Flare destroyed = LitFlare(new Vector3(0f, 0f, 40f));

            Engine.Run(1f);
            Object.Destroy(destroyed.gameObject);
            Engine.Run(1f);
            putOut.flare.GetData<BoolItemData>(DataEntryKey.Lit).Value = false;
            Engine.Run(10f);

            // Both ways of lighting give one crate. Putting a flare out cancels its drop, while
            // destroying one does not, and the flare at the origin is tracked only once.
            Assert.Equal(1, CratesNear(both.transform.position));
            Assert.Equal(1, CratesNear(noPostfix.transform.position));
            Assert.Equal(0, CratesNear(putOut.transform.position));
            Assert.Equal(1, CratesNear(new Vector3(0f, 0f, 40f)));
            Assert.Contains("went out, cancelling drop.", Log);
            Assert.Single(Log.Split('\n'), line => line.Contains("Tracking lit flare") && line.Contains("pos=(0.00, 0.00, 0.00)"));

            // After rejoining as a client, this player's lit flare drops nothing.
            PhotonServer.Leave();
            PhotonServer.JoinRoom();
            Vector3 client = LitFlare(new Vector3(80f, 0f, 0f)).transform.position;
            Engine.Run(5f);
            Assert.Equal(0, CratesNear(client));
        }

        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 0)]
        public void AZeroDelayWaitsHalfASecondAndADisabledPluginDropsNothing(bool enabled, int crates)
        {
            CarePackagesPlugin plugin = Start();
            plugin.EnabledConfig.Value = enabled;
            plugin.SpawnDelayConfig.Value = 0f;
            LitFlare(Vector3.zero);
            // A zero delay still waits half a second: no crate at 0.46 s, one at 0.52 s, and no
            // more 5 s later.
            Engine.Run(0.46f);
            Assert.Empty(Crates());
            Engine.Run(0.06f);
            Assert.Equal(crates, Crates().Length);
            Engine.Run(5f);
            Assert.Equal(crates, Crates().Length);
        }

        /// <summary>
        /// A min of 5 over a max of 2 always gives 5. Values of 0 and -3 clamp to 1, and 150 and
        /// 500 clamp to 100, while 2 to 4 stays as set. With 300 rolls, both ends of the 2 to 4
        /// range are all but sure to appear.
        /// </summary>
        [Theory]
        [InlineData(5, 2, 5, 5)]
        [InlineData(0, -3, 1, 1)]
        [InlineData(150, 500, 100, 100)]
        [InlineData(2, 4, 2, 4)]
        public void TheCountIsClampedToOneToAHundredAndMaxIsRaisedToMin(int min, int max, int low, int high)
        {
            CarePackagesPlugin plugin = Host.LoadPlugin();
            plugin.LuggageAmountMinConfig.Value = min;
            plugin.LuggageAmountMaxConfig.Value = max;
            int[] rolls = Enumerable.Range(0, 300).Select(_ => plugin.RollLuggageCount()).ToArray();
            Assert.Equal(low, rolls.Min());
            Assert.Equal(high, rolls.Max());
        }

        [Fact]
        public void ThePickIsWeightedAndFallsBackToTheEpicCrate()
        {
            CarePackagesPlugin plugin = Host.LoadPlugin();
            // LuggageEpic is still picked while it is disabled, and also while LuggageClown's
            // weight is 0; a weight of 2 makes LuggageClown the pick.
            SetType(plugin, "LuggageEpic", false, 1f);
            Assert.Equal("LuggageEpic", plugin.PickLuggagePrefab());
            SetType(plugin, "LuggageClown", true, 0f);
            Assert.Equal("LuggageEpic", plugin.PickLuggagePrefab());
            SetType(plugin, "LuggageClown", true, 2f);
            Assert.Equal("LuggageClown", plugin.PickLuggagePrefab());

            SetType(plugin, "LuggageClown", false, 2f);
            SetType(plugin, "LuggageSmall", true, 0.1f);
            SetType(plugin, "LuggageBig", true, 0.9f);
            string[] picks = Enumerable.Range(0, 2000).Select(_ => plugin.PickLuggagePrefab()).ToArray();
            Assert.All(picks, p => Assert.Contains(p, new[] { "LuggageSmall", "LuggageBig" }));
            // LuggageSmall's share is 0.1 / (0.1 + 0.9) = 10 %, about 200 of 2000 picks; the range
            // of 120 to 280 leaves room for random spread.
            Assert.InRange(picks.Count(p => p == "LuggageSmall"), 120, 280);
        }

        [Theory]
        [InlineData(1, 1, 0)]
        [InlineData(10, 6, 4)]
        public void CratesFillRingsOfSixPerRing(int count, int atFirstRing, int atSecondRing)
        {
            Start(crates: count);
            LitFlare(Vector3.zero);
            Engine.Run(3.1f);
            float[] distances = Crates().Select(c => FlatDistance(c.transform.position, Vector3.zero)).ToArray();
            Assert.Equal(count, distances.Length);
            // A lone crate sits on the flare itself. Ten crates put six on the first ring at 3.4 m
            // and the other four on a second ring at 6.8 m.
            Assert.Equal(count == 1 ? 1 : 0, distances.Count(d => d < 0.01f));
            Assert.Equal(count == 1 ? 0 : atFirstRing, distances.Count(d => Math.Abs(d - 3.4f) < 0.01f));
            Assert.Equal(atSecondRing, distances.Count(d => Math.Abs(d - 6.8f) < 0.01f));
        }

        [Theory]
        [InlineData("prefab pool kept", SpawnPool.LuggageMesa)]
        [InlineData("nearest usable level luggage", SpawnPool.LuggageRoots)]
        [InlineData("biome pool", SpawnPool.LuggageTundra)]
        [InlineData("beach without MapHandler", SpawnPool.LuggageBeach)]
        public void TheCrateTakesAUsableLootPool(string source, SpawnPool expected)
        {
            Start();
            Luggage prefab = Resources.Load<GameObject>("0_Items/LuggageEpic").GetComponent<Luggage>();
            // The prefab's own pool is kept when it is LuggageMesa; LuggageCursed makes the code
            // look further.
            prefab.spawnPool = source == "prefab pool kept" ? SpawnPool.LuggageMesa : SpawnPool.LuggageCursed;
            if (source == "nearest usable level luggage")
            {
                // Level luggage with LuggageCursed at 10 m, LuggageTrap at 12 m and the undefined
                // value 99 at 14 m is passed over, so the LuggageRoots at 20 m is taken.
                LevelLuggage(10f, SpawnPool.LuggageCursed);
                LevelLuggage(12f, SpawnPool.LuggageTrap);
                LevelLuggage(14f, (SpawnPool)99);
                LevelLuggage(20f, SpawnPool.LuggageRoots);
            }
            else if (source != "prefab pool kept")
            {
                // Without level luggage the pool comes from the scene: LuggageTundra here, or
                // LuggageBeach once MapHandler is gone as well.
                Object.DestroyImmediate(Find("Luggage"));
            }
            if (source == "beach without MapHandler")
                Object.DestroyImmediate(Find("MapHandler"));

            LitFlare(Vector3.zero);
            Engine.Run(3.1f);
            Assert.Equal(expected, Assert.Single(Crates()).GetSpawnPool());
        }

        [Theory]
        [InlineData(new string[0], "CarePackage_LuggageEpic(Clone)")]
        [InlineData(new[] { "LuggageEpic" }, "CarePackage_LuggageBig(Clone)")]
        [InlineData(new[] { "LuggageEpic", "LuggageBig" }, "CarePackage_LuggageSmall(Clone)")]
        [InlineData(new[] { "LuggageEpic", "LuggageBig", "LuggageSmall" }, null)]
        public void AMissingPrefabFallsBackToTheEpicBigAndSmallCrates(string[] missing, string expected)
        {
            CarePackagesPlugin plugin = Start();
            // LuggageClown is the only enabled type. Registering null for a name leaves that
            // prefab with nothing to load, and the crate falls back through Epic, Big and Small in
            // turn.
            SetType(plugin, "LuggageEpic", false, 1f);
            SetType(plugin, "LuggageClown", true, 1f);
            foreach (string item in missing)
                Resources.Register("0_Items/" + item, null);
            LitFlare(Vector3.zero);
            Engine.Run(3.1f);
            // Spawned crates keep the "(Clone)" suffix after the CarePackage_ prefix. With all
            // three fallbacks gone no crate exists, and the log names LuggageClown.
            Assert.Equal(expected, Crates().SingleOrDefault()?.name);
            if (expected == null)
                Assert.Contains("Luggage spawn failed. Prefab 'LuggageClown' was not in the Photon item pool.", Log);
        }

        private static void LevelLuggage(float distance, SpawnPool pool)
        {
            // The name Luggage matches the scene's own level luggage; with y = 0.3, the distance
            // along z sets how far it stands from the flare at the origin.
            var go = new GameObject("Luggage");
            go.transform.position = new Vector3(0f, 0.3f, distance);
            go.AddComponent<Luggage>().spawnPool = pool;
        }

        /// <summary>
        /// The 0.5 m radius keeps apart the crates of flares that stand 40 m from each other; each
        /// drop here is a single crate on its flare.
        /// </summary>
        private static int CratesNear(Vector3 position) => Crates().Count(c => FlatDistance(c.transform.position, position) < 0.5f);

        private static float Bearing(Vector3 v) => (MathF.Atan2(v.x, v.z) * 180f / MathF.PI + 360f) % 360f;
    }
}
