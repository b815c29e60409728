/*
 * Runs the plugin's lifecycle inside Mission Planner. Loaded installs menu hooks, saved top-bar
 * tool choices, the map toolbox gear, undo and box-selection tools, and a one-time update check.
 * Exit removes these and stops background memory tasks. Which tools show in the top bar comes from
 * a saved selection that is loaded, validated and applied, and can be changed in a manager dialog
 * that previews each check and restores the previous set unless Apply saves. Shortcuts are
 * registered with the activation controller, and all commands run on one host form held in the
 * shared `form` field, which is cleared when that form closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Serialization;
using MissionPlanner;
using MissionPlanner.Maps;
using MissionPlanner.Plugin;
using MissionPlanner.Utilities;
using MissionPlanner.Utilities.LTM;
using GMap.NET.Entity; // route/polygon entity
using GMap.NET.WindowsForms; // GMapOverlay
using GMap.NET.WindowsForms.Markers; // GMarkerGoogle, GMarkerGoogleType
using GMap.NET;
using GMap.NET.MapProviders;

using Microsoft.Win32.SafeHandles;
using MissionPlanner.Log;
using System.IO.Compression;

namespace RotateWaypointsPlugin1
{
    public partial class RelativeInsertWaypointsPlugin : Plugin
    {
        /// <summary>
        /// Applies the saved selection only when one was stored and it passes validation; otherwise
        /// the current top bar is left as it is.
        /// </summary>
        private void ApplySavedTopBarPreferences()
        {
            var selected = LoadTopBarSelection(out var configured);
            if (!configured) return;
            if (!ValidateTopBarSelection(selected, out _)) return;
            ApplyTopBarSelection(selected);
        }

        /// <summary>
        /// When the main window already has a handle, the apply is posted to its message loop so it
        /// runs after the current startup work; without a handle it runs at once, and any failure
        /// is swallowed.
        /// </summary>
        private void ScheduleSavedTopBarPreferencesApply()
        {
            try
            {
                var main = MissionPlanner.MainV2.instance;
                if (main == null || main.IsDisposed) return;
                Action apply = () => ApplySavedTopBarPreferences();
                if (main.IsHandleCreated) main.BeginInvoke(apply);
                else apply();
            }
            catch { }
        }

        /// <summary>
        /// committedSelection is the snapshot taken before the dialog opens and is what gets
        /// restored on cancel; previewSelection is a case-insensitive copy used only to set the
        /// initial checks.
        /// </summary>
        private void ShowTopBarToolManager(IWin32Window owner)
        {
            try
            {
                NormalizeExistingTopBarItemsNoThrow();
                var committedSelection = GetCurrentVisibleTopBarSelection();
                var previewSelection = new HashSet<string>(committedSelection, StringComparer.OrdinalIgnoreCase);
                // Set only by a successful Apply; after ShowDialog it is combined with the dialog
                // result to decide whether to roll back the live preview.
                bool committed = false;

                using (var dlg = new Form())
                {
                    var checkedList = new CheckedListBox();
                    dlg.Text = "顶部栏工具";
                    dlg.StartPosition = FormStartPosition.CenterParent;
                    dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                    dlg.MaximizeBox = false;
                    dlg.MinimizeBox = false;
                    dlg.ShowInTaskbar = false;
                    dlg.ClientSize = new Size(470, 392);
                    dlg.BackColor = Color.FromArgb(32, 33, 40);
                    dlg.ForeColor = Color.FromArgb(242, 242, 242);
                    dlg.Font = new Font("Microsoft YaHei UI", 9F);

                    var title = new Label
                    {
                        Text = "选择显示在 Mission Planner 顶部栏的工具",
                        AutoSize = false,
                        Location = new Point(20, 18),
                        Size = new Size(430, 30),
                        ForeColor = dlg.ForeColor,
                        Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold)
                    };
                    dlg.Controls.Add(title);

                    var note = new Label
                    {
                        Text =
                            "勾选/取消会立即预览顶部栏；点“应用”才保存，点“取消”恢复打开前状态。\r\n" +
                            "未启动插件时仅保留默认常开工具；旋转、起飞点、起降航线、平移等入口会在插件激活后按这里的选择显示。",
                        AutoSize = false,
                        Location = new Point(20, 50),
                        Size = new Size(430, 44),
                        ForeColor = Color.FromArgb(184, 184, 192)
                    };
                    dlg.Controls.Add(note);

                    checkedList.CheckOnClick = true;
                    checkedList.Location = new Point(20, 104);
                    checkedList.Size = new Size(430, 205);
                    checkedList.BackColor = Color.FromArgb(43, 44, 52);
                    checkedList.ForeColor = dlg.ForeColor;
                    checkedList.BorderStyle = BorderStyle.FixedSingle;
                    checkedList.IntegralHeight = false;
                    // Rows are added in TopBarToolDefinitions order, so a list index doubles as an
                    // index into that array in every handler below.
                    foreach (var def in TopBarToolDefinitions)
                    {
                        int item = checkedList.Items.Add(def.Text);
                        checkedList.SetItemChecked(item, previewSelection.Contains(def.Id));
                    }
                    dlg.Controls.Add(checkedList);

                    var status = new Label
                    {
                        AutoSize = false,
                        Location = new Point(20, 316),
                        Size = new Size(280, 28),
                        ForeColor = Color.FromArgb(184, 184, 192),
                        TextAlign = ContentAlignment.MiddleLeft
                    };
                    dlg.Controls.Add(status);

                    Action refreshStatus = () =>
                    {
                        int selectedCount = 0;
                        for (int i = 0; i < checkedList.Items.Count; i++)
                        {
                            if (checkedList.GetItemChecked(i)) selectedCount++;
                        }
                        // With 3 of the 7 definitions checked this reads "已选择 3 / 7 个工具".
                        status.Text = "已选择 " + selectedCount + " / " + TopBarToolDefinitions.Length + " 个工具";
                    };

                    // ItemCheck fires before the row's state changes, so the new selection is
                    // rebuilt by taking e.NewValue for the toggled row and the current state for
                    // all others, then applied at once as a preview.
                    checkedList.ItemCheck += (sender, e) =>
                    {
                        try
                        {
                            var simulated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            for (int i = 0; i < TopBarToolDefinitions.Length; i++)
                            {
                                bool checkedItem = i == e.Index
                                    ? e.NewValue == CheckState.Checked
                                    : checkedList.GetItemChecked(i);
                                if (checkedItem) simulated.Add(TopBarToolDefinitions[i].Id);
                            }
                            ApplyTopBarSelection(simulated);
                        }
                        catch { }
                        // The status refresh is posted rather than run inline because
                        // GetItemChecked still reports the old value inside ItemCheck; running
                        // later counts the new state.
                        try { dlg.BeginInvoke(refreshStatus); } catch { }
                    };
                    refreshStatus();

                    var cancelButton = new Button
                    {
                        Text = "取消",
                        DialogResult = DialogResult.Cancel,
                        Location = new Point(306, 344),
                        Size = new Size(68, 30),
                        FlatStyle = FlatStyle.Flat,
                        BackColor = Color.FromArgb(43, 44, 52),
                        ForeColor = dlg.ForeColor
                    };
                    cancelButton.FlatAppearance.BorderColor = Color.FromArgb(59, 60, 69);
                    dlg.Controls.Add(cancelButton);

                    var okButton = new Button
                    {
                        Text = "应用",
                        Location = new Point(382, 344),
                        Size = new Size(68, 30),
                        FlatStyle = FlatStyle.Flat,
                        BackColor = Color.FromArgb(143, 206, 0),
                        ForeColor = Color.Black
                    };
                    okButton.FlatAppearance.BorderSize = 0;
                    dlg.Controls.Add(okButton);
                    dlg.AcceptButton = okButton;
                    dlg.CancelButton = cancelButton;

                    // Rebuilds the selection from the list, then validates, saves and applies in
                    // that order; a validation or save failure shows a message and returns,
                    // leaving the dialog open with the preview still showing.
                    okButton.Click += (s, e) =>
                    {
                        var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < TopBarToolDefinitions.Length; i++)
                        {
                            if (checkedList.GetItemChecked(i)) selected.Add(TopBarToolDefinitions[i].Id);
                        }
                        string validationError;
                        if (!ValidateTopBarSelection(selected, out validationError))
                        {
                            MessageBox.Show(dlg, validationError, "顶部栏工具", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }

                        if (!SaveTopBarSelection(selected))
                        {
                            MessageBox.Show(dlg, "保存顶部栏配置失败，请检查当前用户配置目录权限。", "顶部栏工具", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }

                        // Reapplied after a successful save so the bar matches exactly what was
                        // persisted before the dialog is marked committed.
                        ApplyTopBarSelection(selected);
                        committed = true;
                        dlg.DialogResult = DialogResult.OK;
                        dlg.Close();
                    };

                    var result = owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
                    // Any exit other than a committed Apply, such as Cancel, Escape or the close
                    // box, reapplies the snapshot taken before the dialog opened, undoing every
                    // preview.
                    if (!committed || result != DialogResult.OK) ApplyTopBarSelection(committedSelection);
                }
            }
            catch (Exception ex)
            {
                // Errors from building or running the dialog are shown to the owner; if even that
                // message box fails, the error is dropped.
                try { MessageBox.Show(owner, "打开顶部栏工具设置失败：\r\n" + ex.Message, "顶部栏工具", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
            }
        }

        /// <summary>
        /// Catalog of top-bar tools: Id is the key stored in the saved selection and matches the
        /// shortcut command ids, Text is the list label, and OpenAction opens the tool on the host
        /// form. Array order fixes the dialog's row indexes.
        /// </summary>
        private static readonly TopBarToolDefinition[] TopBarToolDefinitions = new TopBarToolDefinition[]
        {
            new TopBarToolDefinition { Id = "tool.rotate", Text = "旋转工具", OpenAction = f => f.OpenRotateTool() },
            new TopBarToolDefinition { Id = "tool.azimuth-distance", Text = "方位角+距离", OpenAction = f => f.OpenWaypointGeneratorTool() },
            new TopBarToolDefinition { Id = "tool.corner-increment", Text = "夹角增量", OpenAction = f => f.OpenCornerIncrementTool() },
            new TopBarToolDefinition { Id = "tool.quick-home", Text = "起飞点设置", OpenAction = f => f.OpenQuickHomeTool() },
            new TopBarToolDefinition { Id = "tool.coordinate", Text = "坐标系转换", OpenAction = f => f.OpenCoordinateConverterTool() },
            new TopBarToolDefinition { Id = "tool.landing-route", Text = "起降航线", OpenAction = f => f.OpenLandingRouteTool() },
            new TopBarToolDefinition { Id = "tool.shift", Text = "平移工具", OpenAction = f => f.OpenWaypointShiftDialog() }
        };

        private sealed class TopBarToolDefinition
        {
            internal string Id;
            internal string Text;
            internal Action<RiwpHostForm> OpenAction;
        }

        /// <summary>
        /// Finds the form's private `_right` Panel by reflection, takes its child Panel at (0,60)
        /// as the page container, and makes it fill the rest of `_right` with each page docked to
        /// fill. If either panel is missing, it returns without changes.
        /// </summary>
        internal static void StretchToolboxPages(Form f)
        {
            try
            {
                var rightField = f.GetType().GetField("_right", BindingFlags.Instance | BindingFlags.NonPublic);
                var right = rightField?.GetValue(f) as Panel;
                if (right == null) return;

                Panel pages = null;
                foreach (Control control in right.Controls)
                {
                    var panel = control as Panel;
                    if (panel != null && panel.Location.X == 0 && panel.Location.Y == 60)
                    {
                        pages = panel;
                        break;
                    }
                }
                if (pages == null) return;

                pages.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                pages.Location = new Point(0, 60);
                // The height is clamped so a right panel shorter than 60 px gives zero, not a
                // negative size; for example, height 400 gives a 340 px page area.
                pages.Size = new Size(right.Width, Math.Max(0, right.Height - 60));
                foreach (Control control in pages.Controls)
                {
                    var page = control as Panel;
                    if (page != null) page.Dock = DockStyle.Fill;
                }

                // Keeps the page area sized to the right panel on every resize; once the pages
                // panel is disposed, the handler does nothing.
                right.SizeChanged += (s, e) =>
                {
                    try
                    {
                        if (pages.IsDisposed) return;
                        pages.Size = new Size(right.Width, Math.Max(0, right.Height - 60));
                        pages.PerformLayout();
                        pages.Refresh();
                    }
                    catch { }
                };
                pages.PerformLayout();
                pages.Refresh();
            }
            catch { }
        }

        /// <summary>
        /// The shortcut manager and activation controller are initialized with the main form before
        /// any command is registered. The activation handler is created only while the field is
        /// null, so repeated calls do not stack subscriptions; Exit unsubscribes it.
        /// </summary>
        private void InitializeShortcutSystem(Form mainForm)
        {
            try
            {
                SaShortcutManager.Initialize(mainForm);
                SaPluginActivationController.Initialize(mainForm);
                SaPluginActivationController.RegisterActivationShortcut();
                if (_toolboxActivationChangedHandler == null)
                {
                    _toolboxActivationChangedHandler = (sender, args) =>
                    {
                        try
                        {
                            // On activation, only the toolbox gear is ensured. On deactivation,
                            // the host form is closed and the gear detached.
                            if (SaPluginActivationController.IsActive)
                            {
                                // 插件激活/休眠不能重装 Flight Data 工具条；工具箱自身也保持常驻。
                                ScheduleMapToolboxGearEnsure();
                            }
                            else
                            {
                                try { if (form != null && !form.IsDisposed) form.Close(); } catch { }
                                DetachMapToolboxGearNoThrow();
                            }
                        }
                        catch { }
                    };
                    SaPluginActivationController.ActivationChanged += _toolboxActivationChangedHandler;
                }

                // Works only while the plugin is active; ShowWindow repeats the same check.
                SaShortcutManager.RegisterCommand("toolbox.open", "导航", "打开工具箱", "打开或前置海螺工具箱。", Keys.T | Keys.Control | Keys.Alt, delegate{
                    if (!SaPluginActivationController.IsActive) return;
                    ShowWindow();
                });
                // allowWhileDormant varies by command: azimuth-distance and coordinate always pass
                // true, the legacy landing route passes false, and the rest pass whether their id
                // is on the always-on top-bar list.
                SaShortcutManager.RegisterCommand("tool.rotate", "航点工具", "旋转工具", "围绕选定中心旋转航点。", Keys.D2 | Keys.Control, delegate{
                    InvokeDirectToolAction(f=>f.OpenRotateTool(), SaPluginActivationController.IsAlwaysOnTopBarCommand("tool.rotate"));
                });
                SaShortcutManager.RegisterCommand("tool.azimuth-distance", "航点工具", "方位角 + 距离", "按方位角和距离快速生成目标航点。", Keys.D3 | Keys.Control, delegate{
                    InvokeDirectToolAction(f=>f.OpenWaypointGeneratorTool(), true);
                });
                SaShortcutManager.RegisterCommand("tool.quick-home", "航点工具", "起飞点设置", "快速修改起飞点相对位置。", Keys.D4 | Keys.Control, delegate{
                    InvokeDirectToolAction(f=>f.OpenQuickHomeTool(), SaPluginActivationController.IsAlwaysOnTopBarCommand("tool.quick-home"));
                });
                SaShortcutManager.RegisterCommand("tool.corner-increment", "航点工具", "夹角增量", "按相对上一航段的夹角和距离，从基准航点生成一个航点。", Keys.D5 | Keys.Control, delegate{
                    InvokeDirectToolAction(f=>f.OpenCornerIncrementTool(), SaPluginActivationController.IsAlwaysOnTopBarCommand("tool.corner-increment"));
                });
                SaShortcutManager.RegisterCommand("tool.coordinate", "航点工具", "坐标系转换", "经纬度、投影坐标和格式转换。", Keys.C | Keys.Control | Keys.Alt, delegate{
                    InvokeDirectToolAction(f=>f.OpenCoordinateConverterTool(), true);
                });
                SaShortcutManager.RegisterCommand("tool.landing-route", "航点工具", "起降航线", "打开左侧智能起降航线工作区。", Keys.D6 | Keys.Control, delegate{
                    InvokeDirectToolAction(f=>f.OpenLandingRouteTool(), SaPluginActivationController.IsAlwaysOnTopBarCommand("tool.landing-route"));
                });
                SaShortcutManager.RegisterCommand("tool.landing-route-legacy", "航点工具", "旧版起降航线窗口", "仅通过快捷键打开旧版独立起降航线界面；可在工具箱快捷键设置中修改或清除。", Keys.L | Keys.Control | Keys.Alt, delegate{
                    InvokeDirectToolAction(f=>f.OpenLegacyLandingRouteTool(), false);
                });
                SaShortcutManager.RegisterCommand("tool.shift", "航点工具", "平移工具", "批量刚体平移选定航点。", Keys.M | Keys.Control | Keys.Alt, delegate{
                    InvokeDirectToolAction(f=>f.OpenWaypointShiftDialog(), SaPluginActivationController.IsAlwaysOnTopBarCommand("tool.shift"));
                });
                // Settings and navigation commands go through InvokeToolboxAction, which requires
                // activation and shows the host window; Keys.None registers a command with no
                // default key.
                SaShortcutManager.RegisterCommand("settings.shortcuts", "设置", "快捷键设置", "查看、修改、清除或恢复全部功能快捷键。", Keys.K | Keys.Control | Keys.Alt, delegate{
                    InvokeToolboxAction(f=>f.ShowHotkeyHelp());
                });
                SaShortcutManager.RegisterCommand("settings.plugin", "设置", "插件设置", "打开加密支持会话并一键回传黑匣子。", Keys.P | Keys.Control | Keys.Alt, delegate{
                    InvokeToolboxAction(f=>f.ShowPluginOptions());
                });
                SaShortcutManager.RegisterCommand("navigation.home", "导航", "工具箱主页", "切换到工具箱主页。", Keys.None, delegate{
                    InvokeToolboxAction(f=>f.NavigateHomePage());
                });
                SaShortcutManager.RegisterCommand("navigation.account", "导航", "账户与授权", "切换到账户和授权状态页面。", Keys.None, delegate{
                    InvokeToolboxAction(f=>f.NavigateAccountPage());
                });
            }
            catch (Exception ex)
            {
                // A failure in any step stops the remaining registrations; it is recorded in the
                // black-box log.
                try { SaBinaryBlackBoxLog.RecordException("Shortcut", "Initialize.Exception", ex); } catch { }
            }
        }

        /// <summary>
        /// Returns the live host form, or creates one when the field is null or disposed;
        /// FormClosed clears the field so the next call creates a fresh form.
        /// </summary>
        private RiwpHostForm GetOrCreateToolboxHost()
        {
            if (form != null && !form.IsDisposed) return form;
            form = new RiwpHostForm(this);
            form.FormClosed += (s, e) => { try { form = null; } catch { } };
            return form;
        }

        /// <summary>
        /// Runs a tool action on the host form without showing it. When allowWhileDormant is true,
        /// _allowDormantDirectToolDepth is raised for the duration of the action and lowered in
        /// finally, so the count stays balanced even if the action throws.
        /// </summary>
        private void InvokeDirectToolAction(Action<RiwpHostForm> action, bool allowWhileDormant = false)
        {
            // 左侧航点工具按钮仍然直接启动，避免打开完整宿主窗口；隐藏执行不改变全局工具箱显示状态。
            try
            {
                if (!allowWhileDormant && !SaPluginActivationController.IsActive) return;
                if (action == null) return;
                var main = MissionPlanner.MainV2.instance;
                // The authorization gate runs before any host form is created; a false result
                // stops the command silently.
                if (!EnsureUnlockedWindow(main)) return;
                var f = GetOrCreateToolboxHost();
                if (f == null || f.IsDisposed) return;
                Action invoke = () =>
                {
                    if (allowWhileDormant) Interlocked.Increment(ref _allowDormantDirectToolDepth);
                    try { action(f); }
                    catch (Exception ex) { try { RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordException("Shortcut", "DirectToolCommand.Exception", ex); } catch { } }
                    finally
                    {
                        if (allowWhileDormant) Interlocked.Decrement(ref _allowDormantDirectToolDepth);
                    }
                };
                // With a handle, the action is posted to the form's UI thread and runs after the
                // current message; otherwise it runs synchronously on the caller's thread.
                if (f.IsHandleCreated) f.BeginInvoke(invoke);
                else invoke();
            }
            catch { }
        }

        /// <summary>
        /// Unlike direct tool actions, this always requires activation and shows the host window
        /// first, then reads `form` afresh because ShowWindow may have replaced it.
        /// </summary>
        private void InvokeToolboxAction(Action<RiwpHostForm> action)
        {
            try
            {
                if (!SaPluginActivationController.IsActive) return;
                ShowWindow();
                var f = form;
                if (f == null || f.IsDisposed || action == null) return;
                Action invoke = () =>
                {
                    try { action(f); }
                    catch (Exception ex) { try { RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordException("Shortcut", "Command.Exception", ex); } catch { } }
                };
                if (f.IsHandleCreated) f.BeginInvoke(invoke);
                else invoke();
            }
            catch { }
        }

        /// <summary>
        /// Each setup step has its own guard, so one failing hook does not block the others; the
        /// outer catch still lets the final visibility refresh run.
        /// </summary>
        public override bool Loaded()
        {
            try
            {
                try { MissionPlannerExtraCommandBridge.EnsureInstalled(); } catch (Exception ex) {
                    try { SaBinaryBlackBoxLog.RecordException("MissionCommands", "ExtraCatalog.Loaded.Exception", ex); } catch { }
                }

                HookMainMenu_WaypointGeneratorTool();
                HookMainMenu_RotateTool();

                // Existing items are normalized before the visible selection is read, so the
                // whitelist is built from the settled state.
                NormalizeExistingTopBarItemsNoThrow();
                // 载入阶段即把用户保存的顶部栏白名单接入激活控制器；
                // 这样工具不会先在激活前显示，再被激活控制器补刷隐藏。
                SaPluginActivationController.SetAlwaysOnTopBarCommands(GetCurrentVisibleTopBarSelection());
                // 读取和布局这些 ToolStrip 项目很容易惊动 Mission Planner 自己的
                // CommandTab/OpenToolStrip 刷新；延后到首页显示后的正常窗口消息里应用，
                // 并明确避开 SuspendLayout/ResumeLayout。
                ScheduleSavedTopBarPreferencesApply();

                RemoveLegacyToolboxTopMenuNoThrow();


                // 挂到 MapToolbar 底部（启动阶段就挂载，避免首次打地图才生成）
                ScheduleMapToolboxGearEnsure();
                // 撤回/重做按钮（Ctrl+Z / Ctrl+Y）与地图中键框选航点：此时 Flight Plan 已就绪。
                try { RotateWaypointsPlugin.UndoGateway.EnsureAttached(true); } catch { }
                // FlightPlanner is null when the main window is not available; Attach receives
                // that value as it is.
                BoxWaypointSelectionTool.Attach(MissionPlanner.MainV2.instance?.FlightPlanner);


                // 统一设置航点生成入口的文字和颜色
                var menu = MissionPlanner.MainV2.instance?.MainMenu?.Items;
                // If the main menu is unavailable, the method returns here, so neither the update
                // check nor the final RefreshVisibility call runs.
                if (menu == null) return true;
                foreach (var item in menu.OfType<ToolStripItem>())
                {
                    var t = (item.Text ?? "").Trim();
                    // Three older labels for the generator entry are all changed to one text and
                    // colour.
                    if (t == "航点生成工具" || t == "航点生成" || t == "方位角+距离")
                    {
                        item.Text = "方位角+距离";
                        item.ForeColor = Color.White;
                    }
                }

                // 插件版本检查（不弹锁窗）：仅在启动时后台检查一次
                if (!_updateChecked)
                {
                    // The flag is set before the check starts, so a check that throws is still not
                    // retried on a later Loaded call.
                    _updateChecked = true;
                    try {
                        var buildVersion = SaClientBuildInfo.ProductVersion;
                        PluginUpdateChecker.CheckInBackground(MissionPlanner.MainV2.instance, buildVersion);
                    } catch { }
                }
            }
            catch { }
            SaPluginActivationController.RefreshVisibility();
            return true;
        }
        /// <summary>
        /// Reuses the existing window by showing, activating and raising it; if that throws, it
        /// falls through and creates a new one. A new window is shown without an owner first and
        /// with the main window as owner only if that fails.
        /// </summary>
        private void ShowWindow()
        {
            if (!SaPluginActivationController.IsActive) return;
            if (form != null && !form.IsDisposed)
            {
                // 已经有窗口就直接显示
                try
                {
                    if (!form.Visible)
                        form.Show();
                    form.Activate();
                    form.BringToFront();
                    return;
                }
                catch { /*失败则重新创建*/ }
            }

            form = new RiwpHostForm(this);
            form.FormClosed += (s, e) => { try { form = null; } catch { } };

            // 不指定父窗口，可自由拖动
            try { form.Show(); }
            catch
            {
                try { form.Show(MissionPlanner.MainV2.instance); } catch { }
            }
        }
        /// <summary>
        /// Owns a native module handle and frees it with FreeLibrary on release; a zero handle or
        /// an exception reports success, so release never fails.
        /// </summary>
        private sealed class SafeLibraryHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
        {
            private SafeLibraryHandle() : base(true) { }
            public SafeLibraryHandle(IntPtr handle, bool ownsHandle = true) : base(ownsHandle)
            {
                SetHandle(handle);
            }
            protected override bool ReleaseHandle()
            {
                try
                {
                    if (handle != IntPtr.Zero)
                        return RelativeInsertWaypointsPlugin.FreeLibrary(handle);
                }
                catch { }
                return true;
            }
        }

        private static readonly ConcurrentDictionary<Type, MethodInfo[]> _candidateMethodsCache = new ConcurrentDictionary<Type, MethodInfo[]>();
        /// <summary>
        /// Teardown order: the shared side panel is detached first, then the host form is closed,
        /// the activation handler removed, the gear and legacy menu removed, the always-on list
        /// cleared with null, and the memory manager's timers stopped. It returns false only when
        /// an unguarded step such as form.Close throws.
        /// </summary>
        public override bool Exit()
        {
            try
            {
                try { MpFlightPlannerSidePanelHost.DetachSharedForHostShutdown(); } catch { }

                //关闭本插件打开的窗体
                if (form != null && !form.IsDisposed)
                    form.Close();

                // 取消插件顶部右侧按钮菜单（不影响用户自己的自定义）
                try
                {
                    if (_toolboxActivationChangedHandler != null)
                    {
                        SaPluginActivationController.ActivationChanged -= _toolboxActivationChangedHandler;
                        _toolboxActivationChangedHandler = null;
                    }
                }
                catch { }
                DetachMapToolboxGearNoThrow();
                RemoveLegacyToolboxTopMenuNoThrow();

                try { SaPluginActivationController.SetAlwaysOnTopBarCommands(null); } catch { }

                // 停止插件 gz 的定时任务
                try { MemGeom.MemoryManager.Instance.DisableBackgroundGc(); MemGeom.MemoryManager.Instance.DisableLogging(); } catch { }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("RelativeInsertWaypointsPlugin Exit 异常: " + ex.Message);
                return false;
            }
        }


        /// <summary>
        /// 固定时间比较，避免签名比较中的时序侧信道。
        /// </summary>
        private static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            // A null on either side or a length mismatch returns false right away; only
            // equal-length contents are compared.
            if (a == null || b == null) return false;
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++)
            {
                // Each byte pair's XOR is ORed in, and the loop visits every index wherever the
                // first mismatch lies. For {1,2} against {1,3}, diff goes 0 then 1, so the result
                // is false.
                diff |= a[i] ^ b[i];
            }
            return diff == 0;
        }

        /// <summary>
        /// Tries cheaper checks first: the cached unlock, then saved login state, then current
        /// authorization, and only then a modal login prompt, which is guarded against opening
        /// twice.
        /// </summary>
        private bool EnsureUnlockedWindow(System.Windows.Forms.IWin32Window owner)
        {

            // A cached unlock still has to pass the strict revocation check on every call.
            if (_unlocked && QuantumRevocationGuard.EnsureBusinessAllowedStrict(owner)) { return true; }

            // 兼容旧版：若已完成【用户登录 + 授权激活】，则不再额外弹解锁窗口
            try
            {
                QuantumAuthState.Reload();
                // The AppDomain value is read as bool?, so a missing or non-bool entry counts as
                // not unlocked.
                if (QuantumAuthState.IsLoggedIn || (AppDomain.CurrentDomain.GetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN") as bool?) == true)
                {
                    if (QuantumRevocationGuard.EnsureBusinessAllowedStrict(owner))
                    {
                        _unlocked = true;
                        return true;
                    }
                }
            }
            catch { }

            // 如果当前仍是有效的授权状态，则直接放行（无需重复输入）
            if (QuantumAuthClient.EnsureAuthorized(owner))
            {
                _unlocked = true;
                return true;
            }

            // 延迟登录：未激活时不强行弹窗，只弹菜单/交互窗口。
            if (QuantumAccessGate.ShouldDeferInteractiveLoginPrompt()) return false;

            // 防止重复弹窗：启动时可能触发多个入口，避免出现两个登录/授权窗口
            try
            {
                // This early return happens before the finally below is entered, so it leaves the
                // flag set by the prompt that is already open.
                if ((AppDomain.CurrentDomain.GetData("QUANTUM_LOGIN_PROMPT_OPEN_GLOBAL") as bool?) == true)
                    return false;
                AppDomain.CurrentDomain.SetData("QUANTUM_LOGIN_PROMPT_OPEN_GLOBAL", true);
            }
            catch { }

            try
            {
                Control main = MissionPlanner.MainV2.instance as Control;
                // When called off the UI thread, it re-enters this method on the main window's
                // thread and returns that call's result.
                if (main != null && main.InvokeRequired)
                {
                    bool result = false;
                    main.Invoke(new Action(() => result = EnsureUnlockedWindow(owner)));
                    return result;
                }
                // The login dialog is modal and owned by the main window when one exists; its own
                // dialog result is not used.
                using (var login = new RotateWaypointsPlugin1.QuantumLoginForm())
                {
                    login.StartPosition = FormStartPosition.CenterParent;
                    if (MissionPlanner.MainV2.instance != null)
                        login.ShowDialog(MissionPlanner.MainV2.instance);
                    else
                        login.ShowDialog();
                }

                // Authorization is checked again after the dialog closes; only that decides
                // whether the feature unlocks.
                if (QuantumAuthClient.EnsureAuthorized(owner))
                {
                    _unlocked = true;
                    return true;
                }

                MessageBox.Show(owner, "请先登录并完成授权后使用本功能。", "未登录/未授权", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            finally
            {
                // Clears the prompt flag on every path past this point, including the UI-thread
                // re-entry and exceptions.
                try { AppDomain.CurrentDomain.SetData("QUANTUM_LOGIN_PROMPT_OPEN_GLOBAL", false); } catch { }
            }
        }

    }
}
