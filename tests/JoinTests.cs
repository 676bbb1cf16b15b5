using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using static TORLERO.Tests.AddIn;

namespace TORLERO.Tests
{
    // LX_TJYS, LX_SCBB, LX_NCT and LX_NKBZ: the parts the first commit holds, started by their commands.
    public class JoinTests
    {
        static List<Entity> Added(Database db) => AddIn.Entities(db).Skip(1).ToList();

        [Fact]
        public void TjysDrawsASwatchForEachEnabledGroupStacked()
        {
            LXSettings.TjysCabEnabled = LXSettings.TjysDoorEnabled = true;
            LXSettings.TjysSkipEnabled = false;
            LXSettings.TjysTextHeight = 50; LXSettings.TjysDoorThick = 18;
            AddIn.WhenShown<Form>(f =>
            {
                // A name with a space is typed into the cabinet name field (key down, then its character), then OK.
                var name = (TextBox)f.GetType().GetField("txtCabName", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);
                name.Text = ""; name.Focus();
                var wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
                foreach (char c in "A B")
                    foreach (int msg in new[] { 0x100, 0x102 })
                        wndProc.Invoke(name, new object[] { Message.Create(name.Handle, msg, (System.IntPtr)(msg == 0x100 ? char.ToUpper(c) : c), System.IntPtr.Zero) });
                if (!f.IsDisposed) f.Controls.OfType<Button>().First(b => b.Text == "确定").PerformClick();
            });
            var (host, _) = AddIn.Run(db => AddIn.Add(db, Rect(0, 0, 600, 800)), "LX_TJYS", "1000,1000");
            var added = Added(host.Database);
            // Squares of 10 text heights, one text height apart, each with its fill and texts.
            Assert.Equal(new[] { (1000.0, 500.0, 1500.0, 1000.0), (1000.0, -50.0, 1500.0, 450.0) }, added.OfType<Polyline>().Select(Box));
            Assert.Equal(2, added.OfType<Hatch>().Count());
            Assert.EndsWith(" 18厚", added.OfType<DBText>().Last().TextString);
            Assert.StartsWith("柜门：", added.OfType<DBText>().Last().TextString);
            Assert.Contains(added.OfType<DBText>(), t => t.TextString.StartsWith("柜体：") && t.TextString.Contains("A B"));
        }

        [Fact]
        public void ScbbPlacesBackPanelsInBothModes()
        {
            typeof(CabinetBuilder).GetField("_scbbRecognitionMode", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            // S: recognition mode, click near the left edge; S: line mode, line at y=600, panel on the side below,
            // the same line picked right to left, then a vertical line at x=600 with the panel on its left.
            var (host, _) = AddIn.Run(db => AddIn.Add(db, Rect(0, 0, 600, 800)),
                "LX_SCBB", "S", "50,400", "S", "0,600", "600,600", "300,500", "600,600", "0,600", "300,500", "600,0", "600,300", "500,100", "");
            double off = LXSettings.BackSlotOffset, t = LXSettings.BackThick, d = LXSettings.BackSlotDepth;
            Assert.Equal(new[] { (off, -d, off + t, 800 + d), (-d, 600 - off - t, 600 + d, 600 - off), (-d, 600 - off - t, 600 + d, 600 - off),
                (600 - off - t, -d, 600 - off, 300 + d) }, Added(host.Database).Select(Box));
        }

        [Fact]
        public void NctStacksDrawersAndAvoidsTheSideUnderTheCursor()
        {
            // Left third of the space: the left strip is kept free.
            var (host, _) = AddIn.Run(db => AddIn.Add(db, Rect(0, 0, 600, 800)), "LX_NCT", "3", "100,400");
            double g = LXSettings.InnerDrawerGap, a = LXSettings.InnerDrawerAvoid, h = (800 - 4 * g) / 3;
            var added = Added(host.Database);
            Assert.Equal((a, 0.0, a, 800.0), Box(added[0]));
            Assert.Equal(Enumerable.Range(0, 3).Select(i => (a + g, g + i * (h + g), 600 - g, g + i * (h + g) + h)),
                added.OfType<Polyline>().Select(Box));
        }

        [Fact]
        public void NkbzDimensionsGapsOfManyLinesAndLengthOfOne()
        {
            var (host, _) = AddIn.Run(db => AddIn.Add(db, new Line(new Point3d(0, 0, 0), new Point3d(600, 0, 0)),
                    new Line(new Point3d(0, 300, 0), new Point3d(600, 300, 0)), new Line(new Point3d(0, 550, 0), new Point3d(600, 550, 0)),
                    new Line(new Point3d(0, 800, 0), new Point3d(600, 800, 0))),
                "LX_NKBZ", "C -10,-10 610,810", "700,400", "LX_NKBZ", "C 100,295 110,305", "300,350");
            var dims = AddIn.Entities(host.Database).OfType<RotatedDimension>().ToList();
            Assert.Equal(new[] { 300.0, 250, 250, 600 }, dims.Select(x => x.Measurement));
            Assert.All(dims.Take(3), x => Assert.Equal(700, x.DimLinePoint.X));
            Assert.Equal(350, dims[3].DimLinePoint.Y);
        }
    }
}
