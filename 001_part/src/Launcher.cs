using System;
using System.Runtime.InteropServices;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using Microsoft.PowerShell;

class Launcher {

    // sets the AppUserModelID so Windows shows our icon in the taskbar
    // instead of the generic PowerShell icon
    [DllImport("shell32.dll", EntryPoint = "SetCurrentProcessExplicitAppUserModelID")]
    private static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string id);

    [STAThread]
    static void Main(string[] args)
    {
        try
        {
            // set this before anything else happens
            SetCurrentProcessExplicitAppUserModelID("PELVAVIODrawings.RevitVersionChecker");

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;

            // create a runspace that shares our STA thread
            InitialSessionState iss = InitialSessionState.CreateDefault();
            iss.ExecutionPolicy = ExecutionPolicy.Bypass;

            using (Runspace runspace = RunspaceFactory.CreateRunspace(iss))
            {
                // share our STA thread so UI objects live on the right thread
                runspace.ApartmentState = ApartmentState.STA;
                runspace.ThreadOptions = PSThreadOptions.UseCurrentThread;
                runspace.Open();

                using (PowerShell ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;

                    ps.AddCommand(Path.Combine(baseDir, "PELVAVIO Revit Checker.ps1"));

                    // handle --preview flag
                    if (args.Length == 2 && args[0] == "--preview")
                    {
                        ps.AddParameter("Preview", args[1]);
                    }
                    else if (args.Length > 0)
                    {
                        ps.AddParameter("Files", args);
                    }

                    ps.Invoke();

                    if (ps.HadErrors)
                    {
                        throw new Exception(ps.Streams.Error[0].ToString());
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "PELVAVIO Drawings"
            );
        }
    }
}
