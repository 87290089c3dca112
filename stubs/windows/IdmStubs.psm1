# STAND-IN cmdlets for the Windows-only cmdlets the app's scripts call, loaded by the powershell.exe
# stand-in. Adapters come from this machine (/sys/class/net, real counters); firewall rules, tasks,
# services, drivers, policy registry values and QoS policies live in the stand-in state folder
# (_winstate.py), where netsh, reg, schtasks.exe and sc.exe see them too. A link whose speed the
# kernel does not report counts as 1 Gbps unless link-speeds.json in that folder names its speed.

function LoadState([string]$Kind) {
    python3 (Join-Path $PSScriptRoot '_winstate.py') load $Kind | ConvertFrom-Json -AsHashtable
}

function SaveState([string]$Kind, $Data) {
    ConvertTo-Json -InputObject $Data -Depth 10 | python3 (Join-Path $PSScriptRoot '_winstate.py') save $Kind
}

function StateFolder {
    if ($env:IDM_STUB_STATE) { $env:IDM_STUB_STATE } else { Join-Path ($env:TMPDIR ?? '/tmp') 'idm-stub-state' }
}

function FormatSpeed([uint64]$Bps) {
    foreach ($u in @(@(1e9, 'Gbps'), @(1e6, 'Mbps'), @(1e3, 'Kbps'))) { if ($Bps -ge $u[0]) { return ('{0:0.#} {1}' -f ($Bps / $u[0]), $u[1]) } }
    "$Bps bps"
}

function Get-NetAdapter {
    [CmdletBinding()] param([Parameter(Position = 0)][string[]]$Name = '*', [switch]$Physical)
    $speedFile = Join-Path (StateFolder) 'link-speeds.json'
    $speeds = if (Test-Path $speedFile) { Get-Content -Raw $speedFile | ConvertFrom-Json -AsHashtable } else { @{} }
    $index = 0
    foreach ($dir in Get-ChildItem /sys/class/net | Sort-Object Name) {
        $n = $dir.Name; $index++
        if (-not ($Name | Where-Object { $n -like $_ })) { continue }
        $sys = "/sys/class/net/$n"
        $virtual = -not (Test-Path "$sys/device")
        if ($Physical -and $virtual) { continue }
        $oper = (Get-Content "$sys/operstate" -ErrorAction SilentlyContinue)
        $flags = [Convert]::ToInt32((Get-Content "$sys/flags"), 16)
        $up = $oper -eq 'up' -or ($oper -eq 'unknown' -and ($flags -band 1))
        $mbps = 0; try { $mbps = [int64](Get-Content "$sys/speed" -ErrorAction Stop) } catch { }
        $bps = if ($speeds.ContainsKey($n)) { [uint64]$speeds[$n] } elseif ($mbps -gt 0) { [uint64]$mbps * 1000000 } else { [uint64]1000000000 }
        $driver = if (Test-Path "$sys/device/driver") { Split-Path -Leaf (Get-Item "$sys/device/driver").Target } else { $null }
        [pscustomobject]@{
            Name = $n; ifIndex = $index
            InterfaceDescription = if ($n -eq 'lo') { 'Software Loopback Interface' } elseif ($driver) { "$driver Ethernet Adapter" } else { "$n virtual adapter" }
            Status = if ($up) { 'Up' } else { 'Down' }
            LinkSpeed = FormatSpeed $bps; Speed = $bps; Virtual = $virtual
            MacAddress = ((Get-Content "$sys/address" -ErrorAction SilentlyContinue) -replace ':', '-').ToUpper()
        }
    }
}

function Get-NetAdapterStatistics {
    [CmdletBinding()] param([Parameter(Position = 0, ValueFromPipelineByPropertyName)][string[]]$Name = '*')
    process {
        foreach ($a in Get-NetAdapter -Name $Name) {
            [pscustomobject]@{
                Name = $a.Name
                ReceivedBytes = [uint64](Get-Content "/sys/class/net/$($a.Name)/statistics/rx_bytes")
                SentBytes = [uint64](Get-Content "/sys/class/net/$($a.Name)/statistics/tx_bytes")
            }
        }
    }
}

