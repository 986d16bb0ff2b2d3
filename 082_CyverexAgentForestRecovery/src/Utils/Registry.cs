/*
 * Wraps the Win32 registry behind the IRegistry and IRegistryKey abstractions. HumbleRegistry
 * exposes four hive roots, each wrapped once per instance. Every HumbleRegistryKey method forwards
 * to the RegistryKey it holds and wraps any returned subkey through New, so a missing key comes
 * back as null rather than as a wrapper around null.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Microsoft.Win32;

namespace Cyverex.Agent.ForestRecovery.Utils
{
    /// <summary>
    /// Implementation of <see cref="IRegistry"/> interface, backed by <see cref="Microsoft.Win32.Registry"/>
    /// </summary>
    public class HumbleRegistry : IRegistry
    {
        /// <inheritdoc/>
        public IRegistryKey LocalMachine => hklm;

        /// <inheritdoc/>
        public IRegistryKey ClassesRoot => hkcr;

        /// <inheritdoc/>
        public IRegistryKey CurrentConfig => hkcc;

        /// <inheritdoc/>
        public IRegistryKey CurrentUser => hkcu;

        /// <inheritdoc/>
        public void Dispose()
        {
        }

        /// <summary>
        /// Initialized for each HumbleRegistry instance. Dispose on HumbleRegistry does nothing, so
        /// these root wrappers are not disposed through it.
        /// </summary>
        private readonly IRegistryKey hklm = HumbleRegistryKey.New(Registry.LocalMachine);

        private readonly IRegistryKey hkcr = HumbleRegistryKey.New(Registry.ClassesRoot);

        private readonly IRegistryKey hkcc = HumbleRegistryKey.New(Registry.CurrentConfig);

        private readonly IRegistryKey hkcu = HumbleRegistryKey.New(Registry.CurrentUser);
    }

    /// <summary>
    /// Implementation of <see cref="IRegistryKey"/> interface, backed by <see cref="Microsoft.Win32.RegistryKey"/>
    /// </summary>
    public class HumbleRegistryKey : IRegistryKey
    {
        /// <summary>
        /// Never null, since the constructor is private and New, the only caller, rejects null.
        /// </summary>
        private readonly RegistryKey _key;

        private HumbleRegistryKey(RegistryKey key)
        {
            _key = key;
        }

        internal static IRegistryKey New(RegistryKey key)
        {
            // Null in, null out: OpenSubKey on an absent path yields null instead of a wrapper, so
            // callers must test the result for null.
            return key == null ? null : new HumbleRegistryKey(key);
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Disposing the wrapper closes the underlying key. Wrappers returned by CreateSubKey
            // and OpenSubKey each hold a key opened for them, and disposing them releases it.
            this._key?.Dispose();
        }

        /// <inheritdoc/>
        public IRegistryKey CreateSubKey(string subkey, bool writable)
        {
            // Opens the subkey, creating it when absent, and wraps the result; the writable flag
            // is passed straight to RegistryKey.
            return New(_key.CreateSubKey(subkey, writable));
        }

        /// <inheritdoc/>
        public IRegistryKey CreateSubKey(string subkey)
        {
            return New(_key.CreateSubKey(subkey));
        }

        /// <inheritdoc/>
        public void DeleteValue(string name)
        {
            _key.DeleteValue(name);
        }

        /// <inheritdoc/>
        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            _key.DeleteValue(name, throwOnMissingValue);
        }

        /// <inheritdoc/>
        public object GetValue(string name, object defaultValue)
        {
            return _key.GetValue(name, defaultValue);
        }

        /// <inheritdoc/>
        public object GetValue(string name)
        {
            return _key.GetValue(name);
        }

        /// <inheritdoc/>
        public object GetValue(string name, object defaultValue, RegistryValueOptions options)
        {
            return _key.GetValue(name, defaultValue, options);
        }

        /// <inheritdoc/>
        public IRegistryKey OpenSubKey(string name)
        {
            // This overload opens read-only; the writable overload below is needed before calling
            // SetValue or a delete method on the result.
            return New(_key.OpenSubKey(name));
        }

        /// <inheritdoc/>
        public IRegistryKey OpenSubKey(string name, bool writable)
        {
            return New(_key.OpenSubKey(name, writable));
        }

        /// <inheritdoc/>
        public void SetValue(string name, object value)
        {
            _key.SetValue(name, value);
        }

        /// <inheritdoc/>
        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            // Passing a RegistryValueKind fixes the stored type instead of letting RegistryKey
            // infer it from the value's runtime type.
            _key.SetValue(name, value, valueKind);
        }

        /// <inheritdoc/>
        public void DeleteSubKey(string subkey, bool throwOnMissingSubKey)
        {
            _key.DeleteSubKey(subkey, throwOnMissingSubKey);
        }

        /// <inheritdoc/>
        public void DeleteSubKey(string subkey)
        {
            _key.DeleteSubKey(subkey);
        }

        /// <inheritdoc/>
        public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
        {
            // Removes the subkey together with all its descendants, whereas DeleteSubKey refuses a
            // key that still has subkeys.
            _key.DeleteSubKeyTree(subkey, throwOnMissingSubKey);
        }

        /// <inheritdoc/>
        public void DeleteSubKeyTree(string subkey)
        {
            _key.DeleteSubKeyTree(subkey);
        }
    }
}
