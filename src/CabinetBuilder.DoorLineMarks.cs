/*
 * Draws door-opening marks in a picked rectangle, either as one diagonal or as two lines fanning
 * from the midpoint of one edge. The Calc methods return unsaved colour-8 lines for the preview.
 * The Gen methods repeat the same choice from the cursor and write the lines to model space on
 * layer LX_KMX. The choice depends only on the rectangle and the cursor, so clicking where the
 * preview was shown reproduces it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace TORLERO
{
    public partial class CabinetBuilder
    {
        private List<Entity> CalcKmxDiagPreview(RectInfo r, Point3d cursor)
        {
            var pv = new List<Entity>();
            // In a tall rectangle, a cursor in the lower half picks the diagonal from (MinX,MinY)
            // to (MaxX,MaxY), and one in the upper half picks the other diagonal. Wide or square
            // rectangles use the left half instead. For example, 400 wide by 1000 tall with the
            // cursor at MinY+300 draws bottom-left to top-right.
            bool diag1 = r.H > r.W ? cursor.Y < r.MinY + r.H / 2 : cursor.X < r.MinX + r.W / 2;
            if (diag1)
                pv.Add(MakeLine(new Point3d(r.MinX, r.MinY, 0), new Point3d(r.MaxX, r.MaxY, 0), 8));
            else
                pv.Add(MakeLine(new Point3d(r.MaxX, r.MinY, 0), new Point3d(r.MinX, r.MaxY, 0), 8));
            return pv;
        }

        private List<Entity> CalcKmxFanPreview(RectInfo r, Point3d cursor)
        {
            var pv = new List<Entity>();
            // Each distance is divided by the rectangle's size in that direction, so the largest
            // value marks the edge farthest from the cursor relative to the shape.
            double d1 = System.Math.Abs(cursor.X - r.MinX) / r.W;
            double d2 = System.Math.Abs(cursor.X - r.MaxX) / r.W;
            double d3 = System.Math.Abs(cursor.Y - r.MinY) / r.H;
            double d4 = System.Math.Abs(cursor.Y - r.MaxY) / r.H;
            double maxDist = System.Math.Max(System.Math.Max(d1, d2), System.Math.Max(d3, d4));
            double threshold = 0.001;
            Point3d pt;
            Point3d ptA1;
            Point3d ptA2;
            // The apex sits at the midpoint of the farthest edge, and both lines run to the
            // corners of the opposite edge. For example, W 600, H 1000 and a cursor at (MinX+100,
            // MinY+500) make d2 ≈ 0.83 the largest, so the apex is mid-right with lines to both
            // left corners. The 0.001 tolerance resolves ties in the order d1, d2, d3, d4.
            if (System.Math.Abs(maxDist - d1) < threshold)
            {
                pt = new Point3d(r.MinX, r.MinY + r.H / 2, 0);
                ptA1 = new Point3d(r.MaxX, r.MaxY, 0);
                ptA2 = new Point3d(r.MaxX, r.MinY, 0);
            }
            else if (System.Math.Abs(maxDist - d2) < threshold)
            {
                pt = new Point3d(r.MaxX, r.MinY + r.H / 2, 0);
                ptA1 = new Point3d(r.MinX, r.MaxY, 0);
                ptA2 = new Point3d(r.MinX, r.MinY, 0);
            }
            else if (System.Math.Abs(maxDist - d3) < threshold)
            {
                pt = new Point3d(r.MinX + r.W / 2, r.MinY, 0);
                ptA1 = new Point3d(r.MinX, r.MaxY, 0);
                ptA2 = new Point3d(r.MaxX, r.MaxY, 0);
            }
            else
            {
                pt = new Point3d(r.MinX + r.W / 2, r.MaxY, 0);
                ptA1 = new Point3d(r.MinX, r.MinY, 0);
                ptA2 = new Point3d(r.MaxX, r.MinY, 0);
            }
            pv.Add(MakeLine(pt, ptA1, 8));
            pv.Add(MakeLine(pt, ptA2, 8));
            return pv;
        }

        private void GenKmxDiag(RectInfo r, Point3d cursor)
        {
            // Uses the same half-of-rectangle test as CalcKmxDiagPreview, so the saved diagonal
            // matches the preview.
            bool diag1 = r.H > r.W ? cursor.Y < r.MinY + r.H / 2 : cursor.X < r.MinX + r.W / 2;
            using (var tr = _db.TransactionManager.StartTransaction())
            {
                var bt = tr.GetObject(_db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                Line line = diag1
                    ? new Line(new Point3d(r.MinX, r.MinY, 0), new Point3d(r.MaxX, r.MaxY, 0))
                    : new Line(new Point3d(r.MaxX, r.MinY, 0), new Point3d(r.MinX, r.MaxY, 0));
                line.ColorIndex = 8;
                AddEntityWithLayer(line, btr, tr, "LX_KMX");
                tr.Commit();
            }
        }

        private void GenKmxFan(RectInfo r, Point3d cursor)
        {
            // Repeats the farthest-edge choice from CalcKmxFanPreview, so the two saved lines
            // match the preview.
            double d1 = System.Math.Abs(cursor.X - r.MinX) / r.W;
            double d2 = System.Math.Abs(cursor.X - r.MaxX) / r.W;
            double d3 = System.Math.Abs(cursor.Y - r.MinY) / r.H;
            double d4 = System.Math.Abs(cursor.Y - r.MaxY) / r.H;
            double maxDist = System.Math.Max(System.Math.Max(d1, d2), System.Math.Max(d3, d4));
            double threshold = 0.001;
            Point3d pt;
            Point3d ptA1;
            Point3d ptA2;
            if (System.Math.Abs(maxDist - d1) < threshold)
            {
                pt = new Point3d(r.MinX, r.MinY + r.H / 2, 0);
                ptA1 = new Point3d(r.MaxX, r.MaxY, 0);
                ptA2 = new Point3d(r.MaxX, r.MinY, 0);
            }
            else if (System.Math.Abs(maxDist - d2) < threshold)
            {
                pt = new Point3d(r.MaxX, r.MinY + r.H / 2, 0);
                ptA1 = new Point3d(r.MinX, r.MaxY, 0);
                ptA2 = new Point3d(r.MinX, r.MinY, 0);
            }
            else if (System.Math.Abs(maxDist - d3) < threshold)
            {
                pt = new Point3d(r.MinX + r.W / 2, r.MinY, 0);
                ptA1 = new Point3d(r.MinX, r.MaxY, 0);
                ptA2 = new Point3d(r.MaxX, r.MaxY, 0);
            }
            else
            {
                pt = new Point3d(r.MinX + r.W / 2, r.MaxY, 0);
                ptA1 = new Point3d(r.MinX, r.MinY, 0);
                ptA2 = new Point3d(r.MaxX, r.MinY, 0);
            }
            using (var tr = _db.TransactionManager.StartTransaction())
            {
                var bt = tr.GetObject(_db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                var line1 = new Line(pt, ptA1);
                line1.ColorIndex = 8;
                AddEntityWithLayer(line1, btr, tr, "LX_KMX");
                var line2 = new Line(pt, ptA2);
                line2.ColorIndex = 8;
                AddEntityWithLayer(line2, btr, tr, "LX_KMX");
                tr.Commit();
            }
        }
    }
}
