using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// The plug-in's active/dormant switch, toggled by its own shortcut. Dormant, the toolbox and
    /// its gear are refused; the top-bar tools the user keeps visible stay visible and usable
    /// ("always on"), azimuth and coordinate conversion always may run, and the legacy landing
    /// window never may.
    /// </summary>
    internal static class SaPluginActivationController
    {
        private const string ActivationCommandId = "plugin.activation";

        private static readonly object Sync = new object();
        private static readonly List<ToolStripItem> _managedItems = new List<ToolStripItem>();
        private static readonly Dictionary<ToolStripItem, bool> _configuredVisibility = new Dictionary<ToolStripItem, bool>();
        private static HashSet<string> _alwaysOn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static volatile bool _active = true;
        private static Form _mainForm;

        public static event EventHandler ActivationChanged;

        public static bool IsActive
        {
            get { return _active; }
        }

        public static void Initialize(Form mainForm)
        {
            _mainForm = mainForm;
        }

        public static void RegisterActivationShortcut()
        {
            SaShortcutManager.RegisterCommand(ActivationCommandId, "导航", "激活 / 休眠插件",
                "在激活与休眠之间切换插件；休眠时隐藏工具箱齿轮并关闭工具箱。", Keys.S | Keys.Control | Keys.Alt, Toggle);
        }

        private static void Toggle()
        {
            _active = !_active;
            RefreshVisibility();
            try { ActivationChanged?.Invoke(null, EventArgs.Empty); } catch { }
        }

        /// <summary>Puts every managed top-bar item back to its configured visibility.</summary>
        public static void RefreshVisibility()
        {
            ToolStripItem[] items;
            lock (Sync) items = _managedItems.ToArray();
            foreach (ToolStripItem item in items)
            {
                try
                {
                    if (item.IsDisposed) continue;
                    item.Visible = GetConfiguredTopBarVisibility(item);
                }
                catch { }
            }
        }

        /// <summary>Takes a top-bar item under the controller, keeping its current visibility as configured.</summary>
        public static void PromoteTopBarItem(ToolStripItem item)
        {
            if (item == null) return;
            lock (Sync)
            {
                if (_managedItems.Contains(item)) return;
                _managedItems.Add(item);
                if (!_configuredVisibility.ContainsKey(item)) _configuredVisibility[item] = item.Visible;
            }
        }

        public static bool GetConfiguredTopBarVisibility(ToolStripItem item)
        {
            if (item == null) return false;
            lock (Sync)
            {
                bool visible;
                if (_configuredVisibility.TryGetValue(item, out visible)) return visible;
            }
            return item.Visible;
        }

        public static void ApplyConfiguredTopBarVisibility(ToolStripItem item, string commandId, bool visible)
        {
            if (item == null) return;
            PromoteTopBarItem(item);
            lock (Sync) _configuredVisibility[item] = visible;
            item.Visible = visible;
        }

        /// <summary>The visible top-bar tools; null clears the list.</summary>
        public static void SetAlwaysOnTopBarCommands(HashSet<string> commandIds)
        {
            var set = new HashSet<string>(commandIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            lock (Sync) _alwaysOn = set;
        }

        public static bool IsAlwaysOnTopBarCommand(string commandId)
        {
            lock (Sync) return commandId != null && _alwaysOn.Contains(commandId);
        }

        public static bool IsShortcutAllowedWhileDormant(string commandId)
        {
            if (string.Equals(commandId, "tool.azimuth-distance", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(commandId, "tool.coordinate", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(commandId, "tool.landing-route-legacy", StringComparison.OrdinalIgnoreCase))
                return false;
            return IsAlwaysOnTopBarCommand(commandId);
        }
    }
}
