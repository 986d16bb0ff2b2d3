# Runs once in every new session of the scripting sessions pool (SessionsPool), after the
# scripting cmdlets are imported. It defines the two commands the pool and ScriptingService call:
#   RegisterScript -Name <wrapper name> -Script { <body> } -Dependencies @(<wrapper names>)
#   <input> | InvokeScriptFunction -Script <wrapper name> -Function <name> -ParamName <name>
# Each stored script becomes a module of its own, so two scripts may define the same function
# (Run-Action, Get-Data, Process-DataItem); the modules of the scripts it depends on are imported
# into it first.

$global:RegisteredScripts = @{}

function RegisterScript
{
    param(
        [Parameter(Mandatory = $true)] [string] $Name,
        [Parameter(Mandatory = $true)] [scriptblock] $Script,
        [string[]] $Dependencies = @()
    )

    # Registering a name again replaces the older module, as a script changed since it was loaded.
    $global:RegisteredScripts[$Name] = New-Module -Name $Name -ArgumentList $Dependencies, $Script.ToString() -ScriptBlock {
        param($dependencies, $body)

        foreach ($dependency in $dependencies)
        {
            if (-not $global:RegisteredScripts.ContainsKey($dependency))
            {
                throw "Script $dependency is not registered."
            }
            Import-Module -ModuleInfo $global:RegisteredScripts[$dependency]
        }

        # Created anew here so that the body runs in this module's scope.
        . ([scriptblock]::Create($body))
    }
}

function InvokeScriptFunction
{
    param(
        [Parameter(ValueFromPipeline = $true)] $InputObject,
        [Parameter(Mandatory = $true)] [string] $Script,
        [Parameter(Mandatory = $true)] [string] $Function,
        [string] $ParamName
    )

    process
    {
        $module = $global:RegisteredScripts[$Script]
        if ($null -eq $module)
        {
            throw "Script $Script is not registered."
        }

        # The piped object is handed to the function under the parameter name the caller gives.
        $arguments = @{}
        if ($ParamName)
        {
            $arguments[$ParamName] = $InputObject
        }

        & $module { param($name, $arguments) & $name @arguments } $Function $arguments
    }
}
