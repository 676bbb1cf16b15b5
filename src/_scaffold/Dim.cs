// TEMPORARY placeholders (issue 8). Delete each as the real member is written; delete this file when empty.
using System; using System.Collections.Generic; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry; using Autodesk.AutoCAD.EditorInput;
namespace TORLERO
{
    public partial class CabinetBuilder
    {
        void CalcAutoGap(double width, double height) => throw new NotImplementedException();
        SpaceDims ExtractLineDims(double minX, double minY, double maxX, double maxY, HashSet<string> ignoreLayers) => throw new NotImplementedException();
        List<BlockDimInfo> ExtractBlockDims(double minX, double minY, double maxX, double maxY) => throw new NotImplementedException();
        void MonitorDimPreview(object sender, PointMonitorEventArgs e) => throw new NotImplementedException();
        void GenSpaceDims(Point3d cursor, List<SpaceDims> spaces, List<double> filterVals) => throw new NotImplementedException();
    }
}
