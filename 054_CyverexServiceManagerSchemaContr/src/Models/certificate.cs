namespace Cyverex.ServiceManager.Schema.Contracts.Models;

using System;

/// <summary>
/// Email server certificate.
/// </summary>
public class certificate : entity
{
    /// <summary>
    /// Gets or sets the subject of certificate.
    /// </summary>
    public string name
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the issuer of certificate.
    /// </summary>
    public string issuer
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the name of certificate subject.
    /// </summary>
    public string subject
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the certificate Alternate Names.
    /// </summary>
    public string[] subjectAlternativeNames
    {
        // Null when the certificate has no alternative names.
        get => GetMember<string[]>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the thumbprint of X509 certificate.
    /// </summary>
    public string thumbprint
    {
        // Thumbprint together with storeName and location identifies the certificate in an X509
        // store.
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the date from which the certificate is valid.
    /// </summary>
    public DateTime validFrom
    {
        // validFrom and validTo are plain DateTime values; nothing here checks that validFrom
        // precedes validTo.
        get => GetMember<DateTime>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the date on which the certificate becomes invalid.
    /// </summary>
    public DateTime validTo
    {
        get => GetMember<DateTime>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the X509 certificate store name.
    /// </summary>
    public string storeName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the X509 certificate store location.
    /// </summary>
    public string location
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
}
