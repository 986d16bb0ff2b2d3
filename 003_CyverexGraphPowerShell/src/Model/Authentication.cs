/*
 * Typed models for the authentication-method resources of a directory user. Each property is a
 * thin wrapper that reads and writes one named entry in the CGraphProperties bag inherited from
 * Resource, so these objects hold no fields of their own. Scalar properties go through Get and
 * Set, which work on the last value stored for a key. List-valued properties go through
 * GetCollection and SetCollection, which replace the whole list and read it back as a typed array.
 */
using System;
using System.Collections.Generic;

namespace Cyverex.Graph.PowerShell.Model
{
    /// <summary>
    /// Adds nothing to IdentifiableEntity, so its only data are Id and whatever other entries are
    /// put into the bag.
    /// </summary>
    public class Authentication : IdentifiableEntity
    {
    }

    /// <summary>
    /// Common base that lets the method types below be handled as one kind; it declares no members
    /// and cannot be created itself.
    /// </summary>
    public abstract class AuthenticationMethod : IdentifiableEntity
    {
    }

    // microsoft.graph.windowsHelloForBusinessAuthenticationMethod
    public class WindowsHelloForBusinessAuthenticationMethod : AuthenticationMethod
    {
        /// <summary>
        /// If nothing is stored under CreatedDateTime, the getter casts a null SingleValue to
        /// DateTimeOffset, and that cast throws. A value must therefore be set before it is read,
        /// and the same holds for the other DateTimeOffset, bool and int properties here.
        /// </summary>
        public System.DateTimeOffset CreatedDateTime
        {
            get { return CGraphProperties.Get<System.DateTimeOffset>("CreatedDateTime"); }
            set { CGraphProperties.Set("CreatedDateTime", value); }
        }
        public string DisplayName
        {
            get { return CGraphProperties.Get<string>("DisplayName"); }
            set { CGraphProperties.Set("DisplayName", value); }
        }
        public string KeyStrength
        {
            get { return CGraphProperties.Get<string>("KeyStrength"); }
            set { CGraphProperties.Set("KeyStrength", value); }
        }
    }
    // microsoft.graph.temporaryAccessPassAuthenticationMethod
    public class TemporaryAccessPassAuthenticationMethod : AuthenticationMethod
    {
        public System.DateTimeOffset CreatedDateTime
        {
            get { return CGraphProperties.Get<System.DateTimeOffset>("CreatedDateTime"); }
            set { CGraphProperties.Set("CreatedDateTime", value); }
        }
        public bool IsUsableOnce
        {
            get { return CGraphProperties.Get<bool>("IsUsableOnce"); }
            set { CGraphProperties.Set("IsUsableOnce", value); }
        }
        /// <summary>
        /// The keys isUsable and methodUsabilityReason are lower camel case. The bag's default
        /// comparer ignores case, so they share an entry with IsUsable or MethodUsabilityReason
        /// written anywhere else; IsUsableOnce is a separate key.
        /// </summary>
        public bool isUsable
        {
            get { return CGraphProperties.Get<bool>("isUsable"); }
            set { CGraphProperties.Set("isUsable", value); }
        }
        /// <summary>
        /// Stored as a boxed value and read back through Get&lt;int&gt;, so the entry must hold an
        /// int; a long or other numeric type in it makes the unboxing cast throw.
        /// </summary>
        public int LifetimeInMinutes
        {
            get { return CGraphProperties.Get<int>("LifetimeInMinutes"); }
            set { CGraphProperties.Set("LifetimeInMinutes", value); }
        }
        public string methodUsabilityReason
        {
            get { return CGraphProperties.Get<string>("methodUsabilityReason"); }
            set { CGraphProperties.Set("methodUsabilityReason", value); }
        }
        public System.DateTimeOffset StartDateTime
        {
            get { return CGraphProperties.Get<System.DateTimeOffset>("StartDateTime"); }
            set { CGraphProperties.Set("StartDateTime", value); }
        }
        /// <summary>
        /// Reference-type properties such as this string read as null when the entry is empty,
        /// because casting a null SingleValue to string does not throw.
        /// </summary>
        public string TemporaryAccessPass
        {
            get { return CGraphProperties.Get<string>("TemporaryAccessPass"); }
            set { CGraphProperties.Set("TemporaryAccessPass", value); }
        }
    }

