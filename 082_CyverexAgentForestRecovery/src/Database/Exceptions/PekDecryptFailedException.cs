/*
 * Reports a failed PEK decryption and derives from FormatException, so handlers for
 * FormatException also catch it. The fuller constructor keeps the PEK list and boot key as hex
 * strings, each null when its array is null.
 */
using DSInternals.Common;

using System;

namespace Cyverex.Agent.ForestRecovery.Database.Exceptions
{
    public class PekDecryptFailedException : FormatException
    {
        public PekDecryptFailedException(string message, Exception innerException)
            : base(message, innerException)
        {

        }

        public PekDecryptFailedException(byte[] pek, byte[] bootKey, string message, Exception innerException)
            : base(message, innerException)
        {
            PekList = pek?.ToHex(false);
            BootKey = bootKey?.ToHex(false);
        }

        public string PekList { get; set; }
        public string BootKey { get; set; }
    }
}
