using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;

namespace TORLERO
{
    internal partial class SettingsForm : Form
    {
    }

    public class MTextJig : Autodesk.AutoCAD.EditorInput.EntityJig
    {
        private Autodesk.AutoCAD.Geometry.Point3d _dragPt;
        private bool _spaceOrEnter;
        
        public bool SpaceOrEnterPressed => _spaceOrEnter;
        
        public MTextJig(Autodesk.AutoCAD.DatabaseServices.MText mtext, Autodesk.AutoCAD.Geometry.Point3d startPt) 
            : base(mtext)
        {
            _dragPt = startPt;
            _spaceOrEnter = false;
        }
        
        protected override Autodesk.AutoCAD.EditorInput.SamplerStatus Sampler(Autodesk.AutoCAD.EditorInput.JigPrompts prompts)
        {
            var options = new Autodesk.AutoCAD.EditorInput.JigPromptPointOptions("\n指定文字插入点 [空格/回车=上次位置]: ");
            options.UseBasePoint = true;
            options.BasePoint = _dragPt;
            options.UserInputControls = Autodesk.AutoCAD.EditorInput.UserInputControls.AcceptOtherInputString;
            
            var result = prompts.AcquirePoint(options);
            
            if (result.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
            {
                // Returning NoChange when the cursor has not moved keeps the jig from redrawing
                // the text on every sample.
                if (_dragPt != result.Value)
                {
                    _dragPt = result.Value;
                    return Autodesk.AutoCAD.EditorInput.SamplerStatus.OK;
                }
                return Autodesk.AutoCAD.EditorInput.SamplerStatus.NoChange;
            }
            
            // 如果按下了空格或者回车，用上一次的弹出位置
            if (result.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Other)
            {
                // Enter or Space arrives as Other because of AcceptOtherInputString; the flag lets
                // the caller tell this deliberate cancel from Escape, since both return Cancel.
                _spaceOrEnter = true;
                return Autodesk.AutoCAD.EditorInput.SamplerStatus.Cancel;
            }
            
            return Autodesk.AutoCAD.EditorInput.SamplerStatus.Cancel;
        }
        
        protected override bool Update()
        {
            ((Autodesk.AutoCAD.DatabaseServices.MText)Entity).Location = _dragPt;
            return true;
        }
    }

    public class TTCommands
    {
        private static string TextLibPath => Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "text_lib.txt");
        private static string UsagePath => Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "text_usage.txt");
        
        /// <summary>
        /// Static, so the last point carries over between runs of LX_TT within one session and is
        /// shared by all documents.
        /// </summary>
        private static Autodesk.AutoCAD.Geometry.Point3d _lastInsertPt = Autodesk.AutoCAD.Geometry.Point3d.Origin;
        
        private static List<string> _textLib = null;
        private static HashSet<string> _textLibSet = null;
        private static Dictionary<string, int> _textUsage = null;
        
        public static List<string> LoadTextLib()
        {
            // Lazy load; the list and set are filled together and stay in step, the set giving
            // O(1) duplicate checks while the list keeps the file's first-seen order.
            if (_textLib != null) return _textLib;
            
            _textLib = new List<string>();
            _textLibSet = new HashSet<string>();
            
            try
            {
                if (File.Exists(TextLibPath))
                {
                    var lines = File.ReadAllLines(TextLibPath, System.Text.Encoding.UTF8);
                    foreach (var line in lines)
                    {
                        string trimmed = line.Trim();
                        // Blank lines are skipped and repeats after trimming are kept only at
                        // their first position.
                        if (!string.IsNullOrEmpty(trimmed) && _textLibSet.Add(trimmed))
                        {
                            _textLib.Add(trimmed);
                        }
                    }
                }
            }
            catch { }
            
            return _textLib;
        }
        
        public static Dictionary<string, int> LoadUsage()
        {
            if (_textUsage != null) return _textUsage;
            
            _textUsage = new Dictionary<string, int>();
            
            try
            {
                if (File.Exists(UsagePath))
                {
                    var lines = File.ReadAllLines(UsagePath, System.Text.Encoding.UTF8);
                    foreach (var line in lines)
                    {
                        // LastIndexOf splits at the final '|', so keys may contain '|' themselves;
                        // sepIndex > 0 rejects lines with an empty key.
                        int sepIndex = line.LastIndexOf('|');
                        if (sepIndex > 0)
                        {
                            string key = line.Substring(0, sepIndex);
                            if (int.TryParse(line.Substring(sepIndex + 1), out int value))
                            {
                                // A later line for the same key overwrites the earlier count.
                                _textUsage[key] = value;
                            }
                        }
                    }
                }
            }
            catch { }
            
            return _textUsage;
        }
        
