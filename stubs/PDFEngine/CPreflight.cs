// Stand-in for the PDF engine's .NET API (ValdeVo.PDFEngine), an outside product that no
// registry serves: a plain preflight, not a preflight engine. It reads a profile in a text
// format of its own (not the engine's kfpx format), one entry a line, '#' comments and blank
// lines skipped:
//   param NAME=VALUE          a dynamic parameter, handed to the dyn-param callback
//   rule SEVERITY NAME TEXT   a check (SEVERITY Info, Warning or Error) that hits once for each
//                             place where TEXT stands in the file's bytes
//   fixup NAME                changes no content, but a profile with fixups saves the file
// and reports what it finds in the file through the program's callbacks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using static ValdeVo.PDFEngine.CError;
using static ValdeVo.PDFEngine.CProgress;

namespace ValdeVo.PDFEngine
{
    public static class CPreflight
    {
        public const uint PTB_MAX_END_PAGE = uint.MaxValue;

        public enum PTB_PRCEDataType { EAPI_ValueName, EAPI_ValueValue }
        public enum PTB_PRCERuleCheckSeverity { Sev_Info, Sev_Warning, Sev_Error }
        public enum PTB_EHitCBResult { CBResult_Default }
        public enum PTB_EFixupState { Fixup_Success, Fixup_Failure, Fixup_Finished }
        public enum PTB_ESequenceState { Seq_Nothing, Seq_Info, Seq_Warning, Seq_Error, Seq_Success, Seq_Failure, Seq_MessageBegin, Seq_MessageEnd }
        public enum PTB_ESequenceReason { Seq_Report, Seq_Action }
        public enum PTB_ESaveAsReason { }
        public enum PTB_ESaveAsReasonPDFX { }
        public enum PTB_EPDFXVersion { }
        public enum PTB_ESaveAsReasonPDFA { }
        public enum PTB_EPDFAVersion { }
        public enum PTB_EReportType { Report_XMLV2 }
        public enum PTB_ETextLineEndings { Text_LineEnd_OS }
        public enum PTB_ETextEncoding { Text_Encoding_UTF8 }
        public enum PTB_EResultParts { Part_AllDetails }
        public enum PTB_EResultDetails { DetailsLevel_High }

        public delegate void PTB_PRCDynParamCB_Net(TDynParamID idParam, IntPtr userData);
        public delegate void PTB_SequenceCB_Net(string profile, string rule, string fixup, string action, PTB_ESequenceState state, IntPtr userData);
        public delegate void PTB_FixupCB_Net(string fixupName, PTB_EFixupState state, TStringID idReason, IntPtr userData);
        public delegate PTB_EHitCBResult PTB_HitCB_Net(TResultID idResult, string ruleName, THitID idHit, PTB_PRCERuleCheckSeverity ruleSev, uint pageNum, IntPtr userData);
        public delegate bool PTB_PreflightCB_Net(uint max, uint current, PTB_EPreflightPart part, TStringID idStr, IntPtr userData);
        public delegate string PTB_SaveCB_Net(TResultID idResult, PTB_ESaveAsReason reason, PTB_ESaveAsReasonPDFX reasonPDFX, PTB_EPDFXVersion versionPDFX, PTB_ESaveAsReasonPDFA reasonPDFA, PTB_EPDFAVersion versionPDFA, TStringID idCurrentPath, IntPtr userData);
        public delegate string PTB_SequenceSaveCB_Net(PTB_ESequenceReason reason, TStringID idCurrentPath, IntPtr userData);

        private const string PageObject = "/Type /Page";
        private static readonly string[] Severities = { "Info", "Warning", "Error" };
        private static readonly HandleTable<Run> results = new HandleTable<Run>();

        /// <summary>One profile run on one file, kept under its TResultID until it is released.</summary>
        private sealed class Run
        {
            internal string profile;
            internal string file;
            internal uint pages;
            internal readonly List<DynParam> parameters = new List<DynParam>();
            internal readonly List<(string name, PTB_PRCERuleCheckSeverity severity, string text)> rules = new List<(string, PTB_PRCERuleCheckSeverity, string)>();
            internal readonly List<string> fixups = new List<string>();
            internal readonly List<(string rule, PTB_PRCERuleCheckSeverity severity)> hits = new List<(string, PTB_PRCERuleCheckSeverity)>();
            /// <summary>Null while the fixups succeeded.</summary>
            internal string fixupFailure;
        }

