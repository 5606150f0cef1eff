// Stand-in for BepInEx's BepInEx.Bootstrap.Chainloader: loads each [BepInPlugin] class found in the plug-in folder's DLLs.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        public static void Start()
        {
            GameObject manager = new GameObject("BepInEx_Manager");
            string self = typeof(BaseUnityPlugin).Assembly.GetName().Name;
            // Plug-ins load in ordinal file-name order with no dependency sorting, unlike BepInEx,
            // which orders them by their declared dependencies.
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                Type[] types;
                try
                {
                    Assembly asm = Load(file);
                    if (!asm.GetReferencedAssemblies().Any(r => r.Name == self)) continue;
                    types = asm.GetTypes();
                }
                catch (Exception) { continue; }
                foreach (Type t in types)
                {
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                    if (meta == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                    manager.AddComponent(t);
                }
            }
        }

        // An assembly already in the process (say, referenced by the host) is used as it is.
        static Assembly Load(string file)
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(file);
        }
    }
}
