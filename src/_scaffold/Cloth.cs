// TEMPORARY placeholders (issue 9). Delete each as the real member is written; delete this file when empty.
using System; using System.Collections.Generic; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry;
namespace TORLERO
{
    public partial class CabinetBuilder
    {
        List<Entity> CalcClothBoxPreview(RectInfo r, string style) => throw new NotImplementedException();
        void GenClothRod(RectInfo r) => throw new NotImplementedException();
        void GenClothRodNoCloth(RectInfo r) => throw new NotImplementedException();
        void LoadClothDwgAndInsert(RectInfo r, string style, string dwgPath) => throw new NotImplementedException();
    }
}
