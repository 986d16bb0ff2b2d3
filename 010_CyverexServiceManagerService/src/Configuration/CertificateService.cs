/*
 * Manages the TLS certificates used by the service's HTTPS endpoints. It lists usable certificates
 * from the local machine stores, creates and installs self-signed ones, and binds them to endpoint
 * addresses through http.sys. ConfigureCertificates walks the configured endpoints and finds or
 * creates a store certificate for each one. When http.sys is enabled it binds that certificate,
 * unless the address already has a binding whose certificate can still be found. Creating a
 * certificate runs CreateCertificate, InstallCertificate, TrustCertificate and
 * SetPrivateKeysAccess in that order, so the key is persisted before its file permissions change.
 * Certificates reach callers as `certificate` models built by ConvertCertificate, and every
 * binding query, bind or delete first turns a URL into an IPEndPoint with GetIPEndPoint.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Configuration.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using static MoreLinq.Extensions.ForEachExtension;
using SslCertBinding.Net;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Environment = System.Environment;

namespace Cyverex.ServiceManager.Service.Configuration
{
    public sealed class CertificateService : ICertificateService
    {
        private readonly ILog logger;
        private readonly IEndpointConfiguration endpoints;
        private readonly ISystemEnvironment systemEnvironment;
        /// <summary>
        /// Application id written into each http.sys binding this class creates, whether through
        /// BindCertificate or EnsureCertificateConfigured, so those bindings carry the same id.
        /// </summary>
        private readonly Guid appId = Guid.Parse("C657B8FB-3F15-48F4-8B35-903B2603041C");
        /// <summary>
        /// Added to the enhanced key usage extension of generated certificates and required in the
        /// enhanced key usages of certificates listed by GetCertificates; matching compares the
        /// Value strings, not the Oid instances.
        /// </summary>
        private readonly Oid serverAuthOid = new Oid("1.3.6.1.5.5.7.3.1");

        public CertificateService(ILog logger, ISystemEnvironment systemEnvironment, IEndpointConfiguration endpoints)
        {
            this.logger = logger;
            this.endpoints = endpoints;
            this.systemEnvironment = systemEnvironment;
        }

        public void ConfigureCertificates()
        {
            EnsureCertificateConfigured();
        }

        /// <summary>
        /// Returns the names the first bound certificate answers to. When none is bound, it falls
        /// back to the host name and the machine name, and that pair is not deduplicated, so the
        /// same name can appear twice.
        /// </summary>
        public IEnumerable<string> GetCertficateDnsNames()
        {
            var certificate = GetFirstBoundCertificate();

            if (certificate?.Certificate == null)
            {
                logger.Warn("Unable to find a bound certificate");
                return new[] { systemEnvironment.HostName, Environment.MachineName };
            }

            return GetSubjectNames(certificate.Certificate);
        }

        /// <summary>
        /// Yields null when no endpoint binding resolves to an installed certificate, which
        /// includes every case where http.sys is disabled, because GetFirstBoundCertificate only
        /// queries bindings in that mode.
        /// </summary>
        public certificate GetCurrentCertificate()
        {
            return ConvertCertificate(GetFirstBoundCertificate());
        }

        /// <summary>
        /// Re-enumerates the stores on every call and matches against the composite id made by
        /// ConvertCertificate, for example "&lt;thumbprint&gt;_LocalMachine_My"; returns null when
        /// nothing matches.
        /// </summary>
        public certificate GetCertificate(string certId)
        {
            return GetCertificates().FirstOrDefault(a => a.id.Is(certId));
        }

        /// <summary>
        /// Lists candidate certificates from the LocalMachine "My" and "WebHosting" stores. A
        /// certificate is kept only if it passes the key usage search, has a private key, lists the
        /// server-auth usage and passes the DO_NOT_TRUST check on subject and issuer.
        /// </summary>
        public IEnumerable<certificate> GetCertificates()
        {
            var items = new List<certificate>();
            var locations = new[] { StoreLocation.LocalMachine };
            var uses = new[] { StoreName.My.ToString(), "WebHosting" };
            X509KeyUsageFlags flags = X509KeyUsageFlags.KeyEncipherment;

            // Windows 11 and later look for the digital signature bit as well as KeyEncipherment.
            // Certificates made by CreateCertificate carry all three, so they match either way.
            if (systemEnvironment.OsVersion.IsWindows11OrLater())
            {
                flags |= X509KeyUsageFlags.DigitalSignature;
            }

            foreach (var location in locations)
            {
                foreach (var use in uses)
                {
                    try
                    {
                        using (var store = new X509Store(use, location))
                        {
                            store.Open(OpenFlags.ReadOnly);
                            // validOnly is false, so expired or untrusted certificates are still
                            // returned here and are not filtered by chain validity anywhere below.
                            var found = store.Certificates.Find(X509FindType.FindByKeyUsage, flags, false).OfType<X509Certificate2>();

                            if (found.Any())
                            {
                                // Deferred filter: a certificate without a private key, or with no
                                // enhanced key usage extension, is dropped, because the comparison
                                // only yields true when an extension lists the server-auth OID.
                                found = found.Where(a =>
                                {
                                    if (a.HasPrivateKey) { return a.Extensions?.OfType<X509EnhancedKeyUsageExtension>().Any(ex => ex.EnhancedKeyUsages.OfType<Oid>().Any(oid => oid.Value == serverAuthOid.Value)) == true; }
                                    return false;
                                });
                            }

                            foreach (var item in found)
                            {
                                logger.Info($"Found a certificate. Thumbprint: {item.Thumbprint} Has key: {item.HasPrivateKey} Name: {item.FriendlyName} Issuer: {item.Issuer} Subj: {item.Subject}");
                                var convert = ConvertCertificate(new InstalledCertificate()
                                {
                                    Certificate = item,
                                    Location = location,
                                    StoreName = use,
                                });

                                // Uses the converted model, so subject here is the display part
                                // picked out by GetDisplayName; a null or blank subject, or the
                                // DO_NOT_TRUST marker in subject or issuer, excludes the
                                // certificate.
                                bool IsValidCert()
                                {
                                    return string.IsNullOrWhiteSpace(convert!.subject) == false &&
                                        convert.subject.Contains("DO_NOT_TRUST") == false &&
                                        convert.issuer?.Contains("DO_NOT_TRUST") != true;
                                }

                                if (IsValidCert())
                                {
                                    items.Add(convert);
                                }
                                else
                                {
                                    logger.Debug($"Filtering out certificate {convert}");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A store that cannot be opened or searched is logged and skipped;
                        // certificates already collected from other stores are kept and the loop
                        // goes on to the next store.
                        logger.Warn($"Failed to enum certificates. Location: {location} Store: {use}", ex);
                    }
                }
            }

            // Keeps the first entry for each id. Because the id includes location and store, the
            // same thumbprint found in both stores survives as two entries.
            return items
                .DistinctBy(a => a.id) // Just in case
                .ToArray();
        }

        /// <summary>
        /// Always installs into LocalMachine without loopback names; an empty storeName falls back
        /// to "My" inside CreateSelfSignedCertificate, and the new certificate is also added to the
        /// machine root store.
        /// </summary>
        public certificate GenerateCertificate(string subject, string friendlyName, string storeName)
        {
            var result = CreateSelfSignedCertificate(subject, friendlyName, storeName, StoreLocation.LocalMachine, false);
            return ConvertCertificate(result);
        }

        /// <summary>
        /// Binds one certificate to every address from GetIPEndPoints, using the model's thumbprint
        /// and store name as given. It throws NotImplementedException when http.sys is off and
        /// BadRequestException when either field is empty.
        /// </summary>
        public void BindCertificate(certificate certificate)
        {
            if (endpoints.IsHttpSysEnabeld == false)
            {
                throw new NotImplementedException();
            }

            if (string.IsNullOrEmpty(certificate.thumbprint) || string.IsNullOrEmpty(certificate.storeName))
            {
                throw new BadRequestException();
            }

            foreach (var endpoint in GetIPEndPoints())
            {
                logger.Info($"Binding certificate {certificate?.thumbprint} to {endpoint}");

                var binding = new CertificateBindingConfiguration();
                var item = new CertificateBinding(certificate!.thumbprint, certificate.storeName, endpoint, appId);

                binding.Bind(item);
            }
        }

        /// <summary>
        /// Removes bindings from exactly the address set BindCertificate uses, so a delete after a
        /// bind covers the same endpoints.
        /// </summary>
        public void DeleteBinding()
        {
            if (endpoints.IsHttpSysEnabeld == false)
            {
                throw new NotImplementedException();
            }

            foreach (var endpoint in GetIPEndPoints())
            {
                logger.Info($"Deleting binding {endpoint}");

                var bind = new CertificateBindingConfiguration();
                bind.Delete(endpoint);
            }
        }

        /// <summary>
        /// The local variable shadows the field, so the field is reached through this.endpoints.
        /// Endpoints qualify when they are named "HTTPS" or carry a certificate subject, and also
        /// have a URL. URLs GetIPEndPoint cannot parse are dropped, and ToArray evaluates the set
        /// once.
        /// </summary>
        private IEnumerable<IPEndPoint> GetIPEndPoints()
        {
            IEnumerable<IPEndPoint> endpoints = Enumerable.Empty<IPEndPoint>();

            if (this.endpoints.Endpoints?.Any() == true)
            {
                endpoints = this.endpoints.Endpoints
                    .Where(a => (a.Name == "HTTPS" || string.IsNullOrEmpty(a.Certificate?.Subject) == false) && string.IsNullOrEmpty(a.Url) == false)
                    .Select(a => GetIPEndPoint(a.Url)!)
                    .Where(a => a != null)
                    .ToArray();
            }

            // Catchall
            if (endpoints.Any() == false)
            {
                return new[] { GetIPEndPoint("https://+:443/guardian")! };
            }

            return endpoints;
        }

        /// <summary>
        /// Runs GetSelfSignedCertificate for each store-backed endpoint before looking at its
        /// binding, so a missing certificate is created even when the address is already bound. An
        /// existing binding is kept only while its certificate can still be found by thumbprint.
        /// </summary>
        private void EnsureCertificateConfigured()
        {
            if (this.endpoints?.Endpoints == null)
            {
                logger.Warn("Unable to configure certificates since teh endpoint list is empty");
                return;
            }

            foreach (var endpoint in this.endpoints.Endpoints)
            {
                if (endpoint.Certificate != null && endpoint.Certificate.IsStoreCert)
                {
                    var config = endpoint.Certificate;
                    var certificate = GetSelfSignedCertificate(config);

                    // http.sys
                    if (endpoints.IsHttpSysEnabeld)
                    {
                        // A missing or unparsable URL gives null, and the endpoint is then skipped
                        // without any binding work.
                        var endpointPath = GetIPEndPoint(endpoint.Url);

                        if (endpointPath != null)
                        {
                            var bind = new CertificateBindingConfiguration();
                            // Only the first binding the query returns for this address is
                            // inspected.
                            var item = bind.Query(endpointPath)?.FirstOrDefault();

                            if (item != null)
                            {
                                logger.Info($"Certificate is already bound to {endpoint.Url}. AppId: {item.AppId} Store: {item.StoreName} Thumbprint: {item.Thumbprint} RevocationFreshnessTime: {item.Options?.RevocationFreshnessTime}");

                                // Searches the binding's own store in both LocalMachine and
                                // CurrentUser. If the thumbprint is found nowhere, item is cleared
                                // so the code below binds this endpoint's certificate instead.
                                var itemCert = FindThumbprintCertificates(item.StoreName!, item.Thumbprint!)?.FirstOrDefault();
                                if (itemCert != null) { logger.Info($"Bound certificate '{itemCert.Certificate?.FriendlyName}' Subject: '{itemCert.Certificate?.Subject}' Endpoint: {endpoint.Url}"); }
                                else
                                {
                                    logger.Error($"Unable to find certificate '{item.Thumbprint}'");
                                    item = null;
                                }
                            }

                            if (item == null)
                            {
                                if (certificate == null)
                                {
                                    logger.Error($"Unable to retrieve certificate '{config.Subject}'");
                                }
                                else
                                {
                                    logger.Info($"Binding certificate '{certificate.Certificate?.FriendlyName}' Subject: '{certificate.Certificate?.Subject}' Endpoint: {endpoint.Url}");
                                    // The new binding takes the store name from the endpoint
                                    // configuration, not from the store the certificate was found
                                    // in.
                                    item = new CertificateBinding(certificate.Certificate?.Thumbprint!, config.Store!, endpointPath, appId);
                                    bind.Bind(item);
                                }
                            }
                        }
                    }
                    else if (certificate == null)
                    {
                        logger.Warn($"Unable to retrieve certificate '{config.Subject}'");
                    }
                    else
                    {
                        logger.Info($"Using Kestrel certificate '{certificate.Certificate?.FriendlyName}' Subject: '{certificate.Certificate?.Subject}'");
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same endpoint walk as EnsureCertificateConfigured but never creates or binds
        /// anything. It returns the first endpoint whose existing binding resolves to an installed
        /// certificate.
        /// </summary>
        private InstalledCertificate? GetFirstBoundCertificate()
        {
            if (endpoints?.Endpoints == null)
            {
                return null;
            }

            foreach (var endpoint in this.endpoints.Endpoints)
            {
                if (endpoint.Certificate != null && endpoint.Certificate.IsStoreCert)
                {
                    if (endpoints.IsHttpSysEnabeld)
                    {
                        var endpointPath = GetIPEndPoint(endpoint.Url);

                        if (endpointPath != null)
                        {
                            var bind = new CertificateBindingConfiguration();
                            var item = bind.Query(endpointPath)?.FirstOrDefault();

                            if (item != null)
                            {
                                var itemCert = FindThumbprintCertificates(item.StoreName!, item.Thumbprint!)?.FirstOrDefault();
                                if (itemCert != null) { return itemCert; }
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a certificate that is not yet stored anywhere. A bare subject gets the prefix, so
        /// "host01" becomes "CN=host01", and an empty friendly name becomes the host name. The key
        /// is a new RSA 2048-bit key, signed with SHA-256 and PKCS#1 padding.
        /// </summary>
        private X509Certificate2 CreateCertificate(string subjectName, string friendlyName, bool addLoopback)
        {
            if (subjectName.StartsWith("CN=") == false)
            {
                subjectName = "CN=" + subjectName;
            }

            if (string.IsNullOrEmpty(friendlyName))
            {
                friendlyName = systemEnvironment.HostName;
            }

            var req = new CertificateRequest(
                new X500DistinguishedName(subjectName),
                RSA.Create(2048),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            // Generate alt subject list
            HashSet<string> altSubjects = new HashSet<string>
            {
                systemEnvironment.HostName,
                Environment.MachineName
            };

            if (addLoopback)
            {
                altSubjects.Add("localhost");
            }

            var sanBuilder = new SubjectAlternativeNameBuilder();

            altSubjects
                .ForEach(n => sanBuilder.AddDnsName(n));

            if (addLoopback)
            {
                sanBuilder.AddIpAddress(IPAddress.Loopback);
                sanBuilder.AddIpAddress(IPAddress.IPv6Loopback);
            }

            // Build(true) marks the subject alternative name extension critical; the enhanced key
            // usage, key usage and basic constraints extensions below are critical too.
            req.CertificateExtensions.Add(sanBuilder.Build(true));
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection() { serverAuthOid }, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature, true));
            // Declares an end-entity certificate: not a certificate authority and no path length
            // constraint.
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));

            // Valid from the current UTC time for three years.
            var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(3));
            cert.FriendlyName = friendlyName;

            logger.Info("Certificate has been createed. Thumbprint:" + cert.Thumbprint);
            return cert;
        }

        private X509Certificate2 InstallCertificate(X509Certificate2 certificate, string storeName, StoreLocation location)
        {
            // Round-trips through a PFX with an empty password and re-imports with MachineKeySet
            // and PersistKeySet. This stores the private key in machine key storage, which the key
            // held by the CreateSelfSigned result is not. Callers get this re-imported instance.
            var import = new X509Certificate2(certificate.Export(X509ContentType.Pfx, ""), "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

            using (X509Store store = new X509Store(storeName, location))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(import);
                store.Close();

                logger.Info("Certificate has been installed. Thumbprint:" + import.Thumbprint);
            }

            return import;
        }

        /// <summary>
        /// Adds only the public part to the Root store of the given location; the DER export
        /// carries no friendly name, so it is copied over. An existing thumbprint in Root only logs
        /// a warning.
        /// </summary>
        private void TrustCertificate(X509Certificate2 certificate, StoreLocation location)
        {
            var import = new X509Certificate2(certificate.Export(X509ContentType.Cert));
            import.FriendlyName = certificate.FriendlyName;

            using (X509Store store = new X509Store(StoreName.Root, location))
            {
                store.Open(OpenFlags.ReadWrite);

                if (store.Certificates.Find(X509FindType.FindByThumbprint, import.Thumbprint, false).Count == 0)
                {
                    store.Add(import);
                    store.Close();

                    logger.Info("Certificate has been trusted. Thumbprint:" + import.Thumbprint);
                }
                else
                {
                    logger.Warn("Certificate is already trusted. Thumbprint:" + import.Thumbprint);
                }
            }
        }

        /// <summary>
        /// Returns certificates from one store and location whose subject matches, keeping only
        /// those with a private key. An exception is logged, and whatever was collected before it
        /// is returned, which may be empty.
        /// </summary>
        private IEnumerable<InstalledCertificate> FindCertificates(string storeName, StoreLocation location, string subject)
        {
            var retVal = new List<InstalledCertificate>();

            try
            {
                using (X509Store store = new X509Store(storeName, location))
                {
                    store.Open(OpenFlags.ReadOnly);

                    var found = store.Certificates.Find(X509FindType.FindBySubjectName, subject, false);

                    foreach (var item in found)
                    {
                        logger.Info($"Found a certificate. Thumbprint: {item.Thumbprint} Has key: {item.HasPrivateKey}");
                        if (item.HasPrivateKey)
                        {
                            retVal.Add(new InstalledCertificate()
                            {
                                Certificate = item,
                                Location = location,
                                StoreName = storeName!.ToString(),
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to enum certificates.", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Searches the named store in LocalMachine and then CurrentUser, keeping matches with or
        /// without a private key. An exception ends the search for all remaining locations and
        /// returns what was found so far.
        /// </summary>
        private IEnumerable<InstalledCertificate> FindThumbprintCertificates(string storeName, string thumbprint)
        {
            var retVal = new List<InstalledCertificate>();

            try
            {
                var locations = new[]
                {
                    StoreLocation.LocalMachine,
                    StoreLocation.CurrentUser
                };

                foreach (var location in locations)
                {
                    using (X509Store store = new X509Store(storeName, location))
                    {
                        store.Open(OpenFlags.ReadOnly);

                        var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);

                        foreach (var item in found)
                        {
                            logger.Info($"Found a certificate. Thumbprint: {item.Thumbprint} Has key: {item.HasPrivateKey} Name: {item.FriendlyName} Issuer: {item.Issuer} Subj: {item.Subject}");
                            retVal.Add(new InstalledCertificate()
                            {
                                Certificate = item,
                                Location = location,
                                StoreName = storeName,
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to enum certificates.", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Finds the extension by its OID friendly name and returns the lines of its multi-line
        /// formatted text. Only the first such extension is read, and the result is empty when
        /// there is none.
        /// </summary>
        public IEnumerable<string> GetAlternativeSubjects(X509Certificate2 certificate)
        {
            foreach (X509Extension extension in certificate.Extensions)
            {
                AsnEncodedData asnData = new AsnEncodedData(extension.Oid, extension.RawData);
                if (string.Equals(extension.Oid.FriendlyName, "Subject Alternative Name"))
                {
                    return asnData.Format(true).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                }
            }

            return Enumerable.Empty<string>();
        }

        public IEnumerable<string> GetSubjectNames(X509Certificate2 certificate)
        {
            List<string> retVal = new(GetAlternativeSubjects(certificate).SelectMany(item => item.Split(new string[] { "IP Address=", "DNS Name=" }, StringSplitOptions.RemoveEmptyEntries)));

            // Takes the text after the last "CN=". "O=Org, CN=host01" gives "host01" and is added.
            // "CN=host01, O=Org" gives "host01, O=Org", which contains a space and is skipped.
            var cn = certificate.Subject?.Split("CN=", StringSplitOptions.None).LastOrDefault();
            if (string.IsNullOrEmpty(cn) == false && cn.Contains(" ") == false)
            {
                retVal.Add(cn);
            }

            logger.Info("Cert subjects: " + string.Join("; ", retVal));
            // Duplicates are removed after logging, so the logged list may repeat a name.
            return retVal.Distinct().ToArray();
        }

        private IPEndPoint? GetIPEndPoint(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            var endpoint = url
                .Replace("+:", "0.0.0.0:")
                .Replace("*:", "0.0.0.0:");

            if (Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
            {
                endpoint = $"{uri.Host}:{uri.Port}";
            }

            if (!IPEndPoint.TryParse(endpoint, out var endpointResult))
            {
                endpoint = $"0.0.0.0:{uri?.Port}";

                if (!IPEndPoint.TryParse(endpoint, out endpointResult))
                {
                    logger.Warn("Unable to parse endpoint " + url);
                    return null;
                }
            }

            return endpointResult;
        }

        /// <summary>
        /// Store must be set, and Location must parse case-insensitively to a StoreLocation, so
        /// "localmachine" is accepted. Otherwise it returns null, and the caller logs that the
        /// certificate could not be retrieved.
        /// </summary>
        private InstalledCertificate? GetSelfSignedCertificate(CertificateConfig config)
        {
            if (string.IsNullOrEmpty(config.Store))
            {
                logger.Warn("Unable to determine cert store type: " + config.Store);
                return null!;
            }

            if (string.IsNullOrEmpty(config.Location) || !Enum.TryParse<StoreLocation>(config.Location, true, out var location))
            {
                logger.Warn("Unable to determine cert location type: " + config.Location);
                return null!;
            }

            // An existing certificate with a private key and a matching subject wins; only when
            // none exists is a new one created, using the subject as its friendly name and
            // including the loopback names.
            var certs = FindCertificates(config.Store, location, config.Subject);
            if (certs != null && certs.Any())
            {
                return certs.First();
            }

            return CreateSelfSignedCertificate(config.Subject, config.Subject, config.Store, location, true);
        }

        /// <summary>
        /// Creates, installs, trusts and grants key access, in that order; ACL changes need the key
        /// file that InstallCertificate persists. Trust always goes to the LocalMachine root, and
        /// the returned Location is always LocalMachine whatever location was passed.
        /// </summary>
        private InstalledCertificate? CreateSelfSignedCertificate(string subject, string friendlyName, string? storeName, StoreLocation location, bool addLoopBack)
        {
            if (string.IsNullOrEmpty(storeName))
            {
                storeName = StoreName.My.ToString();
            }

            var result = CreateCertificate(subject, friendlyName, addLoopBack);
            result = InstallCertificate(result, storeName, location);

            // Trust it on the machine only
            TrustCertificate(result, StoreLocation.LocalMachine);

            // To enable HTTPS using HTTP please ensure certificates are not only imported but they’re also given permission to access.
            try
            {
                // Grants full control of the private key file to the built-in Administrators
                // group, LocalSystem and NetworkService. Any failure is only logged, so the
                // certificate is still returned.
                SetPrivateKeysAccess(result, new[] {
                    WellKnownSidType.BuiltinAdministratorsSid,
                    WellKnownSidType.LocalSystemSid,
                    WellKnownSidType.NetworkServiceSid,
                });

                logger.Info("Key permissions has been updated");
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to update key permissions", ex);
            }

            return new InstalledCertificate()
            {
                Certificate = result,
                Location = StoreLocation.LocalMachine,
                StoreName = storeName,
            };
        }

        /// <summary>
        /// Works only for RSA keys exposed as RSACng. Any other key leaves keyname null and changes
        /// nothing. The key file is looked up by its unique name in the machine key folder under
        /// common application data.
        /// </summary>
        private void SetPrivateKeysAccess(X509Certificate2 cert, WellKnownSidType[] wellKnowns)
        {
            var rsaKey = cert.GetRSAPrivateKey() as RSACng;
            var keyname = rsaKey?.Key?.UniqueName;
            logger.Info($"Certificate key name: {rsaKey}");

            if (keyname != null)
            {
                var machineSid = WindowsIdentity.GetCurrent().User!.AccountDomainSid!;
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft\\Crypto\\Keys", keyname);
                var fi = new FileInfo(path);

                var accessControl = fi.GetAccessControl();
                foreach (var item in wellKnowns)
                {
                    // Each well-known SID is built with the current user's account domain SID and
                    // translated to an account before an allow rule is added; the rules are
                    // written once, after the loop.
                    var user = new SecurityIdentifier(item, machineSid).Translate(typeof(NTAccount));
                    accessControl.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl, AccessControlType.Allow));
                }

                fi.SetAccessControl(accessControl);
            }
        }

        /// <summary>
        /// Turns an installed certificate into the API model, or null when there is no certificate.
        /// The model name is the first of friendly name, subject and issuer that gives a non-blank
        /// display part.
        /// </summary>
        private certificate? ConvertCertificate(InstalledCertificate? installed)
        {
            // Splits on "CN=", "O=" and "OU=" and keeps the first piece. "CN=host01, O=Org" gives
            // "host01, " trimmed to "host01". A friendly name with no marker, such as "Web Cert",
            // is returned as is.
            string? GetDisplayName(string? value)
            {
                string[] components = new[]
                {
                    "CN=",
                    "O=",
                    "OU=",
                };

                var items = value?.Split(components, StringSplitOptions.RemoveEmptyEntries);
                var name = items.FirstOrDefault();

                if (items.Length > 1 && !string.IsNullOrEmpty(name))
                {
                    name = name.Trim(' ', ',');
                }

                if (!string.IsNullOrWhiteSpace(name))
                {
                    return name;
                }

                // null == invalid
                return null;
            }

            var cert = installed?.Certificate;
            if (cert == null)
            {
                return null;
            }

            var displayName = GetDisplayName(cert.FriendlyName);
            var subject = GetDisplayName(cert.Subject);
            var issuer = GetDisplayName(cert.Issuer);
            var name = displayName ?? subject ?? issuer;

            // The "My" store is labelled "Personal", so a LocalMachine/My certificate shows as
            // "LocalMachine/Personal" while WebHosting shows as "LocalMachine/WebHosting".
            var location = installed!.StoreName!.Equals(StoreName.My.ToString())
                ? $"{installed.Location}/Personal"
                : $"{installed.Location}/{installed.StoreName}";

            return new certificate()
            {
                id = $"{cert.Thumbprint}_{installed.Location}_{installed.StoreName}",
                thumbprint = cert.Thumbprint,
                objectName = name,
                name = name,
                issuer = issuer,
                subject = subject,
                subjectAlternativeNames = GetAlternativeSubjects(cert)?.ToArray(),
                validFrom = cert.NotBefore.ToUniversalTime(),
                validTo = cert.NotAfter.ToUniversalTime(),
                storeName = installed.StoreName,
                location = location,
                objectType = "cyverex.graph.certificate",
            };
        }

        /// <summary>
        /// Pairs a certificate with the store name and location it was read from or, after
        /// creation, installed into; ConvertCertificate builds the id and location label from these
        /// fields.
        /// </summary>
        internal class InstalledCertificate
        {
            internal X509Certificate2? Certificate { get; set; }
            internal StoreLocation Location { get; set; }
            internal string? StoreName { get; set; }
        }
    }
}
