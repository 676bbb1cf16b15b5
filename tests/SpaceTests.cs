/*
 * Runs the closed-space, wall, profile, dimension, page-number and selection commands through
 * AddIn.Run, which builds a drawing with a setup delegate and then replays a script of command
 * names, points, "W"/"C" window or crossing selections, empty answers and ESC. Each test checks
 * the entities that remain in the drawing and the messages in the output. Tests that change
 * settings write lx_config.txt and restore it, then reload parameters, in finally, so later tests
 * start from the saved configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using static TORLERO.Tests.AddIn;

namespace TORLERO.Tests
{
    /// <summary>Jobs that rest on closed-space recognition and preview, and the selection-driven ones beside them (test config: hole 8/50/50/30, wall 240, handle gap 20, hang 30, height 60, depth 60, inset 20).</summary>
    public class SpaceTests
    {
        /// <summary>
        /// Builds a polyline from flat x,y pairs; the loop runs xy.Length / 2 times, so an odd
        /// trailing value is ignored. For example, eight values give four vertices.
        /// </summary>
        static Polyline Pl(bool closed, params double[] xy)
        {
            var pl = new Polyline();
            for (int i = 0; i < xy.Length / 2; i++) pl.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
            pl.Closed = closed;
            return pl;
        }

        /// <summary>Cabinet 0,0-600,800 (polyline) with a shelf at y=400, and a box 1000,0-1500,600 of four lines.</summary>
        static void Cabinets(Database db) => AddIn.Add(db, Pl(true, 0, 0, 600, 0, 600, 800, 0, 800), L(0, 400, 600, 400),
            L(1000, 0, 1500, 0), L(1000, 600, 1500, 600), L(1000, 0, 1000, 600), L(1500, 0, 1500, 600));

        /// <summary>The lines the command added (the drawing's own are on layer 0), as "x1,y1-x2,y2".</summary>
        static List<string> NewLines(Database db) => AddIn.Entities(db).OfType<Line>().Where(l => l.Layer != "0")
            .Select(l => $"{l.StartPoint.X:0.###},{l.StartPoint.Y:0.###}-{l.EndPoint.X:0.###},{l.EndPoint.Y:0.###}").ToList();

        /// <summary>
        /// Lists each polyline not on layer 0 as its vertices joined by ";", each rounded to at
        /// most one decimal, so computed values such as 932.0 compare as "932".
        /// </summary>
        static List<string> Vertices(Database db) => AddIn.Entities(db).OfType<Polyline>().Where(p => p.Layer != "0")
            .Select(p => string.Join(";", Enumerable.Range(0, p.NumberOfVertices).Select(i => $"{p.GetPoint2dAt(i).X:0.#},{p.GetPoint2dAt(i).Y:0.#}"))).ToList();

        [Fact]
        public void XxAndHoleGridFillOnlyTheClickedSpace()
        {
            // On the shelf line and outside any space nothing is drawn; then X in the lower space, holes in the upper.
            var (host, output) = AddIn.Run(Cabinets, "LX_XX", "300,400", "LX_XX", "800,300", "LX_XX", "300,200", "LX_DDBJ", "300,600");
            // Only the X command's two diagonals remain, corner to corner across the lower space
            // 0..600 x 0..400. The shelf-line click and the click between the cabinet and the box
            // add no lines.
            Assert.Equal(new[] { "0,0-600,400", "0,400-600,0" }, NewLines(host.Database));
            // 600 x 400: 11 x 7 holes (11*50 - 50 + 8 = 508 leaves 46 >= 30 a side), first centre 0+46+4, 400+46+4.
            var holes = AddIn.Entities(host.Database).OfType<Circle>().ToList();
            // Rows work the same way as columns: 7 holes span 6 * 50 + 8 = 308 of the 400 height,
            // leaving 46 a side. The first centre is therefore 400 + 46 + 4 = 450, and the last is
            // 450 + 6 * 50 = 750.
            Assert.Contains("77个圆孔已生成 (11列×7行)", output);
            Assert.Equal(77, holes.Count);
            Assert.All(holes, c => Assert.Equal(4, c.Radius));
            // Sorting by X + Y puts the lower-left hole first and the upper-right hole last,
            // giving the two grid corners.
            Assert.Equal(new Point3d(50, 450, 0), holes.OrderBy(c => c.Center.X + c.Center.Y).First().Center);
            Assert.Equal(new Point3d(550, 750, 0), holes.OrderBy(c => c.Center.X + c.Center.Y).Last().Center);
        }

        [Fact]
        public void KmxDrawsFanAndDiagonalInTheClickedSpace()
        {
            var (host, output) = AddIn.Run(Cabinets, "LX_KMX", "800,300", "", "100,600", "LX_KMX", "", "1100,100");
            // The first click, at 800,300, lies between the cabinet and the box, so the command
            // reports that the click must be inside a closed space.
            Assert.Contains("请在闭合空间内点击!", output);
            // Fan in 0,400-600,800 with the cursor near the left: apex mid right edge. Diagonal in the tall box, cursor low: MinX,MinY-MaxX,MaxY.
            Assert.Equal(new[] { "600,600-0,800", "600,600-0,400", "1000,0-1500,600" }, NewLines(host.Database));
        }

        [Fact]
        public void HqtBuildsAWallAlongAPathInBothModes()
        {
            // The pick at 7000,50 hits the circle and is refused. The path is then picked at
            // 3000,500, with the side point at 2900,500 to its left.
            var (host, output) = AddIn.Run(db => AddIn.Add(db, Pl(false, 3000, 0, 3000, 2000, 4000, 2000), new Circle(new Point3d(7000, 0, 0), Vector3d.ZAxis, 50)),
                "LX_HQT", "7000,50", "3000,500", "2900,500", "");
            Assert.Contains("请选择Line或", output);
            // With wall 240, the outline follows the path and then returns along its copy offset
            // 240 to the outer side: 4000,2000 goes up to 4000,2240, then back to 2760,2240 and
            // down to 2760,0.
            Assert.Equal(new[] { "3000,0;3000,2000;4000,2000;4000,2240;2760,2240;2760,0" }, Vertices(host.Database));
            Assert.Single(AddIn.Entities(host.Database).OfType<Hatch>());

            string config = Path.Combine(AddIn.Dir, "lx_config.txt"), saved = File.ReadAllText(config);
            try
            {
                // WallMode is saved to the file because the command reads it from there; finally
                // puts the original text back.
                LXSettings.WallMode = 1;
                LXSettings.SaveConfig();
                (host, output) = AddIn.Run(db => AddIn.Add(db, L(5000, 0, 5000, 1000), L(6000, 1000, 5000, 1000)),
                    "LX_HQT", "W 8000,0 9000,100", "LX_HQT", "C 4990,-10 6010,1010", "5100,900");
                Assert.Contains("未选择线段", output);
                // The crossing selects both lines, and they join at the shared point 5000,1000
                // even though the second runs from 6000 to 5000. The side point 5100,900 lies
                // inside the corner, so the offset goes inward to 760 and 5240.
                Assert.Equal(new[] { "5000,0;5000,1000;6000,1000;6000,760;5240,760;5240,0" }, Vertices(host.Database));
            }
            finally { File.WriteAllText(config, saved); LXSettings.LoadParams(); }
        }

        [Fact]
        public void CmlAndMlsDrawProfilesUnderTheRecognitionLines()
        {
            // Recognition lines y=1000/980 (gap 20); y=500 alone is too few lines; a one-off hang of 50 cancelled at placement is gone next run.
            var (host, output) = AddIn.Run(db => AddIn.Add(db, L(0, 1000, 600, 1000), L(0, 980, 600, 980), L(0, 500, 600, 500)),
                "LX_CML", "W -10,495 610,505", "LX_CML", "W -10,970 610,1010", "SG", "50", "ESC",
                "LX_CML", "W -10,970 610,1010", "300,990", "400,990",
                "LX_MLS", "W -10,970 610,1010", "100,990", "500,990");
            // The first window catches only the y=500 line, too few for the command. The cancelled
            // SG run leaves the hang at 30, so the strip top is 980 - 30 = 950.
            Assert.Contains("至少需要选择2条线!", output);
            // L type: strip 980-30-18..980-30 and back board from there up 60; CML strip 60 deep left of x=300, board inset 20, 18 wide.
            Assert.Equal(new[] { "240,932;300,932;300,950;240,950", "260,950;278,950;278,1010;260,1010",
                "100,932;500,932;500,950;100,950", "100,950;500,950;500,1010;100,1010" }, Vertices(host.Database));
        }

        [Fact]
        public void HbbzMergesBiliScalesBzccDeletesDimensions()
        {
            // Sets the scale box to 1:25 and accepts the dialog that LX_BILI opens.
            AddIn.WhenShown<Form>(f => { f.Controls.OfType<ComboBox>().First().Text = "1:25"; f.AcceptButton.PerformClick(); });
            var (host, output) = AddIn.Run(db => AddIn.Add(db,
                    new RotatedDimension(0, new Point3d(0, 0, 0), new Point3d(300, 0, 0), new Point3d(150, -100, 0), "", ObjectId.Null),
                    new RotatedDimension(0, new Point3d(300, 0, 0), new Point3d(650.5, 0, 0), new Point3d(400, -120, 0), "", ObjectId.Null),
                    new RotatedDimension(Math.PI / 2, new Point3d(0, 0, 0), new Point3d(0, 800, 0), new Point3d(-100, 400, 0), "", ObjectId.Null)),
                "LX_BILI", "W -200,-130 700,900",
                "LX_HBBZ", "C -200,-130 700,10", "LX_HBBZ", "W -10,-130 700,10",
                "LX_BZCC", "W 2000,2000 2100,2100", "LX_BZCC", "C -150,300 -50,500");
            // The first crossing HBBZ catches all three dimensions, including the vertical one, so
            // it refuses to merge. The window from x=-10 then takes only the two horizontal ones.
            Assert.Contains("已设置 3 个标注的全局比例为 1:25", output);
            Assert.Contains("所选标注方向不一致", output);
            Assert.Contains("未选中任何标注", output);
            var dim = Assert.Single(AddIn.Entities(host.Database).OfType<RotatedDimension>());
            Assert.Equal(new Point3d(0, 0, 0), dim.XLine1Point);
            Assert.Equal(new Point3d(650.5, 0, 0), dim.XLine2Point);
            // The merged dimension spans 0..650.5 and keeps y=-100, the first dimension's line,
            // rather than -120 from the second.
            Assert.Equal(-100, dim.DimLinePoint.Y, 9);
            // The text is stored as the measurement 650.5 rounded to a whole number.
            Assert.Equal("651", dim.DimensionText);
            // Rotations 0 and 3/2 PI are perpendicular: nothing is merged.
            (host, output) = AddIn.Run(db => AddIn.Add(db,
                    new RotatedDimension(0, new Point3d(0, 0, 0), new Point3d(300, 0, 0), new Point3d(150, -100, 0), "", ObjectId.Null),
                    new RotatedDimension(1.5 * Math.PI, new Point3d(0, 0, 0), new Point3d(0, 800, 0), new Point3d(-100, 400, 0), "", ObjectId.Null)),
                "LX_HBBZ", "W -200,-130 700,900");
            // The window holds both dimensions, but their directions differ, so both stay.
            Assert.Contains("所选标注方向不一致", output);
            Assert.Equal(2, AddIn.Entities(host.Database).OfType<RotatedDimension>().Count());
        }

        [Fact]
        public void YmaNumbersTitleCellsInReadingOrder()
        {
            void Frames(Database db)
            {
                // Frame A3 is 420 x 297 with two title cells at 300..420: 0..40 holds "图号" and
                // 40..80 holds "设计".
                var bt = (BlockTable)db.TransactionManager.TopTransaction.GetObject(db.BlockTableId, OpenMode.ForWrite);
                var blk = new BlockTableRecord { Name = "A3" };
                bt.Add(blk);
                foreach (var e in new Entity[] { Pl(true, 0, 0, 420, 0, 420, 297, 0, 297), Pl(true, 300, 0, 420, 0, 420, 40, 300, 40), Pl(true, 300, 40, 420, 40, 420, 80, 300, 80),
                    new DBText { Position = new Point3d(305, 20, 0), TextString = "图号" }, new DBText { Position = new Point3d(305, 60, 0), TextString = "设计" } })
                    blk.AppendEntity(e);
                // A frame away from the origin whose keyword is only its attribute's value.
                var blk2 = new BlockTableRecord { Name = "A4" };
                bt.Add(blk2);
                var def = new AttributeDefinition { Tag = "PAGE", Position = new Point3d(105, 25, 0), Height = 5 };
                foreach (var e in new Entity[] { Pl(true, 0, 0, 200, 0, 200, 100, 0, 100), Pl(true, 100, 0, 200, 0, 200, 50, 100, 50), def })
                    blk2.AppendEntity(e);
                var br2 = new BlockReference(new Point3d(1000, 0, 0), blk2.ObjectId);
                // Inserting the frame at 500,0 before the one at 0,0 means the expected numbers
                // can only come from position, not drawing order.
                AddIn.Add(db, new BlockReference(new Point3d(500, 0, 0), blk.ObjectId), new BlockReference(new Point3d(0, 0, 0), blk.ObjectId),
                    new BlockReference(new Point3d(0, -700, 0), blk.ObjectId) { ScaleFactors = new Scale3d(2) }, br2);
                var ar = new AttributeReference();
                // The attribute is placed through br2's transform, which puts its text inside the
                // inserted A4 cell at 1100..1200 x 0..50.
                ar.SetAttributeFromBlock(def, br2.BlockTransform);
                ar.TextString = "页码";
                br2.AttributeCollection.AppendAttribute(ar);
            }
            var (host, output) = AddIn.Run(Frames, "LX_YMA", "W -10,-800 1300,300");
            // Rows top to bottom, left to right; text 0.6 of the 40-high "图号" (50-high "页码") cell, at its centre.
            var texts = AddIn.Entities(host.Database).OfType<DBText>().Select(t => $"{t.TextString}@{t.Position.X:0},{t.Position.Y:0}h{t.Height:0}").ToList();
            // Frames with tops in the upper row are numbered first, by x. At 0,0 the "图号" cell
            // centre is 360,20, with text 0.6 * 40 = 24. The A4 cell gives 1150,25, with 0.6 * 50
            // = 30. The frame scaled by 2 is numbered last, with cell 600..840 x -700..-620,
            // centre 720,-660 and height 48.
            Assert.Equal(new[] { "01@360,20h24", "02@860,20h24", "03@1150,25h30", "04@720,-660h48" }, texts);
            Assert.Contains("共生成 4 个页码", output);

        }

        [Fact]
        public void GhysXqAndTestPromptWorkOnTheSelection()
        {
            var (host, output) = AddIn.Run(db => AddIn.Add(db, L(0, 0, 200, 0), L(0, 0, 0, 150), L(500, 500, 700, 500), L(200, 0, 200, 10)),
                "LX_GHYS", "W -10,-10 210,160", "300", "3",
                "LX_XQ", "W 5000,5000 5100,5100", "LX_XQ", "W -10,-10 210,160",
                "LX_TESTPROMPT", "W 490,490 710,510", "abc", "", "xyz", "LX_TESTPROMPT", "ESC");
            // The colour 300 is refused and 3 is accepted. Then the empty XQ window reports that
            // no lines were selected.
            Assert.Contains("值超出范围", output);
            Assert.Contains("未选中任何线段", output);
            var lines = AddIn.Entities(host.Database).OfType<Line>().ToList();
            // The third line lies outside the window, so it keeps colour 256 (ByLayer).
            Assert.Equal(new[] { 3, 3, 256 }, lines.Take(3).Select(l => l.ColorIndex).ToArray());
            // Chamfer 20 x 20 at the corner 0,0: both lines cut back, the cut drawn between the new ends.
            Func<Point3d, Point3d, bool> near = (a, b) => a.DistanceTo(b) < 1e-6;
            Assert.True(near(lines[0].StartPoint, new Point3d(20, 0, 0)) && near(lines[1].StartPoint, new Point3d(0, 20, 0)));
            Assert.True(near(lines[4].StartPoint, new Point3d(20, 0, 0)) && near(lines[4].EndPoint, new Point3d(0, 20, 0)));
            // The line at 200,0 is shorter than the cut: that corner is left as drawn.
            Assert.True(near(lines[0].EndPoint, new Point3d(200, 0, 0)) && near(lines[3].StartPoint, new Point3d(200, 0, 0)));
            // The count is the four original lines plus the one chamfer cut.
            Assert.Equal(5, lines.Count);
            // TESTPROMPT echoes each answer, including the empty one as ''. The second run's ESC
            // cancels at the selection prompt.
            Assert.Contains("#1 Status=OK String='abc'", output);
            Assert.Contains("#2 Status=OK String=''", output);
            Assert.Contains("#3 Status=OK String='xyz'", output);
            Assert.Contains("Selection Status=Cancel", output);
        }
    }
}
