/*
 * Keeps the hardware-statistics parameters as mutable static fields with built-in defaults, and
 * stores them as indented UTF-8 JSON in a TORLERO folder under the user's application-data
 * directory. The static constructor builds the file path and calls Load, so saved values replace
 * the defaults before any member is first read. Save copies every field into a HardwareStatsData
 * snapshot and writes it; Load reads the file back and keeps, or restores, a default for missing
 * or out-of-range entries. GetClipCount and MatchPower read the current ClipRules, PowerSpecs and
 * PowerUsageRatio to turn a length or a total wattage into counts. Save, Load and the constructor
 * swallow every exception, so callers never see a file or JSON error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace TORLERO
{
    /// <summary>
    /// 五金统计功能的全局参数 - 持久化到 %AppData%/TORLERO/hardware_stats.json
    /// </summary>
    public static class HardwareStatsSettings
    {
        private static string _configPath;

        // 灯带识别关键词（图块名中包含此关键词即视为灯带）
        public static string LightStripKeyword = "灯带";

        // 功率设置 - 每厘米用电量（瓦/厘米）
        public static double LightPowerDensity = 10.0;

        // 电源规格列表
        public static List<int> PowerSpecs = new List<int> { 36, 60, 100 };

        // 电源利用率（实际功率 = 额定功率 × 此比例）
        public static double PowerUsageRatio = 0.8;

        // 夹子个数规则
        public static List<ClipRule> ClipRules = new List<ClipRule>
        {
            new ClipRule { MaxLength = 1000, Count = 2 },
            new ClipRule { MaxLength = 2000, Count = 4 },
            new ClipRule { MaxLength = 4000, Count = 6 },
            new ClipRule { MaxLength = 6000, Count = 8 },
        };

        // 接线盒门槛（每定个数）
        public static int JunctionBoxThreshold = 6;

        // 开关选项
        public static string SwitchWireType = "无线";   // 无线 / 有线
        public static string SwitchType = "触摸";       // 触摸 / 按钮

        // 合页志数（空=未设置，统计时跳过，否则按 value*4 统计，同规格累加到"合页"行）
        public static string HingeSetting = "";

        // 导轨志数（空=未设置，统计时跳过，否则按 value*4 统计，同规格累加到"导轨"行）
        public static string RailSetting = "";

        // 拉手志数（空=未设置，统计时跳过，否则按 value*4 统计，同规格累加到"拉手"行）
        public static string HandleSetting = "";

        // 衣杆关键词（图块名中包含此关键词即视为衣杆）
        public static string RodKeyword = "衣杆";

        // 衣杆头厚度（左右两端各减去此值得到有效长度，单位 mm）
        public static double RodHeadThickness = 5.0;

        // 衣杆规格（直径，单位 mm，用于统计规格文字）
        public static double RodDiameter = 30.0;

        // 衣杆中间挂椅门槛（长度 ≥ 此值时在坐标原点插入挂椅图块，单位 mm）
        public static double RodCenterHangerThreshold = 1100.0;

        /// <summary>
        /// Runs once, before the first access to any member. If the application-data folder comes
        /// back null, the empty base makes the path relative to the working directory.
        /// </summary>
        static HardwareStatsSettings()
        {
            try
            {
                _configPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) ?? "",
                    "TORLERO", "hardware_stats.json");
                Load();
            }
            catch { }
        }

        public static void Save()
        {
            try
            {
                string dir = Path.GetDirectoryName(_configPath);
                // Creates the TORLERO folder on first save, because File.WriteAllText does not
                // create missing directories.
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                var data = new HardwareStatsData
                {
                    LightStripKeyword = LightStripKeyword,
                    LightPowerDensity = LightPowerDensity,
                    PowerSpecs = PowerSpecs,
                    PowerUsageRatio = PowerUsageRatio,
                    ClipRules = ClipRules,
                    JunctionBoxThreshold = JunctionBoxThreshold,
                    SwitchWireType = SwitchWireType,
                    SwitchType = SwitchType,
                    HingeSetting = HingeSetting,
                    RailSetting = RailSetting,
                    HandleSetting = HandleSetting,
                    RodKeyword = RodKeyword,
                    RodHeadThickness = RodHeadThickness,
                    RodDiameter = RodDiameter,
                    RodCenterHangerThreshold = RodCenterHangerThreshold
                };
                string json = JsonConvert.SerializeObject(data, Formatting.Indented);
                // Replaces the whole file each time; nothing from an earlier save is merged.
                File.WriteAllText(_configPath, json, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Fields absent from the JSON come back as 0 or null, and the checks below treat those as
        /// unset.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (!File.Exists(_configPath)) return;
                string json = File.ReadAllText(_configPath, Encoding.UTF8);
                var data = JsonConvert.DeserializeObject<HardwareStatsData>(json);
                if (data == null) return;
                if (!string.IsNullOrWhiteSpace(data.LightStripKeyword))
                    LightStripKeyword = data.LightStripKeyword;
                // A non-positive density, ratio or threshold resets the field to its built-in
                // default rather than keeping the current value; for example, a saved
                // LightPowerDensity of 0 becomes 10.0.
                LightPowerDensity = data.LightPowerDensity > 0 ? data.LightPowerDensity : 10.0;
                if (data.PowerSpecs != null && data.PowerSpecs.Count > 0)
                    PowerSpecs = data.PowerSpecs;
                PowerUsageRatio = data.PowerUsageRatio > 0 ? data.PowerUsageRatio : 0.8;
                if (data.ClipRules != null && data.ClipRules.Count > 0)
                    ClipRules = data.ClipRules;
                JunctionBoxThreshold = data.JunctionBoxThreshold > 0 ? data.JunctionBoxThreshold : 6;
                // The switch options need a non-empty string, while LightStripKeyword above also
                // rejects whitespace-only values.
                if (!string.IsNullOrEmpty(data.SwitchWireType))
                    SwitchWireType = data.SwitchWireType;
                if (!string.IsNullOrEmpty(data.SwitchType))
                    SwitchType = data.SwitchType;
                // Only null is skipped here, so an empty string in the file clears the setting.
                // RodKeyword below follows the same rule.
                if (data.HingeSetting != null)
                    HingeSetting = data.HingeSetting;
                if (data.RailSetting != null)
                    RailSetting = data.RailSetting;
                if (data.HandleSetting != null)
                    HandleSetting = data.HandleSetting;
                if (data.RodKeyword != null)
                    RodKeyword = data.RodKeyword;
                // Unlike the power fields above, a non-positive rod value leaves the current value
                // in place.
                if (data.RodHeadThickness > 0)
                    RodHeadThickness = data.RodHeadThickness;
                if (data.RodDiameter > 0)
                    RodDiameter = data.RodDiameter;
                if (data.RodCenterHangerThreshold > 0)
                    RodCenterHangerThreshold = data.RodCenterHangerThreshold;
            }
            catch { }
        }

        /// <summary>根据长度查找夹子个数</summary>
        public static int GetClipCount(double lengthMm)
        {
            // Returns the count of the first rule, in list order, whose MaxLength is at least the
            // length, so the rules must be sorted ascending. With the defaults, 1500 skips the
            // 1000 rule and gives 4.
            foreach (var rule in ClipRules)
            {
                if (lengthMm <= rule.MaxLength)
                    return rule.Count;
            }
            // 超出最大规则，返回最后一条的个数
            return ClipRules.Count > 0 ? ClipRules[ClipRules.Count - 1].Count : 2;
        }

        /// <summary>根据总功率计算最优电源规格及个数</summary>
        public static (int powerSpec, int count) MatchPower(double totalWatt)
        {
            // With no specs configured, it falls back to a 60 W unit at 48 W usable, with at least
            // one unit.
            if (PowerSpecs.Count == 0) return (60, Math.Max(1, (int)Math.Ceiling(totalWatt / 48.0)));
            var sorted = new List<int>(PowerSpecs);
            sorted.Sort();
            // Descending order makes the largest spec the starting candidate.
            sorted.Reverse();

            // 先用最大规格初始化
            int bestSpec = sorted[0];
            // Usable watts per unit; with the defaults, the 100 W spec gives 80.
            double usable = bestSpec * PowerUsageRatio;
            // With the defaults and 150 W, this gives ceil(150/80)=2. The 60 W spec needs 4 and
            // the 36 W spec needs 6, so (100, 2) is returned. A total of 0 returns the largest
            // spec with count 0.
            int bestCount = (int)Math.Ceiling(totalWatt / usable);

            for (int i = 1; i < sorted.Count; i++)
            {
                int spec = sorted[i];
                double u = spec * PowerUsageRatio;
                // Skips a spec whose usable wattage is not positive.
                if (u <= 0) continue;
                int cnt = (int)Math.Ceiling(totalWatt / u);
                // 比较：个数更少 → 优先；个数相同 → 总功率更小 → 同功率规格更大
                bool better = false;
                // Fewer units always wins. At an equal count, the smaller total rated wattage
                // wins. For 40 W, both 100 and 60 need one unit, so 60 replaces 100; 36 needs two
                // units and loses.
                if (cnt < bestCount)
                    better = true;
                else if (cnt == bestCount && (double)cnt * spec < (double)bestCount * bestSpec)
                    better = true;
                else if (cnt == bestCount && Math.Abs((double)cnt * spec - (double)bestCount * bestSpec) < 0.001 && spec > bestSpec)
                    better = true;
                if (better)
                {
                    bestSpec = spec;
                    bestCount = cnt;
                }
            }
            return (bestSpec, bestCount);
        }
    }

    /// <summary>夹子长度规则</summary>
    [Serializable]
    public class ClipRule
    {
        /// <summary>≤ 此长度</summary>
        public double MaxLength { get; set; }
        /// <summary>对应的夹子个数</summary>
        public int Count { get; set; }

        /// <summary>
        /// Shown as, for example, "≤1000 → 2个".
        /// </summary>
        public override string ToString() => $"≤{MaxLength} → {Count}个";
    }

    /// <summary>五金统计参数序列化数据</summary>
    [Serializable]
    public class HardwareStatsData
    {
        /// <summary>
        /// Plain property bag that mirrors the static fields one for one, so Newtonsoft.Json can
        /// serialize and deserialize it by property name.
        /// </summary>
        public string LightStripKeyword { get; set; }
        public double LightPowerDensity { get; set; }
        public List<int> PowerSpecs { get; set; }
        public double PowerUsageRatio { get; set; }
        public List<ClipRule> ClipRules { get; set; }
        public int JunctionBoxThreshold { get; set; }
        public string SwitchWireType { get; set; }
        public string SwitchType { get; set; }
        public string HingeSetting { get; set; }
        public string RailSetting { get; set; }
        public string HandleSetting { get; set; }
        public string RodKeyword { get; set; }
        public double RodHeadThickness { get; set; }
        public double RodDiameter { get; set; }
        public double RodCenterHangerThreshold { get; set; }
    }
}