function Get-NetFirewallRule {
    [CmdletBinding()] param([string]$Direction, [string[]]$DisplayName = '*')
    foreach ($r in (LoadState firewall).rules) {
        $dir = if ($r.dir -eq 'in') { 'Inbound' } else { 'Outbound' }
        if ($Direction -and $dir -ne $Direction) { continue }
        if (-not ($DisplayName | Where-Object { $r.name -like $_ })) { continue }
        [pscustomobject]@{ Name = $r.name; DisplayName = $r.name; Group = $r.group; Direction = $dir
            Action = (Get-Culture).TextInfo.ToTitleCase($r.action); Enabled = ($r.enable -eq 'yes').ToString(); Program = $r.program }
    }
}

function Remove-NetFirewallRule {
    [CmdletBinding(SupportsShouldProcess)] param([Parameter(ValueFromPipeline)][object[]]$InputObject, [string[]]$DisplayName)
    begin { $names = @($DisplayName | Where-Object { $_ }) }
    process { foreach ($o in $InputObject) { if ($o) { $names += $o.DisplayName } } }
    end { if ($names) { python3 (Join-Path $PSScriptRoot '_winstate.py') remove-rules @names } }
}

function New-ScheduledTaskAction { param([string]$Execute, [string]$Argument, [string]$WorkingDirectory)
    [pscustomobject]@{ Execute = $Execute; Arguments = $Argument; WorkingDirectory = $WorkingDirectory } }
function New-ScheduledTaskTrigger { param([switch]$AtLogOn, [string]$User)
    [pscustomobject]@{ AtLogOn = [bool]$AtLogOn; UserId = $User; Delay = $null } }
function New-ScheduledTaskPrincipal { param([string]$UserId, [string]$LogonType, [string]$RunLevel)
    [pscustomobject]@{ UserId = $UserId; LogonType = $LogonType; RunLevel = $RunLevel } }

function Register-ScheduledTask {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$TaskName, $Action, $Trigger, $Principal, [switch]$Force)
    $tasks = LoadState tasks
    if ($tasks.ContainsKey($TaskName) -and -not $Force) { throw 'Cannot create a file when that file already exists.' }
    $tasks[$TaskName] = @{ action = $Action; trigger = $Trigger; principal = $Principal }
    SaveState tasks $tasks
    Get-ScheduledTask -TaskName $TaskName
}

function Get-ScheduledTask {
    [CmdletBinding()] param([string]$TaskName = '*')
    $tasks = LoadState tasks
    $hits = @($tasks.Keys | Where-Object { $_ -like $TaskName })
    if (-not $hits) { Write-Error "No MSFT_ScheduledTask objects found with property 'TaskName' equal to '$TaskName'."; return }
    foreach ($n in $hits) { [pscustomobject]@{ TaskName = $n; TaskPath = '\'; State = 'Ready'; Actions = $tasks[$n].action } }
}

function Unregister-ScheduledTask {
    [CmdletBinding(SupportsShouldProcess, ConfirmImpact = 'High')] param([Parameter(Mandatory)][string]$TaskName)
    $tasks = LoadState tasks
    if (-not $tasks.ContainsKey($TaskName)) { Write-Error "No MSFT_ScheduledTask objects found with property 'TaskName' equal to '$TaskName'."; return }
    $tasks.Remove($TaskName)
    SaveState tasks $tasks
}

function Get-Service {
    [CmdletBinding()] param([Parameter(Position = 0)][string[]]$Name = '*')
    $svc = LoadState services
    foreach ($n in $Name) {
        $hits = @($svc.Keys | Where-Object { $_ -like $n })
        if (-not $hits) { Write-Error "Cannot find any service with service name '$n'."; continue }
        foreach ($h in $hits) { [pscustomobject]@{ Name = $h; Status = $svc[$h].status; StartType = $svc[$h].startType } }
    }
}

function Set-Service {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$Name, [string]$StartupType)
    $svc = LoadState services
    if (-not $svc.ContainsKey($Name)) { Write-Error "Service '$Name' was not found on computer '.'."; return }
    if ($StartupType) { $svc[$Name].startType = $StartupType }
    SaveState services $svc
}

function Start-Service {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$Name)
    $svc = LoadState services
    if (-not $svc.ContainsKey($Name)) { Write-Error "Cannot find any service with service name '$Name'."; return }
    if ($svc[$Name].startType -eq 'Disabled') { Write-Error "Service '$Name' cannot be started because it is disabled."; return }
    $svc[$Name].status = 'Running'
    SaveState services $svc
}

