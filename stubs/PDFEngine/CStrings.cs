// Stand-in for the PDF engine's .NET API (ValdeVo.PDFEngine), an outside product that no
// registry serves: the engine's strings, kept in a thread-safe table behind TStringID.
using System;
using System.Text;
using static ValdeVo.PDFEngine.CError;

namespace ValdeVo.PDFEngine
{
    public static class CStrings
    {
        private static readonly HandleTable<string> strings = new HandleTable<string>();

        internal static void Store(TStringID idString, string value)
        {
            idString.id = strings.Add(value);
        }

        internal static void Release(TStringID idString)
        {
            strings.Remove(idString.id, out _);
        }

        public static bool PTB_IsValidStringID(TStringID idString)
        {
            return idString != null && strings.TryGet(idString.id, out _);
        }

        public static PTB_EError PTB_StringLength(TStringID idString, TSizeType length)
        {
            if (!strings.TryGet(idString.id, out string value))
                return PTB_EError.PTB_KERR_InvalidID;
            length.size = (uint)value.Length;
            return PTB_EError.PTB_KERR_Ok;
        }

        /// <summary>Appends at most length.size characters of the string and releases its id.</summary>
        public static PTB_EError PTB_StringGetAndRelease(TStringID idString, StringBuilder buffer, TSizeType length)
        {
            if (!strings.Remove(idString.id, out string value))
                return PTB_EError.PTB_KERR_InvalidID;
            buffer.Append(value, 0, (int)Math.Min((uint)value.Length, length.size));
            return PTB_EError.PTB_KERR_Ok;
        }
    }
}
