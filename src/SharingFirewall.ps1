# Turns on the inbound "File and Printer Sharing" firewall rules for one network profile, so other
# computers on the LAN reach this computer's shared folders. Run elevated by
# FileShareEngine.ApplySharingFirewall with -Scope Private or -Scope Domain.
# Exit codes: 0 every rule for the profile is on, 8 only some could be turned on, 1 none found or
# none turned on.
param(
    [Parameter(Mandatory = $true)]
    [ValidateSet('Private', 'Domain')]
    [string]$Scope
)

# The group is named by its resource id, so it is found whatever the language of Windows.
$group = '@FirewallAPI.dll,-28502'
try {
    $rules = @(Get-NetFirewallRule -Group $group -Direction Inbound -ErrorAction Stop |
        Where-Object { $_.Profile.ToString() -match "$Scope|Any" })
}
catch {
    exit 1
}
if ($rules.Count -eq 0) {
    exit 1
}

$failed = 0
foreach ($rule in $rules) {
    try {
        Enable-NetFirewallRule -Name $rule.Name -ErrorAction Stop
    }
    catch {
        $failed++
    }
}
if ($failed -eq 0) {
    exit 0
}
if ($failed -lt $rules.Count) {
    exit 8
}
exit 1
