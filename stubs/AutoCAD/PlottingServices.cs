// Stand-in for the CAD host's plotting API (Autodesk.AutoCAD.PlottingServices).
namespace Autodesk.AutoCAD.PlottingServices
{
    public enum PlotMessageIndex { }
}
