using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.PowerShell;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.PowerShell
{
    /// <summary>
    /// Represents the base class of the variant instances which are intended to configure the instance of PowerShell running on a Microsoft Windows Server PC.
    /// </summary>
    public abstract class psSettings : GraphObject
    {
        /// <summary>
        /// Gets the type of the current <see cref="psSettings"/> instance.
        /// </summary>
        /// <value>
        /// The type of the current psSettings instance.
        /// </value>
        [System]
        [Computed]
        public string objectType
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the unique name of the settings variant type instance.
        /// </summary>
        /// <value>
        /// The unique name of the settings variant type instance.
        /// </value>
        [Cyverex.ServiceManager.Schema.Contracts.Attributes.Required]
        [DefaultSet]
        [AnrSet]
        public string name
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets the unique identifier type name of the configurator instance, which shall be used in combination with the plugin settings.
        /// </summary>
        /// <value>
        /// The unique identifier type name of the configurator instance, which shall be used in combination with the plugin settings.
        /// </value>
        [System, DefaultSet, AnrSet]
        public string objectName
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }
    }


    /// <summary>
    /// Represents the settings for an on-premise PowerShell instance.
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Schema.Contracts.Models.PowerShell.psSettings" />
    public class onPremSettings : psSettings
    {
        /// <summary>
        /// The constructor sets the object type and also gives idleTimeout a starting value, so a
        /// new instance does not start at zero, which would be outside that property's range.
        /// </summary>
        public onPremSettings()
        {
            // The type name is a fixed string, so renaming this class does not change the object
            // type it reports.
            this.SetObjectType("cyverex.graph.onPremSettings");
            // Idle timeout is in seconds: 15 * 60 = 900 seconds, or 15 minutes. This is inside the
            // [60, 3600] range that idleTimeout declares. Other timeouts in this class get no
            // starting value here and keep the default of their backing store.
            idleTimeout = 15 * 60;
        }


        /// <summary>
        /// Gets or sets the port on the remote computer to connect to.
        /// </summary>
        /// <value>
        /// The port on the remote computer to connect to.
        /// </value>
        [Range(0, 65535)]
        public int? port
        {
            get
            {
                return GetMember<int?>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the authentication mechanism to perform client authentication when connecting to a remote computer.
        /// </summary>
        /// <value>
        /// The authentication.
        /// </value>
        [Cyverex.ServiceManager.Schema.Contracts.Attributes.Required]
        public authMode authentication
        {
            get
            {
                return GetMember<authMode>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the amount of time (in milliseconds) that the client waits for an operation to complete before it terminates the operation.
        /// </summary>
        /// <value>
        /// The open timeout.
        /// </value>
        [Range(1, int.MaxValue)]
        public int openTimeout
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the amount of time (in seconds) that a remote shell can remain idle, without user input or output.
        /// </summary>
        /// <value>
        /// The idle timeout.
        /// </value>
        [Range(60, 3600)]
        public int idleTimeout
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the maximum number of times that a client retries a connection request after a retryable error is encountered.
        /// </summary>
        /// <value>
        /// The maximum connection retry count.
        /// </value>
        [Range(1, int.MaxValue)]
        public int maxConnectionRetryCount
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the maximum amount of time (in milliseconds) that the client shall wait to receive a response to running a command or retrieving output.
        /// </summary>
        /// <value>
        /// The operation timeout.
        /// </value>
        [Range(10, int.MaxValue)]
        public int operationTimeout
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether to connect using Secure Sockets Layer (SSL).
        /// </summary>
        /// <value>
        /// <c>true</c> if SSL connection is to be used; otherwise, <c>false</c>.
        /// </value>
        public bool useSSL
        {
            get
            {
                return GetMember<bool>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether to skip validation of the server certificate authority while establishing the connection.
        /// </summary>
        /// <value>
        /// <c>true</c> if the certificate authority validation shall be skipped; otherwise, <c>false</c>.
        /// </value>
        /// <remarks>
        /// Generally speaking, do not use this option. set this option only if you trust the SSL certificate on the server and are sure that it is not vulnerable to a man-in-the-middle attack.
        /// </remarks>
        public bool skipCACheck
        {
            get
            {
                return GetMember<bool>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether to skip the validation of the server certificate common name while establishing the connection.
        /// </summary>
        /// <value>
        /// <c>true</c> if the certificate common name validation shall be skipped; otherwise, <c>false</c>.
        /// </value>
        /// <remarks>
        /// Generally speaking, do not use this option. Set this option only if you trust the SSL certificate on the server and are sure that it is not vulnerable to a man-in-the-middle attack.
        /// </remarks>
        public bool skipCNCheck
        {
            get
            {
                return GetMember<bool>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether to skip the server host certificate revocation validation while establishing the connection.
        /// </summary>
        /// <value>
        /// <c>true</c> if the server host certificate revocation validation shall be skipped; otherwise, <c>false</c>.
        /// </value>
        /// <remarks>
        /// Generally speaking, do not use this option. Set this option only if you trust the SSL certificate on the server and are sure that it is not vulnerable to a man-in-the-middle attack.
        /// </remarks>
        public bool skipRevocationCheck
        {
            get
            {
                return GetMember<bool>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether to include the port number of the WinRM HTTP connection inthe service principal name (SPN) that the client sends to the server while authenticating.
        /// </summary>
        /// <value>
        /// <c>true </c> if the port number of the WinRM HTTP connection shall be included in the SPN; otherwise, <c>false</c>.
        /// </value>
        /// <remarks>
        /// There are some non-Microsoft implementations of WinRM, such as that on EMC storage devices, which expect the port number to be included in the SPN.
        /// </remarks>
        public bool includePortInSPN
        {
            get
            {
                return GetMember<bool>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether the current instance shall use the Trusted Host configuration to authenticate to a remote computer which does not have an SSL certificate from a trusted certification authority.
        /// </summary>
        /// <value>
        /// <c>true </c> if the class can use the Trusted Host configuration; otherwise, <c>false</c>.
        /// </value>
        public bool? useTrustedHosts
        {
            get
            {
                return GetMember<bool?>();
            }

            set
            {
                SetMember(value);
            }
        }
    }


    /// <summary>
    /// Represents the settings for a cloud PowerShell instance.
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Schema.Contracts.Models.PowerShell.psSettings" />
    public class cloudSettings : psSettings
    {
        public cloudSettings()
        {
            // The type name is a fixed string, so renaming this class does not change the object
            // type it reports. Unlike onPremSettings, this constructor gives idleTimeoutCloud no
            // starting value.
            this.SetObjectType("cyverex.graph.cloudSettings");
        }


        /// <summary>
        /// Gets or sets the amount of time (in milliseconds) that the client shall wait
        /// for an operation to complete before terminating the operation.
        /// </summary>
        /// <value>
        /// The open timeout cloud.
        /// </value>
        [Range(1, int.MaxValue)]
        public int openTimeoutCloud
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the maximum number of times that the client shall retry
        /// a connection request after a retryable error is encountered.
        /// </summary>
        /// <value>
        /// The maximum connection retry count.
        /// </value>
        [Range(1, int.MaxValue)]
        public int maxConnectionRetryCountCloud
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the maximum amount of time (in milliseconds) that the client
        /// shall wait to receive a response to running a command or retrieving output.
        /// </summary>
        /// <value>
        /// The operation timeout cloud.
        /// </value>
        [Range(10, int.MaxValue)]
        public int operationTimeoutCloud
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the amount of time (in seconds) that a remote shell can remain idle, without user input or output.
        /// </summary>
        /// <value>
        /// The idle timeout.
        /// </value>
        [Range(60, 1800)]
        public int idleTimeoutCloud
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }
    }



    /// <summary>
    /// Represents the information regarding the current PowerShell configuration.
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.componentSettings" />
    [DefaultCategory("ServiceSettingType", "Advanced")]
    public class powerShellSettings : componentSettings
    {
        public powerShellSettings()
        {
            // The type name is a fixed string, so renaming this class does not change the object
            // type it reports. The nested onPremSettings and cloudSettings are not created here,
            // so they stay unset until they are assigned.
            this.SetObjectType("cyverex.graph.powerShellSettings");
        }


        /// <summary>
        /// Gets or sets the settings for an on-premise PowerShell instance.
        /// </summary>
        /// <value>
        /// The settings for an on-premise PowerShell instance.
        /// </value>
        public onPremSettings onPremSettings
        {
            get
            {
                return GetMember<onPremSettings>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the settings for a cloud PowerShell instance.
        /// </summary>
        /// <value>
        /// The settings for a cloud PowerShell instance.
        /// </value>
        public cloudSettings cloudSettings
        {
            get
            {
                return GetMember<cloudSettings>();
            }

            set
            {
                SetMember(value);
            }
        }
    }
}
