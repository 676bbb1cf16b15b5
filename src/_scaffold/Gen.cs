// TEMPORARY placeholders (issue 7). Delete each as the real member is written; delete this file when empty.
using System; using System.Collections.Generic; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry; using Autodesk.AutoCAD.EditorInput;
namespace TORLERO
{
    public partial class CabinetBuilder
    {
        List<Entity> CalcBoardPreview(RectInfo r, string edge, double refPos, double offset, double thick) => throw new NotImplementedException();
        void GenBoard(RectInfo r, string edge, double refPos, double offset, double thick, int warnColor) => throw new NotImplementedException();
        void MonitorMidBoardPreview(object sender, PointMonitorEventArgs e) => throw new NotImplementedException();
        void GenMidBoardAt(RectInfo r, Point3d p, bool vertical, double halfT, int warnColor) => throw new NotImplementedException();
        List<Entity> CalcShelfPreview(RectInfo r, int count, double board, bool vertical) => throw new NotImplementedException();
        List<Entity> CalcOffsetLinePreview(RectInfo r, string edge, double refEdge, double offset) => throw new NotImplementedException();
        void GenOffsetLine(RectInfo r, string edge, double refEdge, double offset) => throw new NotImplementedException();
        void MonitorGzxPreview(object sender, PointMonitorEventArgs e) => throw new NotImplementedException();
        void GenConstructionLine(Point3d p, bool horizontal) => throw new NotImplementedException();
        void GenTjgs(RectInfo r) => throw new NotImplementedException();
    }
}
