/*
 * Adds a command that toggles the shared KjkbPanel instance.
 */
using Autodesk.AutoCAD.Runtime;

namespace TORLERO
{
    public class KjkbCommands
    {
        [CommandMethod("LX_KJMB")]
        public void TogglePanel()
        {
            KjkbPanel.Instance.Toggle();
        }
    }
}
