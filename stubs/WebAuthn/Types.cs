// Stand-in for the WebAuthn interop library's data types: only the members this program uses.
using System;

namespace DSInternals.Win32.WebAuthn
{
    public enum UserVerificationRequirement
    {
        Any,
        Required,
        Preferred,
        Discouraged
    }

    public enum AuthenticatorAttachment
    {
        Any,
        Platform,
        CrossPlatform
    }

    public enum AttestationConveyancePreference
    {
        Any,
        None,
        Indirect,
        Direct
    }

    public enum EnterpriseAttestationType
    {
        None
    }

    public enum LargeBlobSupport
    {
        None
    }

    /// <summary>
    /// The window that would parent the operating system's prompt; the stand-in shows none.
    /// </summary>
    public readonly struct WindowHandle
    {
    }

    public class RelyingPartyInformation
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class UserInformation
    {
        public byte[] Id { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }
    }

    public class CredentialDetails
    {
        public byte[] CredentialId { get; set; }

        public RelyingPartyInformation RelyingPartyInformation { get; set; }

        public UserInformation UserInformation { get; set; }

        public bool Removable { get; set; }
    }

    /// <summary>
    /// The authenticator's answer: an attestation after registration, an assertion after
    /// authentication.
    /// </summary>
    public class AuthenticatorResponse
    {
        public byte[] ClientDataJson { get; set; }

        public byte[] AttestationObject { get; set; }

        public byte[] AuthenticatorData { get; set; }

        public byte[] Signature { get; set; }

        public byte[] UserHandle { get; set; }
    }

    public class PublicKeyCredential
    {
        public byte[] Id { get; set; }

        public AuthenticatorResponse AuthenticatorResponse { get; set; }
    }
}

namespace DSInternals.Win32.WebAuthn.COSE
{
    /// <summary>
    /// COSE algorithm identifiers.
    /// </summary>
    public enum Algorithm
    {
        ES256 = -7,
        RS256 = -257
    }
}