        /// <summary>flag and options are not read by the stand-in.</summary>
        public static PTB_EError PTB_Preflight(string pdf, string profile,
            PTB_PRCDynParamCB_Net dynParamCB, IntPtr dynParamUserData,
            PTB_SequenceCB_Net sequenceCB, IntPtr sequenceUserData,
            PTB_FixupCB_Net fixupCB, IntPtr fixupUserData,
            PTB_HitCB_Net hitCB, IntPtr hitUserData,
            PTB_PreflightCB_Net progressCB, IntPtr progressUserData,
            PTB_SaveCB_Net saveCB, IntPtr saveUserData,
            PTB_SequenceSaveCB_Net sequenceSaveCB, IntPtr sequenceSaveUserData,
            bool flag, uint options, uint firstPage, uint lastPage, TResultID idResult, IntPtr userData)
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(pdf);
            }
            catch (Exception e) when (IsFileError(e))
            {
                return PTB_EError.PTB_KERR_FileNotReadable;
            }
            if (!data.AsSpan().StartsWith("%PDF-"u8))
                return PTB_EError.PTB_KERR_NotPDF;
            Run run = ReadProfile(profile);
            if (run == null)
                return PTB_EError.PTB_KERR_ProfileNotReadable;
            run.file = pdf;
            run.pages = (uint)Math.Max(1, Find(data, PageObject).Count(at => at + PageObject.Length >= data.Length || data[at + PageObject.Length] != 's'));
            idResult.id = results.Add(run);

            foreach (DynParam param in run.parameters)
                dynParamCB(new TDynParamID { param = param }, dynParamUserData);

            sequenceCB(run.profile, null, null, null, PTB_ESequenceState.Seq_MessageBegin, sequenceUserData);
            ReportPages(run, firstPage, lastPage, progressCB, progressUserData);
            foreach (var rule in run.rules)
            {
                foreach (int _ in Find(data, rule.text))
                {
                    run.hits.Add((rule.name, rule.severity));
                    hitCB(idResult, rule.name, new THitID { id = (uint)run.hits.Count }, rule.severity, 0, hitUserData);
                }
            }
            if (run.fixups.Count > 0)
                Save(run, data, idResult, saveCB, saveUserData, fixupCB, fixupUserData);

