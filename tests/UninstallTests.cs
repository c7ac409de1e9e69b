using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

public class UninstallTests {
    private static readonly Type Setup = Assembly.Load("Uninstall").GetType("Setup");
    private static string Verb(string extension) { return @"Software\Classes\SystemFileAssociations\" + extension + @"\shell\PELVAVIODrawings.RevitVersion"; }

    [Fact]
    public void RemovesOnlyTheVerbsOfThisInstall() {
        string root = (string)Setup.GetField("Root", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Verb(".rvt") + @"\command")) key.SetValue("", "\"" + Path.Combine(root, "PELVAVIO Revit Checker.exe") + "\" \"%1\"");
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Verb(".rfa") + @"\command")) key.SetValue("", "\"C:\\Other\\Viewer.exe\" \"%1\"");
        try {
            Setup.GetMethod("ConfigureMenu", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { false });
            Assert.Null(Registry.CurrentUser.OpenSubKey(Verb(".rvt")));
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(Verb(".rfa") + @"\command"));
        } finally { Registry.CurrentUser.DeleteSubKeyTree(Verb(".rfa"), false); }
    }

    [Fact]
    public void SetupUnpacksExactlyTheOwnedFiles() {
        Type setup = Assembly.Load("Setup").GetType("Setup");
        string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        setup.GetMethod("Extract", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { target });
        string[] owned = (string[])setup.GetField("OwnedFiles", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.Equal(owned.OrderBy(name => name), Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(name => name));
    }
}
