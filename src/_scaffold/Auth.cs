// TEMPORARY placeholders (issue 5). Delete each as the real member is written; delete this file when empty.
using System; using System.Windows.Forms;
namespace TORLERO
{
    internal class TokenRefreshWorker { public string tokenCopy; public string urlCopy; public void Run(object state) => throw new NotImplementedException(); }
    internal static class Win32 { public static void EnableAutoScroll(Form f) { } public static void ClampFormToCadWindow(Form f) { } }
}
