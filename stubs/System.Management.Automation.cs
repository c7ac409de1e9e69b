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
        public ExecutionPolicy ExecutionPolicy { get; set; }
        public static InitialSessionState CreateDefault() { return new InitialSessionState(); }
    }
    public static class RunspaceFactory {
        public static Runspace CreateRunspace(InitialSessionState state) { return new Runspace { State = state }; }
    }
    public class Runspace : IDisposable {
        internal InitialSessionState State;
        public System.Threading.ApartmentState ApartmentState { get; set; }
        public PSThreadOptions ThreadOptions { get; set; }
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
    public class PSDataStreams {
        public List<ErrorRecord> Error { get; } = new List<ErrorRecord>();
    }
    public class PowerShell : IDisposable {
        private string command;
        private readonly StringBuilder parameters = new StringBuilder();
        public Runspace Runspace { get; set; }
        public PSDataStreams Streams { get; } = new PSDataStreams();
        public bool HadErrors { get; private set; }
        public static PowerShell Create() { return new PowerShell(); }
        public PowerShell AddCommand(string name) { command = Literal(name); return this; }
        public PowerShell AddParameter(string name, object value) {
            string[] values = value as string[];
            parameters.Append(" -" + name + " " + (values == null ? Literal(value.ToString()) : "@(" + string.Join(",", Array.ConvertAll(values, Literal)) + ")"));
            return this;
        }
        // Each error the script writes goes to stderr as plain text ended by a NUL, so that
        // multi-line messages stay one record; a terminating error also makes pwsh fail.
        public void Invoke() {
            string script = "try { & { & " + command + parameters + " } 2>&1 | ForEach-Object { if ($_ -is [System.Management.Automation.ErrorRecord]) { [Console]::Error.Write($_.ToString() + [char]0) } else { $_ } } } catch { [Console]::Error.Write($_.ToString() + [char]0); exit 1 }";
            ProcessStartInfo info = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -ExecutionPolicy " + Runspace.State.ExecutionPolicy + " -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));
            info.UseShellExecute = false; info.RedirectStandardError = true; info.StandardErrorEncoding = Encoding.UTF8;
            using (Process pwsh = Process.Start(info)) {
                foreach (string text in pwsh.StandardError.ReadToEnd().Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
                    if (text.Trim().Length > 0) Streams.Error.Add(new ErrorRecord(text.Trim()));
                pwsh.WaitForExit();
                HadErrors = Streams.Error.Count > 0 || pwsh.ExitCode != 0;
            }
        }
        private static string Literal(string value) { return "'" + value.Replace("'", "''") + "'"; }
        public void Dispose() { }
    }
}
