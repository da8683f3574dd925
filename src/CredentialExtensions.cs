using System;
using System.Collections.Generic;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Extension methods for CredentialDetails to provide additional functionality for UI scenarios.
    /// </summary>
    public static class CredentialExtensions
    {
        /// <summary>
        /// Checks if the credential is attached (connected) to the device.
        /// For FIDO credentials, this is typically always true when enumerated from the device.
        /// </summary>
        /// <param name="credential">The credential details.</param>
        /// <returns>True if the credential is attached.</returns>
        public static bool IsAttached(this CredentialDetails credential)
        {
            // For FIDO2 credentials, they are typically attached if we can enumerate them
            return true;
        }

        /// <summary>
        /// Determines whether a credential is a resident key based on tracked credential data.
        /// </summary>
        /// <param name="credential">The credential to check.</param>
        /// <returns>True if it's a resident key; otherwise, false.</returns>
        public static bool GetIsResidentKey(this CredentialDetails credential)
        {
            // A null credential reports false here, while an untracked non-null one reports true.
            if (credential == null)
                return false;

            // Use the tracking dictionary that gets set during credential creation
            var credentialIdString = BitConverter.ToString(credential.CredentialId);
            // The key is the hyphenated hex form from BitConverter, for example bytes 0x0A,0xFF
            // give "0A-FF", so lookups and writes must both use this format.
            if (_platformCredentials.TryGetValue(credentialIdString, out bool isPlatform))
            {
                // A tracked value always wins over the default below, including a stored false.
                return isPlatform;
            }

            // If we don't have tracking info, default to true since this is a device credential manager
            // and most credentials we find here are likely to be resident
            return true;
        }

        /// <summary>
        /// Sets whether a credential is a resident key (for tracking purposes).
        /// </summary>
        /// <param name="credential">The credential to track.</param>
        /// <param name="isResidentKey">True if it's a resident key.</param>
        public static void SetIsResidentKey(this CredentialDetails credential, bool isResidentKey)
        {
            // Null credentials are ignored silently, so nothing is recorded for them.
            if (credential == null)
                return;
            
            // This conversion must match the one in GetIsResidentKey or tracked values will never
            // be found.
            var credentialIdString = BitConverter.ToString(credential.CredentialId);
            // Assigning by indexer overwrites any earlier value for the same ID instead of
            // throwing on a duplicate key.
            _platformCredentials[credentialIdString] = isResidentKey;
        }

        // Static dictionary to track resident key status by credential ID
        private static Dictionary<string, bool> _platformCredentials = new Dictionary<string, bool>();
    }
}
