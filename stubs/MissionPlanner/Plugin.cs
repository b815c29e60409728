// Stand-in for the host program's plug-in API (MissionPlanner.Plugin) and its plug-in loader.
// The loader does what the host does: every *.dll in <exe dir>/plugins is loaded, each
// non-abstract subclass of Plugin is created, Host is set and Init() called; Loaded() follows once
// the main window is shown, and Exit() when it closes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace MissionPlanner.Plugin
{
    public abstract class Plugin
    {
        public PluginHost Host { get; internal set; }

        public abstract string Name { get; }
        public abstract string Version { get; }
        public abstract string Author { get; }

        public abstract bool Init();
        public abstract bool Loaded();
        public abstract bool Exit();
    }

    public class PluginHost
    {
        public MainV2 MainForm
        {
            get { return MainV2.instance; }
        }
    }

    public static class PluginLoader
    {
        public static readonly List<Plugin> Plugins = new List<Plugin>();

        public static string PluginDirectory
        {
            get { return Path.Combine(Utilities.Settings.GetRunningDirectory(), "plugins"); }
        }

        public static void LoadAll()
        {
            if (!Directory.Exists(PluginDirectory))
                return;
            foreach (string dll in Directory.GetFiles(PluginDirectory, "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(dll).GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("plugin " + Path.GetFileName(dll) + ": " + ex.Message);
                    continue;
                }
                foreach (Type type in types)
                {
                    if (type == null || type.IsAbstract || !typeof(Plugin).IsAssignableFrom(type))
                        continue;
                    try
                    {
                        var plugin = (Plugin)Activator.CreateInstance(type);
                        plugin.Host = new PluginHost();
                        if (plugin.Init())
                            Plugins.Add(plugin);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("plugin " + type.FullName + " Init: " + ex);
                    }
                }
            }
        }

        public static void LoadedAll()
        {
            foreach (Plugin plugin in Plugins.ToArray())
            {
                try { plugin.Loaded(); }
                catch (Exception ex) { Console.Error.WriteLine("plugin " + plugin.Name + " Loaded: " + ex); }
            }
        }

        public static void ExitAll()
        {
            foreach (Plugin plugin in Plugins.ToArray())
            {
                try { plugin.Exit(); }
                catch (Exception ex) { Console.Error.WriteLine("plugin " + plugin.Name + " Exit: " + ex); }
            }
            Plugins.Clear();
        }
    }
}
