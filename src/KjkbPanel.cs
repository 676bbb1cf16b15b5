/*
 * Keeps one shared panel object that owns an AutoCAD palette set hosting a KjkbControl and a JSON
 * configuration of command items, categories, dock side and width. Accessing Instance creates the
 * object and reads the config file from the roaming application data folder. The palette is built
 * only on the first Toggle or Show. That first build schedules the panel to appear on the next
 * idle event and starts a two-second timer that re-docks it if it floats. SetDock and
 * NotifyChanged change or report config, rebuild the control and write the file back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Newtonsoft.Json;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TORLERO
{
    /// <summary>快捷控制面板(自定义快捷命令)：数据模型 + 单例面板。</summary>
    public class KjkbPanel
    {
        public const string Unclassified = "未分类";

        private static KjkbPanel _instance;
        private PaletteSet _ps;
        private KjkbControl _ctrl;
        private string _configPath;

        private System.Windows.Forms.Timer _dockTimer;
        private bool _inited;

        /// <summary>
        /// The first access runs the constructor, so the config file is read before any palette
        /// exists.
        /// </summary>
        public static KjkbPanel Instance { get { return _instance ?? (_instance = new KjkbPanel()); } }

        /// <summary>当前配置(命令→分类映射 + 分类列表 + 偏好)。</summary>
        public PanelConfig Config { get; private set; }

        /// <summary>候选命令全集。</summary>
        public static IReadOnlyList<string[]> CandidateCommands { get { return CommandsCatalog.Commands; } }

        private KjkbPanel()
        {
            _configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TORLERO", "kjkb_panel.json");
            Config = LoadConfig();
        }

        public void Toggle()
        {
            // On a first call the idle handler later sets Visible to true whatever this toggle
            // did, so the very first toggle ends with the panel shown.
            EnsureCreated();
            if (_ps != null) _ps.Visible = !_ps.Visible;
        }

        /// <summary>显示面板(左/右侧可停靠式面板)。</summary>
        public void Show()
        {
            EnsureCreated();
            if (_ps != null) _ps.Visible = true;
        }

        /// <summary>
        /// Does not create the palette, so calling it before Show or Toggle does nothing.
        /// </summary>
        public void Hide() { if (_ps != null) _ps.Visible = false; }

        private void EnsureCreated()
        {
            if (_inited) return;
            // The flag is set before building, so the palette, control, idle hook and timer are
            // made once per session.
            _inited = true;
            _ctrl = new KjkbControl(this);
            _ps = new PaletteSet("");
            _ps.Style = PaletteSetStyles.ShowAutoHideButton;
            // 只允许吸附到主窗口左/右侧(停靠式面板)
            _ps.DockEnabled = DockSides.Right | DockSides.Left;
            _ps.Dock = Config.DockLeft ? DockSides.Left : DockSides.Right;
            _ps.Add("TORLERO 快捷", _ctrl);
            _ps.MinimumSize = new Size(80, 200);
            // Height is fixed at 420; the width comes from config, which LoadConfig keeps between
            // 80 and 400.
            _ps.Size = new Size(Config.Width, 420);

            // 延迟到第一次空闲循环再显示面板。
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnFirstIdleShow;

            // 停靠兜底巡检，每 2s 一次。
            _dockTimer = new System.Windows.Forms.Timer();
            _dockTimer.Interval = 2000;
            _dockTimer.Tick += (s, e) => CheckDock();
            _dockTimer.Start();
        }

        /// <summary>第一次空闲时才真正显示面板；随后解除挂钩。</summary>
        private void OnFirstIdleShow(object sender, EventArgs e)
        {
            // Unsubscribing first makes this handler run on only one idle event.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnFirstIdleShow;
            if (_ps != null) _ps.Visible = true;
        }

        /// <summary>
        /// 执行快捷命令：投递到当前激活图纸的命令行。
        /// </summary>
        public void RunCommand(string cmd)
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null || string.IsNullOrEmpty(cmd)) return;

            // The trailing space ends the command as Enter would. The flags activate the document,
            // do not wrap up an inactive one, and echo the command.
            doc.SendStringToExecute(cmd + " ", true, false, true);
        }

        // 兜底巡检:窗口偶尔会脱离侧边停靠状态,
        // 每 2s 检查一次;仅当真的不处于停靠状态时复位。
        private void CheckDock()
        {
            if (_ps == null || !_ps.Visible) return;
            try
            {
                // Resets only a floating panel. A panel the user docked on the other side is left
                // there even if it differs from Config.DockLeft.
                if (_ps.Dock == DockSides.None)
                    _ps.Dock = Config.DockLeft ? DockSides.Left : DockSides.Right;
            }
            catch { /* 内部窗口未就绪等情况忽略 */ }
        }

        public void SetDock(bool left)
        {
            Config.DockLeft = left;
            if (_ps != null) _ps.Dock = left ? DockSides.Left : DockSides.Right;
            // Saves before rebuilding so the file holds the new side even if the rebuild fails.
            SaveConfig();
            if (_ctrl != null) _ctrl.Rebuild();
        }

        #region 持久化

        private PanelConfig LoadConfig()
        {
            try
            {
                if (File.Exists(_configPath))
                {
                    PanelConfig c = JsonConvert.DeserializeObject<PanelConfig>(File.ReadAllText(_configPath));
                    if (c != null)
                    {
                        if (c.Items == null) c.Items = new List<PanelItem>();
                        if (c.Categories == null) c.Categories = new List<string>();
                        // 面板宽度超出范围时复位为 80
                        if (c.Width < 80 || c.Width > 400) c.Width = 80;
                        return c;
                    }
                }
            }
            catch { }
            // A missing file, unreadable JSON or a null result all fall back to defaults: left
            // dock, width 80 and empty lists.
            return new PanelConfig();
        }

        public void SaveConfig()
        {
            try
            {
                string dir = Path.GetDirectoryName(_configPath);
                // Creates the TORLERO folder on the first save. Write errors are swallowed, so a
                // failed save leaves only the in-memory config.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(_configPath, JsonConvert.SerializeObject(Config, Formatting.Indented));
            }
            catch { }
        }

        /// <summary>配置变更后刷新界面并落盘。</summary>
        public void NotifyChanged()
        {
            // The control is rebuilt before saving, and the save happens even if no palette has
            // been created yet.
            if (_ctrl != null) _ctrl.Rebuild();
            SaveConfig();
        }

        #endregion

        #region 数据模型

        /// <summary>单个快捷项：命令 → 所属分类名。</summary>
        public class PanelItem
        {
            public string Command { get; set; } = "";
            public string Category { get; set; } = "";
            public string Note { get; set; } = "";   // 说明文字
        }

        /// <summary>面板整体配置。</summary>
        public class PanelConfig
        {
            public List<PanelItem> Items { get; set; } = new List<PanelItem>();
            public List<string> Categories { get; set; } = new List<string>();
            /// <summary>
            /// Setting this alone moves nothing; SetDock applies it to the palette and saves it.
            /// </summary>
            public bool DockLeft { get; set; } = true;  // 面板左/右侧边栏停靠(默认左边栏)
            public int Width { get; set; } = 80;
        }

        #endregion
    }
}
