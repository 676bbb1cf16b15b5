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
    public class PlotTests
    {
        [Fact]
        public void DyplListsFramesPlotsEachToPdfMergesAndErasesMarksOnClose()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dypl_" + Guid.NewGuid().ToString("N"));
            var (host, output) = AddIn.Run(db =>
            {
                var bt = (BlockTable)db.TransactionManager.TopTransaction.GetObject(db.BlockTableId, OpenMode.ForWrite);
                var tk = new BlockTableRecord { Name = "TK" };
                bt.Add(tk);
                tk.AppendEntity(Rect(0, 0, 841, 594));
                // A1 landscape block frame, A1 portrait polyline frame to its right (same row: block first)
                AddIn.Add(db, new BlockReference(new Point3d(0, 1000, 0), tk.ObjectId), Rect(1000, 1000, 1594, 1841),
                    new DBText { Position = new Point3d(1100, 1100, 0), TextString = "平面图", Height = 20 },
                    // A1 landscape frame of four lines, third in the row
                    new Line(new Point3d(1700, 1000, 0), new Point3d(2541, 1000, 0)), new Line(new Point3d(2541, 1000, 0), new Point3d(2541, 1594, 0)),
                    new Line(new Point3d(2541, 1594, 0), new Point3d(1700, 1594, 0)), new Line(new Point3d(1700, 1594, 0), new Point3d(1700, 1000, 0)));
            }, "LX_DYPL", "W -100,-100 2600,2000", "");
            Assert.Contains("共 3 个图框", output);
            var marks = (Func<int>)(() => AddIn.Entities(host.Database).Count(e => e.ColorIndex == 6));
            Assert.Equal(6, marks());

            BatchPlotForm form = BatchPlotForm.ActiveInstance;
            var grid = form.Controls.OfType<DataGridView>().Single();
            Assert.Equal(new[] { "1||841|594|横|ISO_A1_(594.00_x_841.00_MM)", "2|平面图|594|841|竖|ISO_A1_(594.00_x_841.00_MM)", "3||841|594|横|ISO_A1_(594.00_x_841.00_MM)" },
                grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))));
            form.Controls.OfType<TextBox>().Single().Text = dir;
            form.Controls.OfType<Button>().Single(b => b.Text == "批量打印").PerformClick();

            // One page per frame, sheet A1 (841 x 594 mm in points) turned to the frame's orientation
            string p1 = File.ReadAllText(Path.Combine(dir, "Drawing1_01.pdf")), p2 = File.ReadAllText(Path.Combine(dir, "Drawing1_02_平面图.pdf"));
            Assert.Contains("/MediaBox [0 0 2383.937 1683.78]", p1);
            Assert.Contains("/MediaBox [0 0 1683.78 2383.937]", p2);
            string merged = File.ReadAllText(Path.Combine(dir, "Drawing1_合并.pdf"));
            Assert.Matches(@"/Type /Pages /Kids \[\d+ 0 R \d+ 0 R \d+ 0 R\] /Count 3 >>", merged);
            Assert.Equal(6, marks());

            form.Close();
            Assert.Equal(0, marks());
            Assert.Null(BatchPlotForm.ActiveInstance);
        }

        [Fact]
        public void MergePdfsNeedsTwoReadablePdfs()
        {
            string a = Path.GetTempFileName(), b = Path.GetTempFileName(), outFile = a + ".pdf";
            File.WriteAllText(a, "not a pdf");
            File.WriteAllText(b, "not a pdf");
            Assert.False(PlotEngineHelper.MergePDFs(new List<string> { a }, outFile));
            var ex = Assert.Throws<Exception>(() => PlotEngineHelper.MergePDFs(new List<string> { a, b }, outFile));
            Assert.StartsWith("有效PDF不足2个 (2 个解析失败", ex.Message);
            Assert.False(File.Exists(outFile));
        }

        [Fact]
        public void PaperMatcherTakesStandardThenExpandThenClosestListedSize()
        {
            Assert.Equal("ISO_A1_(594.00_x_841.00_MM)", PaperMatcher.Match(841, 594, 2));
            Assert.Equal("ISO_expand_A3_(297.00_x_420.00_MM)", PaperMatcher.Match(300, 423, 2));
            Assert.Equal("", PaperMatcher.Match(1000, 1000, 2));
            var list = new List<string> { "ISO_A3_(297.00_x_420.00_MM)", "ISO_A2_(420.00_x_594.00_MM)" };
            Assert.Equal("ISO_A2_(420.00_x_594.00_MM)", PaperMatcher.FindBestFromList(list, 596, 421, 2));
            // closest listed is 6 mm off, beyond twice the tolerance: falls back to Match
            Assert.Equal("ISO_expand_A3_(297.00_x_420.00_MM)", PaperMatcher.FindBestFromList(list, 300, 423, 1));
        }
    }
}
