# Tells which Revit version saved a file, from the BasicFileInfo stream that Revit writes into
# every .rvt, .rfa, .rte and .rft file. Loads the compound file reader that the tools share.

if (-not ('RevitMetadata' -as [type])) {
    Add-Type -Path (Join-Path $PSScriptRoot 'Read-RevitMetadata.cs')
}

function Get-RevitVersion {
    param([Parameter(Mandatory = $true)][string]$Path)

    $text = [System.Text.Encoding]::Unicode.GetString([RevitMetadata]::ReadStream($Path, 'BasicFileInfo'))

    # Revit 2019 and later write "Format: 2019"; older releases name the year in the product,
    # "Autodesk Revit 2018" or "Autodesk Revit Architecture 2015". Both write the build after
    # "Build: ", the older ones as "(Build: 20170106_1515(x64))".
    if ($text -match 'Format: (\d{4})' -or $text -match 'Autodesk Revit (?:\w+ )?(\d{4})') {
        $year = $Matches[1]
    } else {
        throw "$Path has no Revit version."
    }
    $build = ''
    if ($text -match 'Build: (\d[^\s()]*(?:\(x\d+\))?)') {
        $build = $Matches[1]
    }
    [pscustomobject]@{ File = $Path; Version = $year; Build = $build }
}
