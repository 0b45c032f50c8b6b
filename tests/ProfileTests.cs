using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using ValdeVo.PDFEngine;
using Xunit;
using static ValdeVo.PDFEngine.CError;
using static ValdeVo.PDFEngine.CPreflight;
using Worker = ValdeVo.Sample.pdfToolboxDotNetSampleThreadSafe.Worker;

public class ProfileTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temporary folder;
    /// nothing deletes it afterwards.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;

    private string Write(string name, string text)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    private static TStringID EngineString(string value)
    {
        var id = new TStringID();
        CStrings.Store(id, value);
        return id;
    }

    /// <summary>Runs the worker's per-file job as Worker.Run does, and gives back the log.</summary>
    private PTB_EError DoKfpProfile(string kfp, string pdf, string resultPDF, string report, out string log)
    {
        string logFile = Path.Combine(dir, "job.log");
        var userData = new Worker.UserData { destFile = resultPDF, tab = "", logstream = new StreamWriter(logFile) };
        try
        {
            // The method is looked up by name because it is private and static. If the job throws,
            // Invoke wraps the exception in a TargetInvocationException, and the finally block
            // still collects the log.
            MethodInfo job = typeof(Worker).GetMethod("doKfpProfile", BindingFlags.NonPublic | BindingFlags.Static);
            return (PTB_EError)job.Invoke(null, new object[] { kfp, pdf, resultPDF, report, userData });
        }
        finally
        {
            // Closing flushes the StreamWriter's buffer; reading the file before this could miss
            // the last lines.
            userData.logstream.Close();
            log = File.ReadAllText(logFile);
        }
    }

    /// <summary>Calls a callback with the user data behind a pointer, as the engine does, and gives back the log.</summary>
    private string Callback(string destFile, Action<IntPtr> call)
    {
        string logFile = Path.Combine(dir, "callback.log");
        // The handle keeps the UserData alive while its pointer is in use. It must be freed in the
        // finally block or the object leaks, and its Target is read before Free because it is gone
        // afterwards.
        var handle = GCHandle.Alloc(new Worker.UserData { destFile = destFile, tab = "", logstream = new StreamWriter(logFile) });
        try
        {
            call(GCHandle.ToIntPtr(handle));
        }
        finally
        {
            ((Worker.UserData)handle.Target).logstream.Close();
            handle.Free();
        }
        return File.ReadAllText(logFile);
    }

    [Fact]
    public void ProfileRunLogsEachStepSavesThePdfAndWritesTheReport()
    {
        string kfp = Write("check.kfpx", "# checks\nparam test=1\nparam other=keep\n\nrule Info has-font /Font\nrule Warning RGB-used /DeviceRGB\nrule Error uses-JavaScript /JavaScript\nfixup Save-unchanged\n");
        string pdf = Write("in.pdf", "%PDF-1.4\n1 0 obj << /Type /Pages /Kids [2 0 R] >>\n2 0 obj << /Type /Page /Font 3 0 R /ColorSpace /DeviceRGB /AA /JavaScript >>\n");
        string resultPDF = Path.Combine(dir, "out.pdf"), report = Path.Combine(dir, "out.xml");

        Assert.Equal(PTB_EError.PTB_KERR_Ok, DoKfpProfile(kfp, pdf, resultPDF, report, out string log));

        Assert.Contains("Running preflight profile '" + kfp + "'", log);
        Assert.Contains("Sequence step begins with Profile: \"check\"", log);
        Assert.Contains("100%", log);
        Assert.Contains("Hit with severity 'Info': has-font", log);
        Assert.Contains("Hit with severity 'Warning': RGB-used", log);
        Assert.Contains("Hit with severity 'Error': uses-JavaScript", log);
        Assert.Contains("Saving PDF file: " + resultPDF, log);
        // The worker's tab here is "", yet the fixup lines start with a tab.
        Assert.Contains("\tFixup \"Save-unchanged\"" + Environment.NewLine + "\t  Status: Success", log);
        Assert.Contains("Sequence result: Error", log);
        Assert.Contains("Sequence step ends", log);
        Assert.Contains("Creating XMLV2 report '" + report + "'", log);
        // The fixup changes nothing, so the saved file must equal the input byte for byte.
        Assert.Equal(File.ReadAllBytes(pdf), File.ReadAllBytes(resultPDF));
        XElement xml = XElement.Load(report);
        // The profile gives test=1, so "100" only appears if the worker's dyn-param callback sets
        // a new value for test. The parameter other must pass through unchanged.
        Assert.Equal("100", xml.Elements("parameter").Single(p => (string)p.Attribute("name") == "test").Attribute("value").Value);
        Assert.Equal("keep", xml.Elements("parameter").Single(p => (string)p.Attribute("name") == "other").Attribute("value").Value);
        Assert.Contains(xml.Elements("hit"), hit => (string)hit.Attribute("rule") == "RGB-used" && (string)hit.Attribute("severity") == "Warning");
    }

    [Fact]
    public void ProfileRunOnAFileThatIsNoPdfLogsTheEngineErrorAndSavesNothing()
    {
        string kfp = Write("check.kfpx", "fixup Save-unchanged\n");
        string resultPDF = Path.Combine(dir, "out.pdf"), report = Path.Combine(dir, "out.xml");

        // "plain text" lacks the %PDF- header, so the preflight stops before reading the profile,
        // and neither the save nor the report can happen.
        Assert.Equal(PTB_EError.PTB_KERR_NotPDF, DoKfpProfile(kfp, Write("in.txt", "plain text"), resultPDF, report, out string log));

        Assert.Contains("PTB_EError: 0x", log);
        Assert.Contains("( the file is not a PDF file)", log);
        Assert.False(File.Exists(resultPDF));
        Assert.False(File.Exists(report));
    }

    [Fact]
    public void CallbacksLogOtherSeveritiesAndReasonsAndChooseTheSavePath()
    {
        string log = Callback("dest.pdf", p =>
        {
            // Severity 99 is outside the enum, and the log shows an empty name for it.
            Worker.hitCB(new TResultID(), "odd-rule", new THitID(), (PTB_PRCERuleCheckSeverity)99, 1, p);
            Worker.fixupCB("Fix", PTB_EFixupState.Fixup_Failure, EngineString("disk full"), p);
        });
        Assert.Contains("Hit with severity '': odd-rule", log);
        // With tab "", the status lines are indented by two spaces only.
        Assert.Contains("Fixup \"Fix\"" + Environment.NewLine + "  Status: Failure" + Environment.NewLine + "  Reason: disk full", log);

        Callback("dest.pdf", p =>
        {
            // When destFile is set, the save callback and sequenceSaveCB (for any reason except
            // Seq_Report) return destFile instead of the path the engine offers. For Seq_Report
            // they return null.
            Assert.Equal("dest.pdf", Worker.saveCB(new TResultID(), default, default, default, default, default, EngineString("engine.pdf"), p));
            Assert.Equal("dest.pdf", Worker.sequenceSaveCB((PTB_ESequenceReason)99, EngineString("engine.pdf"), p));
            Assert.Null(Worker.sequenceSaveCB(PTB_ESequenceReason.Seq_Report, EngineString("report.xml"), p));
        });
        Callback(null, p =>
        {
            // Without destFile, the engine's current path is returned. A fresh TStringID has id 0,
            // which is never valid, so the last call gives null.
            Assert.Equal("engine.pdf", Worker.saveCB(new TResultID(), default, default, default, default, default, EngineString("engine.pdf"), p));
            Assert.Equal("engine.pdf", Worker.sequenceSaveCB((PTB_ESequenceReason)99, EngineString("engine.pdf"), p));
            Assert.Null(Worker.saveCB(new TResultID(), default, default, default, default, default, new TStringID(), p));
        });
    }
}
