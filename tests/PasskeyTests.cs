/*
 * Checks how GalvedorDeviceValidator extracts an AAGUID from a real platform attestation and from
 * bad input, and how the resident-key flag is kept for CredentialDetails. The first test calls
 * WebAuthnApi.AuthenticatorMakeCredential with platform attachment, required user verification and
 * direct attestation. It therefore needs a platform authenticator on the machine that runs it.
 */
using System;
using System.Security.Cryptography;
using DSInternals.Win32.WebAuthn;
using DSInternals.Win32.WebAuthn.COSE;
using DSInternals.Win32.WebAuthn.Fido2UI;
using DSInternals.Win32.WebAuthn.Fido2UI.Utilities;
using Xunit;

namespace CredentialManager.Tests
{
    /// <summary>
    /// The genuine-wallet check and the resident-key tracking that Local Passkey Manager rests on.
    /// </summary>
    public class PasskeyTests
    {
        [Fact]
        public void ExtractAaguid_FromPlatformCredential_IsWindowsHello_AndNotGalvedor()
        {
            var credential = new WebAuthnApi().AuthenticatorMakeCredential(
                new RelyingPartyInformation { Id = "galvedor.example", Name = "galvedor.example" },
                new UserInformation { Id = new byte[] { 7 }, Name = "adele.vance@galvedor.example", DisplayName = "Adele Vance" },
                RandomNumberGenerator.GetBytes(32),
                UserVerificationRequirement.Required,
                AuthenticatorAttachment.Platform,
                true,
                [Algorithm.ES256, Algorithm.RS256],
                AttestationConveyancePreference.Direct,
                60000,
                null,
                EnterpriseAttestationType.None,
                null,
                LargeBlobSupport.None,
                false,
                false,
                false,
                null,
                default(WindowHandle));
            // Only the attestation object is needed, so the new platform credential is deleted at
            // once and none stays in the authenticator.
            WebAuthnApi.DeletePlatformCredential(credential.Id);

            var aaguid = GalvedorDeviceValidator.ExtractAaguidFromAttestation(credential.AuthenticatorResponse.AttestationObject);

            // The extracted AAGUID must equal this fixed value, and IsGalvedorIdentityWallet must
            // still reject it.
            Assert.Equal(new Guid("08987058-CADC-4B81-B6E1-30DE50DCBE96"), aaguid);
            Assert.False(GalvedorDeviceValidator.IsGalvedorIdentityWallet(aaguid));
        }

        [Fact]
        public void ExtractAaguid_FromMalformedBytes_IsEmpty()
        {
            // Malformed bytes and null both yield Guid.Empty instead of an exception.
            Assert.Equal(Guid.Empty, GalvedorDeviceValidator.ExtractAaguidFromAttestation(new byte[] { 0xA1, 0x63, 0x66 }));
            Assert.Equal(Guid.Empty, GalvedorDeviceValidator.ExtractAaguidFromAttestation(null));
        }

        [Fact]
        public void ResidentKey_TrackedValueWins_UntrackedReadsTrue_NullReadsFalse()
        {
            var tracked = new CredentialDetails { CredentialId = RandomNumberGenerator.GetBytes(16) };
            // An explicit false is stored for this credential id, and it must win over the
            // default.
            tracked.SetIsResidentKey(false);

            Assert.False(tracked.GetIsResidentKey());
            // A credential never passed to SetIsResidentKey reads as true. A null reference reads
            // as false and does not throw, so GetIsResidentKey is called as an extension method.
            Assert.True(new CredentialDetails { CredentialId = RandomNumberGenerator.GetBytes(16) }.GetIsResidentKey());
            Assert.False(((CredentialDetails)null).GetIsResidentKey());
        }
    }
}
