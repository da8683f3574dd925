using System;
using System.Formats.Cbor;

namespace DSInternals.Win32.WebAuthn.Fido2UI.Utilities
{
    /// <summary>
    /// Tells a Galvedor Identity Wallet from other authenticators by the AAGUID in its attestation.
    /// </summary>
    public static class GalvedorDeviceValidator
    {
        /// <summary>
        /// The AAGUID that Galvedor Identity Wallets report.
        /// </summary>
        public static readonly Guid GalvedorIdentityWalletAaguid = new Guid("159256a2-9308-43f1-abae-0f24af832fe2");

        /// <summary>
        /// Reads the AAGUID from the attested credential data in the authenticator data of a CBOR
        /// attestation object; an empty GUID where there is none or the object cannot be read.
        /// </summary>
        public static Guid ExtractAaguidFromAttestation(byte[] attestationObject)
        {
            try
            {
                var reader = new CborReader(attestationObject, CborConformanceMode.Lax);
                int? count = reader.ReadStartMap();
                for (int i = 0; count == null ? reader.PeekState() != CborReaderState.EndMap : i < count; i++)
                {
                    string key = reader.PeekState() == CborReaderState.TextString ? reader.ReadTextString() : null;
                    if (key == null)
                    {
                        reader.SkipValue();
                    }

                    if (key != "authData")
                    {
                        reader.SkipValue();
                        continue;
                    }

                    // rpIdHash (32), flags (1), signCount (4), then the AAGUID (16) when the
                    // attested credential data flag (0x40) is set.
                    byte[] authenticatorData = reader.ReadByteString();
                    return authenticatorData.Length >= 53 && (authenticatorData[32] & 0x40) != 0
                        ? new Guid(authenticatorData.AsSpan(37, 16), bigEndian: true)
                        : Guid.Empty;
                }
            }
            catch (Exception)
            {
                // Malformed attestation: no AAGUID
            }

            return Guid.Empty;
        }

        public static bool IsGalvedorIdentityWallet(Guid aaguid)
        {
            return aaguid == GalvedorIdentityWalletAaguid;
        }
    }
}
