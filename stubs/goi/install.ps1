# Stands in for the install script of the installed tool, which is not part of this project.
# Prints its steps as "[i/7] text" and appends each line to install_log.txt beside itself; a short
# pause stands in for the work of each step, so that the installer's progress can be seen.
param([switch]$TuExe)
$ErrorActionPreference = "Stop"
$log = Join-Path $PSScriptRoot "install_log.txt"
for ($i = 0; $i -le 7; $i++) {
    $dong = "[$i/7] buoc $i xong"
    Write-Output $dong
    Add-Content -Path $log -Value $dong -Encoding utf8
    Start-Sleep -Milliseconds 300
}
exit 0
