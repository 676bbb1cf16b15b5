using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace TORLERO.Tests
{
    public class DimClothTests
    {
        static string ConfigFile => Path.Combine(AddIn.Dir, "lx_config.txt");

        /// <summary>Cabinet 1200 x 2000: divider x=600, shelves y=1000 (left) and y=1500 (right); a dynamic block 500 x 300 at 650,100.</summary>
        static void DrawCabinet(Database db)
        {
            var pl = new Polyline();
            var pts = new[] { new Point2d(0, 0), new Point2d(1200, 0), new Point2d(1200, 2000), new Point2d(0, 2000) };
            for (int i = 0; i < 4; i++) pl.AddVertexAt(i, pts[i], 0, 0, 0);
            pl.Closed = true;
            AddIn.Add(db, pl, new Line(new Point3d(600, 0, 0), new Point3d(600, 2000, 0)),
                new Line(new Point3d(0, 1000, 0), new Point3d(600, 1000, 0)), new Line(new Point3d(600, 1500, 0), new Point3d(1200, 1500, 0)),
                new Circle(new Point3d(3000, 500, 0), Vector3d.ZAxis, 100));
            var bt = (BlockTable)db.TransactionManager.TopTransaction.GetObject(db.BlockTableId, OpenMode.ForWrite);
            var blk = new BlockTableRecord { Name = "抽屉", IsDynamicBlock = true };
            bt.Add(blk);
            var box = new Polyline();
            box.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0); box.AddVertexAt(1, new Point2d(500, 0), 0, 0, 0);
            box.AddVertexAt(2, new Point2d(500, 300), 0, 0, 0); box.AddVertexAt(3, new Point2d(0, 300), 0, 0, 0);
            box.Closed = true;
            blk.AppendEntity(box);
            AddIn.Add(db, new BlockReference(new Point3d(650, 100, 0), blk.ObjectId));
        }

        [Fact]
        public void YjbzDimensionsTheCursorSideLeavingOutFilteredLengths()
        {
            string saved = File.ReadAllText(ConfigFile);
            try
            {
                File.WriteAllText(ConfigFile, saved.Replace("dim_filter=", "dim_filter=500"));
                LXSettings.LoadParams();
                var (host, output) = AddIn.Run(DrawCabinet, "LX_YJBZ", "W -10,-10 1300,2100", "1500,900", "", "LX_YJBZ", "W 2800,300 3200,700");
                // Right of the cabinet: right-half shelves 0/1500/2000 give 1500 (+500, filtered) one gap out,
                // the overall 2000 two gaps out, the block's 300 one gap right of its edge x=1150; gap = 2000 * 0.08.
                var dims = AddIn.Entities(host.Database).OfType<RotatedDimension>()
                    .Select(d => (Math.Round(d.Measurement), d.DimLinePoint.X, d.Rotation, d.Layer)).OrderBy(d => d.Item2).ToList();
                Assert.Equal(new[] { (300.0, 1150 + 160.0), (1500.0, 1200 + 160.0), (2000.0, 1200 + 320.0) }, dims.Select(d => (d.Item1, d.Item2)));
                Assert.All(dims, d => { Assert.Equal(Math.PI / 2, d.Item3); Assert.Equal("标注", d.Item4); });
                Assert.Contains("框选区域内未找到线段!", output);
            }
            finally
            {
                File.WriteAllText(ConfigFile, saved);
                LXSettings.LoadParams();
            }
        }

        [Fact]
        public void ScygPlacesStyleDrawingsAndFallsBackToTheDrawnRod()
        {
            string saved = File.ReadAllText(ConfigFile);
            try
            {
                // The manual style has no drawing in cloths, so the first click draws the rod itself.
                File.WriteAllText(ConfigFile, saved.Replace("cloth_rod_mode=自动", "cloth_rod_mode=手动").Replace("cloth_rod_manual_style=长衣服", "cloth_rod_manual_style=格子衣服"));
                LXSettings.LoadParams();
                var (host, output) = AddIn.Run(DrawCabinet, "LX_SCYG", "900,1800", "D", "300,500", "900,800", "Y", "A", "300,1500", "");
                var ents = AddIn.Entities(host.Database);
                // Drawn rod in 600..1200 x 1500..2000: the U (25 wide, 60 high) hangs from the top, below it the clothes box
                // over 70% of the 440 left.
                var drawn = ents.OfType<Polyline>().Where(p => p.Layer == "五金").Select(p => p.GeometricExtents).ToList();
                Assert.Equal(2, drawn.Count);
                Assert.Equal(new Point3d(600, 1940, 0), drawn[0].MinPoint);
                Assert.Equal(new Point3d(1200, 2000, 0), drawn[0].MaxPoint);
                Assert.Equal(new Point3d(625, 1940 - 440 * 0.7, 0), drawn[1].MinPoint);
                // Styles: auto short in the 1000-high space, auto long in the 1500-high one, Y→A (无衣服) in the upper left;
                // each stretched to the space's width (style drawings are 1000 wide) with its top on the space's top.
                var refs = ents.OfType<BlockReference>().Where(b => b.Layer == "五金").Select(b => (b.Name, b.Position, b.ScaleFactors.X)).ToList();
                Assert.Equal(new[] { ("LX_YG_短衣服", new Point3d(0, 1000, 0), 0.6), ("LX_YG_长衣服", new Point3d(600, 1500, 0), 0.6), ("LX_YG_无衣服", new Point3d(0, 2000, 0), 0.6) }, refs);
                Assert.Contains("衣杆DWG未找到: 格子衣服", output);
            }
            finally
            {
                File.WriteAllText(ConfigFile, saved);
                LXSettings.LoadParams();
            }
        }
    }
}
