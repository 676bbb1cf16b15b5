/*
 * Drives the settings window through LX_SET and then LX_INIT. It checks that board thickness, a
 * layer's name and line type and the chosen door-gap scheme are written to lx_config.txt and read
 * back, and that a line-type scale of 500 is shown capped at the box's limit. The config file's
 * bytes are kept first and written back in finally.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TORLERO.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SetSavesFieldsLayerAndDoorGapScheme()
        {
            string path = Path.Combine(AddIn.Dir, "lx_config.txt");
            byte[] saved = File.ReadAllBytes(path);
            decimal shownScale = 0;
            try
            {
                // 线型比例超出比例框范围 (0.1~100) 的图层，设置窗体照常打开并显示上限
                LXSettings.LayerConfigs["LX_XX"].LineTypeScale = 500;
                LXSettings.SaveConfig();
                AddIn.WhenShown<SettingsForm>(f =>
                {
                    // The scale is read before any edit, and the stored 500 shows as 100.
                    shownScale = f.layerLTScaleNums.First(n => (string)n.Tag == "LX_XX").Value;
                    // 门缝方案按钮打开选择窗体，选第二个方案
                    AddIn.WhenShown<DoorGapSchemeSelectForm>(d => { d.lstSchemes.SelectedIndex = 1; d.AcceptButton.PerformClick(); });
                    // The first button on the parameters tab opens the scheme picker, which the
                    // callback armed just above answers.
                    f.tabParams.Controls.OfType<Button>().First().PerformClick();
                    f.numBoardThick.Value = 25;
                    // Layer text boxes and line-type combos share one index, which is found
                    // through the Tag.
                    int i = f.layerTextBoxes.FindIndex(t => (string)t.Tag == "LX_KJ");
                    f.layerTextBoxes[i].Text = "KJX";
                    f.layerLTCombos[i].SelectedIndex = 1;
                    f.AcceptButton.PerformClick();
                });
                // LX_SET opens the form, and LX_INIT then rereads config and prints its values.
                var (host, output) = AddIn.Run(null, "LX_SET", "LX_INIT");

                // Memory is changed, so LoadParams must restore these values from the file.
                LXSettings.BoardThick = 18; LXSettings.ActiveDoorGapScheme = 0; LXSettings.LayerConfigs["LX_KJ"].LayerName = "";
                LXSettings.LoadParams();
                Assert.Equal(100m, shownScale);
                Assert.Equal(25, LXSettings.BoardThick);
                Assert.Equal(1, LXSettings.ActiveDoorGapScheme);
                Assert.Equal("KJX", LXSettings.LayerConfigs["LX_KJ"].LayerName);
                Assert.Equal(LXSettings.LineTypeNames[1, 0], LXSettings.LayerConfigs["LX_KJ"].LineType);
                // LX_INIT 重读配置文件
                Assert.Contains("板厚=25.0 门缝方案=2(" + LXSettings.DoorGapSchemes[1].Name + ")", output);
            }
            finally
            {
                File.WriteAllBytes(path, saved);
                LXSettings.LoadParams();
            }
        }
    }
}
