using System;
using System.IO;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts
{
    /// <summary>
    /// Represents a key or sub-key in registry storage.
    /// </summary>
    public interface IRegistryKey : IDisposable
    {
        /// <summary>
        /// Creates a new subkey registry object, opening it with writable access.
        /// If the subkey does not exist, it is silently created.
        /// </summary>
        /// <param name="subkey">
        /// The subkey name or path.
        /// </param>
        /// <param name="writable">
        /// Indicates that the key can only be read (false) or be read and written (true).
        /// </param>
        /// <exception cref="ArgumentException">
        /// Key path too long, more than the maximum of 255 characters.
        /// </exception>
        /// <exception cref="SecurityException">
        /// The caller does not have the appropriate permissions to write to the registry.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// Access to the registry is disabled.
        /// </exception>
        IRegistryKey CreateSubKey(string subkey, bool writable);

        /// <summary>
        /// Creates a new subkey registry object, opening it with writable access.
        /// If the subkey does not exist, it is silently created.
        /// </summary>
        /// <param name="subkey">
        /// The subkey name or path.
        /// </param>
        /// <exception cref="ArgumentException">
        /// Key path too long, more than the maximum of 255 characters.
        /// </exception>
        /// <exception cref="SecurityException">
        /// The caller does not have the appropriate permissions to write to the registry.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// Access to the registry is disabled.
        /// </exception>
        IRegistryKey CreateSubKey(string subkey);

        /// <summary>
        /// Gets a subkey.
        /// </summary>
        /// <param name="name">
        /// The name or path of the subkey to open.
        /// </param>
        /// <exception cref="ArgumentException">
        /// Key path too long, more than the maximum of 255 characters.
        /// </exception>
        /// <exception cref="SecurityException">
        /// The caller does not have the appropriate permissions.
        /// </exception>
        /// <returns></returns>
        IRegistryKey OpenSubKey(string name);

        /// <summary>
        /// Gets a subkey.
        /// </summary>
        /// <param name="name">
        /// The name or path of the subkey to open.
        /// </param>
        /// <param name="writable">
        /// Indicates whether the key should be open for reading (false) or updating (true).
        /// </param>
        /// <exception cref="ArgumentException">
        /// Key path too long, more than the maximum of 255 characters.
        /// </exception>
        /// <exception cref="SecurityException">
        /// The caller does not have the appropriate permissions.
        /// </exception>
        IRegistryKey OpenSubKey(string name, bool writable);

        /// <summary>
        /// Retrieves a registry value if the value
        /// exists in the key, or the specified
        /// <param name="defaultValue"/> if the value does not exist.
        /// </summary>
        /// <param name="name">
        /// Name of value to retrieve.
        /// </param>
        /// <param name="defaultValue">
        /// The default value to return if the value being retrieved
        /// does not exist.
        /// </param>
        object GetValue(string name, object defaultValue);

        /// <summary>
        /// Retrieves a value from the specified name, or null, if value not found.
        /// </summary>
        /// <param name="name">
        /// The name of tehe value to retrieve.
        /// </param>
        /// <exception cref="SecurityException">
        /// The caller does not have the required permissions.
        /// </exception>
        object GetValue(string name);

        /// <summary>
        /// Retrieves a registry value given its name,
        /// or the given default value if the value is not found,
        /// retrieving its data based on specified options.
        /// </summary>
        /// <param name="name">
        /// Name of the value to retrieve.
        /// </param>
        /// <param name="defaultValue">
        /// The default value to return if the value does
        /// not exist.
        /// </param>
        /// <param name="options">
        /// Option values specifying how the data being retrieved
        /// is treated. See the RegistryValueOptions enumeration for
        /// more information.
        /// </param>
        object GetValue(string name, object defaultValue, RegistryValueOptions options);

        /// <summary>
        /// Sets the value of a name/value pair in the registry key,
        /// using the default <see cref="RegistryValueKind"/> type.
        /// </summary>
        /// <param name="name">
        /// The name of the value to set.
        /// </param>
        /// <param name="value">
        /// The object to set.
        /// </param>
        void SetValue(string name, object value);

        /// <summary>
        /// Sets a value.
        /// </summary>
        /// <param name="name">
        /// The name of the value to set.
        /// </param>
        /// <param name="value">
        /// The value of the value to set.
        /// </param>
        /// <param name="valueKind">
        /// The registry data type to use when storing the data.
        /// </param>
        /// <exception cref="IOException">
        /// An error of type IOException has occurred.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Value could not be converted to the specified registry data type.
        /// </exception>
        /// <exception cref="SecurityException">
        /// The caller does not have the required permissions.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// Access to the registry is disabled.
        /// </exception>
        void SetValue(string name, object value, RegistryValueKind valueKind);

        /// <summary>
        /// Deletes the specified value from this key.
        /// </summary>
        /// <param name="name">
        /// The name of the value to delete.
        /// </param>
        /// <param name="throwOnMissingValue">
        /// If true, an exception is throws if the specified value does not exist.
        /// </param>
        /// <exception cref="IOException">
        /// The key could not be deleted.
        /// </exception>
        /// <exception cref="SecurityException">
        /// The user does not have the appropriate code access permissions.
        /// </exception>
        void DeleteValue(string name, bool throwOnMissingValue);

        /// <summary>
        /// Deletes the specified value from this key.
        /// </summary>
        /// <param name="name">
        /// The name of the value to delete.
        /// </param>
        /// <exception cref="IOException">
        /// The key could not be deleted.
        /// </exception>
        /// <exception cref="SecurityException">
        /// The user does not have the appropriate code access permissions.
        /// </exception>
        void DeleteValue(string name);

        /// <summary>
        /// Deletes the specified subkey.
        /// </summary>
        /// <param name="subkey">
        /// The subkey to delete. This string is not case-sensitive.
        /// </param>
        /// <param name="throwOnMissingSubKey">
        /// If true, an exception is thrown if the specified subkey does not exist.
        /// </param>
        /// <exception cref="IOException">
        /// Subkey has children.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Path to be deleted was a zero-length string, or a child subkey could not be deleted.
        /// </exception>
        /// <exception cref="SecurityException">
        /// The user does not have the appropriate permissions to modify the key.
        /// </exception>
        void DeleteSubKey(string subkey, bool throwOnMissingSubKey);

        /// <summary>
        /// Deletes the specified subkey.
        /// </summary>
        /// <param name="subkey">
        /// The subkey to delete. This string is not case-sensitive.
        /// </param>
        /// <exception cref="IOException">
        /// Subkey has children.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Path to be deleted was a zero-length string, or a child subkey could not be deleted.
        /// </exception>
        /// <exception cref="SecurityException">
        /// The user does not have the appropriate permissions to modify the key.
        /// </exception>
        void DeleteSubKey(string subkey);

        /// <summary>
        /// Deletes a subkey and its children.
        /// </summary>
        /// <param name="subkey">
        /// The subkeys to delete. This string is not case-sensitive.
        /// </param>
        /// <param name="throwOnMissingSubKey">
        /// If true, an exception is thrown if the specified subkey does not exist.
        /// </param>
        /// <exception cref="ArgumentException">
        /// Path to be deleted was a zero-length string.
        /// </exception>
        /// <exception cref="SecurityException">
        /// The user does not have the appropriate permissions to modify the key.
        /// </exception>
        /// <exception cref="IOException">
        /// Tree cannot be deleted, or an error occurred accessing the hive.
        /// </exception>
        void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey);

        /// <summary>
        /// Deletes a subkey and its children.
        /// </summary>
        /// <param name="subkey">
        /// The subkeys to delete. This string is not case-sensitive.
        /// </param>
        /// <exception cref="ArgumentException">
        /// Path to be deleted was a zero-length string.
        /// </exception>
        /// <exception cref="SecurityException">
        /// The user does not have the appropriate permissions to modify the key.
        /// </exception>
        /// <exception cref="IOException">
        /// Tree cannot be deleted, or an error occurred accessing the hive.
        /// </exception>
        void DeleteSubKeyTree(string subkey);
    }
}
