/*
 * Matches a drawing frame's width and height in millimetres to a paper size using a fixed A0–A4
 * table. Sizes, Names, Pc3Std and Pc3Expand are parallel arrays, so one index picks the size, its
 * label and its media names. Match and MatchName test each size in either orientation, first
 * within tol and then within five times tol, and return the first hit in table order.
 * FindBestFromList instead reads sizes out of a supplied media-name list, picks the nearest one,
 * and falls back to Match when nothing parses or the best candidate is farther than twice tol.
 * GetPc3StdName turns a label back into its standard media name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;


namespace TORLERO
{
    public static class PaperMatcher
    {
        /// <summary>
        /// 通过计算实际出图框尺寸与标准尺寸的差异，为PDF虚拟打印机匹配最接近的图纸尺寸名。
        /// </summary>
        /// <param name="fw">图框宽度(mm)</param>
        /// <param name="fh">图框高度(mm)</param>
        /// <param name="tol">允许误差(mm)</param>
        /// <returns>PC3文件中的图纸尺寸名，未匹配则返回空字符串</returns>
        public static string Match(double fw, double fh, double tol)
        {
            // 优先匹配标准尺寸
            for (int i = 0; i < Sizes.Length; i++)
            {
                double w = Sizes[i][0], h = Sizes[i][1];
                // The second clause accepts a rotated frame. For example, 1189×841 with tol 1
                // matches A0 here and returns Pc3Std[0]. The comparisons are strict, so a
                // difference of exactly tol fails.
                if ((Math.Abs(fw - w) < tol && Math.Abs(fh - h) < tol) ||
                    (Math.Abs(fw - h) < tol && Math.Abs(fh - w) < tol))
                {
                    return Pc3Std[i];
                }
            }
            // 其次以五倍容差匹配 expand 尺寸
            double expandTol = tol * 5;
            // This pass runs only after the exact pass finds nothing. With tol 1, expandTol is 5,
            // so a 596×843 frame misses the first loop by 2 but matches A1 here and gets the
            // expand name.
            for (int i = 0; i < Sizes.Length; i++)
            {
                double w = Sizes[i][0], h = Sizes[i][1];
                if ((Math.Abs(fw - w) < expandTol && Math.Abs(fh - h) < expandTol) ||
                    (Math.Abs(fw - h) < expandTol && Math.Abs(fh - w) < expandTol))
                {
                    return Pc3Expand[i];
                }
            }
            // An empty string means neither pass matched.
            return "";
        }

        /// <summary>
        /// 根据实际出图框尺寸返回"A0/A1/A2/A3/A4/自定义"纯前缀（用于图框命名）。
        /// </summary>
        public static string MatchName(double fw, double fh, double tol)
        {
            for (int i = 0; i < Sizes.Length; i++)
            {
                double w = Sizes[i][0], h = Sizes[i][1];
                if ((Math.Abs(fw - w) < tol && Math.Abs(fh - h) < tol) ||
                    (Math.Abs(fw - h) < tol && Math.Abs(fh - w) < tol))
                {
                    return Names[i];
                }
            }
            double expandTol = tol * 5;
            for (int i = 0; i < Sizes.Length; i++)
            {
                double w = Sizes[i][0], h = Sizes[i][1];
                if ((Math.Abs(fw - w) < expandTol && Math.Abs(fh - h) < expandTol) ||
                    (Math.Abs(fw - h) < expandTol && Math.Abs(fh - w) < expandTol))
                {
                    // Both passes return the same label, so the result does not show whether the
                    // exact or the widened tolerance matched.
                    return Names[i];
                }
            }
            return "自定义";
        }

        // ---- 尺寸表 ----
        private static double[][] Sizes = new double[][]
        {
            new double[]{841, 1189},  // A0
            new double[]{594, 841},   // A1
            new double[]{420, 594},   // A2
            new double[]{297, 420},   // A3
            new double[]{210, 297},   // A4
        };
        /// <summary>
        /// Keep this array the same length and order as Sizes and Pc3Std. Match indexes the media
        /// arrays by the Sizes position, and GetPc3StdName indexes Pc3Std by the Names position.
        /// </summary>
        private static string[] Names = new string[]
        {
            "A0", "A1", "A2", "A3", "A4",
        };
        private static string[] Pc3Std = new string[]
        {
            "ISO_A0_(841.00_x_1189.00_MM)",
            "ISO_A1_(594.00_x_841.00_MM)",
            "ISO_A2_(420.00_x_594.00_MM)",
            "ISO_A3_(297.00_x_420.00_MM)",
            "ISO_A4_(210.00_x_297.00_MM)",
        };
        private static string[] Pc3Expand = new string[]
        {
            "ISO_expand_A0_(841.00_x_1189.00_MM)",
            "ISO_expand_A1_(594.00_x_841.00_MM)",
            "ISO_expand_A2_(420.00_x_594.00_MM)",
            "ISO_expand_A3_(297.00_x_420.00_MM)",
            "ISO_expand_A4_(210.00_x_297.00_MM)",
        };

        // ==================================================================
        //  直接用实际 MediaSize 列表匹配（宽泛尺寸容差）
        // ==================================================================

        /// <summary>
        /// 从 PC3 实际 MediaSize 列表里找最接近 fw×fh 的尺寸。
        /// 支持纵横两种匹配方向；最接近的距离超过两倍容差时回退标准名称匹配。
        /// mediaNames 格式如："ISO_A4_(210.00_x_297.00_MM)"
        /// </summary>
        public static string FindBestFromList(List<string> mediaNames, double fw, double fh, double tol)
        {
            string best = "";
            double bestDist = double.MaxValue;
            foreach (var name in mediaNames)
            {
                double mw, mh;
                if (!TryParseMediaSize(name, out mw, out mh)) continue;
                // 正方向匹配
                double d1 = Math.Abs(fw - mw) + Math.Abs(fh - mh);
                // 横纵颠倒匹配
                double d2 = Math.Abs(fw - mh) + Math.Abs(fh - mw);
                // The distance is the sum of absolute differences in the closer orientation. For
                // example, a 297×420 frame against "ISO_A3_(297.00_x_420.00_MM)" gives 0.
                double d = Math.Min(d1, d2);
                // The strict less-than keeps the earliest list entry when two distances tie.
                if (d < bestDist) { bestDist = d; best = name; }
            }
            // 如果最接近的那个距离大于容差，回退标准名称匹配
            if (bestDist > tol * 2) return Match(fw, fh, tol);
            return best.Length > 0 ? best : Match(fw, fh, tol);
        }

        /// <summary>
        /// 将 "A0/A1/A2/A3/A4" 前缀映射为 PC3 标准图纸尺寸名，未知前缀返回空字符串。
        /// </summary>
        public static string GetPc3StdName(string paperName)
        {
            for (int i = 0; i < Names.Length; i++)
            {
                // The comparison is ordinal and case-sensitive, so "a0" returns "".
                if (Names[i] == paperName) return Pc3Std[i];
            }
            return "";
        }

        private static bool TryParseMediaSize(string name, out double w, out double h)
        {
            // Out parameters must be assigned on every path, including the failing ones.
            w = h = 0;
            // 匹配格式：数字 分隔符(_ x X ×) 数字
            // 例如 210.00_x_297.00 或 210_×_297 或 841×594
            var m = Regex.Match(name,
                @"(\d+\.?\d*)[_xX×]+(\d+\.?\d*)");
            if (!m.Success) return false;
            // The invariant culture makes "." the decimal separator whatever the current locale
            // is.
            if (double.TryParse(m.Groups[1].Value,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out w) &&
                double.TryParse(m.Groups[2].Value,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out h))
                return true;
            return false;
        }
    }
}
