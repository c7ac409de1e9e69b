using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using OpenMcdf;
using Xunit;

public class ScriptTests {
    // Makes a Revit-like compound file with the given root streams.
    private static string Sample(string name, OpenMcdf.Version version, params object[] streams) {
        string path = Path.Combine(Path.GetTempPath(), name);
        using (RootStorage root = RootStorage.Create(path, version))
            for (int i = 0; i < streams.Length; i += 2) using (CfbStream stream = root.CreateStream((string)streams[i])) stream.Write((byte[])streams[i + 1], 0, ((byte[])streams[i + 1]).Length);
        return path;
    }

    // BasicFileInfo: binary fields, then UTF-16LE text.
    private static byte[] Info(string text) { return Combine(new byte[] { 4, 0, 0, 0, 9, 1 }, Encoding.Unicode.GetBytes(text)); }
    private static byte[] Combine(byte[] a, byte[] b) { byte[] all = new byte[a.Length + b.Length]; a.CopyTo(all, 0); b.CopyTo(all, a.Length); return all; }

    private static string Pwsh(string script) {
        ProcessStartInfo info = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(". ./RevitVersion.Core.ps1; . ./RevitTools.ps1; " + script)));
        info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory; info.UseShellExecute = false; info.RedirectStandardOutput = true;
        using (Process pwsh = Process.Start(info)) { string output = pwsh.StandardOutput.ReadToEnd(); pwsh.WaitForExit(); return output.Trim(); }
    }

    [Fact]
    public void ChecksBothFormsAndNamesAFileThatIsNotRevit() {
        string recent = Sample("recent.rfa", OpenMcdf.Version.V3, "Contents", new byte[100], "BasicFileInfo", Info("Format: 2019\r\nBuild: 20180216_1515(x64)\r\n"), "PartAtom", new byte[10]);
        string older = Sample("older.rvt", OpenMcdf.Version.V4, "BasicFileInfo", Info("Revit Build: Autodesk Revit Architecture 2015 (Build: 20140223_1515(x64))\r\n"));
        string bad = Path.Combine(Path.GetTempPath(), "notes.rvt"); File.WriteAllText(bad, "not a Revit file");
        string output = Pwsh("foreach ($file in '" + recent + "', '" + older + "', '" + bad + "') { try { $info = Get-RevitVersion $file; 'Revit {0} {1}' -f $info.Version, $info.Build } catch { $_.Exception.GetBaseException().Message } }");
        Assert.Equal("Revit 2019 20180216_1515(x64)\nRevit 2015 20140223_1515(x64)\n" + bad + " is not a Revit file.", output);
    }

    // Over 7 MB, the FAT outgrows the header's 109 entries and goes on in DIFAT sectors.
    [Fact]
    public void ReturnsThePreviewWholeFromALargeStream() {
        byte[] png = new byte[8 << 20]; new Random(2).NextBytes(png); new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }.CopyTo(png, 0);
        string file = Sample("preview.rvt", OpenMcdf.Version.V3, "BasicFileInfo", Info("Format: 2021\r\n"), "RevitPreview4.0", Combine(new byte[300], png));
        Pwsh("[System.IO.File]::WriteAllBytes('" + file + ".png', (Get-RevitPreview '" + file + "'))");
        Assert.Equal(png, File.ReadAllBytes(file + ".png"));
    }
}