    // microsoft.graph.softwareOathAuthenticationMethod
    public class SoftwareOathAuthenticationMethod : AuthenticationMethod
    {
        public string SecretKey
        {
            get { return CGraphProperties.Get<string>("SecretKey"); }
            set { CGraphProperties.Set("SecretKey", value); }
        }
    }

    // microsoft.graph.phoneAuthenticationMethod
    public class PhoneAuthenticationMethod : AuthenticationMethod
    {
        public string PhoneNumber
        {
            get { return CGraphProperties.Get<string>("PhoneNumber"); }
            set { CGraphProperties.Set("PhoneNumber", value); }
        }

        public string PhoneType
        {
            get { return CGraphProperties.Get<string>("PhoneType"); }
            set { CGraphProperties.Set("PhoneType", value); }
        }

        public string SmsSignInState
        {
            get { return CGraphProperties.Get<string>("SmsSignInState"); }
            set { CGraphProperties.Set("SmsSignInState", value); }
        }
    }

    // microsoft.graph.passwordAuthenticationMethod
    public class PasswordAuthenticationMethod : AuthenticationMethod
    {
        public System.DateTimeOffset CreatedDateTime
        {
            get { return CGraphProperties.Get<System.DateTimeOffset>("CreatedDateTime"); }
            set { CGraphProperties.Set("CreatedDateTime", value); }
        }

        /// <summary>
        /// Held as a plain string in the bag like any other property, so its name appears in
        /// CGraphProperties.Keys once it has been read or set.
        /// </summary>
        public string Password
        {
            get { return CGraphProperties.Get<string>("Password"); }
            set { CGraphProperties.Set("Password", value); }
        }
    }

    public class MicrosoftAuthenticatorAuthenticationMethod : AuthenticationMethod
    {
        // microsoft.graph.microsoftAuthenticatorAuthenticationMethod
        public System.DateTimeOffset CreatedDateTime
        {
            get { return CGraphProperties.Get<System.DateTimeOffset>("CreatedDateTime"); }
            set { CGraphProperties.Set("CreatedDateTime", value); }
        }

        public string DeviceTag
        {
            get { return CGraphProperties.Get<string>("DeviceTag"); }
            set { CGraphProperties.Set("DeviceTag", value); }
        }

        public string DisplayName
        {
            get { return CGraphProperties.Get<string>("DisplayName"); }
            set { CGraphProperties.Set("DisplayName", value); }
        }

        public string PhoneAppVersion
        {
            get { return CGraphProperties.Get<string>("PhoneAppVersion"); }
            set { CGraphProperties.Set("PhoneAppVersion", value); }
        }
    }

    public class Fido2AuthenticationMethod : AuthenticationMethod
    {
        public string AaGuid
        {
            get { return CGraphProperties.Get<string>("AaGuid"); }
            set { CGraphProperties.Set("AaGuid", value); }
        }

        /// <summary>
        /// Read through MultiValue, which copies the entry into a new array typed by its first
        /// element, so stored strings come back as a string[]. Editing that returned array leaves
        /// the bag unchanged, and setting the property replaces every stored item.
        /// </summary>
        public IEnumerable<string> AttestationCertificates
        {
            get { return CGraphProperties.GetCollection<IEnumerable<string>>("AttestationCertificates"); }
            set { CGraphProperties.SetCollection("AttestationCertificates", value); }
        }

        public string AttestationLevel
        {
            get { return CGraphProperties.Get<string>("AttestationLevel"); }
            set { CGraphProperties.Set("AttestationLevel", value); }
        }

        public System.DateTimeOffset CreatedDateTime
        {
            get { return CGraphProperties.Get<System.DateTimeOffset>("CreatedDateTime"); }
            set { CGraphProperties.Set("CreatedDateTime", value); }
        }

        public string DisplayName
        {
            get { return CGraphProperties.Get<string>("DisplayName"); }
            set { CGraphProperties.Set("DisplayName", value); }
        }

        public string Model
        {
            get { return CGraphProperties.Get<string>("Model"); }
            set { CGraphProperties.Set("Model", value); }
        }
    }

    public class EmailAuthenticationMethod : AuthenticationMethod
    {
        public string EmailAddress
        {
            get { return CGraphProperties.Get<string>("EmailAddress"); }
            set { CGraphProperties.Set("EmailAddress", value); }
        }
    }
}
