/*
 * Mission Planner plugin that adds a top-level menu item and a Ctrl+3 shortcut, both of which open
 * the azimuth-and-distance overlay through OpenCtrl3MiniToolbox once the access gate allows it.
 * Loaded installs the menu item and the key hook, and Exit removes and disposes the menu item.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using MissionPlanner;
using MissionPlanner.Plugin;
using ZentaTia.Protect;

namespace RelativeInsertWaypointsPlugin
{
	public class WaypointGeneratorMenu : MissionPlanner.Plugin.Plugin
	{
		private ToolStripMenuItem _menuItem;
		/// <summary>
		/// Static, so the hook is installed once per process even if several plugin instances load.
		/// </summary>
		private static bool _secBooted;

		public override string Name
		{
			get { return "方位角+距离菜单"; }
		}

		public override string Version
		{
			get { return RotateWaypointsPlugin1.SaClientBuildInfo.ProductVersion; }
		}

		public override string Author
		{
			get { return "YourTeam"; }
		}

		/// <summary>
		/// Any failure is swallowed so the plugin still loads.
		/// </summary>
		private static void BootstrapSecurityOnce(IWin32Window owner)
		{
			if (_secBooted)
			{
				return;
			}
			_secBooted = true;

			try
			{
				SaProtectionRuntime.SetReverseEngineeringHook(new HardenedReverseEngineeringHook(HardenedReverseEngineeringHook.Level.Normal));
			}
			catch
			{
			}
		}

		public override bool Init()
		{
			return true;
		}

		/// <summary>
		/// Removes only the item this instance created; an item with the same text that Loaded left
		/// in place is not touched.
		/// </summary>
		public override bool Exit()
		{
			try
			{
				if (_menuItem != null && Host != null && Host.MainForm != null)
				{
					var ms = Host.MainForm.MainMenuStrip ?? FindControl<MenuStrip>(Host.MainForm);
					if (ms != null && ms.Items.Contains(_menuItem))
					{
						ms.Items.Remove(_menuItem);
					}
					_menuItem.Dispose();
				}
			}
			catch
			{
			}
			return true;
		}

		public override bool Loaded()
		{
			try
			{
				BootstrapSecurityOnce(Host != null ? Host.MainForm : null);

				var mainForm = Host != null ? Host.MainForm : null;
				if (mainForm == null)
				{
					return true;
				}

				var menu = mainForm.MainMenuStrip ?? FindControl<MenuStrip>(mainForm);
				if (menu == null)
				{
					return true;
				}

				// Skips adding the item when a top-level item with the same trimmed text already
				// exists, so a second load does not duplicate the menu.
				var exists = System.Linq.Enumerable.OfType<ToolStripMenuItem>(menu.Items)
					.Any(i => (i.Text ?? "").Trim() == "方位角+距离");

				if (!exists)
				{
					_menuItem = new ToolStripMenuItem("方位角+距离");
					_menuItem.Click += delegate(object s, EventArgs e)
					{
						try
						{
							OpenCtrl3MiniToolbox(mainForm);
						}
						catch (Exception exx)
						{
							MessageBox.Show(mainForm, "打开方位角+距离失败：\r\n" + exx.Message, "方位角+距离", MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
					};
					menu.Items.Add(_menuItem);
				}

				try
				{
					// An AppDomain flag, not an instance field, makes the Ctrl+3 handler register
					// once per process across plugin instances. KeyPreview lets the form see keys
					// before the focused child control does.
					var hint = AppDomain.CurrentDomain.GetData("WPG_MINI_TOOLBOX_CTRL3_ONCE") as string;
					if (hint == null || hint != "1")
					{
						AppDomain.CurrentDomain.SetData("WPG_MINI_TOOLBOX_CTRL3_ONCE", "1");
						mainForm.KeyPreview = true;
						KeyEventHandler handler = null;
						handler = delegate(object s, KeyEventArgs e)
						{
							try
							{
								if (!e.Control) return;
								// Accepts both the main-row 3 and keypad 3 with Control held;
								// Handled and SuppressKeyPress stop the key reaching the focused
								// control.
								if (e.KeyCode != Keys.D3 && e.KeyCode != Keys.NumPad3) return;
								e.Handled = true;
								e.SuppressKeyPress = true;
								OpenCtrl3MiniToolbox(mainForm);
							}
							catch (Exception ex)
							{
								MessageBox.Show("Ctrl+3 打开方位角+距离失败：\r\n" + ex.Message, "方位角+距离", MessageBoxButtons.OK, MessageBoxIcon.Error);
							}
						};
						mainForm.KeyDown += handler;
						// Unhooks the handler when the main form is disposed.
						mainForm.Disposed += delegate(object s, EventArgs e)
						{
							try { mainForm.KeyDown -= handler; } catch { }
						};
					}
				}
				catch { }
			}
			catch (Exception ex)
			{
				Console.WriteLine("[方位角+距离菜单] Loaded 出错: " + ex);
			}
			return true;
		}

		/// <summary>
		/// Falls back to the main window when no form is given, stops if the access gate stays
		/// locked, and fills in default inputs before showing the overlay.
		/// </summary>
		private void OpenCtrl3MiniToolbox(Form mainForm)
		{
			try
			{
				if (mainForm == null) mainForm = MainV2.instance;
				if (!RotateWaypointsPlugin1.QuantumAccessGate.EnsureUnlockedOrPromptLogin(mainForm))
					return;

				WaypointGenBridge.EnsureBackendReady(Host);

				RotateWaypointsPlugin1.AzimuthDistanceMapOverlayHost.Show(Host, mainForm);
			}
			catch (Exception ex)
			{
				MessageBox.Show(mainForm, "打开方位角+距离失败：\r\n" + ex.Message, "方位角+距离", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Depth-first search that returns the root itself or the first matching descendant in
		/// control order.
		/// </summary>
		private static T FindControl<T>(Control root) where T : Control
		{
			if (root == null) return null;
			var hit = root as T;
			if (hit != null) return hit;
			foreach (Control c in root.Controls)
			{
				var r = FindControl<T>(c);
				if (r != null) return r;
			}
			return null;
		}
	}
}
