/*
 * Drives the add-in's WinForms dialogs and palette the way a user would, then checks the drawing,
 * the host output and the saved settings. Handlers passed to WhenShown or WhenTitled run when the
 * matching form appears, so they are registered before the action that opens it. Private or
 * protected members such as OnClick, OnDragDrop, ProcessKeyMessage and the palette's _ps field are
 * reached by reflection. Each test undoes what it persisted, TT presets or the panel JSON, in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using Xunit;

namespace TORLERO.Tests
{
    public class TextPanelTests
    {
        /// <summary>
        /// Flattens the control tree depth-first, each control before its children, so First()
        /// finds the earliest match in that order.
        /// </summary>
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        /// <summary>
        /// Closed 600×800 rectangle with corners (0,0), (600,0), (600,800) and (0,800); the KJMB
        /// test expects lines between opposite corners.
        /// </summary>
        static Polyline Box()
        {
            var pl = new Polyline();
            var pts = new[] { new Point2d(0, 0), new Point2d(600, 0), new Point2d(600, 800), new Point2d(0, 800) };
            for (int i = 0; i < 4; i++) pl.AddVertexAt(i, pts[i], 0, 0, 0);
            pl.Closed = true;
            return pl;
        }

        [Fact]
        public void TtSuggestsByInitialsKeepsAnAddedPresetAndPlacesTwoTexts()
        {
            string[] shown = null;
            string tabbed = null;
            try
            {
                // LX_TT shows TTForm during the run below, so this handler must be registered
                // first.
                AddIn.WhenShown<TTForm>(f =>
                {
                    // 添加 a preset through the input window, then type the initials of it.
                    AddIn.WhenShown<InputForm>(i => { All(i).OfType<TextBox>().First().Text = "抽屉"; All(i).OfType<Button>().First(b => b.Text == "确定").PerformClick(); });
                    All(f).OfType<Button>().First(b => b.Text == "添加").PerformClick();
                    var box = All(f).OfType<TextBox>().First(t => t.Multiline);
                    // "ct" is matched against the presets' initials, so the list should offer only
                    // the preset just added.
                    box.Text = "ct";
                    var list = All(f).OfType<ListBox>().First();
                    shown = list.Items.Cast<string>().ToArray();
                    // Tab through the box's own key handling, as the message loop hands it on: preview first, then KeyDown.
                    var tab = Message.Create(box.Handle, 0x100, (IntPtr)Keys.Tab, IntPtr.Zero);
                    if (box.PreProcessControlMessage(ref tab) == PreProcessControlState.MessageNeeded) typeof(Control).GetMethod("ProcessKeyMessage", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, new object[] { tab });
                    tabbed = box.Text;
                    list.SelectedIndex = 0;
                    // ListBox has no PerformClick, so the protected OnClick is invoked to pick
                    // item 0.
                    typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(list, new object[] { EventArgs.Empty });
                    All(f).OfType<Button>().First(b => b.Text == "确定").PerformClick();
                });
                // A click, then Enter places the second text at the last point.
                var (host, output) = AddIn.Run(null, "LX_TT", "100,200", "", "ESC");
                Assert.Equal(new[] { "抽屉" }, shown);
                Assert.Equal("抽屉", tabbed);
                var texts = AddIn.Entities(host.Database).OfType<MText>().ToList();
                Assert.Equal(2, texts.Count);
                Assert.All(texts, t => { Assert.Equal("抽屉", t.Contents); Assert.Equal(new Point3d(100, 200, 0), t.Location); });
                Assert.Contains("使用上次位置", output);
                // The in-memory presets are cleared before reloading, so finding "抽屉" afterwards
                // proves the preset was written to the config.
                LXSettings.TTPresetTexts.Clear();
                LXSettings.LoadParams(); // the next start reads the saved presets
                Assert.Contains("抽屉", LXSettings.TTPresetTexts);
            }
            finally
            {
                // Removing and saving keeps the preset out of the shared config file;
                // ClearAllRecords resets TTCommands for later tests.
                LXSettings.TTPresetTexts.Remove("抽屉");
                LXSettings.SaveConfig();
                TTCommands.ClearAllRecords();
            }
        }

        [Fact]
        public void KjmbPaletteAddsACommandThatItsButtonRuns()
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TORLERO", "kjkb_panel.json");
            // null means the panel file did not exist before the test, so finally deletes it
            // instead of restoring it.
            string saved = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                var (host, _) = AddIn.Run(db => AddIn.Add(db, Box()), "LX_KJMB");
                var ps = (PaletteSet)typeof(KjkbPanel).GetField("_ps", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(KjkbPanel.Instance);
                Assert.True(ps.Visible);
                Button Btn(string text) => All(ps.Window).OfType<Button>().First(b => b.Text == text);
                Btn("编辑").PerformClick();
                AuthTests.WhenTitled("添加命令", f =>
                {
                    var list = All(f).OfType<ListBox>().First();
                    // List entries start with the command name and a space; if none matches,
                    // FindIndex returns -1 and nothing is selected.
                    list.SelectedIndex = list.Items.Cast<string>().ToList().FindIndex(s => s.StartsWith("LX_XX "));
                    All(f).OfType<Button>().First(b => b.Text == "确定").PerformClick();
                });
                Btn("添加命令").PerformClick();
                // The edit-mode button is kept so the test can check that leaving edit mode
                // disposed it.
                var old = All(ps.Window).OfType<CmdButton>().Single(b => b.Command == "LX_XX");
                Btn("完成").PerformClick();
                Assert.True(old.IsDisposed); // the rebuild let go of the edit-mode buttons
                All(ps.Window).OfType<CmdButton>().Single(b => b.Command == "LX_XX").PerformClick();
                // Input is supplied before Idle because the command the button sent reads its
                // point while the host processes it.
                HostIO.In = new StringReader("300,400\n");
                host.Idle(); // the host runs what the button sent
                // Expects exactly two lines, the diagonals of the rectangle added in setup.
                Assert.Equal(new[] { (new Point3d(0, 0, 0), new Point3d(600, 800, 0)), (new Point3d(0, 800, 0), new Point3d(600, 0, 0)) },
                    AddIn.Entities(host.Database).OfType<Line>().Select(l => (l.StartPoint, l.EndPoint)));
                // In edit mode LX_XX is dropped on the first button of a group of three: it only changes group.
                string[] group = { "LX_ZLB", "LX_SCCB", "LX_PYDX" };
                KjkbPanel.Instance.Config.Categories.Add("常用");
                // The group is added directly to the config; entering edit mode again rebuilds the
                // palette so that "常用" gets its own area.
                KjkbPanel.Instance.Config.Items.AddRange(group.Select(c => new KjkbPanel.PanelItem { Command = c, Category = "常用" }));
                Btn("编辑").PerformClick();
                var area = All(ps.Window).OfType<FlowLayoutPanel>().Single(p => (p.Tag as string) == "常用");
                // DragEventArgs carries screen coordinates, so a point 5 pixels inside the first
                // button is converted with PointToScreen.
                var pt = area.Controls.OfType<CmdButton>().First().PointToScreen(new System.Drawing.Point(5, 5));
                typeof(Control).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(area,
                    new object[] { new DragEventArgs(new DataObject(DataFormats.Text, "LX_XX"), 0, pt.X, pt.Y, DragDropEffects.Move, DragDropEffects.Move) });
                // Dropping on the first button places LX_XX ahead of the whole group and moves it
                // out of its earlier category.
                Assert.Equal(new[] { "LX_XX" }.Concat(group), KjkbPanel.Instance.Config.Items.Where(i => i.Category == "常用").Select(i => i.Command));
                ps.Window.Close();
                Assert.False(ps.Visible);
                // Closing the window hides the palette, and the file is expected to hold LX_XX by
                // then.
                Assert.Contains("\"Command\": \"LX_XX\"", File.ReadAllText(file));
            }
            finally
            {
                // Removes LX_XX and every item in "常用" so the singleton panel's config is as it
                // was for later tests.
                KjkbPanel.Instance.Config.Items.RemoveAll(i => i.Command == "LX_XX" || i.Category == "常用");
                KjkbPanel.Instance.Config.Categories.Remove("常用");
                if (saved == null) File.Delete(file); else File.WriteAllText(file, saved);
            }
        }
    }
}
