/*
 * Starts the add-on once for the whole run as the example host does: the example's world built
 * from the stand-ins in a folder of its own, the plugin added to a game object, frames stepped by
 * hand. The add-on keeps process-wide state, so tests run one at a time; each begins with an empty
 * map, no status effects and settings of its own.
 */
using System;
using System.IO;
using UsefulRunestones.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UsefulRunestones.Tests
{
    internal static class Host
    {
        internal static readonly string Folder = Directory.CreateTempSubdirectory("UsefulRunestones.Tests.").FullName;
        internal static UsefulRunestonesPlugin Plugin;

        /// <summary>
        /// Starts the plugin on first use, then applies the given settings text.
        /// </summary>
        internal static void Start(string yaml)
        {
            if (Plugin == null)
            {
                Directory.SetCurrentDirectory(Folder);
                ExampleWorld.Build(withLocationInstances: true, withPlayer: true);
                Plugin = ExampleWorld.StartPlugin();
                ExampleWorld.RunFrames(1);
            }

            Minimap.instance.m_pins.Clear();
            Player.m_localPlayer.GetSEMan().RemoveAllStatusEffects(true);
            UsefulRunestonesRuntime.SetConfiguration(UsefulRunestonesConfiguration.Parse(yaml));
        }

        /// <summary>
        /// Runs the action with the console captured, and gives back what it printed.
        /// </summary>
        internal static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }
    }
}
