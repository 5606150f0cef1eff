// One host world per test process: the example host, with the plug-in loaded once, shared by every
// test; tests run one at a time and each starts from Reset.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Example;
using Xunit;

namespace Tests
{
    public sealed class World
    {
        public readonly Host Host;
        public readonly string ConfigFile;

        public World()
        {
            var dir = Path.Combine(Path.GetTempPath(), "hoardkeeper-tests-" + Environment.ProcessId);
            Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");
            ConfigFile = Path.Combine(Paths.ConfigPath, "dalvolin.Hoardkeeper.cfg");
            Host = new Host();
        }
    }

    [CollectionDefinition("world")]
    public class WorldCollection : ICollectionFixture<World>
    {
    }

    [Collection("world")]
    public abstract class WorldTest
    {
        protected readonly World World;

        protected WorldTest(World world)
        {
            World = world;
            world.Host.Reset();
        }

        // The chest of that game name.
        protected static Container Chest(string name)
            => UnityEngine.Object.FindObjectsOfType<Container>().First(c => c.m_name == name);

        // The chest at x.
        protected static Container ChestAt(float x)
            => UnityEngine.Object.FindObjectsOfType<Container>().Single(c => c.transform.position.x == x);

        // The item the inventory screen holds, if any.
        protected static object Held()
            => typeof(InventoryGui).GetField("m_dragItem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                                   .GetValue(InventoryGui.instance);

        // What the last `screen` printed.
        protected static string Last(string output) => output.Substring(output.LastIndexOf("> screen"));

        // The lines start in this order on the screen; fails when one is missing.
        protected static void InOrder(string screen, params string[] lines)
        {
            int at = -1;
            foreach (var l in lines)
            {
                int next = screen.IndexOf("\n" + l, at + 1, StringComparison.Ordinal);
                Assert.True(next > at, "\"" + l + "\" not after the line before it in:\n" + screen);
                at = next;
            }
        }

        // Runs the command lines and returns what the host printed.
        protected string Run(params string[] lines)
        {
            var old = System.Console.Out;
            var sw = new StringWriter();
            System.Console.SetOut(sw);
            try
            {
                World.Host.Run(lines);
            }
            finally
            {
                System.Console.SetOut(old);
            }
            return sw.ToString();
        }
    }
}
