using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager.Service.Contracts
{
	using System.Security.Cryptography.X509Certificates;
	/// <summary>
	/// A certificate is file-based when Path is set and store-based when Subject is set; both can
	/// be true at once.
	/// </summary>
	public class CertificateConfig
	{
		/// <summary>
		/// Gets whether certificate is file stored
		/// </summary>
		public bool IsFileCert => !string.IsNullOrEmpty(this.Path);

		public string Path { get; set; }

		public string Password { get; set; }

		/// <summary>
		/// Gets whether certificate is store stored
		/// </summary>
		public bool IsStoreCert => !string.IsNullOrEmpty(this.Subject);

		public string Subject { get; set; }

		public string Store { get; set; }

		public string Location { get; set; }

		/// <summary>
		/// Null means no value was configured.
		/// </summary>
		public bool? AllowInvalid { get; set; }
	}
}
