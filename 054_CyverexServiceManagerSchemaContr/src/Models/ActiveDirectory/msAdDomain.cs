/*
 * An obsolete type that inherits everything from msAdPartition, with creation and deletion both
 * disabled.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

[Attributes.DisableCreation(Value = true)]
[Attributes.DisableDeletion(Value = true)]
[Obsolete]
public class msAdDomain : msAdPartition
{
}
