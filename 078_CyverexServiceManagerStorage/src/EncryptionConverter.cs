/*
 * Converts property values between their encrypted column form and plain form through the injected
 * data encryption, for strings and byte arrays only.
 */
using Cyverex.ServiceManager.Common.Contracts.Encryption;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using System;

namespace Cyverex.ServiceManager.Storage;

public class EncryptionConverter : IEncryptionConverter
{
    private readonly IDataEncryption encryptor;
    private readonly ILog logger;

    public EncryptionConverter(IDataEncryption encryptor, ILog logger)
    {
        this.encryptor = encryptor;
        this.logger = logger;
    }

    public object? FromColumnValue(object? columnValue, Contracts.Models.PropDefinition propDefinition)
    {
        try
        {
            var propertyType = propDefinition?.ClrType;
            // Decryption happens only when the column value's runtime type matches the property's
            // CLR type; any other pair, null included, falls through to null.
            if (columnValue is string stringValue && propertyType == typeof(string))
            {
                return encryptor.Unprotect(stringValue);
            }
            else if (columnValue is byte[] byteValue && propertyType == typeof(byte[]))
            {
                return encryptor.Unprotect(byteValue);
            }
        }
        catch (Exception ex)
        {
            logger.Warn($"Failed to decrypt property {propDefinition.Name}: {ex.Message}");
            // A failure whose inner exception is a FormatException returns the stored value
            // unchanged, while every other failure returns null.
            if (ex.InnerException is FormatException)
            {
                return columnValue;
            }
        }
        return null;
    }

    public object? ToColumnValue(object? nativeValue)
    {
        if (nativeValue is string str)
        {
            return encryptor.Protect(str);
        }
        else if (nativeValue is byte[] bin)
        {
            return encryptor.Protect(bin);
        }
        // Values that are neither strings nor byte arrays, null included, pass through
        // unencrypted.
        return nativeValue;
    }
} 
