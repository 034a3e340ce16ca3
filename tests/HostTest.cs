using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BrasaVo.Core;
using BrasaVo.Example;
using BrasaVo.UniqueItems;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The plugins and the game keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrasaVo.Tests
{
    /// <summary>
    /// Each test plays the host with the example's world, in a config folder of its own, and reads the console log;
    /// Dispose unloads the plugins and clears the state that outlives them.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _console = Console.Out;

        protected readonly List<ZoneSystem.ZoneLocation> Locations = Host.Locations();
        protected readonly List<ZDO> Zdos = Host.Zdos();
        protected GameObject Plugins;

        protected HostTest()
        {
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            Console.SetOut(_log);
        }

        protected string ConfigPath => Path.Combine(Paths.ConfigPath, UniqueItemsPlugin.PluginGuid + ".cfg");

        protected string[] LogLines => _log.ToString().Split(Environment.NewLine);

        /// <summary>Writes the given lines under [UniqueItems], then loads the plugins and starts the world.</summary>
        protected UniqueItems.UniqueItems Start(string config = "", bool server = true)
        {
            File.WriteAllText(ConfigPath, "[UniqueItems]\n" + config + "\n");
            Plugins = Host.LoadPlugins();
            Host.StartWorld(server, Locations, Zdos);
            return UniqueItemsPlugin.Feature;
        }

        public void Dispose()
        {
            if (Plugins != null)
            {
                Object.Destroy(Plugins);
            }

            typeof(CorePlugin).GetField(nameof(CorePlugin.Ready), BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            ZDOMan.instance = null;
            Console.SetOut(_console);
            Directory.Delete(Paths.ConfigPath, true);
        }
    }
}
