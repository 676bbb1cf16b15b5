/*
 * Exercises batch plotting end to end. The LX_DYPL command finds frames in a drawing, lists them
 * in BatchPlotForm, plots each one to a PDF and merges the results. PlotEngineHelper.MergePDFs is
 * then fed hand-built PDF 1.5 and 1.4 files to check how it renumbers objects across inputs, and
 * PaperMatcher's choice of sheet name is checked last. The drawing test builds entities through
 * AddIn.Run and counts the colour-6 marks the command adds, which stay through plotting and are
 * erased only when the form closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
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
            // A unique output folder is used, so files from earlier runs cannot satisfy the
            // asserts.
            string dir = Path.Combine(Path.GetTempPath(), "dypl_" + Guid.NewGuid().ToString("N"));
            // Run gets the setup callback, the command and its prompt answers: a window from
            // -100,-100 to 2600,2000 that covers all three frames, then an empty answer.
            var (host, output) = AddIn.Run(db =>
            {
                var bt = (BlockTable)db.TransactionManager.TopTransaction.GetObject(db.BlockTableId, OpenMode.ForWrite);
                // Block TK holds a single 841 by 594 rectangle, so a reference to it is a
                // landscape A1 frame.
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
            // Counts entities with colour index 6. Here the command leaves six of them for three
            // frames.
            var marks = (Func<int>)(() => AddIn.Entities(host.Database).Count(e => e.ColorIndex == 6));
            Assert.Equal(6, marks());

            BatchPlotForm form = BatchPlotForm.ActiveInstance;
            var grid = form.Controls.OfType<DataGridView>().Single();
            // Each row joins number, title, width, height, orientation and sheet with "|". Frame 2
            // takes its title from the text inside it, and the rows run left to right.
            Assert.Equal(new[] { "1||841|594|横|ISO_A1_(594.00_x_841.00_MM)", "2|平面图|594|841|竖|ISO_A1_(594.00_x_841.00_MM)", "3||841|594|横|ISO_A1_(594.00_x_841.00_MM)" },
                grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))));
            form.Controls.OfType<TextBox>().Single().Text = dir;
            form.Controls.OfType<Button>().Single(b => b.Text == "批量打印").PerformClick();

            // One page per frame, sheet A1 (841 x 594 mm in points) turned to the frame's orientation
            string p1 = File.ReadAllText(Path.Combine(dir, "Drawing1_01.pdf")), p2 = File.ReadAllText(Path.Combine(dir, "Drawing1_02_平面图.pdf"));
            // 841 mm × 72 / 25.4 = 2383.937 pt and 594 mm gives 1683.78 pt. A landscape frame puts
            // the long side first.
            Assert.Contains("/MediaBox [0 0 2383.937 1683.78]", p1);
            Assert.Contains("/MediaBox [0 0 1683.78 2383.937]", p2);
            string merged = File.ReadAllText(Path.Combine(dir, "Drawing1_合并.pdf"));
            Assert.Matches(@"/Type /Pages /Kids \[\d+ 0 R \d+ 0 R \d+ 0 R\] /Count 3 >>", merged);
            // each object once (an object before a content stream ends at its own endobj), plus the new Pages and Catalog
            string headers = @"(?m)^\d+ 0 obj", p3 = File.ReadAllText(Path.Combine(dir, "Drawing1_03.pdf"));
            // Object headers are counted at line starts. The merged file holds every header from
            // the three pages plus its own new Pages and Catalog.
            Assert.Equal(Regex.Matches(p1 + p2 + p3, headers).Count + 2, Regex.Matches(merged, headers).Count);
            // Plotting leaves the marks in place.
            Assert.Equal(6, marks());

            // Closing the form erases the marks and clears ActiveInstance.
            form.Close();
            Assert.Equal(0, marks());
            Assert.Null(BatchPlotForm.ActiveInstance);
        }

        [Fact]
        public void MergePdfsNeedsTwoReadablePdfs()
        {
            // outFile is derived from a's name, and neither failing call below may create it.
            string a = Path.GetTempFileName(), b = Path.GetTempFileName(), outFile = a + ".pdf";
            File.WriteAllText(a, "not a pdf");
            File.WriteAllText(b, "not a pdf");
            // A single input is refused by returning false.
            Assert.False(PlotEngineHelper.MergePDFs(new List<string> { a }, outFile));
            // Two unreadable inputs throw instead, and the message reports how many failed to
            // parse.
            var ex = Assert.Throws<Exception>(() => PlotEngineHelper.MergePDFs(new List<string> { a, b }, outFile));
            Assert.StartsWith("有效PDF不足2个 (2 个解析失败", ex.Message);
            Assert.False(File.Exists(outFile));

            // PDF 1.5: catalog, pages and page in a Flate object stream; Flate xref stream with a PNG (Up) predictor, no trailer keyword
            string[] inner = { "<< /Type /Catalog /Pages 3 0 R >>", "<< /Type /Pages /Kids [4 0 R] /Count 1 >>", "<< /Type /Page /Parent 3 0 R /MediaBox [0 0 200 100] /Contents 5 0 R >>" };
            // The object stream header holds number and offset pairs, with offsets relative to
            // /First. Each offset counts one separating space per earlier object: the catalog is
            // at 0, the pages at len0 + 1 and the page at len0 + len1 + 2.
            string head = $"2 0 3 {inner[0].Length + 1} 4 {inner[0].Length + inner[1].Length + 2} ";
            byte[] stm = Zlib(Encoding.ASCII.GetBytes(head + string.Join(" ", inner)));
            var pdf = new MemoryStream();
            // t.Length equals the byte count only because every string written here is ASCII.
            Action<string> w = t => pdf.Write(Encoding.ASCII.GetBytes(t), 0, t.Length);
            w("%PDF-1.5\n");
            // Each row is type, field 2, field 3. Type 0 is the free entry, type 1 gives a byte
            // offset, and type 2 gives the object stream and the index in it. Objects 2 to 4 sit
            // in stream 1 at indexes 0 to 2.
            var rows = new List<int[]> { new[] { 0, 0, 255 }, new[] { 1, (int)pdf.Position, 0 }, new[] { 2, 1, 0 }, new[] { 2, 1, 1 }, new[] { 2, 1, 2 } };
            w($"1 0 obj\n<< /Type /ObjStm /N 3 /First {head.Length} /Length {stm.Length} /Filter /FlateDecode >>\nstream\n");
            pdf.Write(stm, 0, stm.Length);
            w("\nendstream\nendobj\n");
            // Records the offset where object 5 starts.
            rows.Add(new[] { 1, (int)pdf.Position, 0 });
            w("5 0 obj\n<< /Length 18 >>\nstream\n0 0 m 200 100 l S\nendstream\nendobj\n");
            // Records the offset of xref stream object 6, which startxref also uses.
            rows.Add(new[] { 1, (int)pdf.Position, 0 });
            var xref = new List<byte>();
            int[] prev = new int[4];
            foreach (int[] r in rows)
            {
                // The 2-byte middle field of W [1 2 1] is split into a high and a low byte, so
                // offset 300 becomes 1 and 44.
                int[] row = { r[0], r[1] >> 8, r[1] & 255, r[2] };
                // With the PNG Up predictor, each row starts with filter byte 2 and stores its
                // difference from the row above, wrapped to a byte by the cast.
                xref.Add(2);
                for (int j = 0; j < 4; j++) xref.Add((byte)(row[j] - prev[j]));
                prev = row;
            }
            byte[] xs = Zlib(xref.ToArray());
            // /Index [0 7] and /Size 7 cover objects 0 to 6, and Columns 4 matches the four-byte
            // rows.
            w($"6 0 obj\n<< /DecodeParms << /Columns 4 /Predictor 12 >> /Filter /FlateDecode /Index [0 7] /Length {xs.Length} /Root 2 0 R /Size 7 /Type /XRef /W [1 2 1] >>\nstream\n");
            pdf.Write(xs, 0, xs.Length);
            w($"\nendstream\nendobj\nstartxref\n{rows[6][1]}\n%%EOF\n");
            File.WriteAllBytes(a, pdf.ToArray());

            // PDF 1.4: page dictionary on its header line, before its content stream; font named /F1; xref in two subsections
            string content = "1 0.5 0 RG 0 0 m 200 100 l S\n";
            string[] objs = { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
                $"<< /Length {content.Length} >>\nstream\n{content}endstream", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var sb = new StringBuilder("%PDF-1.4\n");
            var offs = new List<int>();
            for (int i = 0; i < objs.Length; i++)
            {
                offs.Add(sb.Length);
                // Only object 3's dictionary follows its header on the same line.
                sb.Append($"{i + 1} 0 obj").Append(i == 2 ? " " : "\n").Append(objs[i]).Append("\nendobj\n");
            }
            int xrefAt = sb.Length;
            // The first subsection covers free entry 0 and objects 1 and 2. The second starts at 3
            // with three entries, for objects 3 to 5.
            sb.Append("xref\n0 3\n0000000000 65535 f \n").Append($"{offs[0]:D10} 00000 n \n{offs[1]:D10} 00000 n \n3 3\n");
            foreach (int o in offs.Skip(2)) sb.Append($"{o:D10} 00000 n \n");
            sb.Append($"trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n{xrefAt}\n%%EOF\n");
            File.WriteAllText(b, sb.ToString());

            Assert.True(PlotEngineHelper.MergePDFs(new List<string> { a, b }, outFile));
            string merged = File.ReadAllText(outFile);
            // n is 6, so the second file's object k becomes k + 6.
            int n = rows.Count - 1; // the first file's objects 1..n keep their numbers, the second's follow them
            // The Kids list holds page 4 from the first file and page 3 + 6 = 9 from the second.
            Assert.Contains($"/Type /Pages /Kids [4 0 R {3 + n} 0 R] /Count 2", merged);
            // Object 4 came out of the object stream and is written back as an ordinary object.
            Assert.Contains("4 0 obj\n<< /Type /Page /Parent 3 0 R /MediaBox [0 0 200 100] /Contents 5 0 R >>", merged);
            Assert.Contains($"{3 + n} 0 obj\n<< /Type /Page /Parent {2 + n} 0 R /MediaBox [0 0 200 100] /Resources << /Font << /F1 {5 + n} 0 R >> >> /Contents {4 + n} 0 R >>", merged);
            Assert.Contains($"{4 + n} 0 obj\n{objs[3]}", merged);
            // 6 + 5 objects plus the new Pages and Catalog give 13 headers.
            Assert.Equal(n + objs.Length + 2, Regex.Matches(merged, @"(?m)^\d+ 0 obj").Count);
        }

        /// <summary>
        /// Puts the two zlib header bytes before raw deflate output. leaveOpen keeps ms readable
        /// after the deflate stream is disposed, which flushes it.
        /// </summary>
        static byte[] Zlib(byte[] data)
        {
            var ms = new MemoryStream();
            ms.WriteByte(0x78); ms.WriteByte(0x9C);
            using (var ds = new DeflateStream(ms, CompressionMode.Compress, true)) ds.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        [Fact]
        public void PaperMatcherTakesStandardThenExpandThenClosestListedSize()
        {
            // An 841 by 594 frame matches A1 whichever way round it lies.
            Assert.Equal("ISO_A1_(594.00_x_841.00_MM)", PaperMatcher.Match(841, 594, 2));
            // 300 by 423 is 3 mm away from standard A3 on both sides, and the expand A3 name is
            // returned.
            Assert.Equal("ISO_expand_A3_(297.00_x_420.00_MM)", PaperMatcher.Match(300, 423, 2));
            // No size fits 1000 by 1000, so the result is the empty string.
            Assert.Equal("", PaperMatcher.Match(1000, 1000, 2));
            var list = new List<string> { "ISO_A3_(297.00_x_420.00_MM)", "ISO_A2_(420.00_x_594.00_MM)" };
            // 596 by 421 is within 2 mm of the listed A2, taken in either orientation.
            Assert.Equal("ISO_A2_(420.00_x_594.00_MM)", PaperMatcher.FindBestFromList(list, 596, 421, 2));
            // closest listed is 6 mm off, beyond twice the tolerance: falls back to Match
            Assert.Equal("ISO_expand_A3_(297.00_x_420.00_MM)", PaperMatcher.FindBestFromList(list, 300, 423, 1));
        }
    }
}
