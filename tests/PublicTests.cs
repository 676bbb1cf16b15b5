/*
 * Checks two public settings surfaces. HardwareStatsSettings round-trips its JSON file in the
 * user's application data folder, picks clip counts by length and matches power supplies to a
 * load. YjggForm switches its labels with its mode radio buttons, and its modify button persists
 * the chosen mode and values to config. Both tests keep the persisted state they touch and put it
 * back in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TORLERO.Tests
{
    // Public calls nothing in src/ makes: HardwareStatsSettings and YjggForm.
    public class PublicTests
    {
        /// <summary>
        /// Flattens the control tree recursively, parent before children, because the form's
        /// controls sit inside containers.
        /// </summary>
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        [Fact]
        public void HardwareStatsReadsBackItsFileCountsClipsAndMatchesSupplies()
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TORLERO", "hardware_stats.json");
            // null records that no file existed, so finally deletes the file instead of rewriting
            // it.
            string saved = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                HardwareStatsSettings.LightPowerDensity = 12.5;
                HardwareStatsSettings.ClipRules = new List<ClipRule> { new ClipRule { MaxLength = 1500, Count = 3 }, new ClipRule { MaxLength = 3000, Count = 5 } };
                // The values are saved, then overwritten in memory, so only Load can bring them
                // back.
                HardwareStatsSettings.Save();
                HardwareStatsSettings.LightPowerDensity = 1;
                HardwareStatsSettings.ClipRules = new List<ClipRule>();
                HardwareStatsSettings.Load();
                Assert.Equal(12.5, HardwareStatsSettings.LightPowerDensity);
                // A length of exactly 1500, the first rule's MaxLength, still gets that rule's
                // count.
                Assert.Equal(3, HardwareStatsSettings.GetClipCount(1500));
                Assert.Equal(5, HardwareStatsSettings.GetClipCount(4200)); // past the last rule: its count
                // A file without the ratio falls back to 0.8.
                File.WriteAllText(file, "{\"PowerSpecs\":[36,60,100]}");
                HardwareStatsSettings.PowerUsageRatio = 0.5;
                HardwareStatsSettings.Load();
                Assert.Equal(0.8, HardwareStatsSettings.PowerUsageRatio);
                // 150 W: 100 W gives 80 usable, two supplies; 60 W would need four.
                Assert.Equal((100, 2), HardwareStatsSettings.MatchPower(150));
                // 36 W gives only 28.8 usable at 0.8, so one 60 W supply (48 usable) is chosen for
                // 40 W.
                Assert.Equal((60, 1), HardwareStatsSettings.MatchPower(40));
            }
            finally
            {
                if (saved == null) File.Delete(file); else File.WriteAllText(file, saved);
                // Fixed values are written back into memory after the file is restored.
                HardwareStatsSettings.LightPowerDensity = 10.0;
                HardwareStatsSettings.ClipRules = new List<ClipRule> { new ClipRule { MaxLength = 1000, Count = 2 }, new ClipRule { MaxLength = 2000, Count = 4 }, new ClipRule { MaxLength = 4000, Count = 6 }, new ClipRule { MaxLength = 6000, Count = 8 } };
            }
        }

        [Fact]
        public void YjggFormSwitchesLabelsAndModifySavesTheSettings()
        {
            bool rel = LXSettings.YjggRelativeMode; int round = LXSettings.YjggRoundMode;
            double w = LXSettings.YjggLastWidth, h = LXSettings.YjggLastHeight;
            try
            {
                LXSettings.YjggRelativeMode = false;
                string label = null;
                var form = new YjggForm();
                // Sets 600 and 800 as the starting width and height.
                form.SetDefaults(600, 800);
                AddIn.WhenShown<YjggForm>(f =>
                {
                    // Checking the relative radio renames the width label to the increment text
                    // read two lines below.
                    All(f).OfType<RadioButton>().First(r => r.Text.StartsWith("相对加减")).Checked = true;
                    All(f).OfType<RadioButton>().First(r => r.Text.StartsWith("去整均分")).Checked = true;
                    label = All(f).OfType<Label>().First(l => l.Text.StartsWith("宽度")).Text;
                    var boxes = All(f).OfType<TextBox>().ToList();
                    boxes[0].Text = "-50"; boxes[1].Text = "120.5";
                    All(f).OfType<Button>().First(b => b.Text == "修改").PerformClick();
                });
                // Opens the form modally. The callback fills the form, and the modify click closes
                // it.
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form);
                Assert.Equal("宽度增量 (±mm):", label);
                Assert.True(form.ModifyRequested && form.IsClosed);
                // Memory is cleared, so LoadParams has to supply the saved values.
                LXSettings.YjggRelativeMode = false; LXSettings.YjggRoundMode = 0; LXSettings.YjggLastWidth = LXSettings.YjggLastHeight = 0;
                LXSettings.LoadParams(); // what the next start reads
                // The second rounding radio is stored as mode 1.
                Assert.Equal((true, 1, -50.0, 120.5), (LXSettings.YjggRelativeMode, LXSettings.YjggRoundMode, LXSettings.YjggLastWidth, LXSettings.YjggLastHeight));
            }
            finally
            {
                LXSettings.YjggRelativeMode = rel; LXSettings.YjggRoundMode = round; LXSettings.YjggLastWidth = w; LXSettings.YjggLastHeight = h;
                // Writes the restored values back to config.
                LXSettings.SaveConfig();
            }
        }
    }
}
