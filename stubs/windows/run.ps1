# STAND-IN helper of powershell.exe (this folder): loads the stand-in cmdlets, then runs the script
# file, command or encoded command it was given, as powershell.exe would.
param([string]$Mode, [string]$Payload)
Import-Module (Join-Path $PSScriptRoot 'IdmStubs.psm1') -Force -DisableNameChecking
switch ($Mode) {
    'file' { & $Payload @args; exit $LASTEXITCODE }
    'encoded' { . ([scriptblock]::Create([Text.Encoding]::Unicode.GetString([Convert]::FromBase64String($Payload)))) }
    default { . ([scriptblock]::Create($Payload)) }
}
