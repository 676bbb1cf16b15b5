/*
 * Loads the plugin's settings when AutoCAD loads it, asks the auth server whether this build needs
 * an update, and may overwrite the stored version number from the reply. If the reply asks for an
 * update and its md5 differs from this DLL's, the reply and server address are kept in static
 * fields, and a one-shot Idle handler shows the update prompt later. A second one-shot Idle
 * handler then sends the LX_INIT command to the active document. Exceptions from the check are
 * swallowed, so loading still goes on to the init step.
 */
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TORLERO
{
    // 自定义按钮类，记录命令名和分类
    internal class CmdButton : Button
    {
        public string Command;
        public string Category;
    }
    public class LXPlugin : IExtensionApplication
    {
        /// <summary>
        /// Keeps OnIdleInit from sending LX_INIT more than once, even if Idle fires again before
        /// the handler is unsubscribed.
        /// </summary>
        static bool _initDone = false;
        internal static bool _pluginInited = false;
        /// <summary>
        /// Holds the raw update-check reply between Initialize and OnIdleCheckUpdate; null means no
        /// prompt is pending.
        /// </summary>
        static string _pendingJson;
        static string _pendingAuthUrl;

        public void Initialize()
        {
            // 前置检查同步完成
            try
            {
                // Config and params must load first, because the server address and the DLL hash
                // are read from LXSettings right after.
                LXSettings.LoadConfig();
                LXSettings.LoadParams();
                string url = LXSettings.AuthServerUrl;
                // With no server address the update check is skipped; LX_INIT is still queued below.
                if (string.IsNullOrWhiteSpace(url)) throw new InvalidOperationException("auth_server");
                string clientMd5 = LXSettings.GetCurrentDllMd5();
                // Trailing slashes are trimmed from the address so the path has no double slash;
                // client_md5 lets the server compare builds, and the target is fixed to net8.
                var req = System.Net.WebRequest.CreateHttp(url.TrimEnd('/') + "/api/update/check?client_md5=" + clientMd5 + "&target=net8");
                req.Method = "GET";
                // After 5000 ms a slow server throws into the empty catch, and only the init step
                // runs.
                req.Timeout = 5000;
                using (var resp = req.GetResponse())
                using (var sr = new System.IO.StreamReader(resp.GetResponseStream()))
                {
                    var resultJson = sr.ReadToEnd();
                    // The reply is searched as text, not parsed: find the key, then the next
                    // colon, then the text between the next two quote marks. For
                    // "current_version":"2.1" this yields 2.1, which replaces LXVersion; an empty
                    // value or "0" leaves it unchanged.
                    int cvPos = resultJson.IndexOf("\"current_version\"");
                    if (cvPos > 0)
                    {
                        cvPos = resultJson.IndexOf(':', cvPos);
                        int cvStart = resultJson.IndexOf('"', cvPos);
                        if (cvStart > 0)
                        {
                            int cvEnd = resultJson.IndexOf('"', cvStart + 1);
                            if (cvEnd > cvStart)
                            {
                                string serverVer = resultJson.Substring(cvStart + 1, cvEnd - cvStart - 1);
                                if (!string.IsNullOrEmpty(serverVer) && serverVer != "0")
                                    LXSettings.LXVersion = serverVer;
                            }
                        }
                    }
                    // Only this exact text, with no space after the colon, counts as a request to
                    // update.
                    if (resultJson.Contains("\"need_update\":true"))
                    {
                        int md5Pos = resultJson.IndexOf("\"md5\"");
                        bool isCurrent = false;
                        // Even when an update is requested, a server md5 equal to the client's
                        // (case-insensitive) suppresses the prompt.
                        if (md5Pos > 0)
                        {
                            md5Pos = resultJson.IndexOf(':', md5Pos);
                            int md5Start = resultJson.IndexOf('"', md5Pos);
                            int md5ValueStart = md5Start + 1;
                            int md5End = resultJson.IndexOf('"', md5ValueStart);
                            if (md5End > md5ValueStart)
                            {
                                string serverMd5 = resultJson.Substring(md5ValueStart, md5End - md5ValueStart);
                                if (!string.IsNullOrEmpty(serverMd5) && string.Equals(serverMd5, clientMd5, StringComparison.OrdinalIgnoreCase))
                                    isCurrent = true;
                            }
                        }
                        if (!isCurrent)
                        {
                            _pendingJson = resultJson;
                            _pendingAuthUrl = url;
                            Application.Idle += OnIdleCheckUpdate;
                        }
                    }
                }
            }
            catch { }
            // Queued whatever the update check did, including when it threw.
            Application.Idle += OnIdleInit;
        }

        void OnIdleInit(object sender, EventArgs e)
        {
            if (_initDone) return;
            _initDone = true;
            Application.Idle -= OnIdleInit;
            try
            {
                var dm = Application.DocumentManager.MdiActiveDocument;
                // With no active document nothing is sent, and because _initDone is already set,
                // LX_INIT is not tried again.
                if (dm != null)
                    dm.SendStringToExecute("_.LX_INIT ", true, false, true);
            }
            catch { }
        }

        void OnIdleCheckUpdate(object sender, EventArgs e)
        {
            // Unsubscribed first, so the prompt is attempted only once even if it throws.
            Application.Idle -= OnIdleCheckUpdate;
            try
            {
                if (_pendingJson != null)
                    CabinetBuilder.ShowUpdatePromptFromLoad(_pendingJson, _pendingAuthUrl);
            }
            catch { }
            // The stored reply is cleared after the attempt, whether or not the prompt succeeded.
            _pendingJson = null;
        }

        public void Terminate()
        {
        }
    }

    /// <summary>
    /// 标记 C# 字段/属性对应配置文件中的保存格式和行为。
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    internal sealed class ConfigItemAttribute : System.Attribute
    {
        /// <summary>格式模板。</summary>
        public string Format;

        /// <summary>为 true 时字段为空则整对键值都省略。</summary>
        public bool SkipEmpty;

        /// <summary>double 类型值的最小合法值，默认无下限。</summary>
        public double Min = double.MinValue;

        /// <summary>double 类型值的最大合法值，默认无上限。</summary>
        public double Max = double.MaxValue;

        /// <summary>运行时配置项标记。</summary>
        public bool RunTime = false;

        /// <summary>不随配置加载的标记。</summary>
        public bool NoLoad = false;

        /// <summary>手动调节标记。</summary>
        public bool Manual = false;

        /// <summary>多个键用逗号分隔，如 <c>Join="BlockName,ItemName"</c>。</summary>
        public string Join = null;

    }
}
