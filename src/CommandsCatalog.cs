/*
 * Holds two fixed tables built once by the static constructor. Commands has 56 rows, each with
 * exactly three strings: a command name, a short label and a one-line description. Colors is a
 * palette of 17 opaque RGB colors. Nothing here links a command to a color; both arrays are only
 * exposed for reading.
 */
using System.Drawing;

namespace TORLERO
{
    internal static class CommandsCatalog
    {
        /// <summary>
        /// Row order is the initializer order. In each inner array, index 0 is the command name, 1
        /// the label and 2 the description. readonly fixes only the array reference, so callers
        /// could still overwrite entries.
        /// </summary>
        public static readonly string[][] Commands;
        /// <summary>
        /// With 17 colors against 56 commands, indexing Colors by a command position needs wrapping
        /// or bounding. Any index above 16 throws IndexOutOfRangeException.
        /// </summary>
        public static readonly Color[] Colors;

        /// <summary>
        /// Runs once before either field is first used, so both are set whenever they are read.
        /// </summary>
        static CommandsCatalog()
        {
            // Every name begins with LX_ and appears once. A new command is added as another row
            // with the same three-string shape.
            Commands = new string[][]
            {
                new string[]{"LX_INIT",     "初始化",   "加载配置文件"},
                new string[]{"LX_SET",      "参数设置", "打开本设置窗口"},
                new string[]{"LX_BJBF",     "板件放置", "偏移+避重叠+预览"},
                new string[]{"LX_ZLB",      "中立板",   "线中居中,左右各分半板厚"},
                new string[]{"LX_SCGM",     "门板均布", "双数对开/单数鼠标定方向"},
                new string[]{"LX_SCCB",     "层板均布", "等分均布层板"},
                new string[]{"LX_PYDX",     "偏移单线", "偏移复制线段"},
                new string[]{"LX_GZX",      "构造线",   "空格切换横竖方向"},
                new string[]{"LX_YJBZ",     "一键标注", "框选+光标方向标注"},
                new string[]{"LX_BZCC",     "删除标注", "选择图形删除标注"},
                new string[]{"LX_MLS",      "免拉手",  "空格切换L型/C型/斜切型"},
                new string[]{"LX_CML",      "免拉手侧视图",  "空格切换L型/C型/斜切型"},
                new string[]{"LX_SCDD",     "灯带",      "点击起点→预览→点击终点"},
                new string[]{"LX_SCBB",     "背板",      "闭合空间内生成背板+凹槽"},
                new string[]{"LX_SCYG",     "衣杆",      "闭合空间内添加U型衣杆"},
                new string[]{"LX_WCT",      "外抽屉",    "空格切换横排/竖排,对角线开门"},
                new string[]{"LX_NCT",      "内抽屉",  "竖排,光标左/中/右决定避让方向"},
                new string[]{"LX_XX",       "矩形画X",       "闭合空间内画对角X"},
                new string[]{"LX_DYT",        "大样图",      "框选区域放大复制"},
                new string[]{"LX_HQT",        "一键墙体",    "选择路径线生成墙体+填充"},
                new string[]{"LX_KMX",        "开门线",      "空格切换对角线/扇形,光标控制方向"},
                new string[]{"LX_GHYS",       "一键换色",    "选中对象输入颜色号"},
                new string[]{"LX_HDCB",       "活动层板",    "层板中间画圆+文字标记"},
                new string[]{"LX_ZDX",        "折断线",      "两点Z字形折断线"},
                new string[]{"LX_SCSX",       "双线",        "空格切换居中/上偏移/下偏移"},
                new string[]{"LX_NKBZ",       "内部标注",    "单线标长度/多线标间距"},
            new string[]{"LX_HBBZ",       "合并标注",    "选择多个标注合并为总长"},
                new string[]{"LX_PM",         "剖面图",      "两点一线识别生成剖面图"},
                new string[]{"LX_DDBJ",       "洞洞板",      "闭合空间内生成阵列圆孔"},
                new string[]{"LX_DDJF",       "定点均分",    "选择线或两点均分生成构造线"},
                new string[]{"LX_TT",         "文字标注",    "多行文字标注"},
                new string[]{"LX_XQ",         "倒斜角",      "选两条直角线倒斜边角"},
                new string[]{"LX_BLM",        "玻璃门",      "矩形+填充+扇形开启线+编号"},
                new string[]{"LX_TTK",        "套图框",      "选择图框DWG自动缩放插入"},
                new string[]{"LX_TJGS",       "条格栅",      "识别内空阵列矩形+填充"},
                new string[]{"LX_TJYS",       "颜色管理",    "柜体/柜门/跳色矩形+填充+文字"},
                new string[]{"LX_YMA",        "页码",        "框选图框批量生成页码"},
                new string[]{"LX_DYPL",       "批量打印",    "框选图框多文件批量打印"},
                new string[]{"LX_BILI",       "全局比例",    "选择比例框选图纸修改标注DIMLFAC"},
                new string[]{"LX_TUKU",       "图库管理",    "缩略图浏览/插入图块"},
                new string[]{"LX_HTJ",        "海棠角",     "选柜体轮廓自动生成海棠角"},
                new string[]{"LX_PLTK",       "排列图框",    "批量排列图框"},
                new string[]{"LX_FZB",        "收口辅助板",  "收口辅助板(封板)绘制"},
                new string[]{"LX_CHE",        "抽屉盒",         "抽屉盒绘制"},
                new string[]{"LX_DDTJ",       "灯带统计",    "框选灯带生成统计报表"},
                new string[]{"LX_DDTJ_MERGE", "统计合并",    "合并多个灯带统计报表"},
                new string[]{"LX_TJSET",      "统计设置",    "设置灯带统计参数"},
                new string[]{"LX_JFLB",       "均分中立板",  "两点均分生成中立板"},
                new string[]{"LX_JX",         "两点画矩形",  "两点/尺寸绘制矩形"},
                new string[]{"LX_KJ",         "内空加框架",  "光标内空生成左右上下板"},
                new string[]{"LX_SCLB",       "生成立板",   "框选门板生成立板"},
                new string[]{"LX_YJGG",       "拉伸柜体",    "框选柜体设目标宽高拉伸"},
                new string[]{"LX_JSMJ",       "计算面积",    "框选计算最大图形面积"},
                new string[]{"LX_ZMJ",        "总面积",      "汇总所有已计算面积"},
                new string[]{"LX_PLOLE",      "插入OLE图片", "批量插入OLE格式图片"},
                new string[]{"LX_KJMB",       "快捷面板",     "命令快捷面板开关"},
            };

            // FromArgb with three arguments sets alpha to 255, so every palette entry is fully
            // opaque.
            Colors = new Color[]
            {
                Color.FromArgb(66,  139, 237),
                Color.FromArgb(60,  180, 100),
                Color.FromArgb(50,  180, 180),
                Color.FromArgb(80,  200, 160),
                Color.FromArgb(240, 150, 50),
                Color.FromArgb(140, 100, 220),
                Color.FromArgb(220, 70,  70),
                Color.FromArgb(220, 90,  150),
                Color.FromArgb(210, 185, 40),
                Color.FromArgb(100, 160, 220),
                Color.FromArgb(180, 120, 60),
                Color.FromArgb(255, 200, 50),
                Color.FromArgb(0,   170, 170),
                Color.FromArgb(200, 100, 180),
                Color.FromArgb(160, 160, 160),
                Color.FromArgb(220, 120, 60),
                Color.FromArgb(140, 140, 100),
            };
        }
    }
}