        public static void SaveToTextLib(string text)
        {
            LoadTextLib();
            // Only text not yet known is appended, so the file stays free of duplicates as long as
            // it is written through this method.
            if (_textLibSet.Add(text))
            {
                _textLib.Add(text);
                try
                {
                    File.AppendAllText(TextLibPath, text + Environment.NewLine, System.Text.Encoding.UTF8);
                }
                catch { }
            }
        }
        
        public static void IncrementUsage(string text)
        {
            LoadUsage();
            
            if (_textUsage.ContainsKey(text))
                _textUsage[text]++;
            else
                _textUsage[text] = 1;
            
            try
            {
                var sb = new System.Text.StringBuilder();
                foreach (var kvp in _textUsage)
                {
                    sb.AppendLine(kvp.Key + "|" + kvp.Value);
                }
                // The whole dictionary is rewritten on each increment, because counts change in
                // place and cannot be appended.
                File.WriteAllText(UsagePath, sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
        }
        
        public static void ClearAllRecords()
        {
            // The caches are emptied rather than set to null, so later loads return the empty
            // collections and do not reread any files.
            _textLib?.Clear();
            _textLibSet?.Clear();
            _textUsage?.Clear();
            
            try { File.Delete(TextLibPath); } catch { }
            try { File.Delete(UsagePath); } catch { }
        }
        
        [Autodesk.AutoCAD.Runtime.CommandMethod("LX_TT")]
        public void PlaceText()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;
            
            if (!CabinetBuilder.CheckAuth(ed)) return;
            
            using (var form = new TTForm())
            {
                form.TxtStyle = LXSettings.TTTextStyle;
                form.TxtHeight = LXSettings.TTTextHeight;
                
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != System.Windows.Forms.DialogResult.OK)
                    return;
                
                string txtStyle = form.TxtStyle;
                double txtHeight = form.TxtHeight;
                string mtextContent = form.MTextContent;
                
                // 循环放置文字直到 ESC
                bool firstTime = true;
                while (true)
                {
                    // 连续放置模式
                    var ppo = new Autodesk.AutoCAD.EditorInput.PromptPointOptions(
                        firstTime ? "\n指定文字插入点[空格/回车=上次位置]: " : "\n指定文字插入点[空格/回车=上次位置/ESC=退出]: ");
                    ppo.AllowNone = true;
                    // The "_L" keyword is the default, so Enter or Space may come back either as
                    // None (through AllowNone) or as this keyword; both branches below treat them
                    // as "reuse last point".
                    ppo.Keywords.Add("_L");
                    ppo.Keywords.Default = "_L";
                    // The keyword is hidden from the prompt because the message text already
                    // spells out the Space/Enter choice.
                    ppo.AppendKeywordsToMessage = false;
                    
                    var ppr = ed.GetPoint(ppo);
                    
                    Autodesk.AutoCAD.Geometry.Point3d insertPt;
                    
                    if (ppr.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                    {
                        insertPt = ppr.Value;
                        // Only a clicked point updates the stored position; reusing it leaves it
                        // unchanged.
                        _lastInsertPt = insertPt;
                    }
                    // None = 回车 或 空格，用上一次位置
                    else if (ppr.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.None || 
                            (ppr.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Keyword && ppr.StringResult == "_L"))
                    {
                        // Origin doubles as "no point yet", so a real earlier click at exactly
                        // 0,0,0 is also refused and the user is asked to click again.
                        if (_lastInsertPt == Autodesk.AutoCAD.Geometry.Point3d.Origin)
                        {
                            ed.WriteMessage("\n请先点击指定一个位置");
                            continue;
                        }
                        insertPt = _lastInsertPt;
                        ed.WriteMessage("\n使用上次位置");
                    }
                    // Cancel = ESC
                    else
                    {
                        break;
                    }
                    
                    // Set only after a point is accepted, so the prompt gains the ESC hint from
                    // the second placement on.
                    firstTime = false;
                    
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var space = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(db.CurrentSpaceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                        
                        var mtext = new Autodesk.AutoCAD.DatabaseServices.MText();
                        mtext.Contents = mtextContent;
                        mtext.Location = insertPt;
                        mtext.TextHeight = txtHeight;
                        // Width 0 lets each line run without wrapping.
                        mtext.Width = 0;
                        
                        // A style name absent from the drawing leaves the MText on the database's
                        // default style.
                        if (!string.IsNullOrEmpty(txtStyle))
                        {
                            var styleId = GetTextStyleId(db, tr, txtStyle);
                            if (styleId != Autodesk.AutoCAD.DatabaseServices.ObjectId.Null)
                                mtext.TextStyleId = styleId;
                        }
                        
                        // The entity must be in the database before ApplyLayerConfig, since
                        // EnsureLayer may add a layer in the same transaction.
                        space.AppendEntity(mtext);
                        tr.AddNewlyCreatedDBObject(mtext, true);
                        
                        // 应用图层配置
                        ApplyLayerConfig(mtext, db, tr, LXSettings.TTLayer);
                        
                        tr.Commit();
                        ed.WriteMessage("\n文字已创建");
                    }
                    
                    // 保存成功创建的文字到列表和使用次数
                    var lines = mtextContent.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var line in lines)
                    {
                        string trimmed = line.Trim();
                        if (!string.IsNullOrEmpty(trimmed))
                        {
                            SaveToTextLib(trimmed);
                            IncrementUsage(trimmed);
                        }
                    }
                }
            }
        }
        
