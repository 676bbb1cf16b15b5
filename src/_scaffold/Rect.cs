// TEMPORARY placeholders (issue 6). Delete each as the real member is written; delete this file when empty.
using System; using System.Collections.Generic; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry; using Autodesk.AutoCAD.EditorInput;
namespace TORLERO
{
    public partial class CabinetBuilder
    {
        void ShowPreview(List<Entity> ents) => throw new NotImplementedException();
        void ClearPreview() => throw new NotImplementedException();
        RectInfo FindRectAtPoint(Point3d p) => throw new NotImplementedException();
        RectInfo FindRectByRaycast(Point3d p) => throw new NotImplementedException();
        string GetNearestEdge(Point3d p, RectInfo r) => throw new NotImplementedException();
        double CalcRefEdge(RectInfo r, string edge, Point3d p) => throw new NotImplementedException();
        string EdgeName(string edge) => throw new NotImplementedException();
        void AddEntity(Entity e, BlockTableRecord btr, Transaction tr) => throw new NotImplementedException();
    }
}
