/*
 * A policy entry within a package; it adds nothing to Policy, whose extension data holds each
 * setting.
 */
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Office365.Teams.Models
{
    public class PackagePolicy : Policy
    {
    }
}
