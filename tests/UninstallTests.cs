using System;
using System.IO;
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
}
