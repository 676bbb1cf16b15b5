// TEMPORARY placeholders (issues 11, 12). Delete each as the real member is written; delete this file when empty.
using System; using System.Collections.Generic; using System.Windows.Forms; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry;
namespace TORLERO
{
    internal class BatchPlotForm : Form { public static BatchPlotForm ActiveInstance; public BatchPlotForm(List<FrameInfo> frames, List<ObjectId> transientIds) => throw new NotImplementedException(); }

}
