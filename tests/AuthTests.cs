/*
 * Drives the add-in's licence check and update prompt against a local AuthServer process, launched
 * under mono on a free loopback port. Each test points static settings at that server through
 * reflection. It answers the WinForms dialogs that the code under test opens by polling for them
 * with a timer, then asserts on the captured HostIO output and on the static session fields. The
 * finally blocks kill the server and put back every setting, config file and flag the test
 * changed, because these statics outlive a single test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using TorleroHost;
using Xunit;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TORLERO.Tests
{
    // The licence check and the update prompt against the account/update server stand-in, started
    // on a free port for the test; the add-in is pointed at it only inside the test.
    public class AuthTests
    {
        /// <summary>
        /// Covers static members of any visibility, so Set can reach private static fields.
        /// </summary>
        const BindingFlags F = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Writes a static field by name. GetField returns null for a name that does not exist, so
        /// the SetValue call then throws instead of doing nothing.
        /// </summary>
        static void Set(Type t, string field, object v) => t.GetField(field, F).SetValue(null, v);

        /// <summary>
        /// Starts the server with a port and a releases argument and returns its process, which the
        /// caller must kill. url receives the base address the add-in is pointed at.
        /// </summary>
        static Process StartServer(string releases, out string url)
        {
            // Binding port 0 lets the OS pick a free port. The listener is stopped straight away
            // so that the server can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            // Walks up from the add-in directory to the folder holding TORLERO.slnx, because the
            // server's build output path is relative to that folder.
            string dir = AddIn.Dir;
            while (!File.Exists(Path.Combine(dir, "TORLERO.slnx"))) dir = Path.GetDirectoryName(dir);
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "stubs/AuthServer/bin/Debug/net48/AuthServer.exe") + "\" " + port + " \"" + releases + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server prints its first line, so no request is sent before it
            // listens.
            p.StandardOutput.ReadLine(); // "listening on …"
            url = "http://127.0.0.1:" + port;
            return p;
        }

        // Answers the next visible window with this title (the login window stays open under the register window).
        internal static void WhenTitled(string title, Action<Form> act)
        {
            // A WinForms timer ticks through the UI message loop, so it still fires while the code
            // under test sits in a modal dialog's loop.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var f = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && x.Text == title);
                if (f == null) return;
                // The timer is stopped and disposed before act runs, so the handler fires only
                // once, even if act opens another modal window that keeps pumping messages.
                timer.Stop(); timer.Dispose();
                act(f);
            };
            timer.Start();
        }

        /// <summary>
        /// Finds a direct child button by its caption. First throws if there is none.
        /// </summary>
        static Button Btn(Form f, string text) => f.Controls.OfType<Button>().First(b => b.Text == text);

        [Fact]
        public void ServerRefusesLoginRegisterAndCheckThroughCheckAuth()
        {
            var cb = typeof(CabinetBuilder);
            string saved = LXSettings.AuthServerUrl;
            // Passes "no-releases" as the releases argument, because this test needs only the
            // login, register and check answers.
            var server = StartServer("no-releases", out string url);
            try
            {
                var output = new StringWriter();
                HostIO.Out = output;
                var host = new Host();
                // Redirects the add-in to the local server. The field written here is AuthServer,
                // while the value saved above was read from the AuthServerUrl property.
                Set(typeof(LXSettings), "AuthServer", url);
                Set(cb, "_lastLoadParams", DateTime.MinValue);
                // A new user: no session.
                CabinetBuilder._authToken = ""; CabinetBuilder._authExpireAt = "";
                Set(cb, "_authTokenExpire", DateTime.MinValue);
                // These are filled inside the dialog callbacks and asserted only after CheckAuth
                // has returned.
                string loginErr = null, regErr = null;
                WhenTitled("TORLERO 授权登录", f =>
                {
                    var boxes = f.Controls.OfType<TextBox>().ToList();
                    boxes[0].Text = "zhang"; boxes[1].Text = "secret";
                    // The login click is handled before the next line runs, so lblErr already
                    // holds the server's refusal when it is read.
                    Btn(f, "登录").PerformClick();
                    loginErr = f.Controls["lblErr"].Text;
                    // This is armed before the link is clicked, because the register window opens
                    // modally from the link handler and the login window stays open underneath it,
                    // hence the match by title.
                    WhenTitled("TORLERO 注册", r =>
                    {
                        var t = r.Controls.OfType<TextBox>().ToList();
                        // The second and third boxes get the same value.
                        t[0].Text = "li"; t[1].Text = t[2].Text = "abcd1234"; t[3].Text = "Li";
                        Btn(r, "注册").PerformClick();
                        regErr = r.Controls.OfType<Label>().Last().Text;
                        Btn(r, "取消").PerformClick();
                    });
                    var link = f.Controls.OfType<LinkLabel>().First();
                    // LinkLabel has no public click method, so the protected OnLinkClicked is
                    // invoked by reflection with the first link.
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                    Btn(f, "取消").PerformClick();
                });
                // CheckAuth shows the login window modally, and all of the callback work above
                // runs inside this call. Cancelling the window makes the call return false.
                Assert.False(CabinetBuilder.CheckAuth(host.Document.Editor));
                Assert.Equal("账号或密码错误", loginErr);
                Assert.Equal("注册已关闭", regErr);

                // A session whose 120 s check is due: the server's 401 ends it and the login window comes back.
                CabinetBuilder._authToken = "old";
                // The token is still valid locally, and _lastSyncCheck at MinValue makes the
                // periodic server check due at once.
                Set(cb, "_authTokenExpire", DateTime.Now.AddHours(1));
                Set(cb, "_lastSyncCheck", DateTime.MinValue);
                // After the 401 the login window reappears, and cancelling it makes CheckAuth
                // return false.
                WhenTitled("TORLERO 授权登录", f => Btn(f, "取消").PerformClick());
                Assert.False(CabinetBuilder.CheckAuth(host.Document.Editor));
                Assert.Equal("", CabinetBuilder._authToken);
                Assert.Contains("账号已在其他设备登录，请重新登录", output.ToString());
            }
            finally
            {
                // The server is killed first. The fields reset next are static and would otherwise
                // carry over into later tests.
                server.Kill();
                Set(typeof(LXSettings), "AuthServer", saved);
                Set(cb, "_lastLoadParams", DateTime.MinValue);
            }
        }

        [Fact]
        public void ExpiredSessionIsRefused()
        {
            var output = new StringWriter();
            HostIO.Out = output;
            var host = new Host();
            // The expiry date is one day back in yyyy-MM-dd, while the local token expiry is an
            // hour ahead, so only the date can cause the refusal.
            string yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            CabinetBuilder._authToken = "t";
            CabinetBuilder._authExpireAt = yesterday;
            Set(typeof(CabinetBuilder), "_authTokenExpire", DateTime.Now.AddHours(1));
            Assert.False(CabinetBuilder.CheckAuth(host.Document.Editor));
            Assert.Contains("授权已到期（" + yesterday + "），请联系管理员续期", output.ToString());
            // Both session fields are cleared when the session is refused.
            Assert.Equal("", CabinetBuilder._authToken);
            Assert.Equal("", CabinetBuilder._authExpireAt);
        }

        [Fact]
        public void InitializeReadsTheUpdateAnswerAndThePromptChecksTheDownload()
        {
            // A fresh temp folder serves as the releases directory the server is started with.
            string rel = Path.Combine(Path.GetTempPath(), "torlero_rel_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(rel);
            // Versions come from the file names. mine is a copy of the add-in DLL, so its MD5
            // matches the running assembly, while newer holds 3000 zero bytes.
            string mine = Path.Combine(rel, "TORLERO_1.0.5.dll"), newer = Path.Combine(rel, "TORLERO_1.1.0.dll");
            File.Copy(typeof(CabinetBuilder).Assembly.Location, mine);
            File.SetLastWriteTimeUtc(mine, DateTime.UtcNow.AddHours(-1));
            File.WriteAllBytes(newer, new byte[3000]);
            File.WriteAllText(Path.Combine(rel, "changelog.txt"), "修复标注重叠");
            // The config file's auth_server line is rewritten to the local server below, and the
            // original bytes are written back in finally.
            string config = Path.Combine(AddIn.Dir, "lx_config.txt");
            byte[] text = File.ReadAllBytes(config);
            string savedUrl = LXSettings.AuthServerUrl, savedVer = LXSettings.LXVersion;
            // _initDone is read here and set back to this value in finally.
            var initDone = typeof(LXPlugin).GetField("_initDone", F);
            object savedInit = initDone.GetValue(null);
            var server = StartServer(rel, out string url);
            try
            {
                File.WriteAllText(config, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(config), "auth_server=.*", "auth_server=" + url));
                HostIO.Out = new StringWriter();
                new Host();
                new LXPlugin().Initialize();
                Assert.Equal("1.0.5", LXSettings.LXVersion); // current_version: the release whose MD5 is this DLL's
                string[] shown = null;
                string status = null; System.Drawing.Color color = default;
                // The callback drives the update prompt once it is shown, which happens when the
                // idle event is raised below.
                AddIn.WhenShown<CabinetBuilder.UpdatePromptForm>(f =>
                {
                    shown = f.Controls.Cast<Control>().Select(c => c.Text).ToArray();
                    File.WriteAllBytes(newer, new byte[3001]); // the file changes after the check: the MD5 no longer fits
                    Btn(f, "立即更新").PerformClick();
                    // The status label is read after the click handler has downloaded and checked
                    // the changed file.
                    status = f.Controls["lblStatus"].Text; color = f.Controls["lblStatus"].ForeColor;
                    Btn(f, "下次提醒").PerformClick();
                });
                CoreApp.RaiseIdle();
                // These strings were captured from the prompt's controls.
                Assert.Contains("当前: v1.0.5  →  最新: v1.1.0", shown);
                // 3000 bytes is shown as 2 KB, because 3000 / 1024 = 2.93 and the shown value
                // drops the fraction.
                Assert.Contains("文件大小: 2 KB", shown);
                Assert.Contains("修复标注重叠", shown);
                Assert.Equal("校验失败！文件可能被篡改，请重试或联系管理员", status);
                Assert.Equal(System.Drawing.Color.Red, color);
            }
            finally
            {
                server.Kill();
                // The original config bytes are written back before the in-memory settings are
                // reset.
                File.WriteAllBytes(config, text);
                Set(typeof(LXSettings), "AuthServer", savedUrl);
                LXSettings.LXVersion = savedVer;
                initDone.SetValue(null, savedInit);
                Directory.Delete(rel, true);
            }
        }
    }
}
