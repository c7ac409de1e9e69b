// Stand-in for Windows PowerShell's engine (System.Management.Automation), which this machine
// lacks: only the members that Launcher.cs calls. Invoke hands the command to pwsh.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management.Automation.Runspaces;
using System.Text;
using Microsoft.PowerShell;

namespace Microsoft.PowerShell {
    public enum ExecutionPolicy { Unrestricted, RemoteSigned, AllSigned, Restricted, Default, Bypass, Undefined }
}

namespace System.Management.Automation.Runspaces {
    public enum PSThreadOptions { Default, UseNewThread, ReuseThread, UseCurrentThread }
    public class InitialSessionState {
        public ExecutionPolicy ExecutionPolicy;
        public static InitialSessionState CreateDefault() { return new InitialSessionState(); }
    }
    public static class RunspaceFactory {
        public static Runspace CreateRunspace(InitialSessionState state) { return new Runspace { State = state }; }
    }
    public class Runspace : IDisposable {
        internal InitialSessionState State;
        public System.Threading.ApartmentState ApartmentState;
        public PSThreadOptions ThreadOptions;
        public void Open() { }
        public void Dispose() { }
    }
}

namespace System.Management.Automation {
    public class ErrorRecord {
        private readonly string text;
        public ErrorRecord(string text) { this.text = text; }
        public override string ToString() { return text; }
    }
    public class PSDataStreams { public readonly List<ErrorRecord> Error = new List<ErrorRecord>(); }
    public class PowerShell : IDisposable {
        private string command;
        public Runspace Runspace;
        public readonly PSDataStreams Streams = new PSDataStreams();
        public bool HadErrors;
        public static PowerShell Create() { return new PowerShell(); }
        public void AddCommand(string name) { command = "& " + Literal(name); }
        public void AddParameter(string name, object value) {
            string[] values = value as string[];
            command += " -" + name + " " + (values == null ? Literal(value.ToString()) : "@(" + string.Join(",", Array.ConvertAll(values, Literal)) + ")");
        }
        // Each error goes to stderr as plain text ended by a NUL, so that a message of several
        // lines stays one record; a terminating error also makes pwsh fail.
        public void Invoke() {
            string script = "try { & { " + command + " } 2>&1 | % { if ($_ -is [System.Management.Automation.ErrorRecord]) { [Console]::Error.Write(\"$_`0\") } else { $_ } } } catch { [Console]::Error.Write(\"$_`0\"); exit 1 }";
            ProcessStartInfo info = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -ExecutionPolicy " + Runspace.State.ExecutionPolicy + " -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));
            info.UseShellExecute = false; info.RedirectStandardError = true; info.StandardErrorEncoding = Encoding.UTF8;
            using (Process pwsh = Process.Start(info)) {
                foreach (string text in pwsh.StandardError.ReadToEnd().Split('\0')) if (text.Trim().Length > 0) Streams.Error.Add(new ErrorRecord(text.Trim()));
                pwsh.WaitForExit();
                HadErrors = Streams.Error.Count > 0 || pwsh.ExitCode != 0;
            }
        }
        private static string Literal(string value) { return "'" + value.Replace("'", "''") + "'"; }
        public void Dispose() { }
    }
}