        private Autodesk.AutoCAD.DatabaseServices.ObjectId GetTextStyleId(
            Autodesk.AutoCAD.DatabaseServices.Database db, 
            Autodesk.AutoCAD.DatabaseServices.Transaction tr, 
            string styleName)
        {
            var styleTable = (Autodesk.AutoCAD.DatabaseServices.TextStyleTable)tr.GetObject(db.TextStyleTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            
            if (styleTable.Has(styleName))
                return styleTable[styleName];
            
            return Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
        }
        
        private void ApplyLayerConfig(Autodesk.AutoCAD.DatabaseServices.Entity ent, Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.AutoCAD.DatabaseServices.Transaction tr, string layerName)
        {
            // Without a saved "LX_TT" configuration only the layer is applied, and the colour
            // stays as created.
            if (!LXSettings.LayerConfigs.ContainsKey("LX_TT"))
            {
                // 没有保存的配置，用传入的图层名
                if (!string.IsNullOrEmpty(layerName))
                {
                    var layerId = EnsureLayer(layerName, db, tr);
                    ent.LayerId = layerId;
                }
                return;
            }
            
            var config = LXSettings.LayerConfigs["LX_TT"];
            
            // 优先用传入的图层名，如果传入的图层名为空则用保存的配置
            string actualLayerName = string.IsNullOrEmpty(layerName) ? config.LayerName : layerName;
            
            if (!string.IsNullOrEmpty(actualLayerName))
            {
                var layerId = EnsureLayer(actualLayerName, db, tr);
                ent.LayerId = layerId;
            }
            
            // Colour index 0 or below means "not set", so the entity keeps its default colour.
            if (config.ColorIndex > 0)
            {
                ent.ColorIndex = config.ColorIndex;
            }
        }
        
        private Autodesk.AutoCAD.DatabaseServices.ObjectId EnsureLayer(string layerName, Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.AutoCAD.DatabaseServices.Transaction tr)
        {
            var layerTable = (Autodesk.AutoCAD.DatabaseServices.LayerTable)tr.GetObject(db.LayerTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            
            if (layerTable.Has(layerName))
                return layerTable[layerName];
            
            // The table is opened for write only when a layer must be added, and is downgraded
            // again afterwards.
            layerTable.UpgradeOpen();
            
            var layer = new Autodesk.AutoCAD.DatabaseServices.LayerTableRecord();
            // The new layer keeps the record's default properties; only its name is set.
            layer.Name = layerName;
            var layerId = layerTable.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
            
            layerTable.DowngradeOpen();
            
            return layerId;
        }
    }
}
