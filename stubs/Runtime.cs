// Stand-in for the host CAD program's runtime namespace: exceptions, error codes, the
// plug-in entry interface and runtime class information. Only what the plug-in calls.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    public enum ErrorStatus
    {
        OK = 0,
        NotApplicable,
        InvalidInput,
        InvalidIndex,
        KeyNotFound,
        WasErased,
        UnknownHandle,
        NullObjectPointer,
        NotOpenForWrite,
        NoDatabase,
        InvalidDatabase,
        FileNotFound,
        FileAccessErr,
        FileInternalErr,
        FileLockViolation,
        FileSharingViolation,
        IncompatibleFormat,
        CannotBeErasedByCaller,
        DataLinkNotFound,
        DataLinkOtherError,
        DataLinkSourceNotFound,
        DataLinkFileNotFoundInDescriptor,
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    /// <summary>The plug-in entry point that the host finds by reflection and calls.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>Marked serializable for the databases' sake (see Database).</summary>
    [Serializable]
    public abstract class DisposableWrapper : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Dispose does nothing here, whereas the host's wrappers release the native object they
        /// wrap.
        /// </summary>
        public virtual void Dispose() { }
    }

    /// <summary>Runtime class information: one per managed type.</summary>
    public class RXClass
    {
        static readonly Dictionary<Type, RXClass> s_classes = new Dictionary<Type, RXClass>();
        RXClass(Type type) { Type = type; }
        public Type Type { get; }
        public bool IsDerivedFrom(RXClass other) => other != null && (Type == other.Type || Type.IsSubclassOf(other.Type));
        internal static RXClass Get(Type type)
        {
            lock (s_classes)
            {
                if (!s_classes.TryGetValue(type, out var c))
                    s_classes[type] = c = new RXClass(type);
                return c;
            }
        }
        internal static int Count { get { lock (s_classes) return s_classes.Count; } }
    }

    public abstract class RXObject : DisposableWrapper
    {
        public static RXClass GetClass(Type type) => RXClass.Get(type);
    }

    public static class SystemObjects
    {
        /// <summary>
        /// Every entry of this collection is null and only its count follows the classes obtained
        /// so far, unlike the host, whose class dictionary holds the runtime classes themselves.
        /// </summary>
        public static ICollection<RXClass> ClassDictionary => new RXClass[RXClass.Count];
    }

    public enum DistanceUnitFormat
    {
        Current = 0,
        Scientific = 1,
        Decimal = 2,
        Engineering = 3,
        Architectural = 4,
        Fractional = 5,
    }

    public enum AngularUnitFormat
    {
        Current = -1,
        Degrees = 0,
        DegreesMinutesSeconds = 1,
        Gradians = 2,
        Radians = 3,
        Surveyor = 4,
    }
}
