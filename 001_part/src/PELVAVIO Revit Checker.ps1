# PELVAVIO Revit Checker: tells which Revit version saved each file. The launcher runs this
# script with -Files (from Explorer's right-click verb or the command line), with -Preview
# (from --preview), or with nothing (from the Start-menu or desktop shortcut).
param([string[]]$Files, [string]$Preview)

. (Join-Path $PSScriptRoot 'RevitVersion.Core.ps1')
. (Join-Path $PSScriptRoot 'RevitTools.ps1')
Add-Type -AssemblyName System.Windows.Forms, System.Drawing

if ($Preview) {
    try {
        $png = Get-RevitPreview -Path $Preview
    } catch {
        Write-Error $_.Exception.GetBaseException().Message
        return
    }
    $box = New-Object System.Windows.Forms.PictureBox
    $box.Image = [System.Drawing.Image]::FromStream((New-Object System.IO.MemoryStream (, $png)))
    $box.Dock = 'Fill'
    $box.SizeMode = 'Zoom'
    $form = New-Object System.Windows.Forms.Form
    $form.Text = [System.IO.Path]::GetFileName($Preview)
    $form.ClientSize = $box.Image.Size
    $form.Controls.Add($box)
    [void]$form.ShowDialog()
    return
}

if (-not $Files) {
    $dialog = New-Object System.Windows.Forms.OpenFileDialog
    $dialog.Title = 'Choose Revit files'
    $dialog.Filter = 'Revit files (*.rvt;*.rfa;*.rte;*.rft)|*.rvt;*.rfa;*.rte;*.rft'
    $dialog.Multiselect = $true
    # Cancel ends quietly.
    if ($dialog.ShowDialog() -ne 'OK') {
        return
    }
    $Files = $dialog.FileNames
}

# A file that can't be read gets an error naming it, and the others are still shown; the
# launcher then shows the first error.
$lines = foreach ($file in $Files) {
    try {
        $info = Get-RevitVersion -Path $file
        '{0}: Revit {1}, build {2}' -f [System.IO.Path]::GetFileName($file), $info.Version, $info.Build
    } catch {
        Write-Error $_.Exception.GetBaseException().Message
    }
}
if ($lines) {
    [void][System.Windows.Forms.MessageBox]::Show(($lines -join "`r`n"), 'PELVAVIO Drawings')
}
