using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace garsaRio.Tests
{
    /// <summary>
    /// One collection: the Harmony patches and the plug-in's state are process-wide.
    /// </summary>
    [CollectionDefinition("plugin", DisableParallelization = true)]
    public class PluginCollection : ICollectionFixture<LoadedPlugin>
    {
    }

    /// <summary>
    /// The plug-in as the loader creates it, once for all tests; what the host prints is kept for
    /// the tests to read.
    /// </summary>
    public class LoadedPlugin
    {
        private static readonly StringWriter output = new StringWriter();

        public LoadedPlugin()
        {
            Console.SetOut(output);
            LoadOutput = Heard(() => Chainloader.LoadPlugins(typeof(Plugin).Assembly));
        }

        public string LoadOutput { get; }

        /// <summary>
        /// What the host and the plug-in print while the action runs.
        /// </summary>
        public static string Heard(Action action)
        {
            output.GetStringBuilder().Clear();
            action();
            return output.ToString();
        }

        /// <summary>
        /// The clips heard, in order, from the [Audio] lines.
        /// </summary>
        public static string[] Played(string heard) =>
            Regex.Matches(heard, @"\[Audio\] .* plays (?:one shot )?'([^']*)'").Select(m => m.Groups[1].Value).ToArray();

        /// <summary>
        /// The first clip heard when a new game source plays a clip of that name.
        /// </summary>
        public static string FirstPlayed(string clipName) => Played(Heard(Source(clipName).Play))[0];

        /// <summary>
        /// A game source on its own object that holds a clip of that name.
        /// </summary>
        public static AudioSource Source(string clipName)
        {
            var source = new GameObject(clipName).AddComponent<AudioSource>();
            source.clip = new AudioClip { name = clipName };
            return source;
        }
    }
}
