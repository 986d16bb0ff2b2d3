namespace Cyverex.ServiceManager.Audit.Contracts;

/// <summary>
/// Contains all the member definitions of DeviceRegistrationService activities.
/// </summary>
public static class DeviceRegistrationServiceActivity
{
    /// <summary>
    /// Device
    /// </summary>
    public static class Device
    {
        /// <summary>
        /// Delete pre-created device
        /// </summary>
        public const string DeletePreCreatedDevice = "Delete pre-created device";
        /// <summary>
        /// Pre-create device
        /// </summary>
        public const string PreCreateDevice = "Pre-create device";
        /// <summary>
        /// Register device
        /// </summary>
        public const string RegisterDevice = "Register device";
        /// <summary>
        /// Unregister device
        /// </summary>
        public const string UnregisterDevice = "Unregister device";
    }

    /// <summary>
    /// Key
    /// </summary>
    public static class Key
    {
        /// <summary>
        /// Add BitLocker key
        /// </summary>
        public const string AddBitLockerKey = "Add BitLocker key";
        /// <summary>
        /// Delete BitLocker key
        /// </summary>
        public const string DeleteBitLockerKey = "Delete BitLocker key";
        /// <summary>
        /// Read BitLocker key
        /// </summary>
        public const string ReadBitLockerKey = "Read BitLocker key";
    }

    /// <summary>
    /// Policy
    /// </summary>
    public static class Policy
    {
        /// <summary>
        /// Set device registration policies
        /// </summary>
        public const string SetDeviceRegistrationPolicies = "Set device registration policies";
    }

    /// <summary>
    /// User
    /// </summary>
    public static class User
    {
        /// <summary>
        /// Add FIDO2 security key
        /// </summary>
        public const string AddFIDO2SecurityKey = "Add FIDO2 security key";
        /// <summary>
        /// Add passwordless phone sign-in credential
        /// </summary>
        public const string AddPasswordlessPhoneSignInCredential = "Add passwordless phone sign-in credential";
        /// <summary>
        /// Add Windows Hello for Business credential
        /// </summary>
        public const string AddWindowsHelloForBusinessCredential = "Add Windows Hello for Business credential";
        /// <summary>
        /// Delete FIDO2 security key(s)
        /// </summary>
        public const string DeleteFIDO2SecurityKeys = "Delete FIDO2 security key(s)";
        /// <summary>
        /// Delete passwordless phone sign-in credential
        /// </summary>
        public const string DeletePasswordlessPhoneSignInCredential = "Delete passwordless phone sign-in credential";
        /// <summary>
        /// Delete Windows Hello for Business credential
        /// </summary>
        public const string DeleteWindowsHelloForBusinessCredential = "Delete Windows Hello for Business credential";
    }
}
