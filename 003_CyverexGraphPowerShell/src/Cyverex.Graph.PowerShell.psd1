# Module manifest: the binary module with the type data that lets PowerShell read a resource's properties
# through ResourceAdapter.
@{
    RootModule           = 'Cyverex.Graph.PowerShell.dll'
    ModuleVersion        = '1.0.0'
    GUID                 = '5f0c8d7e-3b1a-4c62-9e4d-2a7b6c1f9e30'
    Description          = 'Cmdlets for Graph and the admin service: connect, get, set and remove resources described by the OData schema.'
    CompatiblePSEditions = @('Core')
    PowerShellVersion    = '7.4'
    TypesToProcess       = @('Cyverex.Graph.PowerShell.Types.ps1xml')
    CmdletsToExport      = @('Connect-CGraph', 'Connect-CGraphAdminService', 'Disconnect-CGraph', 'Get-CGraphResource', 'Set-CGraphResource', 'Remove-CGraphResource')
    FunctionsToExport    = @()
    AliasesToExport      = @()
    VariablesToExport    = @()
}
