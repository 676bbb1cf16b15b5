/*
 * Finds closed rectangular spaces in model space and handles the plug-in's login token and update
 * checks. The geometry methods read lines, lightweight polyline edges and construction lines, keep
 * only horizontal and vertical edges, and search for rectangles bounded by two horizontals and two
 * verticals. FindRectsNearPoint enumerates every such rectangle around a point, and
 * FindRectAtPoint picks the smallest. FindRectByRaycast builds a segment cache once and then walks
 * outward from the cursor for hover previews. The static auth methods share the token and expiry
 * fields, so CheckAuth, the synchronous refresh and the background worker all read and overwrite
 * the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TORLERO
{
    public partial class CabinetBuilder
    {
        /// <summary>
        /// Tolerance in drawing units: edges whose ends differ by less than this are treated as
        /// horizontal or vertical, coordinates this close count as equal, and rectangles narrower
        /// or shorter than this are rejected.
        /// </summary>
        private const double TOL = 1.0;
        private const double _previewMoveThreshold = 2.0; // 鼠标移动超过此距离才触发预览更新
        /// <summary>
        /// Cache of closed spaces; RefreshRects replaces it entirely rather than updating it.
        /// </summary>
        private List<RectInfo> _rects;
        private Editor _ed;
        private Database _db;

        private double _handleBotY;
        private double _handleTopY;
        private double _handleMatchedGap;
        private Point3d _handleStartPt;
        private int _handleMode;
        private double? _handleTempHang;
        private double? _handleTempBevelHeight;
        private double? _handleTempBottom;

        private int _hsideMode;
        private double _hsideTopY;
        private double _hsideBotY;
        private double _hsidePlaceX;
        private bool _hsidePlaceSet;
        private bool _bpHasStart;
        private bool _bpHasBoth;

        private static bool _scbbRecognitionMode;
        private List<Point2d> _wallPts;
        private double _wallHalfW;
        private int _kmxMode;
        private int _tjgsMode;
        private int _tjgsType;
        private int _tjgsMarginMode;
        private int _tjgsSpacingMode;
        private double _tjgsLeftMargin;
        private double _tjgsRightMargin;
        private int _scsxMode;
        private InnerLineInfo _innerDimSingleLine;
        private bool _innerDimIsH;
        private bool _innerDimIsSingle;
        private List<DimInterval> _innerDimHGaps;
        private List<DimInterval> _innerDimVGaps;
        private Point3d _ddjfStart;
        private Point3d _ddjfEnd;
        private double _detailSrcMinX;
        private double _detailSrcMinY;
        private double _detailSrcMaxX;
        private double _detailSrcMaxY;
        private double _detailScale;
        private List<SpaceDims> _dimSpaces;
        private Point3d _dimLastCursor;
        private Point3d _scsxStartPt;
        private int _scsxPreviewMode;
        private Point3d _lastCursor;
        private Func<Point3d, RectInfo, List<Entity>> _currentPreviewFn;
        /// <summary>
        /// Horizontal segment cache for FindRectByRaycast. It is built on the first call while null
        /// and reused until it is set back to null, so drawing edits are not seen until then.
        /// </summary>
        private List<HSeg> _rayHSegs;
        /// <summary>
        /// Vertical segment cache, kept sorted by X so VSegBinarySearchByX can locate the cursor
        /// column.
        /// </summary>
        private List<VSeg> _rayVSegs;
        /// <summary>
        /// Construction lines found during the last cache build, before they are turned into long
        /// segments.
        /// </summary>
        private List<XlineInfo> _rayXlines;
        /// <summary>
        /// Layer filter passed to IsLayerAllowed while the raycast cache is built.
        /// </summary>
        private HashSet<string> _rayAllowedLayers;
        private Point2d _doorStyleOffset;
        private double _pmCX1;
        private double _pmCX2;
        private double _pmCY1;
        private double _pmCY2;
        private double _pmDepth;
        private bool _pmIsSection;
        private bool _pmLeftView;

        /// <summary>
        /// Reads the update fields from a server response by plain text search rather than a JSON
        /// parser, then shows the update dialog. It returns true on every path, including when
        /// parsing or the dialog throws.
        /// </summary>
        public static bool ShowUpdatePromptFromLoad(string json, string authUrl) {
            try {
                string latestVer = "";
                string changelog = "";
                string downloadUrl = "";
                long fileSize = 0;
                string md5 = "";

                // Each string field is found by locating the quoted key, then the first colon
                // after it and the first quote after that; the value runs up to the next double
                // quote.
                int idx = json.IndexOf("\"latest_version\"");
                if (idx > 0) {
                    idx = json.IndexOf(':', idx);
                    idx = json.IndexOf('"', idx);
                    int start = idx + 1;
                    int end = json.IndexOf('"', start);
                    latestVer = json.Substring(start, end - start);
                }
                idx = json.IndexOf("\"changelog\"");
                if (idx > 0) {
                    idx = json.IndexOf(':', idx);
                    idx = json.IndexOf('"', idx);
                    int start = idx + 1;
                    int end = json.IndexOf('"', start);
                    changelog = json.Substring(start, end - start);
                }
                idx = json.IndexOf("\"download_url\"");
                if (idx > 0) {
                    idx = json.IndexOf(':', idx);
                    idx = json.IndexOf('"', idx);
                    int start = idx + 1;
                    int end = json.IndexOf('"', start);
                    downloadUrl = json.Substring(start, end - start);
                }
                // The size is an unquoted number: spaces and line breaks after the colon are
                // skipped, then digits are read. For example, "file_size": 2048, gives 2048, and
                // if TryParse fails fileSize ends up 0.
                idx = json.IndexOf("\"file_size\"");
                if (idx > 0) {
                    idx = json.IndexOf(':', idx);
                    int start = idx + 1;
                    while (start < json.Length && (json[start] == ' ' || json[start] == '\n' || json[start] == '\r')) start++;
                    int end = start;
                    while (end < json.Length && char.IsDigit(json[end])) end++;
                    if (end > start) long.TryParse(json.Substring(start, end - start), out fileSize);
                }
                idx = json.IndexOf("\"md5\"");
                if (idx > 0) {
                    idx = json.IndexOf(':', idx);
                    idx = json.IndexOf('"', idx);
                    int start = idx + 1;
                    int end = json.IndexOf('"', start);
                    md5 = json.Substring(start, end - start);
                }
                // Fields missing from the response reach the dialog as empty strings, or as 0 for
                // the size.
                AcApp.ShowModalDialog(new UpdatePromptForm(LXSettings.LXVersion, latestVer, changelog, fileSize, downloadUrl, authUrl, md5));
                return true;
            } catch {
                return true;
            }
        }

        private void RefreshRects() {
            _rects = FindAllClosedSpaces(_db, null);
        }

        /// <summary>
        /// Returns every rectangle, including overlapping and nested ones, that contains pt and is
        /// built from visible edges within radius of it. Construction lines ignore the box and are
        /// stretched across the combined extents.
        /// </summary>
        private List<RectInfo> FindRectsNearPoint(Point3d pt, double radius) {
            double boxMinX = pt.X - radius;
            double boxMaxX = pt.X + radius;
            double boxMinY = pt.Y - radius;
            double boxMaxY = pt.Y + radius;
            List<HSeg> hSegs = new List<HSeg>();
            List<VSeg> vSegs = new List<VSeg>();
            List<XlineInfo> xlines = new List<XlineInfo>();
            // The extents start inverted so the first kept line or polyline edge sets them; they
            // are widened by the search box later.
            double extMinX = double.MaxValue, extMaxX = double.MinValue;
            double extMinY = double.MaxValue, extMaxY = double.MinValue;

            using (Transaction tr = _db.TransactionManager.StartTransaction()) {
                BlockTable bt = tr.GetObject(_db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                LayerTable lt = tr.GetObject(_db.LayerTableId, OpenMode.ForRead) as LayerTable;
                // Caches visibility per layer name, ignoring case, so each layer record is opened
                // only once per call.
                Dictionary<string, bool> layerVisible = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

                foreach (ObjectId id in ms) {
                    string dxf = id.ObjectClass.DxfName;
                    // Filtering on the DXF class name first means other entity types are never
                    // opened.
                    if (dxf != "LINE" && dxf != "LWPOLYLINE" && dxf != "XLINE") continue;
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    string layer = ent.Layer ?? "";
                    // Entities with an empty layer name are always treated as visible, and so are
                    // layers missing from the layer table.
                    if (layer.Length > 0 && !layerVisible.ContainsKey(layer)) {
                        bool visible = true;
                        if (lt.Has(layer)) {
                            LayerTableRecord ltr = tr.GetObject(lt[layer], OpenMode.ForRead) as LayerTableRecord;
                            visible = !ltr.IsOff && !ltr.IsFrozen;
                        }
                        layerVisible[layer] = visible;
                    }
                    if (layer.Length > 0 && !layerVisible[layer]) continue;

                    // 构造线不受范围限制
                    Extents3d? bounds = ent.Bounds;
                    // Only entities whose bounds overlap the search box are kept. Construction
                    // lines have no useful bounds and skip this test, and entities without bounds
                    // are kept as well.
                    if (bounds.HasValue && dxf != "XLINE") {
                        Extents3d ext = bounds.Value;
                        bool inBox = ext.MaxPoint.X >= boxMinX && ext.MinPoint.X <= boxMaxX &&
                                     ext.MaxPoint.Y >= boxMinY && ext.MinPoint.Y <= boxMaxY;
                        if (!inBox) continue;
                    }

                    if (dxf == "LINE") {
                        Line line = ent as Line;
                        if (line == null) continue;
                        AddLineSegments(line, hSegs, vSegs);
                        extMinX = Math.Min(extMinX, Math.Min(line.StartPoint.X, line.EndPoint.X));
                        extMaxX = Math.Max(extMaxX, Math.Max(line.StartPoint.X, line.EndPoint.X));
                        extMinY = Math.Min(extMinY, Math.Min(line.StartPoint.Y, line.EndPoint.Y));
                        extMaxY = Math.Max(extMaxY, Math.Max(line.StartPoint.Y, line.EndPoint.Y));
                    } else if (dxf == "LWPOLYLINE") {
                        Polyline pl = ent as Polyline;
                        if (pl == null) continue;
                        string plLayer = pl.Layer ?? "";
                        int n = pl.NumberOfVertices;
                        // An open polyline has n-1 edges; a closed one has n, and the modulo makes
                        // the last edge wrap back to vertex 0.
                        for (int i = 0; i < (pl.Closed ? n : n - 1); i++) {
                            Point2d p1 = pl.GetPoint2dAt(i);
                            Point2d p2 = pl.GetPoint2dAt((i + 1) % n);
                            // Edges that are neither horizontal nor vertical within TOL are
                            // dropped, but their points still widen the extents below.
                            if (Math.Abs(p1.Y - p2.Y) < TOL) {
                                hSegs.Add(new HSeg { Y = p1.Y, X1 = Math.Min(p1.X, p2.X), X2 = Math.Max(p1.X, p2.X), Layer = plLayer });
                            } else if (Math.Abs(p1.X - p2.X) < TOL) {
                                vSegs.Add(new VSeg { X = p1.X, Y1 = Math.Min(p1.Y, p2.Y), Y2 = Math.Max(p1.Y, p2.Y), Layer = plLayer });
                            }
                            extMinX = Math.Min(extMinX, Math.Min(p1.X, p2.X));
                            extMaxX = Math.Max(extMaxX, Math.Max(p1.X, p2.X));
                            extMinY = Math.Min(extMinY, Math.Min(p1.Y, p2.Y));
                            extMaxY = Math.Max(extMaxY, Math.Max(p1.Y, p2.Y));
                        }
                    } else {
                        Xline xl = ent as Xline;
                        if (xl == null) continue;
                        string xlLayer = xl.Layer ?? "";
                        Point3d basePt = xl.BasePoint;
                        Point3d secondPt = xl.SecondPoint;
                        double dx = secondPt.X - basePt.X;
                        double dy = secondPt.Y - basePt.Y;
                        // Construction line direction uses a much tighter tolerance than TOL;
                        // slanted construction lines are ignored.
                        double eps = 0.001;
                        if (Math.Abs(dy) < eps) {
                            xlines.Add(new XlineInfo { IsHorizontal = true, Coord = basePt.Y, Layer = xlLayer });
                        } else if (Math.Abs(dx) < eps) {
                            xlines.Add(new XlineInfo { IsHorizontal = false, Coord = basePt.X, Layer = xlLayer });
                        }
                    }
                }
                tr.Commit();
            }

            // 构造线按所有图形范围与搜索框截取
            extMinX = Math.Min(extMinX, boxMinX);
            extMaxX = Math.Max(extMaxX, boxMaxX);
            extMinY = Math.Min(extMinY, boxMinY);
            extMaxY = Math.Max(extMaxY, boxMaxY);
            // Each construction line becomes a finite segment across the combined extents. For
            // example, if nothing else is found near pt (0,0) with radius 4000, the extents equal
            // the box, and a horizontal construction line at Y=500 becomes a segment from X=-4000
            // to X=4000.
            foreach (XlineInfo xi in xlines) {
                if (xi.IsHorizontal)
                    hSegs.Add(new HSeg { Y = xi.Coord, X1 = extMinX, X2 = extMaxX, Layer = xi.Layer });
                else
                    vSegs.Add(new VSeg { X = xi.Coord, Y1 = extMinY, Y2 = extMaxY, Layer = xi.Layer });
            }
            // Pairing below uses only the output of MergeHSegs and MergeVSegs, not the raw segment
            // lists.
            hSegs = MergeHSegs(hSegs);
            vSegs = MergeVSegs(vSegs);

            List<RectInfo> result = new List<RectInfo>();
            // Every unordered pair of horizontals is tried, so the cost grows with the square of
            // the number of horizontal segments.
            for (int i = 0; i < hSegs.Count; i++) {
                for (int j = i + 1; j < hSegs.Count; j++) {
                    double y1 = hSegs[i].Y;
                    double y2 = hSegs[j].Y;
                    if (Math.Abs(y1 - y2) < TOL) continue;
                    if (y1 > y2) { double tmp = y1; y1 = y2; y2 = tmp; }
                    // Pairs more than 4000 units apart are never considered, which caps rectangle
                    // height.
                    if (y2 - y1 > 4000.0) continue;
                    double overlapMinX = Math.Max(hSegs[i].X1, hSegs[j].X1);
                    double overlapMaxX = Math.Min(hSegs[i].X2, hSegs[j].X2);
                    // The two horizontals must share at least TOL of X range; only that shared
                    // range can hold a rectangle.
                    if (overlapMaxX - overlapMinX < TOL) continue;

                    List<double> xs = new List<double>();
                    foreach (VSeg v in vSegs) {
                        // A vertical qualifies when its X lies inside the shared range (with TOL
                        // slack) and it spans from the lower horizontal to the upper one.
                        if (v.X >= overlapMinX - TOL && v.X <= overlapMaxX + TOL && v.Y1 <= y1 + TOL && v.Y2 >= y2 - TOL)
                            xs.Add(v.X);
                    }
                    xs.Sort();
                    // Each neighbouring pair of sorted X values forms a candidate. For example,
                    // horizontals at Y=0 and Y=600 over X 0..1200, with verticals at 0, 400 and
                    // 1200, give rectangles 0–400 and 400–1200; only the one holding pt is kept.
                    for (int k = 0; k < xs.Count - 1; k++) {
                        if (xs[k + 1] - xs[k] < TOL) continue;
                        // The source layer is taken from the first horizontal of the pair in list
                        // order, not from the lower one.
                        RectInfo rect = new RectInfo { MinX = xs[k], MaxX = xs[k + 1], MinY = y1, MaxY = y2, SourceLayer = hSegs[i].Layer ?? "" };
                        if (rect.W > TOL && rect.H > TOL &&
                            pt.X >= rect.MinX - TOL && pt.X <= rect.MaxX + TOL &&
                            pt.Y >= rect.MinY - TOL && pt.Y <= rect.MaxY + TOL) {
                            result.Add(rect);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Lower-bound search: returns the first index whose X is at least targetX, or the
        /// complement of Count when every X is smaller. The list must already be sorted by X. For
        /// example, with X values 100, 300 and 500, target 300 gives 1, target 50 gives 0, and
        /// target 600 gives ~3 (-4).
        /// </summary>
        private static int VSegBinarySearchByX(List<VSeg> list, double targetX) {
            int lo = 0;
            int hi = list.Count - 1;
            while (lo <= hi) {
                int mid = lo + (hi - lo) / 2;
                if (list[mid].X < targetX) lo = mid + 1;
                else hi = mid - 1;
            }
            if (lo >= list.Count) return ~list.Count;
            return lo;
        }

        /// <summary>点击处的闭合空间: 取包含该点的最小矩形, 点在其边界线上或不在任何空间内时返回 null</summary>
        private RectInfo FindRectAtPoint(Point3d pt) {
            RectInfo best = null;
            // The 4000 search radius matches the 4000 height cap in FindRectsNearPoint.
            foreach (RectInfo r in FindRectsNearPoint(pt, 4000.0)) {
                // The smallest area wins; on equal areas the first one found is kept.
                if (best == null || r.W * r.H < best.W * best.H) best = r;
            }
            if (best == null) return null;
            // A point within TOL of any edge of the chosen rectangle returns null, so clicking on
            // a boundary line selects nothing.
            if (pt.X <= best.MinX + TOL || pt.X >= best.MaxX - TOL || pt.Y <= best.MinY + TOL || pt.Y >= best.MaxY - TOL) return null;
            return best;
        }

        /// <summary>悬停预览用: 从光标向上下左右发射线, 命中最近的横线/竖线围成闭合空间即返回</summary>
        private RectInfo FindRectByRaycast(Point3d pt) {
            // The cache is rebuilt when either list is null. Unlike FindRectsNearPoint, it scans
            // the whole model space without a search box.
            if (_rayHSegs == null || _rayVSegs == null) {
                List<HSeg> hSegs = new List<HSeg>();
                List<VSeg> vSegs = new List<VSeg>();
                _rayXlines = new List<XlineInfo>();
                double extMinX = double.MaxValue, extMaxX = double.MinValue;
                double extMinY = double.MaxValue, extMaxY = double.MinValue;
                using (Transaction tr = _db.TransactionManager.StartTransaction()) {
                    BlockTable bt = tr.GetObject(_db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                    LayerTable lt = tr.GetObject(_db.LayerTableId, OpenMode.ForRead) as LayerTable;
                    foreach (ObjectId id in ms) {
                        string dxf = id.ObjectClass.DxfName;
                        if (dxf != "LINE" && dxf != "LWPOLYLINE" && dxf != "XLINE") continue;
                        // The layer filter runs before the entity is opened; off and frozen layers
                        // are then rejected separately.
                        if (!IsLayerAllowed(id, tr, _rayAllowedLayers)) continue;
                        Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        string layer = ent.Layer ?? "";
                        if (layer.Length > 0 && lt.Has(layer)) {
                            LayerTableRecord ltr = tr.GetObject(lt[layer], OpenMode.ForRead) as LayerTableRecord;
                            if (ltr.IsOff || ltr.IsFrozen) continue;
                        }
                        if (ent is Line line) {
                            AddLineSegments(line, hSegs, vSegs);
                            extMinX = Math.Min(extMinX, Math.Min(line.StartPoint.X, line.EndPoint.X));
                            extMaxX = Math.Max(extMaxX, Math.Max(line.StartPoint.X, line.EndPoint.X));
                            extMinY = Math.Min(extMinY, Math.Min(line.StartPoint.Y, line.EndPoint.Y));
                            extMaxY = Math.Max(extMaxY, Math.Max(line.StartPoint.Y, line.EndPoint.Y));
                        } else if (ent is Polyline pl) {
                            int n = pl.NumberOfVertices;
                            for (int i = 0; i < (pl.Closed ? n : n - 1); i++) {
                                Point2d p1 = pl.GetPoint2dAt(i);
                                Point2d p2 = pl.GetPoint2dAt((i + 1) % n);
                                if (Math.Abs(p1.Y - p2.Y) < TOL)
                                    hSegs.Add(new HSeg { Y = p1.Y, X1 = Math.Min(p1.X, p2.X), X2 = Math.Max(p1.X, p2.X), Layer = layer });
                                else if (Math.Abs(p1.X - p2.X) < TOL)
                                    vSegs.Add(new VSeg { X = p1.X, Y1 = Math.Min(p1.Y, p2.Y), Y2 = Math.Max(p1.Y, p2.Y), Layer = layer });
                                extMinX = Math.Min(extMinX, Math.Min(p1.X, p2.X));
                                extMaxX = Math.Max(extMaxX, Math.Max(p1.X, p2.X));
                                extMinY = Math.Min(extMinY, Math.Min(p1.Y, p2.Y));
                                extMaxY = Math.Max(extMaxY, Math.Max(p1.Y, p2.Y));
                            }
                        } else if (ent is Xline xl) {
                            double dx = xl.SecondPoint.X - xl.BasePoint.X;
                            double dy = xl.SecondPoint.Y - xl.BasePoint.Y;
                            // Both components are tested, so a construction line whose two points
                            // nearly coincide is skipped instead of being taken as horizontal.
                            if (Math.Abs(dy) < 0.001 && Math.Abs(dx) > 0.001)
                                _rayXlines.Add(new XlineInfo { IsHorizontal = true, Coord = xl.BasePoint.Y, Layer = layer });
                            else if (Math.Abs(dx) < 0.001 && Math.Abs(dy) > 0.001)
                                _rayXlines.Add(new XlineInfo { IsHorizontal = false, Coord = xl.BasePoint.X, Layer = layer });
                        }
                    }
                    tr.Commit();
                }
                // 构造线按图形范围外扩截取(同 FindAllClosedSpaces)
                foreach (XlineInfo xi in _rayXlines) {
                    // Construction line coordinates widen the extents first, so every construction
                    // segment reaches past every other one; the 1000-unit margin then lets them
                    // cross the outermost lines.
                    if (xi.IsHorizontal) { extMinY = Math.Min(extMinY, xi.Coord); extMaxY = Math.Max(extMaxY, xi.Coord); }
                    else { extMinX = Math.Min(extMinX, xi.Coord); extMaxX = Math.Max(extMaxX, xi.Coord); }
                }
                foreach (XlineInfo xi in _rayXlines) {
                    if (xi.IsHorizontal)
                        hSegs.Add(new HSeg { Y = xi.Coord, X1 = extMinX - 1000, X2 = extMaxX + 1000, Layer = xi.Layer });
                    else
                        vSegs.Add(new VSeg { X = xi.Coord, Y1 = extMinY - 1000, Y2 = extMaxY + 1000, Layer = xi.Layer });
                }
                _rayHSegs = MergeHSegs(hSegs);
                _rayVSegs = MergeVSegs(vSegs);
                // The merged verticals are sorted explicitly because the binary search below
                // relies on X order.
                _rayVSegs.Sort((a, b) => a.X.CompareTo(b.X));
            }

            // 上下: 跨过光标X的横线, 由近到远
            List<HSeg> tops = new List<HSeg>(), bots = new List<HSeg>();
            foreach (HSeg h in _rayHSegs) {
                // Only horizontals whose X range covers the cursor (with TOL slack) count; one
                // lying exactly at the cursor's Y goes into neither list.
                if (h.X1 > pt.X + TOL || h.X2 < pt.X - TOL) continue;
                if (h.Y > pt.Y) tops.Add(h);
                else if (h.Y < pt.Y) bots.Add(h);
            }
            // Tops are sorted ascending and bottoms descending, so both lists run from nearest to
            // farthest.
            tops.Sort((a, b) => a.Y.CompareTo(b.Y));
            bots.Sort((a, b) => b.Y.CompareTo(a.Y));

            // 取最近的一对能与左右竖线围成闭合空间的横线(未贯通的短线跳过); 左右按X二分定位, 取最近的贯通上下的竖线
            int idx = VSegBinarySearchByX(_rayVSegs, pt.X);
            // idx becomes the first vertical at or right of the cursor: the rightward search
            // starts there and the leftward search starts just before it. A vertical exactly at
            // the cursor's X therefore counts as the right wall.
            if (idx < 0) idx = ~idx;
            foreach (HSeg bot in bots) {
                foreach (HSeg top in tops) {
                    // Tops are in ascending order, so once one is more than 4000 above the bottom,
                    // every later top is too.
                    if (top.Y - bot.Y > 4000.0) break;
                    double? left = null, right = null;
                    for (int i = idx; i < _rayVSegs.Count && right == null; i++) {
                        // The nearest vertical that fully spans the candidate height wins; shorter
                        // verticals in between are passed over.
                        if (_rayVSegs[i].Y1 <= bot.Y + TOL && _rayVSegs[i].Y2 >= top.Y - TOL) right = _rayVSegs[i].X;
                    }
                    for (int i = idx - 1; i >= 0 && left == null; i--) {
                        if (_rayVSegs[i].Y1 <= bot.Y + TOL && _rayVSegs[i].Y2 >= top.Y - TOL) left = _rayVSegs[i].X;
                    }
                    if (left == null || right == null) continue;
                    // Both horizontals must pass HCovers against the chosen walls; otherwise the
                    // next pair is tried.
                    if (!HCovers(top, left.Value, right.Value) || !HCovers(bot, left.Value, right.Value)) continue;
                    // The bottom loop is outermost, so the nearest bottom is tried with every top
                    // before a farther bottom is tried. For example, with bottoms at 0 and -600
                    // and tops at 700 and 1400, the order is (0,700), (0,1400), (-600,700),
                    // (-600,1400).
                    return new RectInfo { MinX = left.Value, MaxX = right.Value, MinY = bot.Y, MaxY = top.Y, SourceLayer = bot.Layer ?? "" };
                }
            }
            return null;
        }

        /// <summary>
        /// Returns whether a command may run. It reloads settings at most every 5 seconds, allows
        /// everything when no server address is configured, and enforces the account expiry date.
        /// It then uses the in-memory token, stored auth data, auto-login, and finally the login
        /// dialog, in that order.
        /// </summary>
        public static bool CheckAuth(Editor ed) {
            if (DateTime.Now - _lastLoadParams > TimeSpan.FromSeconds(5.0)) {
                LXSettings.LoadParams();
                _authServerUrl = LXSettings.AuthServerUrl;
                _lastLoadParams = DateTime.Now;
            }
            if (string.IsNullOrWhiteSpace(_authServerUrl)) return true;

            // The expiry date parses as midnight of that day, so access ends as that day begins. A
            // value that fails to parse is ignored by the empty catch.
            if (!string.IsNullOrEmpty(_authExpireAt)) {
                try {
                    DateTime expireDate = DateTime.ParseExact(_authExpireAt, "yyyy-MM-dd", null);
                    if (DateTime.Now > expireDate) {
                        ed.WriteMessage("\n授权已到期（" + _authExpireAt + "），请联系管理员续期\n");
                        _authToken = "";
                        _authExpireAt = "";
                        AuthLoginForm.ClearAuthData();
                        return false;
                    }
                } catch { }
            }

            if (!string.IsNullOrEmpty(_authToken) && DateTime.Now < _authTokenExpire) {
                // A blocking server check runs at most once per _syncCheckInterval. Between those
                // checks, every call queues a background refresh instead.
                if (DateTime.Now - _lastSyncCheck > _syncCheckInterval) {
                    // TryRefreshTokenSync reports failure only for an empty token or an
                    // unauthorized reply, so network trouble does not force a new login.
                    if (!TryRefreshTokenSync()) {
                        _authToken = "";
                        AuthLoginForm.ClearAuthData();
                        return ShowLoginDialog(ed);
                    }
                    _lastSyncCheck = DateTime.Now;
                } else {
                    TryRefreshTokenAsync();
                }
                return true;
            }

            string token, username, expireAt;
            if (AuthLoginForm.LoadAuthData(out token, out username, out expireAt)) {
                _authToken = token;
                _authUsername = username;
                _authExpireAt = expireAt;
                // Stored data is trusted without contacting the server, and the local token expiry
                // is set 72 hours ahead.
                _authTokenExpire = DateTime.Now.AddHours(72.0);
                return true;
            }
            if (AuthLoginForm.TryAutoLogin(ed)) return true;
            return ShowLoginDialog(ed);
        }

        /// <summary>
        /// The worker gets copies of the token and URL as they are now; it later compares against
        /// the live token to detect a logout or account switch in the meantime.
        /// </summary>
        private static void TryRefreshTokenAsync() {
            if (string.IsNullOrEmpty(_authToken)) return;
            TokenRefreshWorker worker = new TokenRefreshWorker();
            worker.tokenCopy = _authToken;
            worker.urlCopy = _authServerUrl;
            ThreadPool.QueueUserWorkItem(new WaitCallback(worker.Run));
        }

        /// <summary>
        /// Returns false only for an empty token or an HTTP 401 reply. Timeouts, other status codes
        /// and other errors return true, so offline work continues with the current token.
        /// </summary>
        private static bool TryRefreshTokenSync() {
            if (string.IsNullOrEmpty(_authToken)) return false;
            try {
                string url = _authServerUrl;
                string token = _authToken;
                HttpWebRequest req = WebRequest.CreateHttp(url + "/api/check");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = 3000;
                using (StreamWriter sw = new StreamWriter(req.GetRequestStream())) {
                    // The token is inserted into the JSON body without escaping.
                    sw.Write("{\"token\":\"" + token + "\"}");
                }
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream())) {
                    string body = sr.ReadToEnd();
                    int idx = body.IndexOf("\"token\"");
                    // A reply without a token field leaves the current token in place and still
                    // returns true.
                    if (idx > 0) {
                        idx = body.IndexOf(':', idx);
                        idx = body.IndexOf('"', idx);
                        int start = idx + 1;
                        int end = body.IndexOf('"', start);
                        _authToken = body.Substring(start, end - start);
                        // Every successful refresh pushes the local expiry another 72 hours ahead.
                        _authTokenExpire = DateTime.Now.AddHours(72.0);
                        int expIdx = body.IndexOf("\"expire_at\"");
                        if (expIdx > 0) {
                            expIdx = body.IndexOf(':', expIdx);
                            expIdx = body.IndexOf('"', expIdx);
                            int expStart = expIdx + 1;
                            int expEnd = body.IndexOf('"', expStart);
                            _authExpireAt = body.Substring(expStart, expEnd - expStart);
                        }
                    }
                    return true;
                }
            } catch (WebException wex) {
                HttpWebResponse httpResp = wex.Response as HttpWebResponse;
                // A 401 clears the token from memory and from storage, and tells the user the
                // account was signed in elsewhere.
                if (httpResp != null && httpResp.StatusCode == HttpStatusCode.Unauthorized) {
                    _authToken = "";
                    _authTokenExpire = DateTime.MinValue;
                    AuthLoginForm.ClearAuthData();
                    try {
                        Editor ed = CoreApp.DocumentManager.MdiActiveDocument?.Editor;
                        if (ed != null) ed.WriteMessage("\n账号已在其他设备登录，请重新登录\n");
                    } catch { }
                    return false;
                }
                return true;
            } catch {
                return true;
            }
        }

        // 后台刷新 token：TryRefreshTokenSync 的线程池版本，错误一律吞掉
        private class TokenRefreshWorker {
            public string tokenCopy;
            public string urlCopy;

            /// <summary>
            /// The signature matches WaitCallback; state is unused. Unlike the synchronous version,
            /// it writes no message to the user.
            /// </summary>
            public void Run(object state) {
                try {
                    HttpWebRequest req = WebRequest.CreateHttp(urlCopy + "/api/check");
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    req.Timeout = 3000;
                    using (StreamWriter sw = new StreamWriter(req.GetRequestStream())) {
                        sw.Write("{\"token\":\"" + tokenCopy + "\"}");
                    }
                    using (WebResponse resp = req.GetResponse())
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream())) {
                        string body = sr.ReadToEnd();
                        string token = ExtractJsonString(body, "token");
                        // 期间已换账号或退出的不再改写
                        if (string.IsNullOrEmpty(token) || _authToken != tokenCopy) return;
                        _authToken = token;
                        _authTokenExpire = DateTime.Now.AddHours(72.0);
                        string expireAt = ExtractJsonString(body, "expire_at");
                        // ExtractJsonString returns null for a missing key, so the expiry date is
                        // overwritten only when the reply contains one.
                        if (expireAt != null) _authExpireAt = expireAt;
                    }
                } catch (WebException wex) {
                    HttpWebResponse httpResp = wex.Response as HttpWebResponse;
                    // The token is cleared only if it is still the one this worker was sent with.
                    if (httpResp != null && httpResp.StatusCode == HttpStatusCode.Unauthorized && _authToken == tokenCopy) {
                        _authToken = "";
                        _authTokenExpire = DateTime.MinValue;
                        AuthLoginForm.ClearAuthData();
                    }
                } catch { }
            }
        }

        /// <summary>
        /// Sends the current DLL's MD5 to the update endpoint, logs each step to the command line,
        /// and shows the update dialog when the server reports that an update is needed. It always
        /// returns true, so update checks never block the caller.
        /// </summary>
        private static bool CheckUpdateSync() {
            Editor ed = CoreApp.DocumentManager.MdiActiveDocument.Editor;
            if (string.IsNullOrWhiteSpace(_authServerUrl)) {
                ed.WriteMessage("\n[DEBUG] AuthServerUrl为空，跳过更新检查");
                return true;
            }
            try {
                string clientMd5 = LXSettings.GetCurrentDllMd5();
                // The trailing slash is trimmed so the path is joined with exactly one slash.
                string url = (_authServerUrl ?? "").TrimEnd('/') + "/api/update/check?client_md5=" + clientMd5;
                ed.WriteMessage("\n[DEBUG] 请求: " + url);
                HttpWebRequest req = WebRequest.CreateHttp(url);
                req.Method = "GET";
                req.Timeout = 5000;
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream())) {
                    string body = sr.ReadToEnd();
                    ed.WriteMessage("\n[DEBUG] 响应: " + body);
                    // This is a literal text match, so only the exact text "need_update":true with
                    // no space after the colon triggers the prompt.
                    if (body.Contains("\"need_update\":true")) {
                        string latestVer = "";
                        string changelog = "";
                        string downloadUrl = "";
                        long fileSize = 0;
                        string md5 = "";

                        int idx = body.IndexOf("\"latest_version\"");
                        if (idx > 0) {
                            idx = body.IndexOf(':', idx);
                            idx = body.IndexOf('"', idx);
                            int start = idx + 1;
                            int end = body.IndexOf('"', start);
                            latestVer = body.Substring(start, end - start);
                        }
                        idx = body.IndexOf("\"changelog\"");
                        if (idx > 0) {
                            idx = body.IndexOf(':', idx);
                            idx = body.IndexOf('"', idx);
                            int start = idx + 1;
                            int end = body.IndexOf('"', start);
                            changelog = body.Substring(start, end - start);
                        }
                        idx = body.IndexOf("\"download_url\"");
                        if (idx > 0) {
                            idx = body.IndexOf(':', idx);
                            idx = body.IndexOf('"', idx);
                            int start = idx + 1;
                            int end = body.IndexOf('"', start);
                            downloadUrl = body.Substring(start, end - start);
                        }
                        idx = body.IndexOf("\"file_size\"");
                        if (idx > 0) {
                            idx = body.IndexOf(':', idx);
                            int start = idx + 1;
                            while (start < body.Length && (body[start] == ' ' || body[start] == '\n' || body[start] == '\r')) start++;
                            int end = start;
                            while (end < body.Length && char.IsDigit(body[end])) end++;
                            if (end > start) long.TryParse(body.Substring(start, end - start), out fileSize);
                        }
                        idx = body.IndexOf("\"md5\"");
                        if (idx > 0) {
                            idx = body.IndexOf(':', idx);
                            idx = body.IndexOf('"', idx);
                            int start = idx + 1;
                            int end = body.IndexOf('"', start);
                            md5 = body.Substring(start, end - start);
                        }
                        ed.WriteMessage("\n[DEBUG] 解析结果: latestVer=" + latestVer + " changelog=" + changelog + " fileSize=" + fileSize.ToString() + " md5=" + md5 + " clientMd5=" + clientMd5);
                        // No prompt is shown if the server's file hash already equals the loaded
                        // DLL's hash.
                        if (!string.IsNullOrEmpty(md5) && md5 == clientMd5) {
                            ed.WriteMessage("\n[DEBUG] DLL MD5匹配，跳过更新提示");
                            return true;
                        }
                        try {
                            UpdatePromptForm form = new UpdatePromptForm(LXSettings.LXVersion, latestVer, changelog, fileSize, downloadUrl, _authServerUrl, md5);
                            ed.WriteMessage("\n[DEBUG] 弹窗创建成功，准备ShowModalDialog");
                            AcApp.ShowModalDialog(form);
                            ed.WriteMessage("\n[DEBUG] 弹窗关闭");
                            return true;
                        } catch (Exception ex) {
                            ed.WriteMessage("\n[DEBUG] 弹窗异常: " + ex.Message);
                            return true;
                        }
                    }
                }
            } catch (Exception ex) {
                ed.WriteMessage("\n[DEBUG] CheckUpdateSync异常: " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Token, username and expiry are stored only when the dialog closes with OK. Cancelling,
        /// or an exception while showing the dialog, returns false and leaves the previous values
        /// untouched.
        /// </summary>
        private static bool ShowLoginDialog(Editor ed) {
            bool ok = false;
            try {
                using (AuthLoginForm form = new AuthLoginForm()) {
                    if (AcApp.ShowModalDialog(form) == DialogResult.OK) {
                        _authToken = form.Token;
                        _authUsername = form.Username;
                        _authTokenExpire = DateTime.Now.AddHours(72.0);
                        _authExpireAt = form.ExpireAt;
                        ok = true;
                    }
                }
            } catch (Exception ex) {
                ed.WriteMessage("\n登录窗口错误: " + ex.Message);
            }
            return ok;
        }

        /// <summary>
        /// Null becomes an empty string. Backslashes are escaped before quotes, because escaping
        /// quotes first would let the backslashes it adds be doubled. For example, a"b\c becomes
        /// a\"b\\c.
        /// </summary>
        internal static string EscapeJsonStatic(string s) {
            if (s == null) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Returns a field's value as text, or null when the key or its colon is missing. A quote
        /// within 4 characters after the colon marks a quoted value; otherwise the raw text up to
        /// the next comma or closing bracket is returned trimmed. For example, "n": 42} gives "42",
        /// and "token": "abc" gives abc.
        /// </summary>
        internal static string ExtractJsonString(string json, string key) {
            string pattern = "\"" + key + "\"";
            int idx = json.IndexOf(pattern);
            if (idx < 0) return null;
            idx = json.IndexOf(':', idx + pattern.Length);
            if (idx < 0) return null;
            int quote = json.IndexOf('"', idx);
            // quote is -1 when no quote exists after the colon, which fails quote > idx and falls
            // through to the unquoted branch.
            if (quote > idx && quote - idx < 5) {
                int endQuote = json.IndexOf('"', quote + 1);
                if (endQuote < 0) return null;
                return json.Substring(quote + 1, endQuote - quote - 1);
            }
            int start = idx + 1;
            while (start < json.Length && (json[start] == ' ' || json[start] == '\t')) start++;
            // A colon followed only by blanks at the end of the text yields null rather than an
            // empty string.
            if (start >= json.Length) return null;
            int end = start;
            while (end < json.Length && json[end] != ',' && json[end] != '}' && json[end] != ']') end++;
            return json.Substring(start, end - start).Trim();
        }
    }
}
