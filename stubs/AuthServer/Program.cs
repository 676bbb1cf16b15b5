// Stand-in for the account/update server that the add-in's auth_server setting names (the real
// one is not available). Licence endpoints always refuse; update endpoints serve a releases folder.
// JSON is written by hand, compactly (no spaces after colons), because the add-in's client finds
// fields by plain text search, e.g. "need_update":true and "code":0 are matched literally.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

static class AuthServer
{
    static string _releases;

    static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: AuthServer.exe <port> [releasesFolder]");
            return 2;
        }
        _releases = Path.GetFullPath(args.Length > 1 ? args[1] : "releases");
        var listener = new HttpListener();
        string prefix = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine("listening on " + prefix);
        Console.Out.Flush();
        while (true)
        {
            var ctx = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
        }
    }

    static void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string path = req.Url.AbsolutePath, method = req.HttpMethod;
        try
        {
            using (var sr = new StreamReader(req.InputStream)) sr.ReadToEnd(); // request body is not used
            if (method == "POST" && path == "/api/login")
                // 200 with a non-zero code: the client shows "detail" only on a 200 reply
                // (a 4xx makes it print "无法连接服务器"), and "code":0 alone means success.
                Json(ctx, 200, "{\"code\":1,\"detail\":\"账号或密码错误\"}");
            else if (method == "POST" && path == "/api/register")
                Json(ctx, 200, "{\"code\":1,\"detail\":\"注册已关闭\"}");
            else if (method == "POST" && path == "/api/check")
                // 401 makes the client drop its token and ask for a new login.
                Json(ctx, 401, "{\"code\":401,\"detail\":\"登录已失效，请重新登录\"}");
            else if (method == "GET" && path == "/api/update/check")
                Json(ctx, 200, UpdateCheck(req.QueryString["client_md5"] ?? ""));
            else if (method == "GET" && path.StartsWith("/api/update/download/"))
                Download(ctx, Uri.UnescapeDataString(path.Substring("/api/update/download/".Length)));
            else
                Json(ctx, 404, "{\"detail\":\"Not Found\"}");
        }
        catch (Exception ex)
        {
            try { Json(ctx, 500, "{\"detail\":\"" + Js(ex.Message) + "\"}"); } catch { }
        }
        Console.WriteLine(method + " " + req.Url.PathAndQuery + " -> " + ctx.Response.StatusCode);
    }

    // Release files: everything in the folder except the .txt side files, newest first.
    static FileInfo[] Releases() =>
        !Directory.Exists(_releases) ? new FileInfo[0] :
        new DirectoryInfo(_releases).GetFiles()
            .Where(f => !f.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(f => f.LastWriteTimeUtc).ToArray();

    static string UpdateCheck(string clientMd5)
    {
        var files = Releases();
        if (files.Length == 0)
            return "{\"need_update\":false,\"current_version\":\"0\",\"latest_version\":\"0\",\"changelog\":\"\",\"download_url\":\"\",\"file_size\":0,\"md5\":\"\"}";
        var latest = files[0];
        string md5 = Md5(latest.FullName);
        bool need = !string.Equals(md5, clientMd5.Trim(), StringComparison.OrdinalIgnoreCase);
        // current_version is the version of the release whose hash equals the client's DLL; the
        // client adopts it as its own version, and keeps its local one when it is "0".
        var mine = files.FirstOrDefault(f => string.Equals(Md5(f.FullName), clientMd5.Trim(), StringComparison.OrdinalIgnoreCase));
        string changelog = ReadSide("changelog.txt");
        return "{\"need_update\":" + (need ? "true" : "false")
            + ",\"current_version\":\"" + Js(mine == null ? "0" : Version(mine, mine == latest)) + "\""
            + ",\"latest_version\":\"" + Js(Version(latest, true)) + "\""
            // The client reads up to the next quote without unescaping, so quotes become “”.
            + ",\"changelog\":\"" + Js(changelog.Replace("\"", "\u201d")) + "\""
            // Relative: the client prepends its own auth_server URL.
            + ",\"download_url\":\"/api/update/download/" + Uri.EscapeDataString(latest.Name) + "\""
            + ",\"file_size\":" + latest.Length
            + ",\"md5\":\"" + md5 + "\"}";
    }

    static void Download(HttpListenerContext ctx, string name)
    {
        var file = Releases().FirstOrDefault(f => f.Name == name); // only names listed in the folder
        if (file == null) { Json(ctx, 404, "{\"detail\":\"文件不存在\"}"); return; }
        var r = ctx.Response;
        r.StatusCode = 200;
        r.ContentType = "application/octet-stream";
        r.ContentLength64 = file.Length;
        using (var fs = file.OpenRead()) fs.CopyTo(r.OutputStream);
        r.OutputStream.Close();
    }

    // Version from the file name (TORLERO_1.2.3.dll -> 1.2.3), else version.txt (which describes
    // the newest file only), else "0".
    static string Version(FileInfo f, bool isLatest)
    {
        var m = Regex.Match(Path.GetFileNameWithoutExtension(f.Name), @"\d+(\.\d+)+");
        if (m.Success) return m.Value;
        string v = isLatest ? ReadSide("version.txt") : "";
        return v.Length > 0 ? v : "0";
    }

    static string ReadSide(string name)
    {
        string p = Path.Combine(_releases, name);
        return File.Exists(p) ? File.ReadAllText(p, Encoding.UTF8).Trim() : "";
    }

    static string Md5(string path)
    {
        using (var md5 = MD5.Create())
        using (var fs = File.OpenRead(path))
            return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }

    static string Js(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"")
        .Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");

    static void Json(HttpListenerContext ctx, int status, string body)
    {
        var r = ctx.Response;
        byte[] bytes = new UTF8Encoding(false).GetBytes(body);
        r.StatusCode = status;
        r.ContentType = "application/json; charset=utf-8";
        r.ContentLength64 = bytes.Length;
        r.OutputStream.Write(bytes, 0, bytes.Length);
        r.OutputStream.Close();
    }
}