function Get-CimInstance {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$ClassName, [string]$Filter)
    if ($ClassName -ne 'Win32_SystemDriver') { Write-Error "Invalid class '$ClassName' (stand-in: Win32_SystemDriver only)"; return }
    $want = if ($Filter -match "Name\s*=\s*'([^']*)'") { $Matches[1] } else { '*' }
    $drivers = LoadState drivers
    foreach ($n in @($drivers.Keys | Where-Object { $_ -like $want })) {
        [pscustomobject]@{ Name = $n; State = $drivers[$n].state; StartMode = $drivers[$n].start }
    }
}

function Remove-ItemProperty {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string[]]$Path, [Parameter(Mandatory, Position = 1)][string[]]$Name)
    foreach ($p in $Path) {
        if ($p -notmatch '^HKLM:\\?(.*)$') { Microsoft.PowerShell.Management\Remove-ItemProperty -Path $p -Name $Name; continue }
        $key = 'HKLM\' + $Matches[1].TrimEnd('\')
        $policy = LoadState policy
        $k = @($policy.Keys | Where-Object { $_ -eq $key })[0]
        $present = if ($k) { @($Name | Where-Object { $policy[$k].ContainsKey($_) }) } else { @() }
        if (-not $present) { Write-Error "Property $Name does not exist at path $p."; continue }
        foreach ($n in $present) { $policy[$k].Remove($n) }
        SaveState policy $policy
    }
}

function Get-NetQosPolicy {
    [CmdletBinding()] param([string]$Name = '*', [string]$PolicyStore = 'localhost')
    foreach ($q in (LoadState qos)) {
        if ($q.store -eq $PolicyStore -and $q.name -like $Name) {
            [pscustomobject]@{ Name = $q.name; AppPathName = $q.appPath; ThrottleRateAction = $q.bps; PolicyStore = $q.store }
        }
    }
}

function New-NetQosPolicy {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)][string]$Name, [string]$AppPathNameMatchCondition,
        [uint64]$ThrottleRateActionBitsPerSecond, [string]$PolicyStore = 'localhost')
    $all = @(LoadState qos)
    if ($all | Where-Object { $_.name -eq $Name -and $_.store -eq $PolicyStore }) { throw "A QoS policy with the name '$Name' already exists." }
    $all += @{ name = $Name; appPath = $AppPathNameMatchCondition; bps = $ThrottleRateActionBitsPerSecond; store = $PolicyStore }
    SaveState qos $all
    Get-NetQosPolicy -Name $Name -PolicyStore $PolicyStore
}

function Remove-NetQosPolicy {
    [CmdletBinding(SupportsShouldProcess, ConfirmImpact = 'High')] param([Parameter(Mandatory, Position = 0)][string]$Name, [string]$PolicyStore = 'localhost')
    $all = @(LoadState qos)
    $keep = @($all | Where-Object { -not ($_.name -like $Name -and $_.store -eq $PolicyStore) })
    if ($keep.Count -eq $all.Count) { Write-Error "No MSFT_NetQosPolicySettingData objects found with property 'Name' equal to '$Name'."; return }
    SaveState qos $keep
}

# The real Get-Process, with MainWindowTitle filled from the windows on the X display.
function Get-Process {
    [CmdletBinding()] param([Parameter(Position = 0)][string[]]$Name)
    $titles = @{}
    if ($env:DISPLAY -and (Get-Command xwininfo -ErrorAction SilentlyContinue)) {
        foreach ($line in (xwininfo -root -children 2>$null)) {
            if ($line -notmatch '^\s+(0x[0-9a-f]+) "([^"]+)"') { continue }
            $title = $Matches[2]
            if ((xprop -id $Matches[1] _NET_WM_PID 2>$null) -match '= (\d+)' -and -not $titles.ContainsKey([int]$Matches[1])) { $titles[[int]$Matches[1]] = $title }
        }
    }
    $procs = if ($Name) { Microsoft.PowerShell.Management\Get-Process -Name $Name } else { Microsoft.PowerShell.Management\Get-Process }
    foreach ($p in $procs) { $p | Add-Member -NotePropertyName MainWindowTitle -NotePropertyValue ($titles[$p.Id] ?? '') -Force -PassThru }
}

Export-ModuleMember -Function *-*
