// Stand-in for the PDF engine's .NET API (ValdeVo.PDFEngine), an outside product that no
// registry serves: its version, its licence check and its error codes. The licence check
// refuses every keycode, always.
using System;
using static ValdeVo.PDFEngine.CError;

namespace ValdeVo.PDFEngine
{
    public static class CLib
    {
        /// <summary>Fills in the stand-in's own version. It only writes to the given object, so
        /// several threads may call it at once.</summary>
        public static PTB_EError PTB_LibAPIGetVersion(TVersion version)
        {
            Version own = typeof(CLib).Assembly.GetName().Version;
            version.pdfEngineVersion = (uint)own.Major;
            version.apiVersion = (uint)own.Minor;
            version.buildNumber = (uint)own.Build;
            version.x64 = Environment.Is64BitProcess;
            version.threadSafe = true;
            return PTB_EError.PTB_KERR_Ok;
        }

        /// <summary>The stand-in holds no licence: every keycode is refused.</summary>
        public static PTB_EError PTB_LibInit(string keycode1, string keycode2, string reserved, string lang)
        {
            return PTB_EError.PTB_KERR_LicenceRefused;
        }

        /// <summary>Nothing to release, since PTB_LibInit never succeeds.</summary>
        public static void PTB_LibRelease()
        {
        }
    }

    public static class CError
    {
        public enum PTB_EError
        {
            PTB_KERR_Ok = 0,
            PTB_KERR_LicenceRefused,
            PTB_KERR_InvalidID,
            PTB_KERR_FileNotReadable,
            PTB_KERR_NotPDF,
            PTB_KERR_ProfileNotReadable,
            PTB_KERR_ReportNotWritten,
        }

        /// <summary>Stores the message of the code under idMessage.</summary>
        public static PTB_EError PTB_GetErrorMessage(PTB_EError err, TStringID idMessage)
        {
            string message = err switch
            {
                PTB_EError.PTB_KERR_Ok => "no error",
                PTB_EError.PTB_KERR_LicenceRefused => "the licence keycode is refused",
                PTB_EError.PTB_KERR_InvalidID => "the id is not valid",
                PTB_EError.PTB_KERR_FileNotReadable => "the PDF file cannot be read",
                PTB_EError.PTB_KERR_NotPDF => "the file is not a PDF file",
                PTB_EError.PTB_KERR_ProfileNotReadable => "the profile cannot be read",
                PTB_EError.PTB_KERR_ReportNotWritten => "the report cannot be written",
                _ => null,
            };
            if (message == null)
                return PTB_EError.PTB_KERR_InvalidID;
            CStrings.Store(idMessage, message);
            return PTB_EError.PTB_KERR_Ok;
        }
    }
}
