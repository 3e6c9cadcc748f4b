# Stand-in for a release package's own install.ps1 (stubs/UpdateServer). The real script copies the
# add-in build of each year into %APPDATA%\Autodesk\Revit\Addins\<year>; this one only lists what
# it would copy and changes nothing.
param([int[]]$Versions)
foreach ($v in $Versions) {
    $src = Join-Path $PSScriptRoot $v
    if (-not (Test-Path -LiteralPath $src)) { Write-Output ('No build for Revit ' + $v); continue }
    $dst = Join-Path $env:APPDATA ('Autodesk\Revit\Addins\' + $v)
    Get-ChildItem -LiteralPath $src -Recurse -File | ForEach-Object { Write-Output ('would copy ' + $_.Name + ' -> ' + $dst) }
}
