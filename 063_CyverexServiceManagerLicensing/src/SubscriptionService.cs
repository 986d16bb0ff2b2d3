/*
 * Holds a fixed catalogue of license definitions and answers questions about product ids, display
 * names, feature tiers and which products a given product includes. The constructor flattens the
 * definitions into three static, case-insensitive maps keyed by product id: definitions, display
 * names and included-product sets. One product includes another when every tier of the other is
 * matched in the first by the same feature at an equal or higher level. Empty ids resolve to the
 * pre-activation product, and the freeware product is the default.
 */
namespace Cyverex.ServiceManager.Licensing
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using Cyverex.ServiceManager.Common.Contracts;
    using Cyverex.ServiceManager.Licensing.Contracts.Services;
    using Cyverex.ServiceManager.Licensing.License;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;
    using Resources = Cyverex.ServiceManager.Resources;

    internal class SubscriptionService : ISubscriptionService
    {
        /// <summary>
        /// Maps each product id to its definition; several ids can share one definition. The map is
        /// static, so all instances read the same data.
        /// </summary>
        private static Dictionary<string, licenseDefinition> licenses = new Dictionary<string, licenseDefinition>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps each product id to its display name; these keys define what IsKnownProduct and
        /// GetSupportedProducts treat as a known product.
        /// </summary>
        private static Dictionary<string, string?> names = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps each product id to the ids whose tiers fit inside its own, itself included.
        /// </summary>
        private static Dictionary<string, HashSet<string>> includedProducts = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        public SubscriptionService()
        {
            // Returns true when each tier in left has a tier in right with the same feature and an
            // equal or higher level; an empty left passes, and a feature missing from right fails.
            // Example: Freeware (CM 2, TD 2, FR 0, OM 0, COM 1, CFG 1, SET 1) against Standard (CM
            // 3, TD 3, FR 0, OM 2, COM 2, CFG 2, SET 2) passes, while FR Only against Standard
            // fails on FR 2 > 0.
            bool IsSubset(licenseTier[] left, licenseTier[] right)
            {
                foreach (var ltier in left)
                {
                    var hasFeatureLevel = right.Any(rtier =>
                    {
                        return rtier.feature == ltier.feature && rtier.level >= ltier.level;
                    });

                    if (!hasFeatureLevel)
                    {
                        return false;
                    }
                }

                return true;
            }

            // TryAdd keeps the first entry for a repeated id, so definition order settles ties,
            // and a second instance built over the filled static maps does not throw.
            foreach (var ld in GetDefinitions())
            {
                if (ld.products?.Any() == true)
                {
                    foreach (var item in ld.products)
                    {
                        licenses.TryAdd(item.productId, ld);
                        names.TryAdd(item.productId, item.displayName);
                    }
                }
                else
                {
                    // A definition without products goes under the empty key and gets no display
                    // name, so it is never a known product.
                    licenses.TryAdd(string.Empty, ld);
                }
            }

            // This second pass starts only after every id is mapped, so each id's tiers can be
            // compared against all the others; the cost grows with the square of the id count.
            // With the shown table and distinct ids, Full includes all six ids, FR Only includes
            // itself, Freeware and pre-activation, and pre-activation includes only itself.
            foreach (var item in licenses.Keys)
            {
                var list = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                var tiers = this.GetTiers(item);

                foreach (var item1 in licenses.Keys)
                {
                    // The equality test adds the product itself without calling IsSubset.
                    if (item == item1 || IsSubset(this.GetTiers(item1), tiers))
                    {
                        list.Add(item1);
                    }
                }

                includedProducts.TryAdd(item, list);
            }
        }

        /// <summary>
        /// Falls back to the id itself when it is empty, unmapped, or mapped to a null name, so a
        /// non-empty id always yields text.
        /// </summary>
        public string? GetProductName(string productId)
        {
            if (productId.IsEmpty())
            {
                return productId;
            }

            names.TryGetValue(productId, out var name);
            return name ?? productId;
        }

        /// <summary>
        /// An id is known only if it has a display-name entry; an empty id is rejected before the
        /// lookup.
        /// </summary>
        public bool IsKnownProduct(string productId)
        {
            if (productId.IsEmpty())
            {
                return false;
            }

            return names.ContainsKey(productId);
        }

        /// <summary>
        /// Returns every id that has a display name; the order is whatever the dictionary
        /// enumerates.
        /// </summary>
        public string[]? GetSupportedProducts()
        {
            return names.Keys?.ToArray();
        }

        /// <summary>
        /// An empty id is read as pre-activation. An unknown id, or a definition with no tiers,
        /// yields an empty array, which IsSubset counts as included in every product. Otherwise the
        /// definition's own array is returned, not a copy.
        /// </summary>
        public licenseTier[] GetTiers(string productId)
        {
            if (productId.IsEmpty())
            {
                productId = ProductId.PreActivation;
            }

            licenses.TryGetValue(productId, out var ld);
            if (ld is null || ld.tiers?.Any() != true)
            {
                return Array.Empty<licenseTier>();
            }

            return ld.tiers;
        }

        public licenseTier[] GetDefaultTiers()
        {
            var productId = this.GetDefaultProductId();
            return this.GetTiers(productId);
        }

        /// <summary>
        /// Asks whether the freeware default's tiers fit within productId's tiers. With the shown
        /// table this holds for every listed product except pre-activation, whose CM 1 is below
        /// freeware's CM 2.
        /// </summary>
        public bool IsDefaultIncluded(string productId)
        {
            return this.IsIncludedProduct(this.GetDefaultProductId(), productId);
        }

        /// <summary>
        /// Tests whether value appears in checkAgainst's included set, that is, whether value's
        /// tiers fit inside checkAgainst's. An empty value becomes pre-activation, but an empty or
        /// unknown checkAgainst simply gives false. Example: value Freeware against Standard is
        /// true, and the reverse is false.
        /// </summary>
        public bool IsIncludedProduct(string value, string checkAgainst)
        {
            if (value.IsEmpty())
            {
                value = ProductId.PreActivation;
            }

            includedProducts.TryGetValue(checkAgainst, out var list);
            return list?.Contains(value) ?? false;
        }

        /// <summary>
        /// Unlike GetTiers, an empty or unknown id returns an empty array rather than resolving to
        /// pre-activation; a found set is returned as a new array.
        /// </summary>
        public string[] GetIncludedProducts(string productId)
        {
            if (string.IsNullOrEmpty(productId) || !this.IsKnownProduct(productId))
            {
                return Array.Empty<string>();
            }

            includedProducts.TryGetValue(productId, out var result);
            return result?.ToArray() ?? Array.Empty<string>();
        }

        /// <summary>
        /// Freeware is the product whose tiers GetDefaultTiers and IsDefaultIncluded compare
        /// against.
        /// </summary>
        public string GetDefaultProductId()
        {
            return ProductId.GuardianFreeware;
        }

        /// <summary>
        /// Pre-activation is also the id that empty ids resolve to in GetTiers and
        /// IsIncludedProduct.
        /// </summary>
        public string GetNonLicensedProductId()
        {
            return ProductId.PreActivation;
        }

        /// <summary>
        /// Fixed catalogue of five definitions, each listing its product ids and one level per
        /// feature. The first definition to claim an id wins in the constructor.
        /// </summary>
        private static licenseDefinition[] GetDefinitions()
        {
            return new licenseDefinition[]
            {
                new licenseDefinition()
                {
                    name = "Standard",
                    products = new licenseProduct[]
                    {
                        new licenseProduct
                        {
                            // Standard is the only definition shared by two product ids, so both
                            // get identical tiers.
                            displayName = Resources.Messages.License_GuardianStandard,
                            productId = ProductId.GuardianEnterprise
                        },
                        new licenseProduct
                        {
                            displayName = Resources.Messages.License_GuardianManageProtectSuite,
                            productId = ProductId.ManageProtectSuite
                        },
                    },
                    tiers = new licenseTier[]
                    {
                        new licenseTier { feature = ProductFeature.CM, level = 3 },
                        new licenseTier { feature = ProductFeature.TD, level = 3 },
                        new licenseTier { feature = ProductFeature.FR, level = 0 },
                        new licenseTier { feature = ProductFeature.OM, level = 2 },
                        new licenseTier { feature = ProductFeature.COM, level = 2 },
                        new licenseTier { feature = ProductFeature.CFG, level = 2 },
                        new licenseTier { feature = ProductFeature.SET, level = 2 },
                    }
                },
                new licenseDefinition()
                {
                    name = "FR Only",
                    products = new licenseProduct[]
                    {
                        new licenseProduct
                        {
                            // FR Only has a higher FR level but lower CM and TD levels and OM 0,
                            // so neither it nor Standard includes the other.
                            displayName = Resources.Messages.License_GuardianFROnly,
                            productId = ProductId.GuardianFROnly
                        }
                    },
                    tiers = new licenseTier[]
                    {
                        new licenseTier { feature = ProductFeature.CM, level = 2 },
                        new licenseTier { feature = ProductFeature.TD, level = 2 },
                        new licenseTier { feature = ProductFeature.FR, level = 2 },
                        new licenseTier { feature = ProductFeature.OM, level = 0 },
                        new licenseTier { feature = ProductFeature.COM, level = 2 },
                        new licenseTier { feature = ProductFeature.CFG, level = 2 },
                        new licenseTier { feature = ProductFeature.SET, level = 2 },
                    }
                },
                new licenseDefinition()
                {
                    name = "Full",
                    products = new licenseProduct[]
                    {
                        new licenseProduct
                        {
                            // Full has the highest level of every feature in this table, so it
                            // includes every other product.
                            displayName = Resources.Messages.License_GuardianFull,
                            productId = ProductId.GuardianForestRecovery
                        }
                    },
                    tiers = new licenseTier[]
                    {
                        new licenseTier { feature = ProductFeature.CM, level = 3 },
                        new licenseTier { feature = ProductFeature.TD, level = 3 },
                        new licenseTier { feature = ProductFeature.FR, level = 2 },
                        new licenseTier { feature = ProductFeature.OM, level = 2 },
                        new licenseTier { feature = ProductFeature.COM, level = 2 },
                        new licenseTier { feature = ProductFeature.CFG, level = 2 },
                        new licenseTier { feature = ProductFeature.SET, level = 2 },
                    }
                },
                new licenseDefinition()
                {
                    name = "Freeware",
                    products = new licenseProduct[]
                    {
                        new licenseProduct
                        {
                            // Freeware's levels are all at or below those of Standard, FR Only and
                            // Full, which is why those products include the default.
                            displayName = Resources.Messages.License_GuardianFreeware,
                            productId = ProductId.GuardianFreeware
                        }
                    },
                    tiers = new licenseTier[]
                    {
                        new licenseTier { feature = ProductFeature.CM, level = 2 },
                        new licenseTier { feature = ProductFeature.TD, level = 2 },
                        new licenseTier { feature = ProductFeature.FR, level = 0 },
                        new licenseTier { feature = ProductFeature.OM, level = 0 },
                        new licenseTier { feature = ProductFeature.COM, level = 1 },
                        new licenseTier { feature = ProductFeature.CFG, level = 1 },
                        new licenseTier { feature = ProductFeature.SET, level = 1 },
                    }
                },
                new licenseDefinition()
                {
                    name = "Pre-activation",
                    products = new licenseProduct[]
                    {
                        new licenseProduct
                        {
                            // Pre-activation has no resource message, so its display name is the
                            // id's own text.
                            displayName = ProductId.PreActivation.ToString(),
                            productId = ProductId.PreActivation
                        }
                    },
                    tiers = new licenseTier[]
                    {
                        new licenseTier { feature = ProductFeature.CM, level = 1 },
                        new licenseTier { feature = ProductFeature.TD, level = 1 },
                        new licenseTier { feature = ProductFeature.FR, level = 0 },
                        new licenseTier { feature = ProductFeature.OM, level = 0 },
                        new licenseTier { feature = ProductFeature.COM, level = 1 },
                        new licenseTier { feature = ProductFeature.CFG, level = 1 },
                        new licenseTier { feature = ProductFeature.SET, level = 1 },
                    }
                },
            };
        }
    }
}
