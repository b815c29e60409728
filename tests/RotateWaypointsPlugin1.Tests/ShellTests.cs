using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MPGroundStation;
using Xunit;

namespace RotateWaypointsPlugin1.Tests
{
    [Collection("Licence")]
    public class ShellTests
    {
        static ShellTests() { LoopbackSettings.Ensure(); }

        private static T Find<T>(Control root, string name) where T : Control
        {
            return (T)root.Controls.Find(name, true)[0];
        }

        [Fact]
        public void ShortcutChangedInTheSettingsWindowIsSavedAndApplied()
        {
            int fired = 0;
            bool changed = false, dispatched = false;
            UiThread.Run(() =>
            {
                SaShortcutManager.Initialize(null);
                SaShortcutManager.RegisterCommand("test.shell-change", "测试", "测试功能", "", Keys.Control | Keys.Alt | Keys.F11, () => fired++);
                using (SaShortcutSettingsForm form = new SaShortcutSettingsForm())
                {
                    form.Show();
                    ListView list = Find<ListView>(form, "shortcutList");
                    list.Items.Cast<ListViewItem>().First(i => (string)i.Tag == "test.shell-change").Selected = true;
                    changed = form.ChangeSelected(Keys.F9);
                }
                // The key filter the manager installed now runs the command on the new key.
                IMessageFilter filter = (IMessageFilter)typeof(SaShortcutManager).GetField("_filter", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Message m = Message.Create(IntPtr.Zero, 0x0100, (IntPtr)(int)Keys.F9, IntPtr.Zero);
                dispatched = filter.PreFilterMessage(ref m);
                UiThread.PumpUntil(() => fired > 0, 5000);
            });

            Assert.True(changed);
            Assert.Equal("F9", SaShortcutManager.GetBindingText("test.shell-change"));
            string saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RotateWaypointsPlugin1", "shortcuts.txt");
            Assert.Contains("test.shell-change=" + (int)Keys.F9, File.ReadAllLines(saved));
            Assert.True(dispatched);
            Assert.Equal(1, fired);
        }

        [Fact]
        public void ShortcutSettingsRefuseATakenKeyAndAPlainKeyAndRestoreDefaults()
        {
            bool taken = true, plain = true;
            string status = null;
            UiThread.Run(() =>
            {
                SaShortcutManager.RegisterCommand("test.shell-a", "测试", "功能甲", "", Keys.Control | Keys.Alt | Keys.F7, () => { });
                SaShortcutManager.RegisterCommand("test.shell-b", "测试", "功能乙", "", Keys.Control | Keys.Alt | Keys.F8, () => { });
                using (SaShortcutSettingsForm form = new SaShortcutSettingsForm())
                {
                    form.Show();
                    ListView list = Find<ListView>(form, "shortcutList");
                    list.Items.Cast<ListViewItem>().First(i => (string)i.Tag == "test.shell-b").Selected = true;
                    taken = form.ChangeSelected(Keys.Control | Keys.Alt | Keys.F7);
                    status = Find<Label>(form, "statusLabel").Text;
                    plain = form.ChangeSelected(Keys.A);
                    Assert.True(form.ChangeSelected(Keys.Control | Keys.Alt | Keys.F6));
                }
            });

            Assert.False(taken);
            Assert.Contains("功能甲", status);
            Assert.False(plain);
            Assert.Equal("Ctrl+Alt+F6", SaShortcutManager.GetBindingText("test.shell-b"));
            SaShortcutManager.RestoreDefaults();
            Assert.Equal("Ctrl+Alt+F8", SaShortcutManager.GetBindingText("test.shell-b"));
        }

        [Fact]
        public void PluginSettingsPageRefusesASupportMessageWithoutSignIn()
        {
            using (new LicenceServerStandIn())
            {
                UiThread.Run(() =>
                {
                    using (Form host = new Form { Size = new System.Drawing.Size(900, 700) })
                    {
                        SaPluginOptionsControl options = new SaPluginOptionsControl();
                        host.Controls.Add(options);
                        host.Show();
                        TextBox message = All(options).OfType<TextBox>().Single(t => t.Multiline);
                        message.Text = "航线无法写入";
                        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(message, new object[] { new KeyEventArgs(Keys.Enter) });
                        Assert.True(UiThread.PumpUntil(() => All(options).OfType<Label>().Any(l => l.Text == "发送失败"), 30000));
                        // The text stays for another try.
                        Assert.Equal("航线无法写入", message.Text);
                    }
                });
            }
        }

        private static System.Collections.Generic.IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        [Fact]
        public void CoordinateConverterConvertsBothWaysAndRefusesAnOutOfRangeLatitude()
        {
            UiThread.Run(() =>
            {
                using (LatLonConverterForm form = new LatLonConverterForm())
                {
                    Find<NumericUpDown>(form, "decimals").Value = 4;
                    Find<TextBox>(form, "latDecimal").Text = "30.5125";
                    Find<TextBox>(form, "lonDecimal").Text = "-120.25";
                    Assert.True(form.ConvertDecimalToDms(), Find<Label>(form, "statusLabel").Text);
                    Assert.Equal(new[] { "30", "30", "45.0000" }, new[] { "latDeg", "latMin", "latSec" }.Select(n => Find<TextBox>(form, n).Text));
                    Assert.Equal(new[] { "-120", "15", "0.0000" }, new[] { "lonDeg", "lonMin", "lonSec" }.Select(n => Find<TextBox>(form, n).Text));

                    Find<TextBox>(form, "latDecimal").Text = "";
                    Find<TextBox>(form, "lonDecimal").Text = "";
                    Assert.True(form.ConvertDmsToDecimal());
                    Assert.Equal("30.5125", Find<TextBox>(form, "latDecimal").Text);
                    Assert.Equal("-120.2500", Find<TextBox>(form, "lonDecimal").Text);

                    Find<TextBox>(form, "latDecimal").Text = "91";
                    Find<TextBox>(form, "lonDecimal").Text = "";
                    Find<TextBox>(form, "latDeg").Text = "7";
                    Assert.False(form.ConvertDecimalToDms());
                    Assert.Equal("7", Find<TextBox>(form, "latDeg").Text);
                    Assert.Contains("纬度", Find<Label>(form, "statusLabel").Text);
                }
            });
        }
    }
}
