/*
 * Checks start-up and settings persistence through the static LXSettings and the add-in's config
 * file, which both tests share. Each test saves the file's text first and, in finally, writes it
 * back and calls LoadParams, so the in-memory settings match the file again for later tests. The
 * first test runs LX_INIT on the test host and inspects output and the drawing's dimension styles;
 * the second checks a save/load round trip and clamping on load.
 */
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace TORLERO.Tests
{
    public class StartTests
    {
        static string ConfigFile => Path.Combine(AddIn.Dir, "lx_config.txt");
        static string PatFile => Path.Combine(AddIn.Dir, "TORLERO-WOOD.pat");

        [Fact]
        public void InitMakesStylesAndRegistersAliases()
        {
            string saved = File.ReadAllText(ConfigFile);
            try
            {
                // The alias is saved to the config before the run so that LX_INIT can read it and
                // report "XX -> LX_XX".
                LXSettings.Aliases["LX_XX"] = "XX";
                LXSettings.SaveConfig();
                // A minimal one-line pattern file beside the add-in is what the support-path
                // assertion depends on; finally deletes it.
                File.WriteAllText(PatFile, "*TORLERO-WOOD\n0, 0,0, 0,10\n");
                // Inputs are consumed in order: LX_INIT runs, then "XX" is typed as a command to
                // exercise the alias, then ESC ends input.
                var (host, output) = AddIn.Run(null, "LX_INIT", "XX", "ESC");
                // The pattern file beside the add-in put its folder once on the host's support path.
                Assert.Single(((HostPreferences)Application.Preferences).Files.SupportPath.Split(';'), AddIn.Dir);
                Assert.Contains("板厚=18.0", output);
                Assert.Contains("XX -> LX_XX", output);
                // The alias file LX_INIT queued was loaded, so typing the alias ran the command.
                Assert.Contains("命令: LX_XX", output);
                var db = host.Database;
                var dst = (DimStyleTable)db.DimStyleTableId.GetObject(OpenMode.ForRead);
                foreach (var name in new[] { "TORLERO-带小数", "TORLERO-无小数", "TORLERO-带小数-2", "TORLERO-无小数-2" })
                {
                    var style = (DimStyleTableRecord)dst[name].GetObject(OpenMode.ForRead);
                    Assert.Equal("宋体", ((TextStyleTableRecord)style.Dimtxsty.GetObject(OpenMode.ForRead)).Name);
                }
                // Only two of the four styles are sampled for their own settings, Dimdec 3 and
                // Dimtxt 7.0; the loop above checks the text style shared by all four.
                Assert.Equal(3, ((DimStyleTableRecord)dst["TORLERO-带小数"].GetObject(OpenMode.ForRead)).Dimdec);
                Assert.Equal(7.0, ((DimStyleTableRecord)dst["TORLERO-无小数-2"].GetObject(OpenMode.ForRead)).Dimtxt);
            }
            finally
            {
                File.Delete(PatFile);
                // The alias is also removed from the static dictionary, not only from the file,
                // before reloading.
                LXSettings.Aliases.Remove("LX_XX");
                File.WriteAllText(ConfigFile, saved);
                LXSettings.LoadParams();
            }
        }

        [Fact]
        public void SettingsSurviveAReloadAndAreClamped()
        {
            string saved = File.ReadAllText(ConfigFile);
            try
            {
                // 25 is saved, then 18 is set in memory only, so reading 25 back can only come
                // from the file.
                LXSettings.BoardThick = 25;
                LXSettings.SaveConfig();
                LXSettings.BoardThick = 18;
                LXSettings.LoadParams();
                Assert.Equal(25, LXSettings.BoardThick);

                // This relies on the saved config containing exactly "board_thick=18" and
                // "frame_mode=0"; otherwise Replace changes nothing and the clamping asserts fail.
                File.WriteAllText(ConfigFile, saved.Replace("board_thick=18", "board_thick=500").Replace("frame_mode=0", "frame_mode=9"));
                LXSettings.LoadParams();
                // On load, 500 is cut down to 100 and frame_mode 9 to 1.
                Assert.Equal(100, LXSettings.BoardThick);
                Assert.Equal(1, LXSettings.FrameMode);
            }
            finally
            {
                File.WriteAllText(ConfigFile, saved);
                LXSettings.LoadParams();
            }
        }
    }
}
