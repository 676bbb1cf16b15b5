/*
 * Defines an AutoCAD command, LX_TESTPROMPT, that runs a fixed sequence of editor steps and echoes
 * each result's status on the command line: a selection, an empty committed transaction, then
 * three string prompts. It also defines RectInfo, a holder for a rectangle's bounds and source
 * layer, which this command does not use.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using NPinyin;
using System;
using Acadapp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TORLERO
{
    public class PromptTest
    {
        [CommandMethod("LX_TESTPROMPT")]
        public void TestPrompt()
        {
            Document doc = Acadapp.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            ed.WriteMessage("\n=== 步骤1: GetSelection ===");
            PromptSelectionResult selRes = ed.GetSelection();
            ed.WriteMessage("\nSelection Status={0}", selRes.Status);

            // A cancelled or failed selection ends the command, so no transaction or prompts
            // follow.
            if (selRes.Status != PromptStatus.OK) return;

            ed.WriteMessage("\n=== 步骤2: 模拟一个空事务 ===");
            // Nothing is read or written here; the commit sits between the selection and the
            // prompts.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ed.WriteMessage("\n事务内...");
                tr.Commit();
            }
            ed.WriteMessage("\n事务已提交");

            ed.WriteMessage("\n=== 步骤3: GetString #1 ===");
            var opts1 = new PromptStringOptions("\n第1次按空格: ");
            // With spaces disallowed, pressing space ends the input just as Enter does.
            opts1.AllowSpaces = false;
            var res1 = ed.GetString(opts1);
            ed.WriteMessage("\n#1 Status={0} String='{1}'", res1.Status, res1.StringResult);

            ed.WriteMessage("\n=== 步骤4: GetString #2 ===");
            var opts2 = new PromptStringOptions("\n第2次按空格: ");
            opts2.AllowSpaces = false;
            var res2 = ed.GetString(opts2);
            ed.WriteMessage("\n#2 Status={0} String='{1}'", res2.Status, res2.StringResult);

            ed.WriteMessage("\n=== 步骤5: GetString #3 ===");
            var opts3 = new PromptStringOptions("\n第3次按空格: ");
            opts3.AllowSpaces = false;
            var res3 = ed.GetString(opts3);
            ed.WriteMessage("\n#3 Status={0} String='{1}'", res3.Status, res3.StringResult);

            ed.WriteMessage("\n=== 完成 ===");
        }
    }

    public class RectInfo
    {
        public double MinX, MinY, MaxX, MaxY;
        /// <summary>
        /// W and H are computed on each read, e.g. MinX 2, MaxX 5 gives W 3; they go negative if a
        /// Max is below its Min.
        /// </summary>
        public double W => MaxX - MinX;
        public double H => MaxY - MinY;
        public string SourceLayer = "";
    }
}
