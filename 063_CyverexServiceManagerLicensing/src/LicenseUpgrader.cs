/*
 * Runs a one-time data migration over stored subscriptions when the schema version is upgraded.
 * Subscriptions are fetched through the request service, and each change is written back by object
 * path as a partial subscription holding only the changed field. Failures are logged rather than
 * thrown, both for the whole fetch and for each item, so one bad record does not stop the rest.
 */
namespace Cyverex.ServiceManager.Licensing
{
  using log4net;
  using Cyverex.ServiceManager.Licensing.Contracts.Services;
  using Cyverex.ServiceManager.Storage.Contracts;
  using System;
  using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;
  using System.Linq;
  using Cyverex.ServiceManager.Provider.Contracts;
  using System.Threading.Tasks;
  using System.Collections.Generic;

  internal sealed class LicenseUpgrader : IContractUpgrader
  {
    private readonly ILog logger;
    private readonly ISubscriptionService subscriptionService;
    private readonly ILicenseReader licenseReader;
    private readonly IRequestService requestService;

    
    public LicenseUpgrader(
      ISubscriptionService subscriptionService,
      ILicenseReader licenseReader, 
      IRequestService requestService,
      ILog logger)
    {
      this.subscriptionService = subscriptionService;
      this.requestService = requestService;
      this.licenseReader = licenseReader;
      this.logger = logger;
    }

    /// <summary>
    /// The step runs only for versions below 175: upgrading from 170 runs it, while upgrading from
    /// 175 skips it.
    /// </summary>
    public async Task UpgradeAsync(int currentVersion, int newVersion)
    {
        if (currentVersion < 175)
        {
            await this.UpgradeVersion174Async();
        }
    }

    private async Task UpgradeVersion174Async()
    {
        try
        {
            var subscriptions = await this.GetSubscriptionsAsync();

            // A name equal to the product id marks a subscription still named with the raw id;
            // only those are renamed to the product name given by the subscription service.
            foreach (var subscription in subscriptions.Where(l => l.productId == l.name))
            {
                try
                {
                    var update = new Cyverex.ServiceManager.Schema.Contracts.Models.Licensing.subscription { name = this.subscriptionService.GetProductName(subscription.productId) };

                    await this.requestService.UpdateAsync(subscription.objectPath, update);
                }
                catch (Exception exception2)
                {
                    this.logger.Info($"Failed to prolonge trial. Lisence: {subscription.name}", exception2);
                }
            }

            this.logger.Debug("Subscription names has been updated");
        }
        catch (Exception ex)
        {
            this.logger.Warn("Failed to update subscription.", ex);
            return;
        }
    }

    /// <summary>
    /// For each trial that has license data, the prolonged text is written back; ProlongTrial
    /// returns the original text when it cannot update, so the write then stores the same data.
    /// </summary>
    private async Task UpdateTrialAsync()
    {
        var subscriptions = await this.GetSubscriptionsAsync();

        // Update trial licenses to be valid for another period
        foreach (var subscription in subscriptions.Where(l => l.licenseData != null && l.type == subscriptionType.trial))
        {
            try
            {
                string updated = this.licenseReader.ProlongTrial(subscription.licenseData);

                var update = new Cyverex.ServiceManager.Schema.Contracts.Models.Licensing.subscription { licenseData = updated };

                await this.requestService.UpdateAsync(subscription.objectPath, update);
            }
            catch (Exception exception2)
            {
                this.logger.Info($"Failed to prolonge trial. Lisence: {subscription.name}", exception2);
            }
        }
    }

    /// <summary>
    /// Returns an empty list on failure, so callers simply process nothing.
    /// </summary>
    private async Task<List<subscription>> GetSubscriptionsAsync()
    {
      try
      {
        return await this.requestService.SearchAllAsync<subscription>(GraphPath.Subscriptions);
      }
      catch (Exception ex)
      {
        this.logger.Warn("Failed to get subscriptions", ex);
        return new List<subscription>();
      }
    }
  }
}
