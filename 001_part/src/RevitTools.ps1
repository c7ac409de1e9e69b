# Reads the preview image that Revit stores in a file. Needs RevitVersion.Core.ps1 loaded first,
# for the compound file reader.

function Get-RevitPreview {
    param([Parameter(Mandatory = $true)][string]$Path)

    $data = [RevitMetadata]::ReadStream($Path, 'RevitPreview4.0')

    # The stream starts with a header of Revit's own; the PNG image follows from its signature.
    # Latin-1 maps each byte to one character, so the string index is the byte offset.
    $signature = [char]0x89 + 'PNG' + "`r`n" + [char]0x1A + "`n"
    $start = [System.Text.Encoding]::GetEncoding(28591).GetString($data).IndexOf($signature, [System.StringComparison]::Ordinal)
    if ($start -lt 0) {
        throw "$Path has no preview image."
    }
    $png = New-Object byte[] ($data.Length - $start)
    [System.Array]::Copy($data, $start, $png, 0, $png.Length)
    , $png
}
