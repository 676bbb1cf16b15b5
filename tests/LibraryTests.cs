using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using static TORLERO.Tests.AddIn;

namespace TORLERO.Tests
{
    public class LibraryTests
    {
        static void Click(Control c) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });

        /// <summary>Cabinet 600 x 800, 18 boards: inner space 18..582, shelf 391..409.</summary>
        static void DrawCabinet(Database db) => AddIn.Add(db, Rect(0, 0, 600, 800), L(18, 18, 582, 18), L(18, 391, 582, 391),
            L(18, 409, 582, 409), L(18, 782, 582, 782), L(18, 18, 18, 782), L(582, 18, 582, 782));

        [Fact]
        public void TukuExplodedInsertFlattensTheSampleAndLeavesOtherBlocks()
        {
            // The drawing's own block 柜脚 (one line) at -200,200 must stay a reference.
            AddIn.WhenShown<TukuForm>(f =>
            {
                Click(f.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<StyleCard>().Single(c => c.Name == "示例柜门"));
                f.Controls.OfType<GroupBox>().Single().Controls.OfType<RadioButton>().Single(r => r.Text == "炸开").Checked = true;
                f.Controls.OfType<Button>().Single(b => b.Text == "插入").PerformClick();
            });
            var (host, output) = AddIn.Run(db =>
            {
                var bt = (BlockTable)db.TransactionManager.TopTransaction.GetObject(db.BlockTableId, OpenMode.ForWrite);
                var foot = new BlockTableRecord { Name = "柜脚" };
                bt.Add(foot);
                foot.AppendEntity(L(0, 0, 40, 0));
                AddIn.Add(db, new BlockReference(new Point3d(-200, 200, 0), foot.ObjectId));
            }, "LX_TUKU", "1000,500");
            var ents = AddIn.Entities(host.Database);
            // Sample: door 400 x 700, handle block (line 0,0-0,100) at 360,300, dynamic hinge block at 0,100.
            Assert.Equal((1000.0, 500.0, 1400.0, 1200.0), Box(ents.OfType<Polyline>().Single()));
            Assert.Equal((1360.0, 800.0, 1360.0, 900.0), Box(ents.OfType<Line>().Single()));
            var refs = ents.OfType<BlockReference>().Select(b => (b.Name, b.Position.X, b.Position.Y)).OrderBy(b => b.X).ToList();
            Assert.Equal(new[] { ("柜脚", -200.0, 200.0), ("铰链", 1000.0, 600.0) }, refs);
            Assert.Contains("图块已炸开插入: 示例柜门", output);
        }

        [Fact]
        public void HtjMirrorsTheTemplateToTheCornerAndRefusesThreeLines()
        {
            // Two boards meeting at the top right: edges y=782/800 (x 1000..1600) and x=1582/1600 (y 0..800).
            AddIn.WhenShown<HTJForm>(f =>
            {
                var cards = new List<StyleCard>();
                void Find(Control c) { foreach (Control x in c.Controls) { if (x is StyleCard s) cards.Add(s); else Find(x); } }
                Find(f);
                Click(cards.Single(c => c.Name == "斜拼"));
                f.Controls.OfType<Button>().Single(b => b.Text == "确定").PerformClick();
            });
            var (host, output) = AddIn.Run(db => AddIn.Add(db, L(1000, 782, 1600, 782), L(1000, 800, 1600, 800), L(1600, 0, 1600, 800), L(1582, 0, 1582, 800)),
                "LX_HTJ", "C 1580,790 1610,810", "LX_HTJ", "W 990,-10 1610,810");
            Assert.Contains("需恰好2水平+2垂直线，当前水平=1 垂直=2", output);
            // The mitre template (corner point 18,18, arms to 100) mirrored on both axes about the corner 1582,782.
            var lines = AddIn.Entities(host.Database).OfType<Line>().Select(l => (l.StartPoint.X, l.StartPoint.Y, l.EndPoint.X, l.EndPoint.Y)).OrderBy(l => l).ToList();
            Assert.Equal(new[] { (1582.0, 782.0, 1000.0, 782.0), (1582.0, 782.0, 1582.0, 0.0), (1600.0, 800.0, 1000.0, 800.0),
                (1600.0, 800.0, 1582.0, 782.0), (1600.0, 800.0, 1600.0, 0.0) }, lines);
            // A template drawn as a closed outline (0,0 100,0 100,18 18,18 18,100 0,100) and the mitre: its closing edge 0,100-0,0 is drawn too.
            string tpl = Path.Combine(AddIn.Dir, "craft", "海棠角", "斜拼", "轮廓.dwg");
            File.WriteAllText(tpl, "TORLERO-STANDIN-DRAWING 1\nBLOCK\tName=*Model_Space\nLWPOLYLINE\tLayer=0\tClosed=True\tV=0,0\tV=100,0\tV=100,18\tV=18,18\tV=18,100\tV=0,100\n"
                + "LINE\tLayer=0\tStartPoint=0,0,0\tEndPoint=18,18,0\nPOINT\tLayer=0\tPosition=18,18,0\nENDBLOCK\n");
            try
            {
                AddIn.WhenShown<HTJForm>(f =>
                {
                    Click(f.Controls.OfType<Panel>().First().Controls.OfType<GroupBox>().Single(g => g.Text == "斜拼").Controls[0].Controls.OfType<StyleCard>().Single(c => c.Name == "轮廓"));
                    f.Controls.OfType<Button>().Single(b => b.Text == "确定").PerformClick();
                });
                (host, _) = AddIn.Run(db => AddIn.Add(db, L(1000, 782, 1600, 782), L(1000, 800, 1600, 800), L(1600, 0, 1600, 800), L(1582, 0, 1582, 800)), "LX_HTJ", "W 990,-10 1610,810");
            }
            finally { File.Delete(tpl); }
            lines = AddIn.Entities(host.Database).OfType<Line>().Select(l => (l.StartPoint.X, l.StartPoint.Y, l.EndPoint.X, l.EndPoint.Y)).OrderBy(l => l).ToList();
            Assert.Equal(new[] { (1000.0, 782.0, 1582.0, 782.0), (1000.0, 800.0, 1000.0, 782.0), (1582.0, 0.0, 1600.0, 0.0), (1582.0, 782.0, 1582.0, 0.0),
                (1600.0, 0.0, 1600.0, 800.0), (1600.0, 800.0, 1000.0, 800.0), (1600.0, 800.0, 1582.0, 782.0) }, lines);
        }

        [Fact]
        public void JflbDrawsEvenlySpacedBoardsBetweenTheDividers()
        {
            var (host, _) = AddIn.Run(DrawCabinet, "LX_JFLB", "18,200", "582,250", "2");
            // Width 564 split in 3: centres 206 and 394, 18 thick, from the bottom board (18) to the shelf (391).
            var boards = AddIn.Entities(host.Database).OfType<Polyline>().Skip(1).Select(Box).ToList();
            Assert.Equal(new[] { (197.0, 18.0, 215.0, 391.0), (385.0, 18.0, 403.0, 391.0) }, boards);
        }

        [Fact]
        public void KjDrawsTheFrameWithTopAndFootHeights()
        {
            var (host, _) = AddIn.Run(DrawCabinet, "LX_KJ", "D", "50", "60", "300,600");
            // Space 18..582 x 409..782: sides full height, top board 50 below the top, bottom board 60 above the shelf.
            var boards = AddIn.Entities(host.Database).OfType<Polyline>().Skip(1).Select(Box).ToList();
            Assert.Equal(new[] { (18.0, 409.0, 36.0, 782.0), (564.0, 409.0, 582.0, 782.0), (36.0, 714.0, 564.0, 732.0), (36.0, 469.0, 564.0, 487.0) }, boards);
        }

        [Fact]
        public void PltkNumbersTheFramesAndArrangesThemInRows()
        {
            var labels = new HashSet<(string, double, double)>();
            var (host, _) = AddIn.Run(db =>
            {
                AddIn.Add(db, Rect(0, 0, 420, 297), L(50, 50, 150, 50), Rect(1000, 100, 1420, 397), L(1100, 200, 1200, 250),
                    Rect(200, -1000, 620, -703), L(300, -900, 300, -800),
                    // A smaller frame touching the third on its right; the short line over the shared edge is in both boxes,
                    // the note inside the smaller frame has its anchor within the third's tolerance.
                    Rect(620, -1000, 1040, -800), L(618, -900, 622, -900), new MText { Location = new Point3d(621, -950, 0), Contents = "A", TextHeight = 20 });
                // Notes the preview numbers each time a prompt reads its answer.
                HostIO.In = new Tap(HostIO.In, () => labels.UnionWith(AddIn.Entities(db).OfType<DBText>().Select(t => (t.TextString, t.Position.X, t.Position.Y))));
            }, "LX_PLTK", "W -100,-1100 1500,500", "", "");
            // Row 1 (tops 297, 397): numbers 1, 2 at the top left (height 80: 40 in, 96 down); row 2: numbers 3, 4.
            Assert.Equal(new[] { ("1", 40.0, 201.0), ("2", 1040.0, 301.0), ("3", 240.0, -799.0), ("4", 660.0, -896.0) }, labels.OrderBy(l => l.Item1));
            // Row 1 bottoms at 397 - 297, side by side 20 apart from x 0; row 2 top 500 below; the shared line moves once, with the larger frame, the note with its own.
            var ents = AddIn.Entities(host.Database);
            Assert.Empty(ents.OfType<DBText>());
            Assert.Equal(new[] { (0.0, 100.0, 420.0, 397.0), (50.0, 150.0, 150.0, 150.0), (440.0, 100.0, 860.0, 397.0), (540.0, 200.0, 640.0, 250.0),
                (200.0, -697.0, 620.0, -400.0), (300.0, -597.0, 300.0, -497.0), (640.0, -697.0, 1060.0, -497.0), (618.0, -597.0, 622.0, -597.0), (641.0, -667.0, 655.0, -647.0) }, ents.Select(Box));
        }

        class Tap : TextReader
        {
            readonly TextReader _in; readonly Action _seen;
            public Tap(TextReader input, Action seen) { _in = input; _seen = seen; }
            public override string ReadLine() { _seen(); return _in.ReadLine(); }
        }
    }
}
