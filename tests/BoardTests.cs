using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using TorleroHost;
using Xunit;
using static TORLERO.Tests.AddIn;

namespace TORLERO.Tests
{
    public class BoardTests
    {
        /// <summary>Two spaces 800 high: 0..600 and 600..1200.</summary>
        static void TwoBays(Database db) => AddIn.Add(db, Rect(0, 0, 1200, 800), new Line(new Point3d(600, 0, 0), new Point3d(600, 800, 0)));

        /// <summary>What the commands added after the two entities of TwoBays.</summary>
        static List<Entity> Added(Host host) => AddIn.Entities(host.Database).Skip(2).ToList();

        [Fact]
        public void BjbfPlacesBoardOffsetFromNearestEdgeAndSavesTheOffset()
        {
            string cfg = Path.Combine(AddIn.Dir, "lx_config.txt");
            string saved = File.ReadAllText(cfg);
            try
            {
                // A board longer than board_max_length keeps its red warning colour on the layer.
                File.WriteAllLines(cfg, saved.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => !l.StartsWith("last_board_offset="))
                    .Select(l => l.StartsWith("board_max_length=") ? "board_max_length=500" : l));
                LXSettings.LoadParams();
                // Click near the right edge (1200) of the second space: board 21.5 in, 18 thick.
                var (host, _) = AddIn.Run(TwoBays, "LX_BJBF", "21.5", "1180,400");
                var board = Added(host).Single();
                Assert.Equal((1160.5, 0.0, 1178.5, 800.0), Box(board));
                Assert.Equal(1, board.ColorIndex);
                Assert.Contains("last_board_offset=21.5", File.ReadAllText(cfg));
            }
            finally
            {
                File.WriteAllText(cfg, saved);
                LXSettings.LoadParams();
            }
        }

        [Fact]
        public void ZlbCentresBoardOnClickAndSpaceToggles()
        {
            var (host, _) = AddIn.Run(TwoBays, "LX_ZLB", "300,400", "", "900,200", "ESC");
            Assert.Equal(new[] { (291.0, 0.0, 309.0, 800.0), (600.0, 191.0, 1200.0, 209.0) }, Added(host).Select(Box));
        }

        [Fact]
        public void SccbSpreadsShelvesEvenlyInClickedSpace()
        {
            // (800 - 3 * 18) / 4 = 186.5 per gap.
            var (host, _) = AddIn.Run(TwoBays, "LX_SCCB", "3", "900,400");
            Assert.Equal(new[] { (600.0, 186.5, 1200.0, 204.5), (600.0, 391.0, 1200.0, 409.0), (600.0, 595.5, 1200.0, 613.5) }, Added(host).Select(Box));
        }

        [Fact]
        public void PydxDrawsLineOffsetFromNearestEdge()
        {
            var (host, _) = AddIn.Run(TwoBays, "LX_PYDX", "50", "300,790");
            Assert.Equal((0.0, 750.0, 600.0, 750.0), Box(Added(host).OfType<Line>().Single()));
        }

        [Fact]
        public void GzxDrawsAxisXlinesThatBoundSpaces()
        {
            // The horizontal Xline at Y=300 splits the first space, so a click at 300,310 sees
            // its bottom edge 10 away and the offset line goes to Y=320.
            var (host, _) = AddIn.Run(TwoBays, "LX_GZX", "100,300", "", "900,500", "ESC", "LX_PYDX", "20", "300,310");
            var added = Added(host);
            Assert.Equal(new[] { (100.0, 300.0, 1.0, 0.0), (900.0, 500.0, 0.0, 1.0) },
                added.OfType<Xline>().Select(x => (x.BasePoint.X, x.BasePoint.Y, x.UnitDir.X, x.UnitDir.Y)));
            Assert.Equal((0.0, 320.0, 600.0, 320.0), Box(added.OfType<Line>().Single()));
        }

        [Fact]
        public void TjgsPlanDrawsStripAndHatchedSlats()
        {
            // Form defaults: plan mode, depth 27, slot 3, slats 18 with gap 18 from the left.
            // Space 0..600 x 0..20: strip from 3 down by 27 - 20 + 3 = 10, i.e. Y -7..3.
            AddIn.WhenShown<Form>(f => f.AcceptButton.PerformClick());
            var (host, _) = AddIn.Run(db => AddIn.Add(db, Rect(0, 0, 600, 20)), "LX_TJGS", "300,10");
            var added = AddIn.Entities(host.Database).Skip(1).ToList();
            var slats = Enumerable.Range(0, 17).Select(i => (36.0 * i, -7.0, 36.0 * i + 18, 3.0));
            Assert.Equal(new[] { (0.0, -7.0, 600.0, 3.0) }.Concat(slats), added.OfType<Polyline>().Select(Box));
            var hatches = added.OfType<Hatch>().ToList();
            Assert.Equal(17, hatches.Count);
            Assert.All(hatches, h => { Assert.Equal("ANGLE", h.PatternName); Assert.Equal(8, h.ColorIndex); });
        }
    }
}
