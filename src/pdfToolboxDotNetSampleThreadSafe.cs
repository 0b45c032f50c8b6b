/*
 * Runs a preflight profile over every file in an input folder, in parallel, using a pdfEngine
 * library that must report itself thread-safe. Main checks the library version, parses the
 * arguments into a CommonConfig, fills the static InputQueue and initializes the library. It then
 * starts one Worker thread per processor, with no more threads than there are files. Each Worker
 * initializes the library on its own thread and pulls paths from the queue until it gets null,
 * running the profile with callbacks that write to a per-file log and choose output paths. A boxed
 * UserData struct carries per-file state from the worker into those callbacks, and one shared lock
 * keeps console lines whole.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ValdeVo.PDFEngine;
using static ValdeVo.PDFEngine.CCertify;
using static ValdeVo.PDFEngine.CError;
using static ValdeVo.PDFEngine.CLayers;
using static ValdeVo.PDFEngine.CLib;
using static ValdeVo.PDFEngine.CProgress;
using static ValdeVo.PDFEngine.CPreflight;
using static ValdeVo.PDFEngine.CStrings;

namespace ValdeVo.Sample
{
    class pdfToolboxDotNetSampleThreadSafe
    {
        /// <summary>
        /// Engine calls return zero on success, and every error check in this file compares against
        /// this constant.
        /// </summary>
        private const PTB_EError PTB_KERR_Ok = 0;

        private static void usage()
        {
            Console.WriteLine("USAGE:");
            Console.WriteLine("  pdfToolboxDotNetSampleThreadSafe <keycode1> [<keycode2>] <kfp> <inputfolder> <outputfolder> [--report]");
        }

        /// <summary>
        /// The exit code is 100 after a version, argument or library failure and 0 otherwise. Both
        /// the main thread and each worker call PTB_LibInit. The main thread releases its own init
        /// only after ProcessInputFiles has joined all workers.
        /// </summary>
        static void Main(string[] argv)
        {
            int returnVal = 0;

            try
            {
                TVersion version = new TVersion();
                PTB_LibAPIGetVersion(version);
                string ext = "";
                // With both x64 and threadSafe set, the suffix becomes " (x64 threadSafe)". With
                // only one set it holds that one word, and with neither it stays empty.
                if (version.x64)
                {
                    ext += "x64";
                }
                if (version.threadSafe)
                {
                    if (ext.Length > 0)
                        ext += " ";
                    ext += "threadSafe";
                }
                if (ext.Length > 0)
                {
                    ext = " (" + ext + ")";
                }
                Console.WriteLine("qualenor pdfEngine SDK {0}.{1}.{2}{3}", version.pdfEngineVersion, version.apiVersion, version.buildNumber, ext);

                // Exiting here means the workers never call a library build that cannot run on
                // several threads at once.
                if (!version.threadSafe)
                {
                    Console.WriteLine("the used pdfEngine library does not provide the required thread safety");
                    Environment.Exit(100);
                }

            }
            catch (Exception e)
            {
                Console.WriteLine("Exception catched: " + e.Message);
                Environment.Exit(100);
            }

            // Passing true echoes every argument before parsing. Any parse failure leaves a
            // message in error and ends the program before the library is touched.
            var cfg = new CommonConfig(argv, true);
            if (cfg.error != null)
            {
                Console.WriteLine(cfg.error);
                usage();
                Environment.Exit(100);
            }
            // The queue is filled completely before any thread starts, so collect and the later
            // size call run without competing threads.
            InputQueue.collect(cfg.inputFolder);

            var initialized = false;
            try
            {
                Console.WriteLine("main: initializing pdfEngine Lib ...");
                // The main thread's init stays active for the whole run. The initialized flag
                // ensures release follows only a successful init, even when ProcessInputFiles
                // throws.
                PTB_EError err = PTB_LibInit(cfg.keycode1, cfg.keycode2, null, cfg.lang);
                require_noErr(err);
                initialized = true;
                ProcessInputFiles(cfg);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception catched: " + e.Message);
                returnVal = 100;
            }

            if (initialized)
            {
                Console.WriteLine("main: releasing pdfEngine Lib ...");
                PTB_LibRelease();
                initialized = false;
            }

            Environment.Exit(returnVal);
        }

        /// <summary>
        /// Example: with 8 processors and 3 queued files, 3 threads start. With no files n becomes
        /// 0, no thread starts and the method returns at once. Files are not assigned to threads up
        /// front; each worker takes the next path from the queue, so a slow file does not hold back
        /// the others.
        /// </summary>
        private static void ProcessInputFiles(CommonConfig cfg)
        {
            int n = Environment.ProcessorCount;
            int fileCount = InputQueue.size();
            if (n > fileCount)
            {
                n = fileCount;
            }
            Console.WriteLine("running with " + n + " concurrent Threads ...");

            var threads = new List<Thread>();

            for (int i = 0; i < n; ++i)
            {
                Worker worker = new Worker(cfg);
                // Each thread gets its own Worker, but all of them read the same CommonConfig,
                // whose fields are all readonly.
                var thread = new Thread(worker.Run);
                // SynchronizedConsoleLog puts this name in front of every line, so console output
                // can be traced to its worker.
                thread.Name = "Worker #" + (i + 1);
                threads.Add(thread);
                thread.Start();
            }

            // Joining every thread means this method returns only after the queue is drained and
            // every started worker has finished Run.
            foreach (var thread in threads)
            {
                thread.Join();
            }
        }


        /// <summary>
        /// Turns a nonzero engine code into an exception. The message holds the code in hex, e.g.
        /// "PTB_EError: 0x1A" for 26, followed by the engine's message text when there is one.
        /// </summary>
        private static void require_noErr(PTB_EError err)
        {
            if (err != PTB_KERR_Ok)
            {
                String msg = "PTB_EError: 0x" + err.ToString("X");
                String errString = getErrorString(err);
                if (!String.IsNullOrEmpty(errString))
                {
                    msg += " ( " + errString + ")";
                }
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Reads an engine string by asking for its length, allocating a builder of that capacity
        /// and then fetching the text. An invalid id and a failing call both yield an empty string,
        /// so callers cannot tell a failure from empty text.
        /// </summary>
        private static String getString(TStringID idString)
        {
            if (PTB_IsValidStringID(idString))
            {

                TSizeType length = new TSizeType();
                PTB_EError err = PTB_StringLength(idString, length);
                if (err != PTB_KERR_Ok)
                    return String.Empty;

                var msg = new StringBuilder(Convert.ToInt32(length.size));
                err = PTB_StringGetAndRelease(idString, msg, length);
                if (err != PTB_KERR_Ok)
                    return String.Empty;

                return msg.ToString();
            }
            else
                return String.Empty;
        }

        /// <summary>
        /// The engine fills in the message id. If the id stays invalid, getString returns an empty
        /// string and callers print only the hex code.
        /// </summary>
        private static String getErrorString(PTB_EError err)
        {
            TStringID idErrString = new TStringID();
            PTB_GetErrorMessage(err, idErrString);

            return getString(idErrString);
        }


        /**
         * Each worker processes PDF files from the input queue until it is empty
         */
        internal class Worker
        {
            private readonly CommonConfig cfg;
            /// <summary>
            /// Set only after this thread's PTB_LibInit succeeds, so the release at the end of Run
            /// pairs with a successful init.
            /// </summary>
            private bool initialized = false;
            /// <summary>
            /// Never assigned, so it holds the default struct: lastval is zero and the strings and
            /// stream are null. UnMarshallUserData returns it when the engine passes a zero
            /// pointer.
            /// </summary>
            private static readonly UserData userDataDefaults;

            public Worker(CommonConfig cfg)
            {
                this.cfg = cfg;
            }

            /// <summary>
            /// If this thread's library init fails, the worker returns at once without taking any
            /// file, leaving the queue to the other workers.
            /// </summary>
            public void Run()
            {
                try
                {
                    SynchronizedConsoleLog("initializing pdfEngine SDK ...");
                    PTB_EError err = PTB_LibInit(cfg.keycode1, cfg.keycode2, null, cfg.lang);
                    require_noErr(err);
                    initialized = true;
                }
                catch (Exception e)
                {
                    SynchronizedConsoleLog("Exception catched: " + e.Message);
                    return;
                }

                for (;;)
                {
                    // next is the only locked access to the queue. A null result means the queue
                    // is empty and ends the loop.
                    string pdf = InputQueue.next();
                    if (pdf == null)
                        break;
                    SynchronizedConsoleLog("processing: " + pdf);

                    // Outputs are named after the input without its extension: in/a.pdf gives
                    // out/a.pdf, out/a.log and, with --report, out/a.xml. Two inputs that differ
                    // only in extension map to the same output names.
                    String name = Path.GetFileNameWithoutExtension(pdf);
                    String resultPDF = Path.Combine(cfg.outputFolder, name + ".pdf");
                    String report = cfg.report_wanted ? Path.Combine(cfg.outputFolder, name + ".xml") : null;
                    String logFile = Path.Combine(cfg.outputFolder, name + ".log");

                    // A fresh struct for each file resets the progress percentage and the
                    // indentation, so nothing from the previous file carries into this log.
                    UserData userData = new UserData();
                    userData.destFile = resultPDF;
                    userData.lastval = 0;
                    userData.tab = "";

                    // An exception from one file is logged and the loop continues with the next
                    // path, and the finally block closes the log either way. If the StreamWriter
                    // constructor throws, logstream stays null and there is nothing to close.
                    try
                    {
                        userData.logstream = new StreamWriter(logFile);
                        doKfpProfile(cfg.kfpx, pdf, resultPDF, report, userData);
                    }
                    catch (Exception e)
                    {
                        SynchronizedConsoleLog("caught Exception " + e.Message);
                    }
                    finally
                    {
                        if (userData.logstream != null)
                        {
                            userData.logstream.Close();
                            userData.logstream = null;
                        }
                    }
                }

                // The release runs on the same thread as this worker's init and is reached only
                // after the queue is empty.
                if (initialized)
                {
                    try
                    {
                        SynchronizedConsoleLog("releasing pdfEngine Lib ...");
                        PTB_LibRelease();
                        initialized = false;
                    }
                    catch (Exception e)
                    {
                        SynchronizedConsoleLog("Exception catched: " + e.Message);
                    }
                }
            }

            /// <summary>
            /// This is a value type, so every callback gets its own unboxed copy, and a change
            /// reaches later callbacks only through MarshallUserData. lastval is the highest
            /// progress percentage already logged, destFile is the output path given to the save
            /// callbacks, tab is the indentation for lines inside a sequence step, and logstream is
            /// the per-file log.
            /// </summary>
            internal struct UserData
            {
                public uint lastval;
                public String destFile;
                public String tab;
                public StreamWriter logstream;
            }

            /// <summary>
            /// Sets the dynamic parameter named test to 100 and leaves every other parameter
            /// unchanged. doKfpProfile passes this callback to the engine as its dynamic-parameter
            /// callback.
            /// </summary>
            public static void modifyDynParamCB(TDynParamID idParam, IntPtr userData)
            {
                TStringID name = new TStringID();
                PTB_PRCGetDynParamData(idParam, PTB_PRCEDataType.EAPI_ValueName, name);
                if (getString(name) == "test")
                {
                    PTB_PRCSetDynParamValueString(idParam, "100");
                }
            }

            /// <summary>
            /// Prints the name and value of a dynamic parameter. Each getString call gives an empty
            /// string when its id is invalid.
            /// </summary>
            public static void listDynParamCB(TDynParamID idParam, IntPtr userData)
            {
                TStringID name = new TStringID();
                PTB_PRCGetDynParamData(idParam, PTB_PRCEDataType.EAPI_ValueName, name);
                TStringID value = new TStringID();
                PTB_PRCGetDynParamData(idParam, PTB_PRCEDataType.EAPI_ValueValue, value);
                SynchronizedConsoleLog("Variable: " + getString(name) + " = " + getString(value));
            }

            /// <summary>
            /// Returns true after printing each language, which is this callback's answer to the
            /// engine.
            /// </summary>
            public static bool listLangCB(TStringID idLang, IntPtr userData)
            {
                SynchronizedConsoleLog("Lang: " + getString(idLang));
                return true;
            }

            /// <summary>
            /// Fixup_Finished writes nothing. Any other state writes the fixup name and a status
            /// line, indented by the current sequence tab. A state other than success or failure
            /// leaves the status text empty, and the reason line appears only when the engine
            /// supplies a non-empty reason.
            /// </summary>
            public static void fixupCB(String fixupName, PTB_EFixupState state, TStringID idReason, IntPtr userData)
            {
                UserData uData = UnMarshallUserData(userData);
                if (state != PTB_EFixupState.Fixup_Finished)
                {
                    uData.logstream.WriteLine(uData.tab + "Fixup \"" + fixupName + "\"");
                    String tmpString = "";
                    switch (state)
                    {
                        case PTB_EFixupState.Fixup_Success:
                            tmpString += "Success";
                            break;
                        case PTB_EFixupState.Fixup_Failure:
                            tmpString += "Failure";
                            break;
                    }
                    uData.logstream.WriteLine(uData.tab + "  Status: " + tmpString);
                    String reason = getString(idReason);
                    if (!String.IsNullOrEmpty(reason))
                    {
                        uData.logstream.WriteLine(uData.tab + "  Reason: " + reason);
                    }
                }
            }

            /// <summary>
            /// Writes one line per hit to the file's log, e.g. "Hit with severity 'Error':
            /// rulename". A severity not listed here leaves the quotes empty. CBResult_Default is
            /// returned for every hit.
            /// </summary>
            public static PTB_EHitCBResult hitCB(TResultID idResult, String ruleName, THitID idHit, PTB_PRCERuleCheckSeverity ruleSev, uint pageNum, IntPtr userData)
            {
                var tmpString = "Hit with severity '";
                switch (ruleSev)
                {
                    case PTB_PRCERuleCheckSeverity.Sev_Info:
                        tmpString += "Info";
                        break;
                    case PTB_PRCERuleCheckSeverity.Sev_Warning:
                        tmpString += "Warning";
                        break;
                    case PTB_PRCERuleCheckSeverity.Sev_Error:
                        tmpString += "Error";
                        break;
                    default:
                        break;
                }
                tmpString += "': " + ruleName;

                UserData uData = UnMarshallUserData(userData);
                uData.logstream.WriteLine(uData.tab + tmpString);

                return PTB_EHitCBResult.CBResult_Default;
            }

            /// <summary>
            /// The worker's destFile, which Run sets for every file, takes priority over the path
            /// the engine proposes. The proposed path is used only when destFile is null, and null
            /// is returned when neither exists.
            /// </summary>
            public static String saveCB(TResultID idResult, PTB_ESaveAsReason reason, PTB_ESaveAsReasonPDFX reasonPDFX, PTB_EPDFXVersion versionPDFX, PTB_ESaveAsReasonPDFA reasonPDFA, PTB_EPDFAVersion versionPDFA, TStringID idCurrentPath, IntPtr userData)
            {
                UserData uData = UnMarshallUserData(userData);
                if (uData.destFile != null)
                {
                    SynchronizedConsoleLog2(String.Format("Saving PDF file: {0}", uData.destFile), uData.logstream);
                    return uData.destFile;
                }
                else if (PTB_IsValidStringID(idCurrentPath))
                {
                    var file = getString(idCurrentPath);
                    SynchronizedConsoleLog2(String.Format("Saving PDF file: {0}", file), uData.logstream);
                    return file;
                }
                return null;
            }

            /// <summary>
            /// The cast unboxes a copy, so any fields changed on the result stay local until
            /// MarshallUserData writes the copy back.
            /// </summary>
            private static UserData UnMarshallUserData(IntPtr pUserData)
            {
                UserData uData = userDataDefaults;
                if (pUserData != IntPtr.Zero)
                {
                    uData = (UserData)GCHandle.FromIntPtr(pUserData).Target;
                }
                return uData;
            }

            private static void MarshallUserData(UserData uData, IntPtr pUserData)
            {
                // The changed copy is stored back, so the change holds for the callbacks that
                // follow. A zero pointer has nothing to store it in.
                if (pUserData != IntPtr.Zero)
                {
                    GCHandle hUserData = GCHandle.FromIntPtr(pUserData);
                    hUserData.Target = uData;
                }
            }

            /// <summary>
            /// Report and action steps are only logged, and the method returns null for them. Any
            /// other reason is treated as a PDF save and picks the path the same way saveCB does.
            /// </summary>
            public static String sequenceSaveCB(PTB_ESequenceReason reason, TStringID idCurrentPath, IntPtr userData)
            {
                UserData uData = UnMarshallUserData(userData);
                if (reason == PTB_ESequenceReason.Seq_Report)
                {
                    var file = getString(idCurrentPath);
                    SynchronizedConsoleLog2(String.Format("Saving report file: {0}", file), uData.logstream);
                }
                else if (reason == PTB_ESequenceReason.Seq_Action)
                {
                    var path = getString(idCurrentPath);
                    SynchronizedConsoleLog2(String.Format("Created action file: {0}", path), uData.logstream);
                }
                else
                {
                    if (uData.destFile != null)
                    {
                        SynchronizedConsoleLog2(String.Format("Saving PDF file: {0}", uData.destFile), uData.logstream);
                        return uData.destFile;
                    }
                    else if (PTB_IsValidStringID(idCurrentPath))
                    {
                        var file = getString(idCurrentPath);
                        SynchronizedConsoleLog2(String.Format("Saving PDF file: {0}", file), uData.logstream);
                        return file;
                    }
                }
                return null;
            }

            /// <summary>
            /// The indentation is kept in the shared struct. A step's begin sets it to a tab
            /// character, so the result line and any fixup, hit and progress lines written during
            /// the step are indented, and the step's end clears it.
            /// </summary>
            public static void sequenceCB(String profile, String rule, String fixup, String action, PTB_ESequenceState state, IntPtr userData)
            {
                UserData uData = UnMarshallUserData(userData);
                String tab = uData.tab;
                switch (state)
                {
                    case PTB_ESequenceState.Seq_MessageBegin:
                        tab = "\t";
                        // Each later non-empty name overwrites msg, so the last one wins: with
                        // both rule and fixup set, the line names only the fixup.
                        var msg = "";
                        if (!String.IsNullOrEmpty(profile))
                        {
                            msg = "with Profile: \"" + profile + "\"";
                        }
                        if (!String.IsNullOrEmpty(rule))
                        {
                            msg = "with Rule: \"" + rule + "\"";
                        }
                        if (!String.IsNullOrEmpty(fixup))
                        {
                            msg = "with Fixup: \"" + fixup + "\"";
                        }
                        if (!String.IsNullOrEmpty(action))
                        {
                            msg = "with Action: \"" + action + "\"";
                        }
                        SynchronizedConsoleLog2("Sequence step begins " + msg, uData.logstream);
                        break;
                    case PTB_ESequenceState.Seq_Nothing:
                        SynchronizedConsoleLog2(tab + "Sequence result: None", uData.logstream);
                        break;
                    case PTB_ESequenceState.Seq_Info:
                        SynchronizedConsoleLog2(tab + "Sequence result: Info", uData.logstream);
                        break;
                    case PTB_ESequenceState.Seq_Warning:
                        SynchronizedConsoleLog2(tab + "Sequence result: Warning", uData.logstream);
                        break;
                    case PTB_ESequenceState.Seq_Error:
                        SynchronizedConsoleLog2(tab + "Sequence result: Error", uData.logstream);
                        break;
                    case PTB_ESequenceState.Seq_Success:
                        SynchronizedConsoleLog2(tab + "Sequence result: Success", uData.logstream);
                        break;
                    case PTB_ESequenceState.Seq_Failure:
                        SynchronizedConsoleLog2(tab + "Sequence result: Failure", uData.logstream);
                        break;
                    case PTB_ESequenceState.Seq_MessageEnd:
                        tab = "";
                        SynchronizedConsoleLog2("Sequence step ends", uData.logstream);
                        break;
                }
                // Without this write-back, the new indentation would be lost when this copy goes
                // out of scope.
                uData.tab = tab;
                MarshallUserData(uData, userData);
            }

            /// <summary>
            /// Unlike getString, errors while reading the path throw through require_noErr instead
            /// of producing an empty string.
            /// </summary>
            public static String iccSaveCB(TStringID currentPath, IntPtr userData)
            {
                UserData uData = UnMarshallUserData(userData);
                if (PTB_IsValidStringID(currentPath))
                {
                    TSizeType length = new TSizeType();
                    require_noErr(PTB_StringLength(currentPath, length));
                    var file = new StringBuilder(Convert.ToInt32(length.size));
                    require_noErr(PTB_StringGetAndRelease(currentPath, file, length));
                    SynchronizedConsoleLog2("Extracting ICC Profile: " + file, uData.logstream);
                    return file.ToString();
                }
                return null;
            }

            /// <summary>
            /// Only OCG and OCCD layers are logged, and other layer types write nothing. These
            /// lines go to the log file only, not to the console.
            /// </summary>
            public static void splitLayersCB(TStringID idFile, TStringID idName, PTB_ELayerType type, int page, IntPtr userData)
            {
                UserData uData = UnMarshallUserData(userData);
                switch (type)
                {
                    case PTB_ELayerType.Layer_OCG:
                        uData.logstream.WriteLine("OCG  " + getString(idName) + ", file: " + getString(idFile));
                        break;
                    case PTB_ELayerType.Layer_OCCD:
                        uData.logstream.WriteLine("OCCD " + getString(idName) + ", file: " + getString(idFile));
                        break;
                }
            }

            /// <summary>
            /// Writes each created file's path to the per-file log only. saveasEPSCB, saveAsImageCB
            /// and visualizerCB do the same for their outputs.
            /// </summary>
            public static void splitPDFCB(TStringID idFile, int page, IntPtr userData)
            {
                UserData uData = UnMarshallUserData(userData);
                uData.logstream.WriteLine("Created: " + getString(idFile));
            }

            public static void saveasEPSCB(TStringID idFile, int page, IntPtr userData)
            {
                UserData uData = UnMarshallUserData(userData);
                uData.logstream.WriteLine("Created: " + getString(idFile));
            }

            public static void saveAsImageCB(TStringID idFile, int page, IntPtr userData)
            {
                UserData uData = UnMarshallUserData(userData);
                uData.logstream.WriteLine("Created: " + getString(idFile));
            }

            public static void visualizerCB(TStringID idFile, IntPtr userData)
            {
                UserData uData = UnMarshallUserData(userData);
                uData.logstream.WriteLine("Created: " + getString(idFile));
            }

            /// <summary>
            /// A difference of exactly zero is only logged. Otherwise the percentage is logged, and
            /// a non-empty destFile is returned as the path for the differences report. Every other
            /// case returns null.
            /// </summary>
            public static String compareCB(double differences, IntPtr userData)
            {
                UserData uData = UnMarshallUserData(userData);
                if (differences == 0.0)
                {
                    SynchronizedConsoleLog2("No Differences", uData.logstream);
                }
                else
                {
                    SynchronizedConsoleLog2(String.Format("Differences: {0}%", differences), uData.logstream);
                    if (!String.IsNullOrEmpty(uData.destFile))
                    {
                        SynchronizedConsoleLog2("Saving differences report file " + uData.destFile, uData.logstream);
                        return uData.destFile;
                    }
                }
                return null;
            }

            /// <summary>
            /// Maps the certification status to a sentence, and a status not listed here logs an
            /// empty text. The seven string ids are then written one per line, each line empty when
            /// its id is invalid.
            /// </summary>
            public static void pcertCB(PTB_EPCertStatus status, TStringID profile_name, TStringID profile_creator, TStringID profile_creator_version, TStringID profile_fingerprint, PTB_EPCertResults result, TStringID preflight_results_string, TStringID preflight_results_description, TStringID preflight_executed_date, IntPtr userData)
            {
                String tmpString = "";
                UserData uData = UnMarshallUserData(userData);
                switch (status)
                {
                    case PTB_EPCertStatus.PCert_Unknown:
                        tmpString = "Signature validity is unknown, An error occurred while attempting to validate the signature.";
                        break;
                    case PTB_EPCertStatus.PCert_Unsigned_Modified:
                        tmpString = "Signature is invalid. Document has been altered or corrupted since it was signed.";
                        break;
                    case PTB_EPCertStatus.PCert_Unsigned_Unmodified:
                        tmpString = "Signature is invalid. Document has not been changed since this signature was applied.";
                        break;
                    case PTB_EPCertStatus.PCert_Signed_Modified:
                        tmpString = "Signature is valid. Document has been altered or corrupted since it was signed.";
                        break;
                    case PTB_EPCertStatus.PCert_Signed_Unmodified:
                        tmpString = "Signature is valid. Document has not been changed since this signature was applied.";
                        break;
                }
                uData.logstream.WriteLine("Status: " + tmpString);

                uData.logstream.WriteLine("Profile: " + getString(profile_name));
                uData.logstream.WriteLine("Creator: " + getString(profile_creator));
                uData.logstream.WriteLine("Creator version: " + getString(profile_creator_version));
                uData.logstream.WriteLine("Fingerprint: " + getString(profile_fingerprint));
                uData.logstream.WriteLine("Result: " + getString(preflight_results_string));
                uData.logstream.WriteLine("Result (Description): " + getString(preflight_results_description));
                uData.logstream.WriteLine("Executed: " + getString(preflight_executed_date));
            }

            /// <summary>
            /// The percentage uses integer arithmetic: max 200 and current 50 give 25. A line is
            /// written only when the value rises above lastval, so each percentage appears at most
            /// once. Because lastval lives in the boxed struct for the whole file, the report run
            /// prints only progress values above the highest one the preflight already printed.
            /// </summary>
            public static bool progressCB(uint max, uint current, PTB_EPreflightPart part, TStringID idStr, IntPtr userData)
            {
                UserData uData = UnMarshallUserData(userData);
                var val = current * 100 / max;
                if (uData.lastval < val)
                {
                    uData.logstream.WriteLine(String.Format(uData.tab + "{0}%", val));
                    uData.lastval = val;
                    MarshallUserData(uData, userData);
                }
                return true;
            }

            /// <summary>
            /// Same logic as the overload above. The delegate type's parameter list decides which
            /// overload a delegate binds to.
            /// </summary>
            public static bool progressCB(uint max, uint current, IntPtr userData)
            {
                UserData uData = UnMarshallUserData(userData);
                var val = current * 100 / max;
                if (uData.lastval < val)
                {
                    uData.logstream.WriteLine(String.Format(uData.tab + "{0}%", val));
                    uData.lastval = val;
                    MarshallUserData(uData, userData);
                }
                return true;
            }

            /// <summary>
            /// The delegates are held in locals for the length of the engine calls. A report is
            /// written only when the preflight succeeded and a report path was given, and the
            /// report call reuses the progress callback and the same user-data pointer. Run does
            /// not inspect the returned code, so failures show up only through the log line written
            /// here.
            /// </summary>
            private static PTB_EError doKfpProfile(String kfp, String pdf, String resultPDF, String report, UserData userData)
            {
                PTB_EError err = PTB_KERR_Ok;

                PTB_PRCDynParamCB_Net dynParamCB = new PTB_PRCDynParamCB_Net(modifyDynParamCB);
                PTB_SequenceCB_Net sequenceCallback = new PTB_SequenceCB_Net(sequenceCB);
                PTB_FixupCB_Net fixupCallback = new PTB_FixupCB_Net(fixupCB);
                PTB_HitCB_Net hitCallback = new PTB_HitCB_Net(hitCB);
                PTB_PreflightCB_Net progressCallback = new PTB_PreflightCB_Net(progressCB);
                PTB_SaveCB_Net saveCallback = new PTB_SaveCB_Net(saveCB);
                PTB_SequenceSaveCB_Net sequenceSaveCallback = new PTB_SequenceSaveCB_Net(sequenceSaveCB);
                TResultID idResult = new TResultID();

                // run profile with all callbacks
                SynchronizedConsoleLog2(String.Format("Running preflight profile '{0}'", kfp), userData.logstream);

                // The struct is boxed behind a GCHandle so the engine can pass it back to every
                // callback as a raw pointer. Each callback unboxes its own copy, and a callback that
                // changes a field stores its copy back.
                var hUserData = GCHandle.Alloc(userData);
                var pUserData = GCHandle.ToIntPtr(hUserData);
                // The same pointer is given for every callback slot and as the final argument. The
                // handle must stay allocated until PTB_PreflightRelease has run below.
                err = PTB_Preflight(pdf, kfp, dynParamCB, pUserData, sequenceCallback, pUserData, fixupCallback, pUserData, hitCallback, pUserData, progressCallback, pUserData, saveCallback, pUserData, sequenceSaveCallback, pUserData, false, 0, 0, CPreflight.PTB_MAX_END_PAGE, idResult, pUserData);

                // create XML report
                if (err == PTB_KERR_Ok && !String.IsNullOrEmpty(report))
                {
                    SynchronizedConsoleLog2(String.Format("Creating XMLV2 report '{0}'", report), userData.logstream);
                    // Part_AllDetails is converted to an unsigned int because the call takes the
                    // result parts as a number rather than as the enum.
                    err = PTB_PreflightReport(idResult, report, PTB_EReportType.Report_XMLV2, PTB_ETextLineEndings.Text_LineEnd_OS, PTB_ETextEncoding.Text_Encoding_UTF8, Convert.ToUInt32(PTB_EResultParts.Part_AllDetails), PTB_EResultDetails.DetailsLevel_High, progressCallback, pUserData, 0, CPreflight.PTB_MAX_END_PAGE, pUserData);
                }

                // log message in case of API error
                if (err != PTB_KERR_Ok)
                {
                    // Same message format as require_noErr, but written to the console and the log
                    // instead of thrown, so the worker carries on with the next file.
                    String msg = "PTB_EError: 0x" + err.ToString("X");
                    String errString = getErrorString(err);
                    if (!String.IsNullOrEmpty(errString))
                    {
                        msg += " ( " + errString + ")";
                    }
                    SynchronizedConsoleLog2(msg, userData.logstream);
                }

                // cleanup
                PTB_PreflightRelease(idResult, IntPtr.Zero);
                // The handle is freed only after the report and the release, because both still
                // receive pUserData.
                hUserData.Free();

                return err;
            }

            /* add a global object we can lock. This will be our synchronization object for our
             * console log.
             */
            static object consoleLog = new object();
            /// <summary>
            /// Prefixes the thread name, e.g. "Worker #2 - processing: in/a.pdf". Monitor.Enter and
            /// Exit inside try/finally act like a lock statement, so lines from concurrent workers
            /// never interleave.
            /// </summary>
            private static void SynchronizedConsoleLog(string msg)
            {
                Monitor.Enter(consoleLog);
                try
                {
                    Console.WriteLine(Thread.CurrentThread.Name + " - " + msg);
                }
                finally
                {
                    Monitor.Exit(consoleLog);
                }
            }

            /// <summary>
            /// Only the console write is locked. The file write needs no lock because each worker
            /// owns the stream of the file it is processing, and a null stream skips it.
            /// </summary>
            private static void SynchronizedConsoleLog2(string msg, StreamWriter streamWriter)
            {
                SynchronizedConsoleLog(msg);
                if (streamWriter != null)
                {
                    streamWriter.WriteLine(msg);
                }
            }
        }
    }

    /// <summary>
    /// Parses the command line once. error is null on success; otherwise it holds the first problem
    /// found, and every field after that point stays null.
    /// </summary>
    class CommonConfig
    {
        public readonly String error = null;
        public readonly String lang = "en";
        public readonly String keycode1;
        public readonly String keycode2;

        public readonly String inputFolder;
        public readonly String outputFolder;
        public readonly String kfpx;

        public readonly bool report_wanted = false;

        public CommonConfig(String[] args, bool show_args)
        {
            if (show_args)
            {
                for (int i = 0; i < args.Length; ++i)
                {
                    Console.WriteLine("args[{0}] = {1}", i, args[i]);
                }
            }

            // At least three arguments guarantee that args[1] exists for the key test below. The
            // full count is checked once the number of keys is known.
            if (args.Length < 3)
            {
                error = "not enough arguments (needs at least 3, but have " + args.Length + ")";
                return;
            }

            int j = 0;
            keycode1 = args[j++];
            // The second argument counts as keycode2 when it equals the first or is exactly 24
            // characters long; otherwise the single key is used for both. Example: "key kfp in
            // out" gives j = 1 and needs 4 arguments, while "key1 key2 kfp in out" gives j = 2 and
            // needs 5.
            if (args[j].Equals(keycode1) || args[j].Length == 24)
            {
                keycode2 = args[j++];
            }
            else
            {
                keycode2 = keycode1;
            }

            if (args.Length < j + 3)
            {
                error = "not enough arguments (needs at least " + (j + 3) + ", but have " + args.Length + ")";
                return;
            }

            // The profile file and both folders must already exist. The first one missing sets
            // error and stops parsing.
            kfpx = args[j++];
            if (!File.Exists(kfpx))
            {
                error = "the given kfpx file is not usable: " + kfpx;
                return;
            }

            inputFolder = args[j++];
            if (!Directory.Exists(inputFolder))
            {
                error = "the given inputfolder is not usable: " + inputFolder;
                return;
            }

            outputFolder = args[j++];
            if (!Directory.Exists(outputFolder))
            {
                error = "the given outputfolder is not usable : " + outputFolder;
                return;
            }

            // now check all optional arguments
            for (int i = j; i < args.Length; ++i)
            {
                String arg = args[i];
                // --report is the only option. Any other argument starting with a dash is an
                // error, and arguments without a dash are ignored.
                if (arg.Equals("--report"))
                {
                    report_wanted = true;
                }
                else if (arg.StartsWith("-"))
                {
                    error = "invalid option: " + arg;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Thread-safe input queue for the PDF files we have to process.
    /// </summary>
    public static class InputQueue
    {
        /// <summary>
        /// Shared by all threads; next locks on this list object itself.
        /// </summary>
        private static List<String> inputFiles = new List<String>();

        /// <summary>
        /// collect as input all files in the given directory except for subdirectories
        /// </summary>
        public static void collect(String inputFolder)
        {
            // Directory.GetFiles returns only the files directly in this folder; it neither lists
            // nor enters subfolders.
            String[] files = Directory.GetFiles(inputFolder);
            foreach (var input in files)
            {
                // The dot test runs on the full path, so any path with a dot after its first
                // character is enqueued, including one whose only dot is in a folder name.
                if (File.Exists(input) && input.IndexOf(".") > 0)
                {
                    inputFiles.Add(input);
                    Console.WriteLine("enqueued " + input);
                }
            }
        }

        /// <summary>
        /// returns the next file to process, or null if there are no more files
        /// </summary>
        public static String next()
        {
            // The lock makes the empty check and the removal a single step, so two workers never
            // get the same path.
            Monitor.Enter(inputFiles);
            try
            {
                if (inputFiles.Count == 0)
                    return null;

                // Taking from the front keeps the order in which GetFiles returned the files.
                var tmp = inputFiles[0];
                inputFiles.RemoveAt(0);
                return tmp;
            } finally
            {
                Monitor.Exit(inputFiles);
            }
        }

        /// <summary>
        /// Returns the number of currently enqueued files.
        /// </summary>
        public static int size()
        {
            // Read without the lock; ProcessInputFiles calls it before any worker starts.
            return inputFiles.Count;
        }
    }
}