            PTB_ESequenceState result = PTB_ESequenceState.Seq_Success;
            if (run.fixupFailure != null)
                result = PTB_ESequenceState.Seq_Failure;
            else if (run.hits.Count > 0)
                result = run.hits.Max(hit => hit.severity) switch
                {
                    PTB_PRCERuleCheckSeverity.Sev_Error => PTB_ESequenceState.Seq_Error,
                    PTB_PRCERuleCheckSeverity.Sev_Warning => PTB_ESequenceState.Seq_Warning,
                    _ => PTB_ESequenceState.Seq_Info,
                };
            sequenceCB(run.profile, null, null, null, result, sequenceUserData);
            sequenceCB(run.profile, null, null, null, PTB_ESequenceState.Seq_MessageEnd, sequenceUserData);
            return PTB_EError.PTB_KERR_Ok;
        }

        /// <summary>Writes the run's result as XML. The report options are not read by the stand-in.</summary>
        public static PTB_EError PTB_PreflightReport(TResultID idResult, string path, PTB_EReportType type, PTB_ETextLineEndings lineEndings, PTB_ETextEncoding encoding, uint parts, PTB_EResultDetails details, PTB_PreflightCB_Net progressCB, IntPtr progressUserData, uint firstPage, uint lastPage, IntPtr userData)
        {
            if (!results.TryGet(idResult.id, out Run run))
                return PTB_EError.PTB_KERR_InvalidID;
            var settings = new XmlWriterSettings { Indent = true, NewLineChars = Environment.NewLine, Encoding = new UTF8Encoding(false) };
            try
            {
                using (XmlWriter xml = XmlWriter.Create(path, settings))
                {
                    xml.WriteStartElement("report");
                    xml.WriteAttributeString("profile", run.profile);
                    xml.WriteAttributeString("file", run.file);
                    xml.WriteAttributeString("pages", run.pages.ToString());
                    foreach (DynParam param in run.parameters)
                    {
                        xml.WriteStartElement("parameter");
                        xml.WriteAttributeString("name", param.name);
                        xml.WriteAttributeString("value", param.value);
                        xml.WriteEndElement();
                    }
                    foreach (var hit in run.hits)
                    {
                        xml.WriteStartElement("hit");
                        xml.WriteAttributeString("rule", hit.rule);
                        xml.WriteAttributeString("severity", Severities[(int)hit.severity]);
                        xml.WriteEndElement();
                    }
                    foreach (string fixup in run.fixups)
                    {
                        xml.WriteStartElement("fixup");
                        xml.WriteAttributeString("name", fixup);
                        xml.WriteAttributeString("state", run.fixupFailure == null ? "Success" : "Failure");
                        if (run.fixupFailure != null)
                            xml.WriteAttributeString("reason", run.fixupFailure);
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                    ReportPages(run, firstPage, lastPage, progressCB, progressUserData);
                }
            }
            catch (Exception e) when (IsFileError(e))
            {
                return PTB_EError.PTB_KERR_ReportNotWritten;
            }
            return PTB_EError.PTB_KERR_Ok;
        }

        public static PTB_EError PTB_PreflightRelease(TResultID idResult, IntPtr userData)
        {
            return results.Remove(idResult.id, out _) ? PTB_EError.PTB_KERR_Ok : PTB_EError.PTB_KERR_InvalidID;
        }

        public static PTB_EError PTB_PRCGetDynParamData(TDynParamID idParam, PTB_PRCEDataType type, TStringID idValue)
        {
            if (idParam.param == null)
                return PTB_EError.PTB_KERR_InvalidID;
            CStrings.Store(idValue, type == PTB_PRCEDataType.EAPI_ValueName ? idParam.param.name : idParam.param.value);
            return PTB_EError.PTB_KERR_Ok;
        }

        public static PTB_EError PTB_PRCSetDynParamValueString(TDynParamID idParam, string value)
        {
            if (idParam.param == null)
                return PTB_EError.PTB_KERR_InvalidID;
            idParam.param.value = value;
            return PTB_EError.PTB_KERR_Ok;
        }

        /// <summary>Null when the profile cannot be read or holds a line it does not know.</summary>
        private static Run ReadProfile(string profile)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(profile);
            }
            catch (Exception e) when (IsFileError(e))
            {
                return null;
            }
            var run = new Run { profile = Path.GetFileNameWithoutExtension(profile) };
            foreach (string line in lines.Select(line => line.Trim()))
            {
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                string[] entry = line.Split(' ', 2);
                string rest = entry.Length > 1 ? entry[1].Trim() : "";
                switch (entry[0])
                {
                    case "param":
                        int equals = rest.IndexOf('=');
                        if (equals <= 0)
                            return null;
                        run.parameters.Add(new DynParam { name = rest.Substring(0, equals), value = rest.Substring(equals + 1) });
                        break;
                    case "rule":
                        string[] rule = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                        int severity = rule.Length < 3 ? -1 : Array.IndexOf(Severities, rule[0]);
                        if (severity < 0)
                            return null;
                        run.rules.Add((rule[1], (PTB_PRCERuleCheckSeverity)severity, rule[2]));
                        break;
                    case "fixup":
                        if (rest.Length == 0)
                            return null;
                        run.fixups.Add(rest);
                        break;
                    default:
                        return null;
                }
            }
            return run;
        }

        /// <summary>Asks the save callback for the path, offering the input path, and writes the
        /// file's bytes there; then each fixup reports how that went, and that it is finished.</summary>
        private static void Save(Run run, byte[] data, TResultID idResult, PTB_SaveCB_Net saveCB, IntPtr saveUserData, PTB_FixupCB_Net fixupCB, IntPtr fixupUserData)
        {
            var idCurrentPath = new TStringID();
            CStrings.Store(idCurrentPath, run.file);
            string path = saveCB(idResult, default, default, default, default, default, idCurrentPath, saveUserData);
            CStrings.Release(idCurrentPath);
            if (String.IsNullOrEmpty(path))
                run.fixupFailure = "no path was given for the saved file";
            else
            {
                try
                {
                    File.WriteAllBytes(path, data);
                }
                catch (Exception e) when (IsFileError(e))
                {
                    run.fixupFailure = "the saved file cannot be written: " + e.Message;
                }
            }
            foreach (string fixup in run.fixups)
            {
                var idReason = new TStringID();
                if (run.fixupFailure != null)
                    CStrings.Store(idReason, run.fixupFailure);
                fixupCB(fixup, run.fixupFailure == null ? PTB_EFixupState.Fixup_Success : PTB_EFixupState.Fixup_Failure, idReason, fixupUserData);
                CStrings.Release(idReason);
                fixupCB(fixup, PTB_EFixupState.Fixup_Finished, new TStringID(), fixupUserData);
            }
        }

        private static void ReportPages(Run run, uint firstPage, uint lastPage, PTB_PreflightCB_Net progressCB, IntPtr progressUserData)
        {
            for (uint page = firstPage; page < run.pages && page <= lastPage; page++)
                progressCB(run.pages, page + 1, default, new TStringID(), progressUserData);
        }

        private static List<int> Find(byte[] data, string text)
        {
            byte[] pattern = Encoding.UTF8.GetBytes(text);
            var found = new List<int>();
            for (int from = 0, at; (at = data.AsSpan(from).IndexOf(pattern)) >= 0; from += at + pattern.Length)
                found.Add(from + at);
            return found;
        }

        private static bool IsFileError(Exception e)
        {
            return e is IOException || e is UnauthorizedAccessException;
        }
    }

    public static class CProgress
    {
        public enum PTB_EPreflightPart { }
    }

    public static class CCertify
    {
        public enum PTB_EPCertStatus { PCert_Unknown, PCert_Unsigned_Modified, PCert_Unsigned_Unmodified, PCert_Signed_Modified, PCert_Signed_Unmodified }
        public enum PTB_EPCertResults { }
    }

    public static class CLayers
    {
        public enum PTB_ELayerType { Layer_OCG, Layer_OCCD }
    }
}
