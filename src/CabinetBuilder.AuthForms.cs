/*
 * Holds part of the cabinet builder's state fields and the authorization and update windows.
 * `UpdatePromptForm` downloads a new plugin DLL to a temp file and optionally checks its MD5. It
 * then starts a hidden batch script that waits for acad.exe to exit before copying the file into
 * the plugin bundle. `AuthLoginForm` posts the username and password as JSON to the login endpoint
 * under `_authServerUrl`, reads the reply by plain string scanning, and can keep credentials and
 * the token as small JSON files under the user's application data folder. `TryAutoLogin` reuses
 * the stored credentials to fill the shared static token fields. `AuthRegisterForm` checks its
 * inputs before registering, and `Win32` makes every form scrollable and fits it inside the CAD
 * main window when it loads.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace TORLERO {
    public partial class CabinetBuilder {
        // ==================== 柜体生成器 ====================

        private List<Entity> _preview = new List<Entity>();
        private string _sourceLayer = "";
        private List<double> _allVX = new List<double>();
        private List<double> _allHY = new List<double>();
        private bool _midVertical = true;  // true=竖向中板, false=横向中板
        private bool _handleLeftDir = true;  // true=往左, false=往右
        private Point3d _bpStart = Point3d.Origin, _bpEnd = Point3d.Origin;

        // 抽屉模式配置
        private bool _drawerHorizontal = true;   // true=横放, false=竖放

        // 推拉隔断参数（WAL_TJGS.LSP 模式）
        private double _tjgsBoardThick = 18.0;   // 隔层厚度 TJGSH
        private double _tjgsDepth = 27.0;        // 隔层进深 TJGSDEP
        private double _tjgsSlotDepth = 3.0;     // 槽深 TJGSSLOT
        private double _tjgsGap = 18.0;          // 间距 TJGSGAP
        private int _tjgsCount = 5;              // 推拉数量 TJGSCOUNT
        private bool _tjgsFill = true;
        /// <summary>
        /// Pattern name, color index and scale are kept as plain values here and are not read in
        /// this file.
        /// </summary>
        private string _tjgsPattern = "ANGLE";      // 填充图案（与awlsp.lsp默认一致）
        private int _tjgsFillColor = 8;             // 填充颜色（与awlsp.lsp默认一致）
        private double _tjgsPatternScale = 1.0;      // 填充比例（与awlsp.lsp默认一致）
        private bool _tjgsVertical = true;       // true=竖推拉(贯通), false=横推拉(20%留头)

        // 抽底抽参数（WAL_DDJF.LSP 模式）
        private int _ddjfCount = 2;              // 抽底数量 DDJFCOUNT

        // 输入框避让
        private List<RectInfo> _usedTextSlots = new List<RectInfo>();

        // 格子相关
        private bool _gzxHorizontal = true;  // true=横放(默认), false=竖放

        // 预览优化
        private string _lastPreviewKey = "";
        private Point3d _lastPreviewCursor = Point3d.Origin;
        // 当前命令，用于门板方向判断
        private string _currentCommand = "";

        // ==================== 授权系统 ====================
        internal static string _authToken = "";
        /// <summary>
        /// `TryAutoLogin` sets this to the local time plus 72 hours, independent of the server's
        /// expire_at text.
        /// </summary>
        private static DateTime _authTokenExpire = DateTime.MinValue;
        private static DateTime _lastSyncCheck = DateTime.MinValue;
        /// <summary>
        /// Fixed two-minute interval, stored next to `_lastSyncCheck`.
        /// </summary>
        private static readonly TimeSpan _syncCheckInterval = TimeSpan.FromSeconds(120);
        /// <summary>
        /// Base address for login requests; any trailing '/' is trimmed before a path is appended,
        /// and null is treated as empty.
        /// </summary>
        internal static string _authServerUrl = "";
        internal static string _authUsername = "";
        /// <summary>
        /// Server-supplied expiry text, kept as received without parsing.
        /// </summary>
        internal static string _authExpireAt = "";
        private ObjectId _doorStyleBlockId = ObjectId.Null;

        // 图纸自动 LoadParams 防重入时间戳
        private static DateTime _lastLoadParams = DateTime.MinValue;

        /// <summary>
        /// Value type holding one segment from (X1,Y1) to (X2,Y2); fields are public and mutable,
        /// and copies are independent.
        /// </summary>
        internal struct Line2dSeg {
            public double X1, Y1, X2, Y2;
            public Line2dSeg(double x1, double y1, double x2, double y2) { X1 = x1; Y1 = y1; X2 = x2; Y2 = y2; }
        }

        // ==================== 更新提示弹窗 ====================
        public class UpdatePromptForm : Form
        {
            /// <summary>
            /// Appended to `_serverUrl` without adding a separator, so it must carry its own
            /// leading '/'.
            /// </summary>
            private string _downloadUrl;
            private string _serverUrl;
            /// <summary>
            /// Expected MD5 as a hex string; empty or null skips the check.
            /// </summary>
            private string _md5;
            private string _latestVer;
            private Label _lblStatus;
            private Button _btnUpdate;
            private Button _btnLater;

            public UpdatePromptForm(string currentVer, string latestVer, string changelog, long fileSize, string downloadUrl, string serverUrl, string md5)
            {
                _downloadUrl = downloadUrl;
                _serverUrl = serverUrl;
                _latestVer = latestVer;
                _md5 = md5;
                this.Text = "TORLERO 更新提示";
                AutoScaleMode = AutoScaleMode.None;
                this.Size = new System.Drawing.Size(400, 380);
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.StartPosition = FormStartPosition.CenterScreen;
                this.MaximizeBox = false;
                this.MinimizeBox = false;

                int y = 20;
                var lblTitle = new Label { Text = "发现新版本", Left = 20, Top = y, Width = 350, Font = new System.Drawing.Font("Microsoft YaHei", 14, System.Drawing.FontStyle.Bold) };
                y += 35;
                var lblVer = new Label { Text = "当前: v" + currentVer + "  →  最新: v" + latestVer, Left = 20, Top = y, Width = 350, Font = new System.Drawing.Font("Microsoft YaHei", 10) };
                y += 28;
                // Size is shown in whole KB by integer division, e.g. 1536000 bytes gives 1500 KB;
                // the label is only added when the size is positive.
                var lblSize = new Label { Text = fileSize > 0 ? "文件大小: " + (fileSize / 1024).ToString() + " KB" : "", Left = 20, Top = y, Width = 350 };
                y += 24;
                var lblChangeTitle = new Label { Text = "更新说明:", Left = 20, Top = y, Width = 350, Height = 22, Font = new System.Drawing.Font("Microsoft YaHei", 9, System.Drawing.FontStyle.Bold) };
                this.Controls.Add(lblChangeTitle);
                y += 24;
                var txtChangelog = new TextBox { Text = string.IsNullOrEmpty(changelog) ? "暂无更新说明" : changelog, Left = 20, Top = y, Width = 350, Height = 120 };
                txtChangelog.Multiline = true;
                txtChangelog.ReadOnly = true;
                txtChangelog.ScrollBars = ScrollBars.Vertical;
                txtChangelog.WordWrap = true;
                txtChangelog.BorderStyle = BorderStyle.FixedSingle;
                txtChangelog.BackColor = System.Drawing.Color.White;
                txtChangelog.Font = new System.Drawing.Font("Microsoft YaHei", 9);
                this.Controls.Add(txtChangelog);
                // Advances past the 120 px changelog box plus an 8 px gap.
                y += 128;

                _btnUpdate = new Button { Text = "立即更新", Left = 20, Top = y, Width = 110, Height = 32 };
                _btnLater = new Button { Text = "下次提醒", Left = 140, Top = y, Width = 110, Height = 32 };
                _btnLater.Click += (a, b) => this.Close();
                y += 38;

                _lblStatus = new Label { Name = "lblStatus", Text = "", Left = 20, Top = y, Width = 350, ForeColor = System.Drawing.Color.Blue };

                // Runs synchronously on the UI thread, so both buttons are disabled and the form
                // is repainted before the blocking download starts.
                _btnUpdate.Click += (a, b) => {
                    _btnUpdate.Enabled = false;
                    _btnLater.Enabled = false;
                    _lblStatus.Text = "正在下载...";
                    _lblStatus.ForeColor = System.Drawing.Color.Blue;
                    // Without the explicit refresh the "downloading" text would not paint until
                    // the handler returns.
                    this.Refresh();
                    try {
                        // Fixed temp name; `FileMode.Create` overwrites any earlier download.
                        string tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "LX_update.tmp");
                        System.Net.HttpWebRequest req = (HttpWebRequest)WebRequest.Create((_serverUrl ?? "").TrimEnd('/') + _downloadUrl);
                        req.Method = "GET";
                        // 30 seconds bounds getting the response; reads from the response stream
                        // are governed by the request's separate read/write timeout.
                        req.Timeout = 30000;
                        using (var resp = (HttpWebResponse)req.GetResponse())
                        using (var stream = resp.GetResponseStream())
                        using (var fileStream = new System.IO.FileStream(tempFile, System.IO.FileMode.Create))
                        {
                            // Copies in 8 KB chunks until `Read` returns 0 at the end of the
                            // stream.
                            byte[] buffer = new byte[8192];
                            int bytesRead;
                            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                                fileStream.Write(buffer, 0, bytesRead);
                        }

                        // MD5 校验
                        if (!string.IsNullOrEmpty(_md5))
                        {
                            using (var md5 = System.Security.Cryptography.MD5.Create())
                            using (var fs = new System.IO.FileStream(tempFile, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                            {
                                var hash = md5.ComputeHash(fs);
                                // Hash bytes become lowercase hex without dashes, and both sides
                                // are lowercased, so the comparison ignores case.
                                string fileMd5 = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                                if (fileMd5 != _md5.ToLowerInvariant())
                                {
                                    // On a mismatch the buttons are re-enabled and the handler
                                    // returns before any script is written.
                                    System.IO.File.Delete(tempFile);
                                    _lblStatus.Text = "校验失败！文件可能被篡改，请重试或联系管理员";
                                    _lblStatus.ForeColor = System.Drawing.Color.Red;
                                    _btnUpdate.Enabled = true;
                                    _btnLater.Enabled = true;
                                    return;
                                }
                            }
                        }

                        // AutoCAD 运行时锁定 DLL，由批处理等待其退出后再替换
                        string bundleDir = System.IO.Path.Combine(
                            System.IO.Path.Combine(
                                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                                "Autodesk", "ApplicationPlugins"), "TORLERO.bundle");
                        // Target path is
                        // %AppData%\Autodesk\ApplicationPlugins\TORLERO.bundle\TORLERO.dll.
                        string targetDll = System.IO.Path.Combine(bundleDir, "TORLERO.dll");
                        string batFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "LX_update.bat");
                        string logFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "LX_update.log");
                        var bat = new System.Text.StringBuilder();
                        bat.AppendLine("@echo off");
                        bat.AppendLine("echo %date% %time% TORLERO auto-update started > \"" + logFile + "\"");
                        // Polls every 2 seconds while tasklist still lists acad.exe; `find` sets
                        // `ERRORLEVEL` 0 when the name appears.
                        bat.AppendLine(":wait");
                        bat.AppendLine("tasklist /FI \"IMAGENAME eq acad.exe\" 2>NUL | find /I \"acad.exe\" >NUL");
                        bat.AppendLine("if %ERRORLEVEL%==0 (");
                        bat.AppendLine("  timeout /t 2 /nobreak >NUL");
                        bat.AppendLine("  goto wait");
                        bat.AppendLine(")");
                        bat.AppendLine("copy /Y \"" + tempFile + "\" \"" + targetDll + "\" >> \"" + logFile + "\" 2>&1");
                        bat.AppendLine("if %ERRORLEVEL%==0 (");
                        bat.AppendLine("  echo [OK] TORLERO.dll updated successfully >> \"" + logFile + "\"");
                        bat.AppendLine(") else (");
                        // If overwriting fails, the download is copied next to the target as
                        // TORLERO.dll.new instead.
                        bat.AppendLine("  echo [FAIL] Copy failed, trying backup method >> \"" + logFile + "\"");
                        bat.AppendLine("  copy /Y \"" + tempFile + "\" \"" + targetDll + ".new\" >> \"" + logFile + "\" 2>&1");
                        bat.AppendLine("  if exist \"" + targetDll + ".new\" echo [OK] Backup written to TORLERO.dll.new >> \"" + logFile + "\"");
                        bat.AppendLine(")");
                        bat.AppendLine("del \"" + tempFile + "\" 2>NUL");
                        // `%~f0` is the script's own full path, so the script deletes itself after
                        // removing the temp file.
                        bat.AppendLine("del \"%~f0\" 2>NUL");
                        // Written in the system's default ANSI encoding.
                        System.IO.File.WriteAllText(batFile, bat.ToString(), System.Text.Encoding.Default);

                        var psi = new System.Diagnostics.ProcessStartInfo {
                            FileName = "cmd.exe",
                            Arguments = "/c \"" + batFile + "\"",
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                        };
                        // Does not wait for the script, which keeps polling after this form and
                        // AutoCAD close.
                        System.Diagnostics.Process.Start(psi);
                        _lblStatus.Text = "下载完成！关闭CAD后自动替换DLL，重新打开即可";
                        _lblStatus.ForeColor = System.Drawing.Color.Green;
                        _btnUpdate.Text = "已下载";
                        _btnLater.Text = "关闭";
                        _btnLater.Enabled = true;
                    } catch (Exception ex) {
                        _lblStatus.Text = "下载失败: " + ex.Message;
                        _lblStatus.ForeColor = System.Drawing.Color.Red;
                        _btnUpdate.Enabled = true;
                        _btnLater.Enabled = true;
                    }
                };

                this.Controls.Add(lblTitle);
                this.Controls.Add(lblVer);
                if (fileSize > 0) this.Controls.Add(lblSize);
                this.Controls.Add(_btnUpdate);
                this.Controls.Add(_btnLater);
                this.Controls.Add(_lblStatus);
                Win32.EnableAutoScroll(this);
                Win32.ClampFormToCadWindow(this);
            }
        }

        // ==================== 登录/注册弹窗 ====================
        class AuthLoginForm : Form {
            TextBox _txtUser;
            TextBox _txtPass;
            CheckBox _chkRememberPwd;
            CheckBox _chkAutoLogin;

            /// <summary>
            /// Both files live under %AppData%\TORLERO: auth.json holds the token data,
            /// credentials.json the username and password.
            /// </summary>
            static string AuthDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TORLERO"); } }
            static string AuthFile { get { return Path.Combine(AuthDir, "auth.json"); } }
            static string CredFile { get { return Path.Combine(AuthDir, "credentials.json"); } }

            public AuthLoginForm() {
                this.Text = "TORLERO 授权登录";
                this.AutoScaleMode = AutoScaleMode.None;
                this.Size = new System.Drawing.Size(340, 275);
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.StartPosition = FormStartPosition.CenterScreen;
                this.MaximizeBox = false;
                this.MinimizeBox = false;

                var lblUser = new Label { Text = "账号:", Left = 20, Top = 25, Width = 60 };
                _txtUser = new TextBox { Left = 85, Top = 22, Width = 210 };
                var lblPass = new Label { Text = "密码:", Left = 20, Top = 60, Width = 60 };
                _txtPass = new TextBox { Left = 85, Top = 57, Width = 210, PasswordChar = '*' };
                // A button's `DialogResult` is applied before its `Click` handlers run, so the
                // handler sets it back to `None` to keep the form open on failure.
                var btnLogin = new Button { Text = "登录", Left = 85, Top = 95, Width = 90, Height = 32, DialogResult = DialogResult.OK };
                var btnCancel = new Button { Text = "取消", Left = 190, Top = 95, Width = 90, Height = 32, DialogResult = DialogResult.Cancel };
                _chkRememberPwd = new CheckBox { Text = "记住账号密码", Left = 85, Top = 138, Width = 130 };
                // Auto-login can only be chosen while "remember" is checked.
                _chkAutoLogin = new CheckBox { Text = "自动登录", Left = 85, Top = 163, Width = 100, Enabled = false };
                _chkRememberPwd.CheckedChanged += (a, b) => {
                    _chkAutoLogin.Enabled = _chkRememberPwd.Checked;
                    // Unchecking "remember" also clears auto-login, so the dependent option is
                    // never left checked on its own.
                    if (!_chkRememberPwd.Checked) _chkAutoLogin.Checked = false;
                };
                var lblReg = new LinkLabel { Text = "没有账号？注册", Left = 85, Top = 190, Width = 120 };
                // Named "lblErr"; the login handler writes validation and server messages here.
                var lblErr = new Label { Name = "lblErr", Text = "", Left = 85, Top = 215, Width = 210, ForeColor = System.Drawing.Color.Red, Font = new System.Drawing.Font("宋体", 9) };

                lblReg.LinkClicked += (a, b) => {
                    using (var regForm = new AuthRegisterForm())
                        Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(regForm);
                };
                btnLogin.Click += (a, b) => {
                    if (string.IsNullOrWhiteSpace(_txtUser.Text) || string.IsNullOrWhiteSpace(_txtPass.Text)) {
                        lblErr.Text = "请输入账号和密码";
                        DialogResult = DialogResult.None;
                        return;
                    }
                    string token;
                    // The username is trimmed but the password is sent exactly as typed.
                    string err = DoLogin(_txtUser.Text.Trim(), _txtPass.Text, out token);
                    if (err != null) {
                        lblErr.Text = err;
                        DialogResult = DialogResult.None;
                        return;
                    }
                    Token = token;
                    Username = _txtUser.Text.Trim();
                    // Unchecking "remember" deletes any saved credentials file on the next
                    // successful login.
                    if (_chkRememberPwd.Checked)
                        SaveCredentials(Username, _txtPass.Text);
                    else
                        ClearCredentials();
                    if (_chkAutoLogin.Checked)
                        SaveAuthData(token, Username, ExpireAt);
                };
                this.Load += (a, b) => {
                    string u, p;
                    if (TryLoadCredentials(out u, out p)) {
                        _txtUser.Text = u;
                        _txtPass.Text = p;
                        // Checking "remember" here fires `CheckedChanged`, which enables the
                        // auto-login box before it is set below.
                        _chkRememberPwd.Checked = true;
                        if (!string.IsNullOrEmpty(p))
                            _chkAutoLogin.Checked = File.Exists(AuthFile);
                    }
                };

                this.Controls.Add(lblUser);
                this.Controls.Add(_txtUser);
                this.Controls.Add(lblPass);
                this.Controls.Add(_txtPass);
                this.Controls.Add(btnLogin);
                this.Controls.Add(btnCancel);
                this.Controls.Add(_chkRememberPwd);
                this.Controls.Add(_chkAutoLogin);
                this.Controls.Add(lblReg);
                this.Controls.Add(lblErr);
                Win32.EnableAutoScroll(this);
                Win32.ClampFormToCadWindow(this);
            }

            /// <summary>
            /// `Token`, `Username` and `ExpireAt` are set only after a successful login and stay
            /// null otherwise.
            /// </summary>
            public string Token { get; private set; }
            public string Username { get; private set; }
            public string ExpireAt { get; private set; }

            // ==================== 凭证保存（账号密码）====================

            public static void SaveCredentials(string username, string password) {
                try {
                    Directory.CreateDirectory(AuthDir);
                    // The JSON is built by hand, escaping only backslashes and quotes; any I/O
                    // error is swallowed, so saving can fail silently.
                    File.WriteAllText(CredFile,
                        "{\"u\":\"" + EscapeJsonStr(username) + "\",\"p\":\"" + EscapeJsonStr(password) + "\"}");
                } catch { }
            }

            public static bool TryLoadCredentials(out string username, out string password) {
                username = ""; password = "";
                try {
                    if (!File.Exists(CredFile)) return false;
                    string json = File.ReadAllText(CredFile);
                    username = ExtractJsonStr(json, "u") ?? "";
                    password = ExtractJsonStr(json, "p") ?? "";
                    // Succeeds only with a non-empty username; the password may still be empty,
                    // which `TryAutoLogin` checks separately.
                    return !string.IsNullOrEmpty(username);
                } catch { return false; }
            }

            public static void ClearCredentials() {
                try { if (File.Exists(CredFile)) File.Delete(CredFile); } catch { }
            }

            // ==================== 授权 Token 保存（仅自动登录时）====================

            public static void SaveAuthData(string token, string username, string expireAt) {
                try {
                    Directory.CreateDirectory(AuthDir);
                    // saved_at uses the sortable "s" format of local time, without an offset.
                    string json = "{\"token\":\"" + EscapeJsonStr(token) + "\"," +
                                  "\"username\":\"" + EscapeJsonStr(username) + "\"," +
                                  "\"expire_at\":\"" + EscapeJsonStr(expireAt ?? "") + "\"," +
                                  "\"saved_at\":\"" + DateTime.Now.ToString("s") + "\"}";
                    File.WriteAllText(AuthFile, json);
                } catch { }
            }

            public static bool LoadAuthData(out string token, out string username, out string expireAt) {
                token = "";
                username = "";
                expireAt = "";
                try {
                    if (!File.Exists(AuthFile)) return false;
                    string json = File.ReadAllText(AuthFile);
                    token = ExtractJsonStr(json, "token") ?? "";
                    username = ExtractJsonStr(json, "username") ?? "";
                    expireAt = ExtractJsonStr(json, "expire_at") ?? "";
                    // A file without a non-empty token counts as no saved login.
                    return !string.IsNullOrEmpty(token);
                } catch { return false; }
            }

            public static void ClearAuthData() {
                try {
                    if (File.Exists(AuthFile)) File.Delete(AuthFile);
                } catch { }
            }

            // ==================== 自动登录 ====================

            public static bool TryAutoLogin(Editor ed) {
                // Logs in again with the stored username and password rather than reusing a saved
                // token; without stored credentials or with an empty password it returns false
                // before any request is made.
                string username, password;
                if (!TryLoadCredentials(out username, out password)) return false;
                if (string.IsNullOrEmpty(password)) return false;
                try {
                    var req = (HttpWebRequest)WebRequest.Create((_authServerUrl ?? "").TrimEnd('/') + "/api/login");
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    req.Timeout = 5000;
                    string body = "{\"username\":\"" + EscapeJsonStr(username) + "\",\"password\":\"" + EscapeJsonStr(password) + "\"}";
                    using (var sw = new StreamWriter(req.GetRequestStream()))
                        sw.Write(body);

                    using (var resp = req.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream())) {
                        string result = sr.ReadToEnd();
                        // Success is detected by the literal text `"code":0` with no space after
                        // the colon.
                        if (result.Contains("\"code\":0")) {
                            string token = ExtractJsonString(result, "token");
                            string expireAt = ExtractJsonString(result, "expire_at") ?? "";
                            if (!string.IsNullOrEmpty(token)) {
                                _authToken = token;
                                _authUsername = username;
                                // The in-memory expiry is set to 72 hours from now, while the
                                // server's expire_at text is stored separately.
                                _authTokenExpire = DateTime.Now.AddHours(72);
                                _authExpireAt = expireAt;
                                // Refreshes auth.json with the new token on every successful
                                // auto-login.
                                SaveAuthData(token, username, expireAt);
                                ed.WriteMessage("\n自动登录成功: " + username);
                                return true;
                            }
                        }
                        ed.WriteMessage("\n自动登录失败，请手动登录");
                    }
                } catch (WebException) {
                    ed.WriteMessage("\n自动登录失败，请手动登录");
                } catch { }
                return false;
            }

            static string EscapeJsonStr(string s) {
                // Null becomes an empty string; only backslashes and double quotes are escaped.
                if (s == null) return "";
                return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
            }

            /// <summary>
            /// Finds the first occurrence of the quoted key anywhere in the text, then the first
            /// colon after it. A quote found 1 to 4 characters past the colon marks a string value,
            /// returned as written up to the next quote. Otherwise the raw token after the colon is
            /// returned, trimmed and ending at a comma, '}' or ']'; e.g. {"n":123456} has no later
            /// quote and yields "123456". Returns null when the key or colon is missing.
            /// </summary>
            static string ExtractJsonStr(string json, string key) {
                string target = "\"" + key + "\"";
                int idx = json.IndexOf(target);
                if (idx < 0) return null;
                idx = json.IndexOf(':', idx + target.Length);
                if (idx < 0) return null;
                int start = json.IndexOf('"', idx);
                // 后面几个字符内有引号说明是字符串值；没找到或太远则为数字/布尔/null
                if (start > idx && start - idx < 5) {
                    int end = json.IndexOf('"', start + 1);
                    if (end < 0) return null;
                    return json.Substring(start + 1, end - start - 1);
                } else {
                    int s2 = idx + 1;
                    while (s2 < json.Length && (json[s2] == ' ' || json[s2] == '\t')) s2++;
                    if (s2 >= json.Length) return null;
                    int e2 = s2;
                    while (e2 < json.Length && json[e2] != ',' && json[e2] != '}' && json[e2] != ']') e2++;
                    return json.Substring(s2, e2 - s2).Trim();
                }
            }

            /// <summary>
            /// Returns null on success with `token` and `ExpireAt` filled, otherwise an error text
            /// for the form to show.
            /// </summary>
            private string DoLogin(string username, string password, out string token) {
                token = "";
                string expireAt = "";
                try {
                    var req = (HttpWebRequest)WebRequest.Create((_authServerUrl ?? "").TrimEnd('/') + "/api/login");
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    req.Timeout = 5000;
                    // Sends the same JSON body shape as `TryAutoLogin`, using the instance escape
                    // helper.
                    string body = "{\"username\":\"" + EscapeJson(username) + "\",\"password\":\"" + EscapeJson(password) + "\"}";
                    using (var sw = new StreamWriter(req.GetRequestStream()))
                        sw.Write(body);

                    // `GetResponse` throws `WebException` for error status codes, so such replies
                    // reach the catch at the end rather than the detail/msg branch.
                    using (var resp = req.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream())) {
                        string result = sr.ReadToEnd();
                        if (result.Contains("\"code\":0")) {
                            int idx = result.IndexOf("\"token\"");
                            if (idx < 0) return "服务器返回格式错误";
                            idx = result.IndexOf(':', idx);
                            idx = result.IndexOf('"', idx);
                            int start = idx + 1;
                            int end = result.IndexOf('"', start);
                            // The token is the text between the first pair of quotes after the
                            // colon following "token".
                            token = result.Substring(start, end - start);
                            // expire_at
                            int eIdx = result.IndexOf("\"expire_at\"");
                            // When expire_at is absent, `ExpireAt` is set to an empty string.
                            if (eIdx > 0) {
                                eIdx = result.IndexOf(':', eIdx);
                                eIdx = result.IndexOf('"', eIdx);
                                int estart = eIdx + 1;
                                int eend = result.IndexOf('"', estart);
                                expireAt = result.Substring(estart, eend - estart);
                            }
                            ExpireAt = expireAt;
                            return null; // success
                        } else {
                            // A server message is taken from "detail" first and falls back to
                            // "msg"; if neither is present a generic failure text is returned.
                            int msgIdx = result.IndexOf("\"detail\"");
                            if (msgIdx < 0) msgIdx = result.IndexOf("\"msg\"");
                            if (msgIdx >= 0) {
                                msgIdx = result.IndexOf(':', msgIdx);
                                msgIdx = result.IndexOf('"', msgIdx);
                                int start = msgIdx + 1;
                                int end = result.IndexOf('"', start);
                                return result.Substring(start, end - start);
                            }
                            return "登录失败";
                        }
                    }
                } catch (WebException ex) {
                    return "无法连接服务器: " + ex.Message;
                } catch (System.Exception ex) {
                    return "错误: " + ex.Message;
                }
            }

            /// <summary>
            /// Same replacements as `EscapeJsonStr`, as an instance method.
            /// </summary>
            private string EscapeJson(string s) {
                if (s == null) return "";
                return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
            }
        }

        // 注册窗口
        partial class AuthRegisterForm : Form {
            public AuthRegisterForm() {
                this.AutoScaleMode = AutoScaleMode.None;
                this.Text = "TORLERO 注册";
                this.Size = new System.Drawing.Size(340, 240);
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.StartPosition = FormStartPosition.CenterScreen;
                this.MaximizeBox = false;
                this.MinimizeBox = false;

                var lblUser = new Label { Text = "账号:", Left = 20, Top = 25, Width = 60 };
                var txtUser = new TextBox { Left = 85, Top = 22, Width = 210 };
                var lblPass = new Label { Text = "密码:", Left = 20, Top = 60, Width = 60 };
                var txtPass = new TextBox { Left = 85, Top = 57, Width = 210, PasswordChar = '*' };
                var lblPass2 = new Label { Text = "确认:", Left = 20, Top = 95, Width = 60 };
                var txtPass2 = new TextBox { Left = 85, Top = 92, Width = 210, PasswordChar = '*' };
                var lblName = new Label { Text = "姓名:", Left = 20, Top = 130, Width = 60 };
                var txtName = new TextBox { Left = 85, Top = 127, Width = 210 };
                // The register button has no `DialogResult`, so failed checks simply return and
                // leave the form open.
                var btnReg = new Button { Text = "注册", Left = 85, Top = 162, Width = 100, Height = 32 };
                var btnCancel = new Button { Text = "取消", Left = 195, Top = 162, Width = 100, Height = 32, DialogResult = DialogResult.Cancel };
                var lblErr = new Label { Text = "", Left = 85, Top = 200, Width = 210, ForeColor = System.Drawing.Color.Red, Font = new System.Drawing.Font("宋体", 9) };

                btnReg.Click += (a, b) => {
                    // Checks run in order: blank fields, mismatched confirmation, then length, so
                    // "abc" typed twice fails only the four-character minimum.
                    if (string.IsNullOrWhiteSpace(txtUser.Text) || string.IsNullOrWhiteSpace(txtPass.Text)) {
                        lblErr.Text = "请输入账号和密码";
                        return;
                    }
                    if (txtPass.Text != txtPass2.Text) {
                        lblErr.Text = "两次密码不一致";
                        return;
                    }
                    if (txtPass.Text.Length < 4) {
                        lblErr.Text = "密码至少4个字符";
                        return;
                    }
                    // `DoRegister` returns null on success, otherwise an error text; the name is
                    // optional and trimmed.
                    string err = DoRegister(txtUser.Text.Trim(), txtPass.Text, txtName.Text.Trim());
                    if (err != null) {
                        lblErr.Text = err;
                        return;
                    }
                    MessageBox.Show("注册成功！请等待管理员启用账号后登录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Setting `DialogResult` on a modal form closes it; `Cancel` is used after a
                    // successful registration.
                    DialogResult = DialogResult.Cancel;
                };
                this.Controls.Add(lblUser);
                this.Controls.Add(txtUser);
                this.Controls.Add(lblPass);
                this.Controls.Add(txtPass);
                this.Controls.Add(lblPass2);
                this.Controls.Add(txtPass2);
                this.Controls.Add(lblName);
                this.Controls.Add(txtName);
                this.Controls.Add(btnReg);
                this.Controls.Add(btnCancel);
                this.Controls.Add(lblErr);
                Win32.EnableAutoScroll(this);
                Win32.ClampFormToCadWindow(this);
            }
        }

    }

    // ==================== 窗体通用处理 ====================
    internal static class Win32 {
        // 内容超出窗体时出现滚动条
        public static void EnableAutoScroll(Form f) {
            f.AutoScroll = true;
        }

        // 显示前把窗体大小和位置限制在 CAD 主窗口内，取不到主窗口时限制在屏幕工作区内
        public static void ClampFormToCadWindow(Form f) {
            // Deferred to `Load` so the size and `StartPosition` set in the constructor are final
            // when clamping runs.
            f.Load += (a, b) => {
                IWin32Window main = Autodesk.AutoCAD.ApplicationServices.Application.MainWindow;
                // `Control.FromHandle` gives null when the main window handle has no managed
                // control, and the work area of the screen under the cursor is used instead.
                Control cad = main == null ? null : Control.FromHandle(main.Handle);
                System.Drawing.Rectangle area = cad != null ? cad.RectangleToScreen(cad.ClientRectangle) : Screen.FromPoint(Cursor.Position).WorkingArea;
                f.Size = new System.Drawing.Size(Math.Min(f.Width, area.Width), Math.Min(f.Height, area.Height));
                // Forms not already set to Manual are centered in the area: with a 1000x700 area
                // at (0,0), a 640x540 form lands at (180,80).
                int x = f.StartPosition == FormStartPosition.Manual ? f.Left : area.Left + (area.Width - f.Width) / 2;
                int y = f.StartPosition == FormStartPosition.Manual ? f.Top : area.Top + (area.Height - f.Height) / 2;
                // Switching to Manual keeps WinForms from repositioning the form over the computed
                // location.
                f.StartPosition = FormStartPosition.Manual;
                // Keeps the right and bottom edges inside the area, and the left/top limit wins if
                // the two conflict; a 1200x800 form in that area becomes 1000x700 at (0,0).
                f.Location = new System.Drawing.Point(Math.Max(area.Left, Math.Min(x, area.Right - f.Width)), Math.Max(area.Top, Math.Min(y, area.Bottom - f.Height)));
            };
        }
    }
}
