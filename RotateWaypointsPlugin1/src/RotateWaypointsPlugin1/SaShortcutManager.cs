using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Registry of the toolbox's keyboard commands. Each command has a default key; the user's
    /// changes (a key, or None for cleared) are kept in shortcuts.txt and win over the default. A
    /// message filter dispatches a pressed binding to its command on the main form's UI thread.
    /// </summary>
    internal static class SaShortcutManager
    {
        internal sealed class Command
        {
            internal string Id;
            internal string Group;
            internal string Title;
            internal string Description;
            internal Keys DefaultKeys;
            internal Keys Keys;
            internal Action Action;
        }

        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104;

        private static readonly object Sync = new object();
        private static readonly List<Command> _commands = new List<Command>();
        private static Dictionary<string, Keys> _saved;
        private static Form _mainForm;
        private static KeyFilter _filter;

        public static event EventHandler BindingsChanged;

        /// <summary>
        /// Set while the shortcut settings window records a key: the key then reaches that window
        /// instead of running the command it is bound to.
        /// </summary>
        internal static volatile bool Capturing;

        public static void Initialize(Form mainForm)
        {
            lock (Sync)
            {
                _mainForm = mainForm;
                if (_saved == null) _saved = LoadSaved();
                if (_filter == null)
                {
                    _filter = new KeyFilter();
                    Application.AddMessageFilter(_filter);
                }
            }
        }

        /// <summary>
        /// Registering an id again replaces the earlier command, so a repeated start-up keeps one
        /// entry per id.
        /// </summary>
        public static void RegisterCommand(string id, string group, string title, string description, Keys defaultKeys, Action action)
        {
            lock (Sync)
            {
                if (_saved == null) _saved = LoadSaved();
                _commands.RemoveAll(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
                Keys saved;
                _commands.Add(new Command
                {
                    Id = id,
                    Group = group,
                    Title = title,
                    Description = description,
                    DefaultKeys = defaultKeys,
                    Keys = _saved.TryGetValue(id, out saved) ? saved : defaultKeys,
                    Action = action
                });
            }
            RaiseBindingsChanged();
        }

        public static string GetBindingText(string id)
        {
            Command command = Find(id);
            return command == null ? string.Empty : FormatKeys(command.Keys);
        }

        internal static Command[] GetCommands()
        {
            lock (Sync) return _commands.ToArray();
        }

        /// <summary>
        /// Sets a command's key (None clears it). Fails with the other command's title when the key
        /// is already taken.
        /// </summary>
        internal static bool TrySetBinding(string id, Keys keys, out string error)
        {
            error = null;
            lock (Sync)
            {
                Command command = _commands.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
                if (command == null)
                {
                    error = "未知功能：" + id;
                    return false;
                }
                Command other = keys == Keys.None ? null : _commands.FirstOrDefault(c => c != command && c.Keys == keys);
                if (other != null)
                {
                    error = FormatKeys(keys) + " 已被「" + other.Title + "」使用。";
                    return false;
                }
                command.Keys = keys;
                Save();
            }
            RaiseBindingsChanged();
            return true;
        }

        internal static void RestoreDefaults()
        {
            lock (Sync)
            {
                foreach (Command command in _commands) command.Keys = command.DefaultKeys;
                Save();
            }
            RaiseBindingsChanged();
        }

        internal static string FormatKeys(Keys keys)
        {
            if ((keys & Keys.KeyCode) == Keys.None) return string.Empty;
            var sb = new StringBuilder();
            if ((keys & Keys.Control) != 0) sb.Append("Ctrl+");
            if ((keys & Keys.Alt) != 0) sb.Append("Alt+");
            if ((keys & Keys.Shift) != 0) sb.Append("Shift+");
            Keys code = keys & Keys.KeyCode;
            sb.Append(code >= Keys.D0 && code <= Keys.D9 ? ((int)(code - Keys.D0)).ToString() : code.ToString());
            return sb.ToString();
        }

        private static Command Find(string id)
        {
            lock (Sync) return _commands.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        private static void RaiseBindingsChanged()
        {
            try { BindingsChanged?.Invoke(null, EventArgs.Empty); } catch { }
        }

        private static string GetStorePath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RotateWaypointsPlugin1");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "shortcuts.txt");
        }

        private static Dictionary<string, Keys> LoadSaved()
        {
            var saved = new Dictionary<string, Keys>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string path = GetStorePath();
                if (!File.Exists(path)) return saved;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    int eq = line.IndexOf('=');
                    int value;
                    if (eq > 0 && int.TryParse(line.Substring(eq + 1).Trim(), out value))
                        saved[line.Substring(0, eq).Trim()] = (Keys)value;
                }
            }
            catch { }
            return saved;
        }

        /// <summary>Only bindings that differ from their default are written.</summary>
        private static void Save()
        {
            try
            {
                _saved = new Dictionary<string, Keys>(StringComparer.OrdinalIgnoreCase);
                foreach (Command command in _commands)
                    if (command.Keys != command.DefaultKeys) _saved[command.Id] = command.Keys;
                File.WriteAllLines(GetStorePath(), _saved.Select(p => p.Key + "=" + (int)p.Value), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Dispatches a key press anywhere in the host's windows. The key is consumed only when a
        /// command is bound to it.
        /// </summary>
        private sealed class KeyFilter : IMessageFilter
        {
            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg != WM_KEYDOWN && m.Msg != WM_SYSKEYDOWN) return false;
                if (Capturing) return false;
                Keys keys = ((Keys)(int)((long)m.WParam & 0xFFFF) & Keys.KeyCode) | Control.ModifierKeys;
                if ((keys & Keys.KeyCode) == Keys.None) return false;
                Command command;
                Form main;
                lock (Sync)
                {
                    command = _commands.FirstOrDefault(c => c.Keys == keys);
                    main = _mainForm;
                }
                if (command == null || command.Action == null) return false;
                try
                {
                    if (main != null && !main.IsDisposed && main.IsHandleCreated) main.BeginInvoke(command.Action);
                    else command.Action();
                }
                catch { }
                return true;
            }
        }
    }
}
