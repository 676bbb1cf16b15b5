/*
 * Holds every plugin parameter as a public static field and saves the ones marked with ConfigItem
 * to a key=value text file beside the assembly. Items finds those fields by reflection in
 * declaration order and KeyOf builds each file key. ReadFile and Apply turn file text into field
 * values through ParseItem and FromText, and SaveConfig turns them back through ItemText and
 * ToText. LoadConfig runs first to pick up the NoLoad entry, then LoadParams reads the rest and
 * sets _runTimeLoaded, so RunTime entries are applied only on its first call. Reloading overwrites
 * the shared fields in place, and lists are cleared and refilled rather than replaced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TORLERO
{
    /// <summary>
    /// 插件的全部参数。带 [ConfigItem] 的字段存放在 TORLERO.dll 旁的 lx_config.txt 中，
    /// 每行 key=value，key 是字段名的蛇形写法 (BoardThick → board_thick)。
    /// 列表写成一行，元素用 | 分隔；Join 列出的成员用 , 连成一个值；
    /// 字典每个条目一行，key 为 "字段键.条目键"。
    /// LoadConfig 只读 NoLoad 项 (auth_server)；LoadParams 读其余各项，
    /// RunTime 项只在第一次读取，之后 CheckAuth 每 5 秒的重读不覆盖运行中改过的值；
    /// SaveConfig 按同一规则整体重写文件。
    /// </summary>
    internal static class LXSettings
    {
        /// <summary>图层设置表中一行：命令使用的图层、颜色、线型和线型比例。</summary>
        public class LayerConfig
        {
            /// <summary>
            /// Written and read back as the first comma-separated member, following the Join order
            /// declared on LayerConfigs.
            /// </summary>
            public string LayerName = "";
            /// <summary>ACI 颜色号，0 表示不设置。</summary>
            public int ColorIndex;
            /// <summary>英文线型名，空表示连续线。</summary>
            public string LineType = "";
            /// <summary>
            /// This is the fourth Join member, so a saved line with only three members leaves it at
            /// the existing value, or at 1.0 for a new entry.
            /// </summary>
            public double LineTypeScale = 1.0;
            /// <summary>命令的中文名，不存盘，取自 CommandsCatalog。</summary>
            public string Description = "";
        }

        /// <summary>门缝方案：四边缝隙 (mm)。</summary>
        public class DoorGapScheme
        {
            /// <summary>
            /// Saved as the first member of one comma-joined element of door_gap_schemes, for
            /// example "标准,2,2,2,2", with elements separated by |.
            /// </summary>
            public string Name = "";
            /// <summary>
            /// The gaps follow Name in Join order. If a line stops early, the missing gaps keep 0
            /// on a newly created scheme.
            /// </summary>
            public double Top, Bottom, Left, Right;
        }

        // ---- 账号/版本 ----
        // 与随插件发布的 lx_config.txt 相同，配置文件丢失时授权检查照常进行
        [ConfigItem(NoLoad = true)] static string AuthServer = "http://127.0.0.1:8765";
        /// <summary>账号与更新服务器地址，空表示不做授权检查。</summary>
        public static string AuthServerUrl { get { return AuthServer; } }
        // 服务器可在运行时改成它认定的版本 (Plugin.Initialize)
        [ConfigItem(RunTime = true)] public static string LXVersion = "1.0.0";

        // ---- 基本参数 ----
        [ConfigItem(Min = 1, Max = 100)] public static double BoardThick = 18;
        /// <summary>
        /// A file value outside Min/Max is clamped, not rejected, so 12000 is loaded as 10000.
        /// </summary>
        [ConfigItem(Min = 0, Max = 10000)] public static double BoardMaxLength = 2400;   // 0=不检测
        /// <summary>
        /// Integer fields are clamped too, so frame_mode=2 in the file becomes 1.
        /// </summary>
        [ConfigItem(Min = 0, Max = 1)] public static int FrameMode = 0;                  // 0=多段线 1=单线(LINE)
        [ConfigItem(Min = 0, Max = 500)] public static double FzbSize = 50;

        // ---- 门板参数 ----
        [ConfigItem(Join = "Name,Top,Bottom,Left,Right")]
        public static List<DoorGapScheme> DoorGapSchemes = new List<DoorGapScheme>
        {
            new DoorGapScheme { Name = "标准", Top = 2, Bottom = 2, Left = 2, Right = 2 },
            new DoorGapScheme { Name = "窄缝", Top = 1, Bottom = 1, Left = 1, Right = 1 },
            new DoorGapScheme { Name = "无缝", Top = 0, Bottom = 0, Left = 0, Right = 0 },
        };
        /// <summary>
        /// Loading does not check this index against the number of schemes. CurrentDoorGap clamps
        /// it each time it is read.
        /// </summary>
        [ConfigItem(Min = 0)] public static int ActiveDoorGapScheme = 0;                // DoorGapSchemes 的下标
        [ConfigItem(Min = 0, Max = 500)] public static double DrawerGap = 2;
        /// <summary>
        /// Clamped to 0..2 on load, so a stray 5 in the file becomes 2, the last mode.
        /// </summary>
        [ConfigItem(Min = 0, Max = 2)] public static int DoorRoundMode = 0;             // 0绝对均分 1四舍五入 2向下取整
        [ConfigItem(Min = 0, Max = 2)] public static int ShelfRoundMode = 0;

        // ---- 免拉手 ----
        [ConfigItem] public static string HandleGap = "20";                              // 识别线间距，可写多个: 20,25
        [ConfigItem(Min = 0, Max = 500)] public static double HandleHang = 30;
        [ConfigItem(Min = 5, Max = 500)] public static double HandleHeight = 60;
        [ConfigItem(Min = 5, Max = 500)] public static double BevelHandleHeight = 40;
        [ConfigItem(Min = 0, Max = 100)] public static double HandleBackInset = 20;
        [ConfigItem(Min = 1, Max = 500)] public static double HandleDepth = 60;

        // ---- 灯带 ----
        [ConfigItem] public static string LightText = "灯带";
        [ConfigItem(Min = 1, Max = 500)] public static double LightTextHeight = 50;
        [ConfigItem(Min = 0, Max = 500)] public static double LightOffset = 10;

        // ---- 背板 ----
        [ConfigItem(Min = 1, Max = 100)] public static double BackThick = 9;
        [ConfigItem(Min = 1, Max = 50)] public static double BackSlotWidth = 9;
        [ConfigItem(Min = 1, Max = 100)] public static double BackSlotDepth = 8;
        [ConfigItem(Min = 0, Max = 500)] public static double BackSlotOffset = 20;

        // ---- 衣杆 ----
        [ConfigItem(Min = 5, Max = 200)] public static double ClothRodWidth = 25;
        [ConfigItem(Min = 10, Max = 500)] public static double ClothRodHeight = 60;
        /// <summary>
        /// String fields have no bounds, so any text in the file is taken exactly as written.
        /// </summary>
        [ConfigItem] public static string ClothRodMode = "自动";                          // 自动/手动
        /// <summary>
        /// GetClothStyleDwgPath turns this name into a path under the cloths folder.
        /// </summary>
        [ConfigItem] public static string ClothRodManualStyle = "长衣服";                 // cloths 文件夹中的样式名

        // ---- 内抽屉 ----
        [ConfigItem(Min = 0, Max = 100)] public static double InnerDrawerGap = 3;
        [ConfigItem(Min = 0, Max = 200)] public static double InnerDrawerAvoid = 30;

        // ---- 墙体 ----
        [ConfigItem(Min = 10, Max = 1000)] public static double WallWidth = 240;
        [ConfigItem(Min = 0, Max = 1)] public static int WallMode = 0;                  // 0路径线 1单线

        // ---- 活动层板 ----
        [ConfigItem(Min = 5, Max = 100)] public static double ActiveShelfCircleDiameter = 20;
        [ConfigItem] public static bool ActiveShelfShowText = true;
        [ConfigItem] public static string ActiveShelfText = "活动层板";
        [ConfigItem(Min = 2, Max = 100)] public static double ActiveShelfTextHeight = 30;
        [ConfigItem(Min = -100, Max = 100)] public static double ActiveShelfTextOffset = 15;

        // ---- 折断线/剖面图 ----
        [ConfigItem(Min = 5, Max = 200)] public static double BreakSize = 50;
        [ConfigItem(Min = 5, Max = 100)] public static double DoorThick = 18;
        [ConfigItem] public static bool PmFollowLayer = true;
        [ConfigItem] public static double LastPmBackGap = 0;

        // ---- 洞洞板 ----
        [ConfigItem(Min = 1, Max = 100)] public static double HoleDiameter = 8;
        [ConfigItem(Min = 5, Max = 500)] public static double HoleSpacingX = 50;
        [ConfigItem(Min = 5, Max = 500)] public static double HoleSpacingY = 50;
        [ConfigItem(Min = 0, Max = 500)] public static double HoleMinEdge = 30;

        // ---- 玻璃门 ----
        [ConfigItem(Min = 0, Max = 500)] public static double GlassDoorInset = 0;
        [ConfigItem] public static string GlassDoorPattern = "AR-RROOF";
        [ConfigItem(Min = 0, Max = 360)] public static double GlassDoorPatternAngle = 45;
        /// <summary>
        /// The lower bound 0.1 means a zero or negative scale in the file loads as 0.1.
        /// </summary>
        [ConfigItem(Min = 0.1, Max = 500)] public static double GlassDoorPatternScale = 10;
        [ConfigItem(Min = 0, Max = 256)] public static int GlassDoorFillColor = 8;

        // ---- 图框 ----
        [ConfigItem(SkipEmpty = true)] public static string CurrentFrameName = "";       // frames 文件夹中的图框名，空=第一个
        /// <summary>
        /// Clamped to 0..10 on load.
        /// </summary>
        [ConfigItem(Min = 0, Max = 10)] public static double FrameGap = 1;               // 偏移比例 x0.1
        [ConfigItem(Min = 0, Max = 3)] public static int FrameOffsetDir = 0;            // 0左 1右 2下 3上

        // ---- 倒角 ----
        [ConfigItem(Min = 0, Max = 2000)] public static double CutDepth = 20;
        [ConfigItem(Min = 0, Max = 2000)] public static double CutWidth = 20;

        // ---- 页码 ----
        [ConfigItem] public static string PageKeywords = "序号,图号,页码";
        [ConfigItem(Min = 0, Max = 256)] public static int PageColor = 1;
        [ConfigItem] public static int PageOrder = 0;                                     // 0..3，越界时设置界面取 0
        /// <summary>
        /// With SkipEmpty, SaveConfig writes no line when this is empty, so a later load leaves the
        /// field's in-memory value untouched.
        /// </summary>
        [ConfigItem(SkipEmpty = true)] public static string PageTextStyle = "";
        [ConfigItem] public static double PageTextHeight = 0.6;                           // 矩形高度的比例

        // ---- 文字标注 LX_TT ----
        [ConfigItem] public static string TTTextStyle = "宋体";
        [ConfigItem(Min = 1, Max = 10000)] public static double TTTextHeight = 50;
        /// <summary>
        /// Manual is not read by any of the loading or saving code shown here, so this field is
        /// loaded and saved like any other string.
        /// </summary>
        [ConfigItem(Manual = true)] public static string TTLayer = "";                   // 非空时优先于 LX_TT 图层设置
        [ConfigItem] public static List<string> TTPresetTexts = new List<string> { "见光板", "活动层板", "固定层板", "踢脚线", "灯带" };

        // ---- 合并标注 / 一键标注 ----
        [ConfigItem(Min = 0, Max = 4)] public static int HBBZPrecision = 0;
        /// <summary>
        /// Stored as one string. Splitting on commas is left to whatever reads it.
        /// </summary>
        [ConfigItem(Manual = true)] public static string DimFilter = "";                 // 逗号分隔的不标注尺寸
        [ConfigItem(Manual = true)] public static string DimLayers = "";                 // 逗号分隔的图层，空=全部

        // ---- 图层映射 (手改) ----
        [ConfigItem(Manual = true)] public static string LayerMap = "";                  // 源图层=目标图层,...
        [ConfigItem(Manual = true)] public static string DefaultLayer = "";

        // ---- 颜色管理 LX_TJYS ----
        [ConfigItem] public static bool TjysCabEnabled = true;
        /// <summary>
        /// Saved and loaded as plain text. Nothing here checks the "W*H" shape.
        /// </summary>
        [ConfigItem] public static string TjysCabSize = "2440*1220";
        [ConfigItem] public static bool TjysCabTexture = false;
        /// <summary>
        /// Omitted from the file while empty, like the other SkipEmpty names below.
        /// </summary>
        [ConfigItem(SkipEmpty = true)] public static string TjysCabName = "";
        [ConfigItem(SkipEmpty = true)] public static string TjysCabBase = "";
        [ConfigItem(SkipEmpty = true)] public static string TjysCabFactory = "";
        [ConfigItem] public static bool TjysDoorEnabled = true;
        [ConfigItem] public static string TjysDoorSize = "2440*1220";
        [ConfigItem] public static bool TjysDoorTexture = false;
        [ConfigItem(SkipEmpty = true)] public static string TjysDoorName = "";
        [ConfigItem(SkipEmpty = true)] public static string TjysDoorBase = "";
        [ConfigItem(SkipEmpty = true)] public static string TjysDoorFactory = "";
        [ConfigItem(Min = 1, Max = 100)] public static double TjysDoorThick = 18;
        [ConfigItem] public static bool TjysSkipEnabled = false;
        [ConfigItem] public static string TjysSkipSize = "2440*1220";
        [ConfigItem] public static bool TjysSkipTexture = false;
        [ConfigItem(SkipEmpty = true)] public static string TjysSkipName = "";
        [ConfigItem(SkipEmpty = true)] public static string TjysSkipBase = "";
        [ConfigItem(SkipEmpty = true)] public static string TjysSkipFactory = "";
        [ConfigItem(SkipEmpty = true)] public static string TjysTextStyle = "";
        [ConfigItem(Min = 10, Max = 500)] public static double TjysTextHeight = 50;

        // ---- 拉伸柜体 LX_YJGG ----
        [ConfigItem] public static bool YjggRelativeMode = false;
        [ConfigItem(Min = 0, Max = 1)] public static int YjggRoundMode = 0;
        /// <summary>
        /// Format "0.##" saves at most two decimals, so 600.1234 is written as "600.12" and reads
        /// back with that precision.
        /// </summary>
        [ConfigItem(Format = "0.##")] public static double YjggLastWidth = 0;             // 0=取当前尺寸
        [ConfigItem(Format = "0.##")] public static double YjggLastHeight = 0;

        // ---- 上次输入 ----
        // LX_BJBF 每次选定即存盘作下次默认，RunTime 使它不被 CheckAuth 的定时重读冲掉
        [ConfigItem(RunTime = true, Format = "0.###")] public static double LastBoardOffset = 0;
        /// <summary>
        /// Saved with up to three decimals, so 18.12345 is written as "18.123".
        /// </summary>
        [ConfigItem(Format = "0.###")] public static double LastPylineOffset = 18;
        /// <summary>
        /// Clamped to 1..50 when loaded.
        /// </summary>
        [ConfigItem(Min = 1, Max = 50)] public static int LastShelfCount = 2;

        // ---- 命令别名 (LX_INIT 写入 lx_aliases.lsp) ----
        [ConfigItem] public static Dictionary<string, string> Aliases = new Dictionary<string, string>();

        // ---- 图层设置：设置界面图层页列出的每个命令一项，按命令名索引 ----
        [ConfigItem(Join = "LayerName,ColorIndex,LineType,LineTypeScale")]
        public static Dictionary<string, LayerConfig> LayerConfigs = DefaultLayerConfigs();

        /// <summary>{英文线型名, 中文名}，设置界面按行下标使用。</summary>
        public static readonly string[,] LineTypeNames =
        {
            { "Continuous", "连续线" },
            { "DASHED", "虚线" },
            { "HIDDEN", "隐藏线" },
            { "CENTER", "中心线" },
            { "DASHDOT", "点划线" },
            { "DOT", "点线" },
            { "PHANTOM", "双点划线" },
        };

        /// <summary>插件目录 (TORLERO.dll 所在文件夹)。</summary>
        static string PluginDir { get { return Path.GetDirectoryName(typeof(LXSettings).Assembly.Location); } }

        /// <summary>配置文件：与 text_lib.txt、color_lib.txt 一样放在 TORLERO.dll 旁。</summary>
        static string ConfigPath { get { return Path.Combine(PluginDir, "lx_config.txt"); } }

        /// <summary>
        /// Set by the first LoadParams call and never cleared here. Every later LoadParams in the
        /// same process skips RunTime entries.
        /// </summary>
        static bool _runTimeLoaded = false;

        /// <summary>
        /// Builds the default command-to-layer table. LineType is always "Continuous" and
        /// LineTypeScale stays 1.0. Description comes from the catalog row for the command, or the
        /// command name if there is none. Because a static field initializer calls this method,
        /// CommandsCatalog.Commands must be readable when LXSettings is first initialized.
        /// </summary>
        static Dictionary<string, LayerConfig> DefaultLayerConfigs()
        {
            // {命令, 图层, 颜色}；颜色 0 保留对象自身的颜色 (标注样式、文字、板件超长的警示色)
            string[,] rows =
            {
                { "LX_BJBF", "柜体", "0" }, { "LX_ZLB", "柜体", "0" }, { "LX_SCGM", "门板", "4" }, { "LX_BLM", "门板", "4" },
                { "LX_SCCB", "柜体", "0" }, { "LX_PYDX", "辅助线", "8" }, { "LX_GZX", "辅助线", "8" }, { "LX_YJBZ", "标注", "0" },
                { "LX_MLS", "柜体", "0" }, { "LX_CML", "柜体", "0" }, { "LX_SCDD", "灯带", "2" }, { "LX_SCBB", "背板", "8" },
                { "LX_SCYG", "五金", "5" }, { "LX_WCT", "门板", "4" }, { "LX_NCT", "抽屉", "6" }, { "LX_XX", "辅助线", "8" },
                { "LX_KMX", "开门线", "8" }, { "LX_HDCB", "柜体", "0" }, { "LX_ZDX", "辅助线", "8" }, { "LX_SCSX", "柜体", "0" },
                { "LX_DYT", "辅助线", "8" }, { "LX_HQT", "墙体", "8" }, { "LX_NKBZ", "标注", "0" }, { "LX_HBBZ", "标注", "0" },
                { "LX_PM", "柜体", "0" }, { "LX_DDBJ", "柜体", "0" }, { "LX_DDJF", "辅助线", "8" }, { "LX_TT", "文字", "0" },
                { "LX_XQ", "柜体", "0" }, { "LX_FZB", "柜体", "0" }, { "LX_CHE", "抽屉", "6" }, { "LX_JFLB", "柜体", "0" },
                { "LX_JX", "柜体", "0" }, { "LX_KJ", "柜体", "0" }, { "LX_SCLB", "柜体", "0" },
            };
            // Apply later updates these objects in place, so their Descriptions survive loading
            // from the file.
            var map = new Dictionary<string, LayerConfig>();
            // Each row is a command name, a layer name and a colour index written as text.
            for (int i = 0; i < rows.GetLength(0); i++)
            {
                // This is a linear search over the catalog for each row. The row's second element
                // supplies the description.
                string[] row = CommandsCatalog.Commands.FirstOrDefault(c => c[0] == rows[i, 0]);
                // Assigning by indexer means a repeated command name would overwrite the earlier
                // entry instead of throwing.
                map[rows[i, 0]] = new LayerConfig
                {
                    LayerName = rows[i, 1],
                    ColorIndex = int.Parse(rows[i, 2]),
                    LineType = "Continuous",
                    Description = row != null ? row[1] : rows[i, 0],
                };
            }
            return map;
        }

        /// <summary>当前门缝方案；下标越界时取最近的一个。</summary>
        public static DoorGapScheme CurrentDoorGap
        {
            // Reading this property can change shared state. If the list is empty, it adds a
            // default scheme, and that scheme is saved by the next SaveConfig.
            get
            {
                if (DoorGapSchemes.Count == 0) DoorGapSchemes.Add(new DoorGapScheme { Name = "标准", Top = 2, Bottom = 2, Left = 2, Right = 2 });
                // The index is clamped into [0, Count-1]. With three schemes, ActiveDoorGapScheme
                // = 5 picks index 2 and -1 picks index 0.
                return DoorGapSchemes[Math.Max(0, Math.Min(ActiveDoorGapScheme, DoorGapSchemes.Count - 1))];
            }
        }

        /// <summary>命令目录中的全部命令名。</summary>
        public static string[] AllCommands { get { return CommandsCatalog.Commands.Select(c => c[0]).ToArray(); } }

        /// <summary>命令的别名，没有则为空串。</summary>
        public static string GetAlias(string cmdName)
        {
            string alias;
            // Returns "" for a null command name, a missing key or a null alias. Otherwise it
            // returns the alias with surrounding spaces trimmed.
            return cmdName != null && Aliases.TryGetValue(cmdName, out alias) ? (alias ?? "").Trim() : "";
        }

        /// <summary>英文线型名转中文名；表中没有的原样返回。</summary>
        public static string LineTypeToChinese(string lineType)
        {
            // The search ignores case, so "dashed" maps to the second row's Chinese name.
            for (int i = 0; i < LineTypeNames.GetLength(0); i++)
                if (string.Equals(LineTypeNames[i, 0], lineType, StringComparison.OrdinalIgnoreCase)) return LineTypeNames[i, 1];
            // A name not in the table is returned unchanged, including null.
            return lineType;
        }

        /// <summary>HandleGap 中的各个间距，如 "20,25" → {20, 25}；无法解析的跳过。</summary>
        public static List<double> ParseHandleGaps()
        {
            var gaps = new List<double>();
            // Separators include ASCII and full-width commas and semicolons, slash and space, so
            // "20，25/30" yields {20, 25, 30}. A null or empty HandleGap yields an empty list.
            foreach (string s in (HandleGap ?? "").Split(new[] { ',', '，', ';', '；', '/', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                double g;
                // Parsing uses the invariant culture, so "2,5" becomes two entries, 2 and 5, not
                // 2.5. Zero, negative and unparsable pieces are dropped.
                if (double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out g) && g > 0) gaps.Add(g);
            }
            return gaps;
        }

        /// <summary>插件目录下 frames 文件夹中的图框名 (*.dwg，不含扩展名)。</summary>
        public static List<string> ScanFrameFiles()
        {
            // Uses the shared scan, so a missing frames folder yields an empty list.
            return ScanDwgNames(Path.Combine(PluginDir, "frames"));
        }

        /// <summary>衣杆样式文件夹：插件目录下的 cloths。</summary>
        public static string GetClothFolderPath()
        {
            return Path.Combine(PluginDir, "cloths");
        }

        /// <summary>cloths 文件夹中的样式名 (长衣服、短衣服、无衣服 …)。</summary>
        public static List<string> ScanClothFiles()
        {
            return ScanDwgNames(GetClothFolderPath());
        }

        /// <summary>样式对应的 DWG 路径 (不检查是否存在)；样式为空时返回空串。</summary>
        public static string GetClothStyleDwgPath(string style)
        {
            // For example, style "长衣服" gives <plugin dir>/cloths/长衣服.dwg. A null or empty style
            // gives "" rather than a path to ".dwg".
            return string.IsNullOrEmpty(style) ? "" : Path.Combine(GetClothFolderPath(), style + ".dwg");
        }

        /// <summary>
        /// Returns names without extension, sorted ordinally so the order does not depend on the
        /// current culture.
        /// </summary>
        static List<string> ScanDwgNames(string dir)
        {
            var names = new List<string>();
            try
            {
                // A missing folder, or any exception while listing, leaves the list empty instead
                // of failing the caller.
                if (Directory.Exists(dir))
                    names.AddRange(Directory.GetFiles(dir, "*.dwg").Select(Path.GetFileNameWithoutExtension));
            }
            catch { }
            names.Sort(StringComparer.Ordinal);
            return names;
        }

        /// <summary>TORLERO.dll 文件的 MD5 (小写十六进制)，读不到时为空串。</summary>
        public static string GetCurrentDllMd5()
        {
            try
            {
                // Hashes the assembly file on disk and formats the 16 bytes as 32 lowercase hex
                // characters with the dashes removed.
                using (var md5 = MD5.Create())
                using (var fs = File.OpenRead(typeof(LXSettings).Assembly.Location))
                    return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
            catch
            {
                // Any failure, such as a missing or locked file, is reported as an empty string.
                return "";
            }
        }

        // ============================================================
        // 配置文件读写
        // ============================================================

        /// <summary>先读 auth_server (NoLoad 项)，CheckAuth 之前就要用到。</summary>
        public static void LoadConfig()
        {
            // Reads the whole file but applies only NoLoad entries. Those are skipped by
            // LoadParams, so the two calls never assign the same field.
            Apply(ReadFile(), a => a.NoLoad);
        }

        /// <summary>读其余参数；RunTime 项只在第一次读。不抛异常，坏值保留原值。</summary>
        public static void LoadParams()
        {
            // The flag is captured before it is set, so only the first call sees first = true.
            bool first = !_runTimeLoaded;
            // Set before reading, so RunTime entries count as loaded even if the file is missing
            // or unreadable on that first call.
            _runTimeLoaded = true;
            // For example, last_board_offset is applied on the first call. After that, a value
            // changed in memory survives periodic reloads until SaveConfig writes it out.
            Apply(ReadFile(), a => !a.NoLoad && (first || !a.RunTime));
        }

        /// <summary>把所有配置项整体写回配置文件。写失败 (如目录只读) 不打断命令。</summary>
        public static void SaveConfig()
        {
            // Every run rebuilds the whole file from the current field values. Any line not
            // produced here, including hand-written comments, is lost.
            var sb = new StringBuilder();
            sb.AppendLine("# TORLERO 配置: key=value; 列表用 | 分隔, 组合值用 , 分隔; LX_SET 保存时整体重写");
            foreach (var item in Items())
            {
                FieldInfo f = item.Key;
                ConfigItemAttribute a = item.Value;
                string key = KeyOf(f);
                object v = f.GetValue(null);
                // Each dictionary entry gets its own line. A LayerConfigs entry is written as
                // "layer_configs.LX_TT=文字,0,Continuous,1", and Description is not saved because it
                // is not a Join member.
                if (v is IDictionary dict)
                {
                    foreach (DictionaryEntry e in dict)
                        sb.AppendLine(key + "." + e.Key + "=" + ItemText(e.Value, a.Join));
                }
                else if (v is IList list)
                {
                    // All list elements go on one line joined by |. An empty list writes "key=",
                    // which clears the list on the next load.
                    sb.AppendLine(key + "=" + string.Join("|", list.Cast<object>().Select(x => ItemText(x, a.Join))));
                }
                else
                {
                    // Scalars go through ToText, using the field's Format when one is given.
                    string s = ToText(v, a.Format);
                    // SkipEmpty fields with empty text are left out entirely instead of being
                    // written as "key=".
                    if (a.SkipEmpty && s.Length == 0) continue;
                    sb.AppendLine(key + "=" + s);
                }
            }
            try
            {
                // Written as UTF-8 with a byte-order mark, which ReadAllLines with UTF-8 strips on
                // reading. Write errors are swallowed.
                File.WriteAllText(ConfigPath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>带 [ConfigItem] 的字段，按声明顺序。</summary>
        static IEnumerable<KeyValuePair<FieldInfo, ConfigItemAttribute>> Items()
        {
            // Public and private static fields are both scanned, so the private AuthServer is
            // included. Ordering by MetadataToken gives declaration order, so the file keys appear
            // in the same order as the fields.
            return typeof(LXSettings).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .OrderBy(f => f.MetadataToken)
                .Select(f => new KeyValuePair<FieldInfo, ConfigItemAttribute>(f, f.GetCustomAttribute<ConfigItemAttribute>()))
                .Where(p => p.Value != null);
        }

        /// <summary>字段名转蛇形键：BoardThick → board_thick，HBBZPrecision → hbbz_precision。</summary>
        static string KeyOf(FieldInfo f)
        {
            // Inserts "_" between a lowercase letter or digit and an uppercase letter, and before
            // the last capital of a run that is followed by lowercase. So HBBZPrecision becomes
            // HBBZ_Precision, then hbbz_precision, and LXVersion becomes lx_version.
            return Regex.Replace(f.Name, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", "_").ToLowerInvariant();
        }

        /// <summary>
        /// Returns raw trimmed strings keyed exactly as written. Key matching later is
        /// case-sensitive.
        /// </summary>
        static Dictionary<string, string> ReadFile()
        {
            var kv = new Dictionary<string, string>();
            try
            {
                // A missing file yields an empty map, so every field keeps its current value.
                if (!File.Exists(ConfigPath)) return kv;
                foreach (string line in File.ReadAllLines(ConfigPath, Encoding.UTF8))
                {
                    string t = line.Trim();
                    int eq = t.IndexOf('=');
                    // Skips comment lines, lines with no "=", and lines that start with "=" (eq
                    // 0), since those have no key.
                    if (t.StartsWith("#") || eq <= 0) continue;
                    // Splits only at the first "=", so values may contain "=", as in
                    // layer_map=源=目标. If a key repeats, the last line wins.
                    kv[t.Substring(0, eq).Trim()] = t.Substring(eq + 1).Trim();
                }
            }
            catch { }
            return kv;
        }

        /// <summary>把读到的键值写进 take 选中的字段；文件里没有的键保持原值。</summary>
        static void Apply(Dictionary<string, string> kv, Func<ConfigItemAttribute, bool> take)
        {
            // Each field is handled in its own try block, so one bad value does not stop the
            // others from loading.
            foreach (var item in Items())
            {
                FieldInfo f = item.Key;
                ConfigItemAttribute a = item.Value;
                if (!take(a)) continue;
                string key = KeyOf(f), s;
                try
                {
                    object cur = f.GetValue(null);
                    // Dictionaries are checked before looking up the plain key, because their
                    // lines use "key.entry" names and there is no bare key line.
                    if (cur is IDictionary dict)
                    {
                        // 字典：每个 "键.条目" 一行，已有条目只改 Join 列出的成员
                        Type vt = f.FieldType.GetGenericArguments()[1];
                        // Entries missing from the file are kept. Entries only in the file are
                        // added, for example a new aliases.LX_XYZ line.
                        foreach (var p in kv.Where(p => p.Key.StartsWith(key + ".")))
                        {
                            // The entry key is everything after "key.", so for
                            // "layer_configs.LX_TT" it is "LX_TT".
                            string sub = p.Key.Substring(key.Length + 1);
                            // An existing entry is passed in so that ParseItem updates only the
                            // Join members and keeps the rest, such as Description. A new
                            // LayerConfig starts with an empty Description.
                            dict[sub] = ParseItem(p.Value, vt, a.Join, dict.Contains(sub) ? dict[sub] : null);
                        }
                    }
                    else if (!kv.TryGetValue(key, out s))
                    {
                        // If the key is absent, the field is left unchanged, including lists.
                        continue;
                    }
                    else if (cur is IList list)
                    {
                        Type et = f.FieldType.GetGenericArguments()[0];
                        // Every element is parsed before the list is cleared. If any element fails
                        // to convert, the exception leaves the old list intact. Blank elements are
                        // dropped.
                        var items = s.Split('|').Where(x => x.Trim().Length > 0).Select(x => ParseItem(x.Trim(), et, a.Join, null)).ToList();
                        // The list is cleared and refilled instead of replaced, so code that
                        // already holds this list object sees the new contents.
                        list.Clear();
                        foreach (object x in items) list.Add(x);
                    }
                    else
                    {
                        // A value that fails to convert, such as board_thick=abc, throws. The
                        // catch below swallows it and the field keeps its old value.
                        object v = FromText(s, f.FieldType);
                        // Min/Max 夹紧数值，越界的文件值不会让设置界面出错
                        if (v is double d) v = Math.Min(Math.Max(d, a.Min), a.Max);
                        else if (v is int n) v = (int)Math.Min(Math.Max(n, a.Min), a.Max);
                        f.SetValue(null, v);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Without Join the item is written as a single value. With Join, each named public field
        /// is read by reflection and the values are joined with commas, e.g. "窄缝,1,1,1,1".
        /// </summary>
        static string ItemText(object item, string join)
        {
            if (join == null) return ToText(item, null);
            return string.Join(",", join.Split(',').Select(m => ToText(item.GetType().GetField(m.Trim()).GetValue(item), null)));
        }

        /// <summary>解析一个元素；有 Join 时按成员顺序逐个赋值，缺的成员保持 existing 或默认值。</summary>
        static object ParseItem(string s, Type t, string join, object existing)
        {
            if (join == null) return FromText(s, t);
            string[] members = join.Split(',');
            string[] parts = s.Split(',');
            // Only as many members as there are parts are set. Extra parts are ignored, and
            // "窄缝,1,1" sets Name, Top and Bottom only.
            var values = new object[Math.Min(members.Length, parts.Length)];
            // Every part is converted before any assignment, so a bad number throws without
            // half-updating the existing object.
            for (int i = 0; i < values.Length; i++)
                values[i] = FromText(parts[i].Trim(), t.GetField(members[i].Trim()).FieldType);
            // Reuses the existing object when there is one. Otherwise it creates a new one through
            // the parameterless constructor, so unset members keep their field defaults.
            object obj = existing ?? Activator.CreateInstance(t);
            for (int i = 0; i < values.Length; i++)
                t.GetField(members[i].Trim()).SetValue(obj, values[i]);
            return obj;
        }

        static string ToText(object v, string format)
        {
            if (v == null) return "";
            // Booleans are written in lowercase, which FromText reads back.
            if (v is bool b) return b ? "true" : "false";
            // Without a format, doubles use round-trip "R" in the invariant culture, so 1.0 is
            // written as "1" and 0.1 reads back as exactly the same value.
            if (v is double d && format == null) return d.ToString("R", CultureInfo.InvariantCulture);
            // Ints and formatted doubles go through IFormattable with the invariant culture, so
            // the decimal separator is always ".".
            if (v is IFormattable fm) return fm.ToString(format, CultureInfo.InvariantCulture);
            return v.ToString();
        }

        static object FromText(string s, Type t)
        {
            if (t == typeof(string)) return s;
            // Only "1" or "true" in any case count as true. Any other text, such as "yes", loads
            // as false without an error.
            if (t == typeof(bool)) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            // Conversion uses the invariant culture. Text that does not fit the type, such as
            // "2.5" for an int, throws, and Apply catches it.
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }
}
