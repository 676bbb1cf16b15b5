// Stand-in for the CAD host's .NET API (Autodesk.AutoCAD.Runtime): command registration, the add-in
// entry interface, the host's exception and class descriptors. Not the host: only what TORLERO calls.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public string GlobalName { get; }
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
    }

    public enum ErrorStatus { OK = 0, NotApplicable = 3, InvalidInput = 5, KeyNotFound = 6, WasErased = 87, NotOpenForWrite = 91, FileNotFound = 111, DuplicateRecordName = 13, NullObjectId = 2 }

    public class Exception : System.Exception
    {
        public ErrorStatus ErrorStatus { get; }
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
    }

    /// <summary>Describes an object's class; DxfName is what the drawing file calls it.</summary>
    public class RXClass
    {
        public string Name { get; }
        public string DxfName { get; }
        RXClass(Type t, string dxf) { Name = "AcDb" + t.Name; DxfName = dxf; }
        static readonly System.Collections.Generic.Dictionary<Type, RXClass> _cache = new System.Collections.Generic.Dictionary<Type, RXClass>();
        internal static Func<Type, string> DxfNameOf = t => t.Name.ToUpperInvariant();
        public static RXClass GetClass(Type t)
        {
            lock (_cache)
            {
                if (!_cache.TryGetValue(t, out var c)) _cache[t] = c = new RXClass(t, DxfNameOf(t));
                return c;
            }
        }
        public override string ToString() => Name;
    }
}
