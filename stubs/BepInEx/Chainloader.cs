// Stand-in for BepInEx.Bootstrap.Chainloader: loads every .dll under the plugin folder, finds the
// BaseUnityPlugin classes, orders them by BepInDependency, skips those with missing hard
// dependencies, and gives each plugin its own GameObject (AddComponent runs its Awake).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static void Start(string pluginDir, string configDir)
        {
            Paths.PluginPath = Path.GetFullPath(pluginDir);
            Paths.ConfigPath = Path.GetFullPath(configDir);

            // Every assembly is loaded before any plugin is created.
            var found = new List<PluginInfo>();
            var preloaded = new Dictionary<string, Assembly>();
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (!a.IsDynamic) preloaded.TryAdd(a.GetName().Name, a);
            foreach (string file in DllFiles(Paths.PluginPath))
            {
                Assembly asm = Load(file, preloaded);
                if (asm == null) continue;
                foreach (Type t in Types(asm))
                {
                    if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    BepInPlugin meta = BepInPlugin.FromType(t);
                    if (meta == null) continue;
                    found.Add(new PluginInfo { Metadata = meta, Dependencies = BepInDependency.FromType(t), Location = file, type = t });
                }
            }

            var byGuid = new Dictionary<string, PluginInfo>();
            foreach (PluginInfo p in found)
            {
                if (byGuid.TryGetValue(p.Metadata.GUID, out PluginInfo first))
                    Log.LogWarning("Skipping [" + p + "] at " + p.Location + " because its GUID (" + p.Metadata.GUID + ") is already used by " + first.Location);
                else byGuid.Add(p.Metadata.GUID, p);
            }
            Log.LogInfo(byGuid.Count + " plugins to load");

            // Depth-first: each plugin after the plugins it depends on (hard or soft).
            var order = new List<PluginInfo>();
            var state = new Dictionary<string, bool>();   // false: being visited, true: placed
            var cyclic = new HashSet<string>();
            void Visit(PluginInfo p)
            {
                string guid = p.Metadata.GUID;
                if (state.TryGetValue(guid, out bool placed)) { if (!placed) cyclic.Add(guid); return; }
                state[guid] = false;
                foreach (BepInDependency d in p.Dependencies)
                    if (byGuid.TryGetValue(d.DependencyGUID, out PluginInfo dep)) Visit(dep);
                state[guid] = true;
                order.Add(p);
            }
            foreach (PluginInfo p in byGuid.Values) Visit(p);

            var failed = new HashSet<string>(cyclic);
            foreach (PluginInfo p in order)
            {
                string guid = p.Metadata.GUID;
                if (cyclic.Contains(guid)) { Log.LogError("Could not load [" + p + "] because it has cyclic dependencies"); continue; }
                var missing = p.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                        && (!byGuid.ContainsKey(d.DependencyGUID) || failed.Contains(d.DependencyGUID)))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    failed.Add(guid);
                    Log.LogError("Could not load [" + p + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }
                Log.LogInfo("Loading [" + p + "]");
                PluginInfos[guid] = p;
                try
                {
                    var go = new UnityEngine.GameObject(p.Metadata.Name);
                    p.Instance = (BaseUnityPlugin)go.AddComponent(p.type);
                }
                catch (Exception e)
                {
                    if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                    failed.Add(guid);
                    PluginInfos.Remove(guid);
                    Log.LogError("Error loading [" + p + "] : " + e);
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        // The folder's own files first (sorted), then each sub-folder's.
        static IEnumerable<string> DllFiles(string dir)
        {
            foreach (string f in Directory.GetFiles(dir, "*.dll").OrderBy(f => f, StringComparer.Ordinal)) yield return f;
            foreach (string d in Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal))
                foreach (string f in DllFiles(d)) yield return f;
        }

        // The host's own references are not loaded twice: a file already loaded from this very path,
        // or the first file named like an assembly the host had loaded before the scan, is reused.
        // Any other file is loaded on its own, so a second copy of a dll is a second assembly.
        static Assembly Load(string file, Dictionary<string, Assembly> preloaded)
        {
            try
            {
                string name = AssemblyName.GetAssemblyName(file).Name;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    if (!a.IsDynamic && a.Location == file) { preloaded.Remove(name); return a; }
                if (preloaded.Remove(name, out Assembly host)) return host;
                return Assembly.LoadFile(file);
            }
            catch (BadImageFormatException) { return null; }
            catch (Exception e) { Log.LogWarning("Could not load " + file + ": " + e.Message); return null; }
        }

        static IEnumerable<Type> Types(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
