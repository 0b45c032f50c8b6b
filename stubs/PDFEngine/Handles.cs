// Stand-in for the PDF engine's .NET API (ValdeVo.PDFEngine), an outside product that no
// registry serves: the handle classes that the program hands to the engine, and the
// thread-safe table that the stand-in keeps its strings and results in.
using System.Collections.Generic;

namespace ValdeVo.PDFEngine
{
    public class TVersion
    {
        public uint pdfEngineVersion;
        public uint apiVersion;
        public uint buildNumber;
        public bool x64;
        public bool threadSafe;
    }

    public class TSizeType
    {
        public uint size;
    }

    /// <summary>A new TStringID is invalid until the engine stores a string under it.</summary>
    public class TStringID
    {
        internal uint id;
    }

    public class TResultID
    {
        internal uint id;
    }

    public class THitID
    {
        internal uint id;
    }

    public class TDynParamID
    {
        internal DynParam param;
    }

    internal sealed class DynParam
    {
        internal string name;
        internal string value;
    }

    /// <summary>Items under ids that start at 1, so the id 0 of a new handle is never valid.</summary>
    internal sealed class HandleTable<T>
    {
        private readonly Dictionary<uint, T> items = new Dictionary<uint, T>();
        private uint lastId;

        internal uint Add(T item)
        {
            lock (items)
            {
                items.Add(++lastId, item);
                return lastId;
            }
        }

        internal bool TryGet(uint id, out T item)
        {
            lock (items)
                return items.TryGetValue(id, out item);
        }

        internal bool Remove(uint id, out T item)
        {
            lock (items)
                return items.Remove(id, out item);
        }
    }
}
