using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Service.Configuration.Contracts
{
	/// <summary>
	/// Shared interface for http certificate services.
	/// </summary>
	public interface ICertificateService
	{
		/// <summary>
		/// Configures certificates for http services.
		/// </summary>
		void ConfigureCertificates();
		/// <summary>
		/// Gets a list of certificate DNS names.
		/// </summary>
		IEnumerable<string> GetCertficateDnsNames();
		/// <summary>
		/// Gets the current certificate binding.
		/// </summary>
		/// <returns></returns>
		Cyverex.ServiceManager.Schema.Contracts.Models.certificate GetCurrentCertificate();
		/// <summary>
		/// Gets a list of certificates present in system.
		/// </summary>
		IEnumerable<Cyverex.ServiceManager.Schema.Contracts.Models.certificate> GetCertificates();
		/// <summary>
		/// Gets a certficate by hash.
		/// </summary>
		/// <param name="id">Specifies a certificate hash.</param>
		Cyverex.ServiceManager.Schema.Contracts.Models.certificate GetCertificate(string id);
		/// <summary>
		/// Generates a new self-signed certificate with defined parameters.
		/// </summary>
		/// <param name="subject">Specifies a subject name.</param>
		/// <param name="friendlyName">Specifies a friendly name.</param>
		/// <param name="storeName">Specifis a certificate store name.</param>
		Cyverex.ServiceManager.Schema.Contracts.Models.certificate GenerateCertificate(string subject, string friendlyName, string storeName);
		/// <summary>
		/// Binds a certificate to ssl protocols.
		/// </summary>
		/// <param name="certificate">Specifies a binding target certificate.</param>
		void BindCertificate(Cyverex.ServiceManager.Schema.Contracts.Models.certificate certificate);
		/// <summary>
		/// Unbinds a current certificate.
		/// </summary>
		void DeleteBinding();		

	}
}
