/*
 * Maps between FSMO role flags and their short names. Constants hold the names, three properties
 * return them grouped as all, domain-wide or forest-wide, and two methods convert a flag value to
 * names and a single name back to a flag.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  public static class FsmoRoleNames
  {
    // Forest Wide
    public const string SchemaMaster = "Schema";
    public const string DomainNamingMaster = "Domain";

    // Domain Wide
    public const string PDCEmulator = "PDC";
    public const string RIDMaster = "RID";
    public const string InfrastructureMaster = "Infrastructure";

    /// <summary>
    /// Expression-bodied, so each access builds a new array; a caller may change its copy without
    /// affecting others.
    /// </summary>
    public static string[] All =>
      new[]
      {
        PDCEmulator,
        DomainNamingMaster,
        RIDMaster,
        InfrastructureMaster,
        SchemaMaster,
      };

    public static string[] DomainWide =>
      new[]
      {
        PDCEmulator,
        RIDMaster,
        InfrastructureMaster,
      };

    public static string[] ForestWide =>
      new[]
      {
        DomainNamingMaster,
        SchemaMaster,
      };

    /// <summary>
    /// Checks each role with HasFlag in a fixed order that differs from All, so a value combining
    /// pDCEmulator and schemaMaster yields [Schema, PDC].
    /// </summary>
    public static string[] ToNames(this fsmoRole roles)
    {
      var ret = new List<string>();

      if (roles.HasFlag(fsmoRole.domainNamingMaster))
        ret.Add(DomainNamingMaster);

      if (roles.HasFlag(fsmoRole.schemaMaster))
        ret.Add(SchemaMaster);

      if (roles.HasFlag(fsmoRole.pDCEmulator))
        ret.Add(PDCEmulator);

      if (roles.HasFlag(fsmoRole.rIDMaster))
        ret.Add(RIDMaster);

      if (roles.HasFlag(fsmoRole.infrastructureMaster))
        ret.Add(InfrastructureMaster);

      return ret.ToArray();
    }

    /// <summary>
    /// Uses ordinal, case-sensitive equality, so "pdc" or null falls through to fsmoRole.none; each
    /// call returns one role only.
    /// </summary>
    public static fsmoRole ToFsmoRole(string name)
    {
      if (name == DomainNamingMaster)
        return fsmoRole.domainNamingMaster;

      if (name == SchemaMaster)
        return fsmoRole.schemaMaster;

      if (name == PDCEmulator)
        return fsmoRole.pDCEmulator;

      if (name == RIDMaster)
        return fsmoRole.rIDMaster;

      if (name == InfrastructureMaster)
        return fsmoRole.infrastructureMaster;

      return fsmoRole.none;
    }
  }
}
