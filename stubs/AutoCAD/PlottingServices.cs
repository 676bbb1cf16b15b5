// Stand-in for the CAD host's plotting API (Autodesk.AutoCAD.PlottingServices) and the plot members of
// Autodesk.AutoCAD.DatabaseServices (page settings of PlotSettings/Layout, PlotSettingsValidator) plus
// Geometry.Extents2d. PlotSettingsValidator lists one PDF device with ISO media; the plot engine writes
// one valid PDF page per plotted sheet of the chosen media size, drawing the entities' segments inside
// the plot window (a plain stand-in for the renderer). The stand-in has one plan view, so DCS = WCS.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Extents2d
    {
        private Point2d _min, _max;
        public Extents2d(Point2d min, Point2d max) { _min = min; _max = max; }
        public Extents2d(double minX, double minY, double maxX, double maxY) : this(new Point2d(minX, minY), new Point2d(maxX, maxY)) { }
        public Point2d MinPoint => _min;
        public Point2d MaxPoint => _max;
        public override string ToString() => "(" + _min + "," + _max + ")";
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PlotType { Display, Extents, Limits, View, Window, Layout }
    public enum PlotRotation { Degrees000, Degrees090, Degrees180, Degrees270 }
    public enum PlotPaperUnit { Inches, Millimeters, Pixels }
    public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }

    public partial class PlotSettings
    {
        public string PlotConfigurationName { get; internal set; } = "None";
        public string CanonicalMediaName { get; internal set; } = "";
        public Extents2d PlotWindowArea { get; internal set; }
        public PlotType PlotType { get; internal set; } = PlotType.Display;
        public bool UseStandardScale { get; internal set; }
        public StdScaleType StdScaleType { get; internal set; } = StdScaleType.ScaleToFit;
        public bool PlotCentered { get; internal set; }
        public PlotPaperUnit PlotPaperUnits { get; internal set; } = PlotPaperUnit.Millimeters;
        public PlotRotation PlotRotation { get; internal set; }
        public string CurrentStyleSheet { get; internal set; } = "";

        /// <summary>Copies the page settings (not the layout's own name or block).</summary>
        public void CopyFrom(PlotSettings o)
        {
            PlotConfigurationName = o.PlotConfigurationName; CanonicalMediaName = o.CanonicalMediaName;
            PlotWindowArea = o.PlotWindowArea; PlotType = o.PlotType; UseStandardScale = o.UseStandardScale;
            StdScaleType = o.StdScaleType; PlotCentered = o.PlotCentered; PlotPaperUnits = o.PlotPaperUnits;
            PlotRotation = o.PlotRotation; CurrentStyleSheet = o.CurrentStyleSheet;
        }
    }

    public sealed class PlotSettingsValidator
    {
        internal const string PdfDevice = "DWG To PDF.pc3";
        static readonly string[] Styles = { "acad.ctb", "monochrome.ctb", "Grayscale.ctb" };
        /// <summary>Media name → sheet size in mm (width, height as named); the first is the device default.</summary>
        internal static readonly Dictionary<string, double[]> Media = new Dictionary<string, double[]>();

        static PlotSettingsValidator()
        {
            var sizes = new[] { ("A4", 210.0, 297.0), ("A3", 297.0, 420.0), ("A2", 420.0, 594.0), ("A1", 594.0, 841.0), ("A0", 841.0, 1189.0) };
            foreach (var prefix in new[] { "ISO_", "ISO_expand_" })
                foreach (var (n, w, h) in sizes)
                    Media[string.Format(CultureInfo.InvariantCulture, "{0}{1}_({2:F2}_x_{3:F2}_MM)", prefix, n, w, h)] = new[] { w, h };
        }

        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        public StringCollection GetPlotDeviceList() { var c = new StringCollection(); c.Add(PdfDevice); return c; }
        public StringCollection GetPlotStyleSheetList() { var c = new StringCollection(); c.AddRange(Styles); return c; }
        /// <summary>
        /// Does nothing, because the device, style and media lists here are fixed; AutoCAD rereads
        /// them from the installed plot configuration.
        /// </summary>
        public void RefreshLists(PlotSettings ps) { }

        public StringCollection GetCanonicalMediaNameList(PlotSettings ps)
        {
            var c = new StringCollection();
            if (ps.PlotConfigurationName == PdfDevice) c.AddRange(Media.Keys.ToArray());
            return c;
        }

        /// <summary>Unknown device or media → eInvalidInput; no media (null or "") keeps the current one if the device has it, else the device default.</summary>
        public void SetPlotConfigurationName(PlotSettings ps, string plotDeviceName, string mediaName)
        {
            if (!string.Equals(plotDeviceName, PdfDevice, StringComparison.OrdinalIgnoreCase))
                throw new Exception(ErrorStatus.InvalidInput, "unknown plot device: " + plotDeviceName);
            if (!string.IsNullOrEmpty(mediaName) && !Media.ContainsKey(mediaName))
                throw new Exception(ErrorStatus.InvalidInput, "unknown media: " + mediaName);
            ps.PlotConfigurationName = PdfDevice;
            ps.CanonicalMediaName = !string.IsNullOrEmpty(mediaName) ? mediaName
                : Media.ContainsKey(ps.CanonicalMediaName ?? "") ? ps.CanonicalMediaName : Media.Keys.First();
        }

        public void SetPlotWindowArea(PlotSettings ps, Extents2d window) => ps.PlotWindowArea = window;
        public void SetPlotType(PlotSettings ps, PlotType type) => ps.PlotType = type;
        public void SetUseStandardScale(PlotSettings ps, bool use) => ps.UseStandardScale = use;
        public void SetStdScaleType(PlotSettings ps, StdScaleType type) => ps.StdScaleType = type;
        public void SetPlotCentered(PlotSettings ps, bool centered) => ps.PlotCentered = centered;
        public void SetPlotPaperUnits(PlotSettings ps, PlotPaperUnit units) => ps.PlotPaperUnits = units;
        public void SetPlotRotation(PlotSettings ps, PlotRotation rotation) => ps.PlotRotation = rotation;

        public void SetCurrentStyleSheet(PlotSettings ps, string styleSheet)
        {
            if (!Styles.Contains(styleSheet, StringComparer.OrdinalIgnoreCase))
                throw new Exception(ErrorStatus.InvalidInput, "unknown plot style: " + styleSheet);
            ps.CurrentStyleSheet = styleSheet;
        }
    }
}

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum MatchingPolicy { MatchDisabled, MatchEnabled, MatchEnabledCustom, MatchEnabledTmpCustom }

    public class PlotInfo
    {
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }
        public PlotSettings ValidatedSettings { get; internal set; }
        public bool IsValidated => ValidatedSettings != null;
    }

    public class PlotInfoValidator
    {
        /// <summary>
        /// Validate never reads this policy, so a media name outside the list always throws; in
        /// AutoCAD the policy lets validation match a similar media instead.
        /// </summary>
        public MatchingPolicy MediaMatchingPolicy { get; set; }

        /// <summary>Takes the override settings (else the layout's) and checks the device and media.</summary>
        public void Validate(PlotInfo info)
        {
            PlotSettings src = info.OverrideSettings ?? info.Layout.GetObject(OpenMode.ForRead) as Layout;
            if (src == null || src.PlotConfigurationName != PlotSettingsValidator.PdfDevice || !PlotSettingsValidator.Media.ContainsKey(src.CanonicalMediaName))
                throw new Exception(ErrorStatus.InvalidInput, "no plot device or media");
            var v = new PlotSettings(src.ModelType);
            v.CopyFrom(src);
            info.ValidatedSettings = v;
        }
    }

    public class PlotPageInfo { }
    public sealed class PlotProgressDialog { }

    public static class PlotFactory
    {
        public static PlotEngine CreatePublishEngine() => new PlotEngine();
    }

    /// <summary>BeginPlot → BeginDocument → (BeginPage, Begin/EndGenerateGraphics, EndPage)* → EndDocument → EndPlot.</summary>
    public sealed class PlotEngine : IDisposable
    {
        bool _plotting;
        string _file;
        readonly List<string> _pages = new List<string>();   // per page: "width height" in points, then the content stream
        PlotInfo _pageInfo;

        /// <summary>
        /// Only sets the flag that BeginDocument checks, and ignores the progress dialog and
        /// parameters.
        /// </summary>
        public void BeginPlot(PlotProgressDialog plotProgress, object parameters) { _plotting = true; }

        public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies, bool plotToFile, string fileName)
        {
            if (!_plotting || !plotInfo.IsValidated) throw new Exception(ErrorStatus.InvalidInput, "plot not begun or PlotInfo not validated");
            // copies is ignored, and nothing is output when plotToFile is false; AutoCAD would
            // send that many copies to the device.
            _file = plotToFile ? fileName : null;
            _pages.Clear();
        }

        public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters)
        {
            if (!plotInfo.IsValidated) throw new Exception(ErrorStatus.InvalidInput, "PlotInfo not validated");
            _pageInfo = plotInfo;
        }

        /// <summary>
        /// Both do nothing, because the sheet is drawn from the layout's entities at EndPage; in
        /// AutoCAD the page graphics are generated between these two calls.
        /// </summary>
        public void BeginGenerateGraphics(object parameters) { }
        public void EndGenerateGraphics(object parameters) { }

        public void EndPage(object parameters)
        {
            _pages.Add(RenderSheet(_pageInfo));
            _pageInfo = null;
        }

        public void EndDocument(object parameters)
        {
            if (_file != null) WritePdf(_file, _pages);
            _file = null;
        }

        public void EndPlot(object parameters) { _plotting = false; }
        public void Dispose() { }

        static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>The sheet (long side across at 0°/180°, upright at 90°/270°) with the window's segments scaled and placed as set.</summary>
        static string RenderSheet(PlotInfo info)
        {
            PlotSettings ps = info.ValidatedSettings;
            double[] m = PlotSettingsValidator.Media[ps.CanonicalMediaName];
            bool upright = ps.PlotRotation == PlotRotation.Degrees090 || ps.PlotRotation == PlotRotation.Degrees270;
            double pw = upright ? Math.Min(m[0], m[1]) : Math.Max(m[0], m[1]), ph = upright ? Math.Max(m[0], m[1]) : Math.Min(m[0], m[1]);
            const double pt = 72.0 / 25.4;

            var layout = (Layout)info.Layout.GetObject(OpenMode.ForRead);
            var space = (BlockTableRecord)layout.BlockTableRecordId.GetObject(OpenMode.ForRead);
            var segs = new List<Point3d[]>();
            foreach (var e in space.Entities.Where(x => !x.IsErased && x.Visible))
            {
                if (e is BlockReference br)
                {
                    var parts = new DBObjectCollection();
                    br.Explode(parts);
                    foreach (Entity p in parts) segs.AddRange(p.Segments());
                }
                else segs.AddRange(e.Segments());
            }
            double x0, y0, x1, y1;
            if (ps.PlotType == PlotType.Window) { x0 = ps.PlotWindowArea.MinPoint.X; y0 = ps.PlotWindowArea.MinPoint.Y; x1 = ps.PlotWindowArea.MaxPoint.X; y1 = ps.PlotWindowArea.MaxPoint.Y; }
            else
            {
                var pts = segs.SelectMany(s => s).DefaultIfEmpty(Point3d.Origin).ToList();
                x0 = pts.Min(p => p.X); y0 = pts.Min(p => p.Y); x1 = pts.Max(p => p.X); y1 = pts.Max(p => p.Y);
            }
            double ww = Math.Max(x1 - x0, 1e-9), wh = Math.Max(y1 - y0, 1e-9);
            // PlotPaperUnits is never read, so both at 1:1 and without a standard scale one
            // drawing unit always becomes one millimetre; in AutoCAD it becomes one inch when the
            // paper units are Inches.
            double s = ps.UseStandardScale && ps.StdScaleType == StdScaleType.ScaleToFit ? Math.Min(pw / ww, ph / wh) : 1.0;
            double ox = ps.PlotCentered ? (pw - ww * s) / 2 : 0, oy = ps.PlotCentered ? (ph - wh * s) / 2 : 0;

            var c = new StringBuilder();
            c.Append(F(pw * pt)).Append(' ').Append(F(ph * pt)).Append('\n');
            // Every segment is stroked 0.5 pt black, so CurrentStyleSheet has no effect here; in
            // AutoCAD the plot style table sets colours and lineweights.
            c.Append("q ").Append(F(ox * pt)).Append(' ').Append(F(oy * pt)).Append(' ').Append(F(ww * s * pt)).Append(' ').Append(F(wh * s * pt)).Append(" re W n\n0.5 w 0 G\n");
            foreach (var sg in segs)
            {
                Func<Point3d, string> P = p => F((ox + (p.X - x0) * s) * pt) + " " + F((oy + (p.Y - y0) * s) * pt);
                c.Append(P(sg[0])).Append(" m ").Append(P(sg[1])).Append(" l S\n");
            }
            c.Append("Q\n");
            return c.ToString();
        }

        /// <summary>A plain PDF 1.4 file: catalog, page tree, one page and one content stream per sheet, xref table.</summary>
        static void WritePdf(string file, List<string> pages)
        {
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null };
            var kids = new List<string>();
            foreach (string page in pages)
            {
                int nl = page.IndexOf('\n');
                string size = page.Substring(0, nl), content = page.Substring(nl + 1);
                int pageNum = objs.Count + 1;
                kids.Add(pageNum + " 0 R");
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + size + "] /Contents " + (pageNum + 1) + " 0 R /Resources << >> >>");
                objs.Add("<< /Length " + Encoding.ASCII.GetByteCount(content) + " >>\nstream\n" + content + "endstream");
            }
            objs[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + kids.Count + " >>";

            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++)
            {
                offsets.Add(sb.Length);
                sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            int xref = sb.Length;
            sb.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int off in offsets) sb.Append(off.ToString("D10")).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(file, Encoding.ASCII.GetBytes(sb.ToString()));
        }
    }
}
