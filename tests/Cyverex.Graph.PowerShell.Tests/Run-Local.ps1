# Runs the module's cmdlets by hand against LocalGraphService (127.0.0.1 only), as the README says:
#   pwsh -NoProfile -File tests/Cyverex.Graph.PowerShell.Tests/Run-Local.ps1
# after `dotnet build build/Cyverex.Graph.PowerShell`.
$ErrorActionPreference = 'Stop'
$root = Resolve-Path (Join-Path $PSScriptRoot '../..')
Add-Type -Path (Join-Path $PSScriptRoot 'LocalGraphService.cs')
$service = [LocalGraphService]::new()
try {
    Import-Module (Join-Path $root 'build/Cyverex.Graph.PowerShell/bin/Debug/net10.0/Cyverex.Graph.PowerShell.psd1')
    $password = ConvertTo-SecureString ([LocalGraphService]::Password) -AsPlainText -Force
    $credential = [pscredential]::new([LocalGraphService]::UserName, $password)

    'Connect-CGraphAdminService (password grant for the application, at the local token endpoint):'
    Connect-CGraphAdminService -Server $service.DiscoveryUrl -AuthType Office365 -ApplicationId ([LocalGraphService]::ClientId) -Credential $credential -ForceSchemaReload | Format-List

    'Get-CGraphResource users -Filter "department -eq ''Sales''" -Properties id, displayName:'
    Get-CGraphResource -ResourceType users -Filter "department -eq 'Sales'" -Properties id, displayName | Format-Table Id, DisplayName

    'Set-CGraphResource users -Identifier u2 -Properties @{ department = ''Finance'' }, then read it back:'
    Set-CGraphResource -ResourceType users -Identifier u2 -Properties @{ department = 'Finance' } | Out-Null
    Get-CGraphResource -ResourceType users -Identifier u2 | Format-Table Id, DisplayName, Department

    'Remove-CGraphResource users -Identifier u3, then list:'
    Remove-CGraphResource -ResourceType users -Identifier u3
    Get-CGraphResource -ResourceType users | Format-Table Id, DisplayName, Department

    'Values -ResourceType offers, from the schema:'
    (Get-Command Get-CGraphResource -ArgumentList @()).Parameters['ResourceType'].Attributes.ValidValues -join ', '

    'A filter that does not parse (Get-CGraphResource users -Filter "department -eq"):'
    try { Get-CGraphResource -ResourceType users -Filter 'department -eq' -ErrorAction Continue } catch { '  ' + $_.Exception.Message + ' (' + $_.Exception.InnerException.Message + ')' }

    'Requests the local service received:'
    $service.Requests
}
finally {
    $service.Dispose()
}
