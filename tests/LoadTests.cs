/*
 * Loads the plugin and checks what loading leaves behind: a config file with eighteen keys at
 * their default values, a startup log line, a CarePackages_Net object with HostNet and DropVisuals
 * that survives a scene change, and Harmony postfixes on Flare.EnableFlareVisuals and
 * Action_Flare.RunAction. Destroying the plugin object removes those postfixes, and a second load
 * reads the edited file back.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Care_Packages.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Care_Packages.Tests
{
    public class LoadTests : WorldTest
    {
        [Fact]
        public void LoadingWritesTheConfigReadsItBackAndPatchesTheFlare()
        {
            CarePackagesPlugin plugin = Host.LoadPlugin();

            string config = File.ReadAllText(ConfigFile);
            // The pattern counts lines that start with a key followed by " = ", leaving out
            // section headers and comment lines.
            Assert.Equal(18, Regex.Matches(config, @"^\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("Enabled = true", config);
            Assert.Contains("SpawnDelaySeconds = 10", config);
            Assert.Contains("Care Packages v1.0.0 loaded. Enabled=True CinematicDrop=True TrappedCarePackages=False", Log);
            Assert.False(CarePackagesPlugin.AllowsTrappedCarePackages());

            GameObject net = Find("CarePackages_Net");
            Assert.NotNull(net.GetComponent<HostNet>());
            Assert.NotNull(net.GetComponent<DropVisuals>());
            Assert.True(net.scene.IsValid());
            Engine.LoadScene("Next", null);
            Assert.NotNull(Find("CarePackages_Net"));
            Assert.Equal(new[] { CarePackagesPlugin.PluginGuid }, PatchOwners(nameof(Flare.EnableFlareVisuals), typeof(Flare)));
            Assert.Equal(new[] { CarePackagesPlugin.PluginGuid }, PatchOwners(nameof(Action_Flare.RunAction), typeof(Action_Flare)));

            Object.DestroyImmediate(plugin.gameObject);
            Assert.Empty(PatchOwners(nameof(Flare.EnableFlareVisuals), typeof(Flare)));
            Assert.Empty(PatchOwners(nameof(Action_Flare.RunAction), typeof(Action_Flare)));

            // Editing the written file and loading again shows the values are read back rather
            // than reset to defaults.
            File.WriteAllText(ConfigFile, config.Replace("Enabled = true", "Enabled = false").Replace("TrappedCarePackages = false", "TrappedCarePackages = true"));
            plugin = Host.LoadPlugin();
            Assert.False(plugin.EnabledConfig.Value);
            Assert.Contains("loaded. Enabled=False CinematicDrop=True TrappedCarePackages=True", Log);
            Assert.Contains("General.Enabled is false — lighting a flare will do nothing.", Log);
            Assert.True(CarePackagesPlugin.AllowsTrappedCarePackages());
        }

        private static string[] PatchOwners(string method, System.Type type) =>
            Harmony.GetPatchInfo(AccessTools.Method(type, method))?.Postfixes.Select(p => p.owner).ToArray() ?? new string[0];
    }
}
