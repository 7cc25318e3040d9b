using System;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CysaLia.ClassicSnap.Tests
{
    /// <summary>
    /// The plug-in's jobs. Each test starts as a new process would: no patches, no config files.
    /// </summary>
    public class PluginTests
    {
        private readonly StringWriter output = new StringWriter();

        public PluginTests()
        {
            new Harmony("tests").UnpatchAll();
            Console.SetOut(output);
        }

        [Fact]
        public void WithoutEspWarnsAndPatchesNothing()
        {
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Assert.Matches(@"\[Warning:Classic Snap\] .*internals not found .*Classic Snap is off", output.ToString());
            Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
        }
    }
}
