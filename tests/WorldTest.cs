/*
 * Gives each test a fresh, isolated setup. The constructor resets Engine and PhotonServer, clears
 * the plugin's statics and points BepInEx's config path into a private temp folder. Start then
 * loads the plugin, sets its config, builds the level and creates the room, in that order. The
 * helpers read sent events, find objects and measure distances. Dispose resets both again and
 * deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Care_Packages.Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

// The tests share the stand-in world, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Care_Packages.Tests
{
    /// <summary>An empty world, room and config folder for each test, built as the start builds them.</summary>
    public abstract class WorldTest : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's config and log files apart from every other
        /// test's.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "care-packages-tests", Guid.NewGuid().ToString("N"));

        protected WorldTest() => NewWorld();

        /// <summary>As a new process: an empty world and room, and the plugin's statics cleared.</summary>
        protected void NewWorld()
        {
            Engine.Reset();
            PhotonServer.Reset();
            foreach (Type type in new[] { typeof(CarePackagesPlugin), typeof(HostNet), typeof(DropVisuals) })
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    // Readonly and const fields keep their values. Every other static gets its
                    // type's default, such as 0 for an int, false for a bool or null for a
                    // reference.
                    if (!field.IsInitOnly && !field.IsLiteral)
                        field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                }
            }
            // This is set after the reset, so the plugin's config file lands under this test's
            // folder.
            Paths.ConfigPath = Path.Combine(_root, "config");
        }

        protected string ConfigFile => Path.Combine(Paths.ConfigPath, CarePackagesPlugin.PluginGuid + ".cfg");

        /// <summary>
        /// Reads as an empty string when no log file was written.
        /// </summary>
        protected string Log => File.Exists(Path.Combine(_root, "LogOutput.log")) ? File.ReadAllText(Path.Combine(_root, "LogOutput.log")) : "";

        /// <summary>The plugin loaded, the level built, and the room created with this player as master.</summary>
        protected CarePackagesPlugin Start(bool cinematic = false, int crates = 1)
        {
            CarePackagesPlugin plugin = Host.LoadPlugin();
            plugin.CinematicDropConfig.Value = cinematic;
            plugin.LuggageAmountMinConfig.Value = crates;
            plugin.LuggageAmountMaxConfig.Value = crates;
            plugin.SpawnDelayConfig.Value = 3f;
            plugin.LoggingConfig.Value = true;
            // The level is loaded before the room is created, so it already exists when this
            // player becomes master.
            Engine.LoadScene("Level", Host.BuildScene);
            PhotonServer.CreateRoom();
            return plugin;
        }

        /// <summary>A crate type's Luggage entries, as a user edits them.</summary>
        protected static void SetType(CarePackagesPlugin plugin, string prefab, bool enabled, float chance = 1f)
        {
            // Bind returns the existing entry when the key is already bound, so this sets its
            // Value. The defaults given here only apply to a new key.
            plugin.Config.Bind("Luggage", prefab, false, "").Value = enabled;
            plugin.Config.Bind("Luggage", prefab + "Chance", 1f, "").Value = chance;
        }

        protected static Action_Flare LitFlare(Vector3 position)
        {
            Action_Flare flare = Host.PutFlare(position);
            flare.RunAction();
            return flare;
        }

        protected static object[] Content(SentEvent sent) => (object[])sent.Content;

        protected static float Number(object[] content, int index) => Convert.ToSingle(content[index]);

        protected static Luggage[] Crates() =>
            UnityEngine.Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None).Where(l => l.name.StartsWith("CarePackage_")).ToArray();

        protected static GameObject Find(string name) =>
            UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == name)?.gameObject;

        /// <summary>
        /// Height is ignored: for (0,5,0) and (3,0,4) the result is 5.
        /// </summary>
        protected static float FlatDistance(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));

        public void Dispose()
        {
            Engine.Reset();
            PhotonServer.Reset();
            // The check is needed because a test may never have written anything under the folder.
            if (Directory.Exists(_root))
                Directory.Delete(_root, true);
        }
    }
}
