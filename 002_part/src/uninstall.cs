/*
 * Installs or removes a per-user desktop tool, and one executable does both jobs depending on
 * whether it carries an embedded "payload" resource. With the payload, Main extracts the zip to a
 * temp staging folder, copies the owned files into a folder under local app data, and adds
 * right-click verbs, shortcuts and an uninstall registry entry. Without it, Main relaunches itself
 * from a temp copy with --remove. That copy asks for confirmation and undoes each step, touching
 * only items whose targets point back into Root. OwnedFiles and Root are shared by every step, so
 * one list defines what is extracted, installed and deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

internal class Setup {
    private const string AppName = "PELVAVIO Revit Version Checker";
    private const string Version = PELVAVIORelease.Version;
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PELVAVIODrawings.RevitVersion";
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"PELVAVIO Drawings\Revit Version Checker");
    private static readonly string StartLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk");
    private static readonly string DesktopLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk");
    /// <summary>
    /// ConfigureMenu loops over this same list both to add and to remove verbs, so an extension
    /// dropped from it would leave an earlier verb behind on removal.
    /// </summary>
    private static readonly string[] Extensions = { ".rvt", ".rfa", ".rte", ".rft" };
    /// <summary>
    /// OwnedFiles is the whitelist for extraction, the copy list for install and the delete list
    /// for removal. A package entry not named here aborts Extract, and a file not named here is
    /// never deleted.
    /// </summary>
    private static readonly string[] OwnedFiles = {
        "PELVAVIO Revit Checker.exe", "PELVAVIO Revit Checker.ps1", "RevitVersion.Core.ps1", "RevitTools.ps1",
        "Read-RevitMetadata.cs", "PELVAVIO Logo.png", "PELVAVIO.ico", "AppInfo.json", "Terms.txt", "Privacy.txt",
        "README.txt", "Uninstall.exe"
    };
    [DllImport("shell32.dll")] private static extern void SHChangeNotify(uint eventId, uint flags, IntPtr item1, IntPtr item2);
    [STAThread] private static int Main(string[] args) {
        System.Windows.Forms.Application.EnableVisualStyles(); System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // Setup.exe is this file built with the payload: it installs instead. Only the desktop
        // shortcut is asked about; the Start-menu one is always added.
        if (Assembly.GetExecutingAssembly().GetManifestResourceInfo("payload") != null) {
            try { Install(System.Windows.Forms.MessageBox.Show("Add a desktop shortcut for the PELVAVIO Drawings checker?", AppName, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes); System.Windows.Forms.MessageBox.Show("PELVAVIO Revit Version Checker has been installed.", AppName); return 0; }
            catch (Exception ex) { System.Windows.Forms.MessageBox.Show(ex.Message, AppName); return 1; }
        }
        // Any run without --remove as the first argument copies itself to a uniquely named temp
        // file, starts that copy with --remove and exits at once. This way the Uninstall.exe in
        // Root is not the running image when the copy deletes it.
        if (args.Length == 0 || args[0] != "--remove") {
            string copy = Path.Combine(Path.GetTempPath(), "PELVAVIO-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(Assembly.GetExecutingAssembly().Location, copy); Process.Start(copy, "--remove"); return 0;
        }
        try {
            if (System.Windows.Forms.MessageBox.Show("Remove the PELVAVIO Drawings checker, its shortcuts and right-click menu?\n\nYour Revit files and exported reports are kept.", AppName, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes) return 0;
            // Only listed files are deleted, so any other file left in Root keeps the folder; the
            // folder is removed only when it ends up empty.
            foreach (string name in OwnedFiles) { string path = Path.Combine(Root, name); if (File.Exists(path)) File.Delete(path); }
            if (Directory.Exists(Root) && Directory.GetFileSystemEntries(Root).Length == 0) Directory.Delete(Root);
            // Each removal checks ownership first: ConfigureMenu(false) skips verbs whose command
            // does not start with the quoted checker path, and DeleteShortcut skips links aimed
            // elsewhere. Passing false to DeleteSubKeyTree ignores a missing key.
            ConfigureMenu(false); DeleteShortcut(StartLink); DeleteShortcut(DesktopLink); Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            System.Windows.Forms.MessageBox.Show("PELVAVIO Revit Version Checker has been removed.", AppName); return 0;
        } catch (Exception ex) { System.Windows.Forms.MessageBox.Show("Close the checker and try uninstalling again.\n\n" + ex.Message, AppName); return 1; }
        finally {
            // The running temp copy cannot delete itself, so whatever the answer or outcome a hidden
            // PowerShell process waits two seconds for this process to exit and then removes the
            // file. Single quotes are doubled because the path sits inside a single-quoted PowerShell
            // literal.
            string self = Assembly.GetExecutingAssembly().Location; string script = "Start-Sleep -Seconds 2; Remove-Item -LiteralPath '" + self.Replace("'", "''") + "' -Force";
            // -EncodedCommand expects Base64 of UTF-16LE text, hence Encoding.Unicode, and it
            // spares quoting the script on the command line.
            ProcessStartInfo info = new ProcessStartInfo("powershell.exe", "-NoProfile -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));
            // CreateNoWindow only takes effect when UseShellExecute is false.
            info.UseShellExecute = false; info.CreateNoWindow = true; Process.Start(info);
        }
    }
    /// <summary>
    /// An entry is accepted only when its FullName exactly equals an OwnedFiles name, so names with
    /// folder parts or unknown names throw before that entry is written. Afterwards every listed
    /// file must exist. Files written before a throw stay in target for the caller to clean up.
    /// </summary>
    private static void Extract(string target) {
        Directory.CreateDirectory(target);
        using (Stream package = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload")) using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(package, System.IO.Compression.ZipArchiveMode.Read))
            foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries) { if (Array.IndexOf(OwnedFiles, entry.FullName) < 0) throw new InvalidDataException("Unexpected package entry."); using (Stream input = entry.Open()) using (Stream output = File.Create(Path.Combine(target, entry.FullName))) input.CopyTo(output); }
        foreach (string expected in OwnedFiles) if (!File.Exists(Path.Combine(target, expected))) throw new InvalidDataException("Missing package file: " + expected);
    }
    private static void Install(bool desktop) {
        // A fresh GUID folder keeps staging apart from other runs. The finally block deletes only
        // listed files and then the folder if it is empty, whether the install succeeds or throws.
        string staging = Path.Combine(Path.GetTempPath(), "PELVAVIO-Setup-" + Guid.NewGuid().ToString("N"));
        try {
            // The package is extracted and checked before Root is touched, so a bad package fails
            // without changing an existing install.
            Extract(staging); Directory.CreateDirectory(Root);
            // Overwriting lets a reinstall replace files in place. A file held open by a running
            // checker makes Copy throw, and Main shows that message.
            foreach (string name in OwnedFiles) File.Copy(Path.Combine(staging, name), Path.Combine(Root, name), true);
            ConfigureMenu(true); Shortcut(StartLink); if (desktop) Shortcut(DesktopLink);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
                // The uninstall entry is written only after the files, menu and shortcuts succeed.
                // UninstallString is quoted because Root contains spaces.
                key.SetValue("DisplayName", AppName); key.SetValue("DisplayVersion", Version); key.SetValue("Publisher", "PELVAVIO Drawings"); key.SetValue("InstallLocation", Root);
                key.SetValue("DisplayIcon", Path.Combine(Root, "PELVAVIO Revit Checker.exe")); key.SetValue("UninstallString", "\"" + Path.Combine(Root, "Uninstall.exe") + "\"");
                key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1);
            }
        } finally { foreach (string name in OwnedFiles) { string path = Path.Combine(staging, name); if (File.Exists(path)) File.Delete(path); } if (Directory.Exists(staging) && Directory.GetFileSystemEntries(staging).Length == 0) Directory.Delete(staging); }
    }
    /// <summary>
    /// For each extension, adding writes a label, single selection, an icon and a command that
    /// passes the clicked file as "%1". Removal deletes a verb only when its command starts with
    /// the quoted checker path in Root, so a verb under the same key pointing elsewhere is kept.
    /// </summary>
    private static void ConfigureMenu(bool add) {
        foreach (string extension in Extensions) {
            string verb = @"Software\Classes\SystemFileAssociations\" + extension + @"\shell\PELVAVIODrawings.RevitVersion";
            if (add) {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(verb)) { key.SetValue("", "Check Revit version with PELVAVIO Drawings"); key.SetValue("MultiSelectModel", "Single"); key.SetValue("Icon", "\"" + Path.Combine(Root, "PELVAVIO.ico") + "\""); }
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(verb + @"\command")) key.SetValue("", "\"" + Path.Combine(Root, "PELVAVIO Revit Checker.exe") + "\" \"%1\"");
            } else {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(verb + @"\command")) if (key == null || !Convert.ToString(key.GetValue("")).StartsWith("\"" + Path.Combine(Root, "PELVAVIO Revit Checker.exe") + "\"", StringComparison.OrdinalIgnoreCase)) continue;
                Registry.CurrentUser.DeleteSubKeyTree(verb, false);
            }
        }
        // Called once after all extensions are processed, in both directions.
        SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }
    /// <summary>
    /// Drives the WScript.Shell COM object by late binding. CreateShortcut returns a link object
    /// for the path, and its target, working directory, description and icon (index 0 of the .ico)
    /// are set before Save writes the .lnk. Both COM objects are released in finally even when a
    /// call throws.
    /// </summary>
    private static void Shortcut(string path) { Type shell = Type.GetTypeFromProgID("WScript.Shell"); object shellObject = Activator.CreateInstance(shell); object link = null; try { link = shell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shellObject, new object[] { path }); Type type = link.GetType(); type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { Path.Combine(Root, "PELVAVIO Revit Checker.exe") }); type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Root }); type.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { AppName }); type.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { Path.Combine(Root, "PELVAVIO.ico") + ",0" }); type.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null); } finally { if (link != null) Marshal.ReleaseComObject(link); Marshal.ReleaseComObject(shellObject); } }
    /// <summary>
    /// Reads the link's TargetPath and deletes the file only on a case-insensitive match with the
    /// checker in Root, so a same-named shortcut to another program stays. A missing file returns
    /// before any COM object is created.
    /// </summary>
    private static void DeleteShortcut(string path) { if (!File.Exists(path)) return; Type shell = Type.GetTypeFromProgID("WScript.Shell"); object shellObject = Activator.CreateInstance(shell); object link = null; try { link = shell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shellObject, new object[] { path }); string target = Convert.ToString(link.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null)); if (string.Equals(target, Path.Combine(Root, "PELVAVIO Revit Checker.exe"), StringComparison.OrdinalIgnoreCase)) File.Delete(path); } finally { if (link != null) Marshal.ReleaseComObject(link); Marshal.ReleaseComObject(shellObject); } }
}
/// <summary>
/// Being const, the value is compiled into Setup.Version and written as DisplayVersion on install.
/// </summary>
public static class PELVAVIORelease { public const string Version = "1.4.1"; }
