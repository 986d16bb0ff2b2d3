/*
 * Builds resource group names from a prefix and a UTC timestamp to the minute, adding a two-digit
 * counter when that name was already issued. Issued names are kept in a case-insensitive set under
 * a lock, so concurrent callers get distinct names. The set is cleared once more than three
 * minutes have passed since the last name was made.
 */
using Errors = Cyverex.ServiceManager.Resources.Errors;

using log4net;

using Amazon.EC2;
using Amazon.EC2.Model;

using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Cloud.AWS;

internal class AwsResourceNameGenerator : IAwsResourceNameGenerator
{
    private readonly ILog logger;
    private readonly HashSet<string> generatedGroupNames;
    /// <summary>
    /// Starts at MaxValue, but the set is empty then, so the three-minute check is skipped on the
    /// first call.
    /// </summary>
    private DateTime lastGroupNameGeneration = DateTime.MaxValue;

    public AwsResourceNameGenerator(ILog logger)
    {
        this.logger = logger;
        generatedGroupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public string GenerateResourceGroupName(string prefix)
    {
        string PrepareName(DateTime currentTime, string suffix)
        {
            // The prefix is cut so that prefix, hyphen, ten-digit stamp and suffix stay within 48
            // characters; dots become hyphens, so "my.app" gives "my-app-" followed by yyMMddHHmm.
            var prefixLength = suffix == null ? 37 : 37 - suffix.Length;
            prefix = prefix.Replace('.', '-');
            var prefixValue = prefix.Length <= prefixLength ? prefix : prefix[..prefixLength];

            prefixValue = prefixValue.EndsWith('-') ? prefixValue : $"{prefixValue}-";

            return $"{prefixValue}{(currentTime.Year % 100):D2}{currentTime.Month:D2}{currentTime.Day:D2}{currentTime.Hour:D2}{currentTime.Minute:D2}{suffix}";
        }

        lock (generatedGroupNames)
        {
            var currentTime = DateTime.UtcNow;

            if (generatedGroupNames.Any())
            {
                // Names older than three minutes can no longer collide with the current minute
                // stamp, so they are forgotten.
                if (currentTime - TimeSpan.FromMinutes(3) > lastGroupNameGeneration)
                {
                    generatedGroupNames.Clear();
                }
            }

            var resourceGroupName = PrepareName(currentTime, null);
            if (generatedGroupNames.Contains(resourceGroupName))
            {
                // A second call in the same minute gets suffix 01, a third gets 02, and so on.
                for (var i = 1; i < 99; ++i)
                {
                    resourceGroupName = PrepareName(currentTime, $"{i:D2}");

                    if (!generatedGroupNames.Contains(resourceGroupName))
                    {
                        break;
                    }
                }
            }

            generatedGroupNames.Add(resourceGroupName);
            lastGroupNameGeneration = currentTime;

            return resourceGroupName;
        }
    }
}
