// Stand-in for the WebAuthn interop library's API: an in-memory authenticator. It makes P-256
// credentials, answers with CBOR attestation objects carrying its own AAGUID (the Windows Hello one
// for platform credentials, all zeros for security keys), keeps platform credentials for listing,
// deletion and signed assertions, and never shows an operating system prompt.
using System;
using System.Collections.Generic;
using System.Formats.Cbor;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DSInternals.Win32.WebAuthn.COSE;

namespace DSInternals.Win32.WebAuthn
{
    public class WebAuthnApi
    {
        private static readonly Guid PlatformAaguid = new Guid("08987058-cadc-4b81-b6e1-30de50dcbe96");
        private static readonly List<(CredentialDetails Details, ECDsa Key)> PlatformCredentials = new List<(CredentialDetails, ECDsa)>();
        private static uint _signatureCounter;

        /// <summary>
        /// The API version the stand-in reports.
        /// </summary>
        public static int ApiVersion => 4;

        /// <summary>
        /// The stand-in always offers its platform authenticator.
        /// </summary>
        public static bool IsUserVerifyingPlatformAuthenticatorAvailable => true;

        /// <summary>
        /// Creates a credential; a platform credential is kept by the authenticator.
        /// </summary>
        public PublicKeyCredential AuthenticatorMakeCredential(
            RelyingPartyInformation relyingParty,
            UserInformation user,
            byte[] challenge,
            UserVerificationRequirement userVerification,
            AuthenticatorAttachment attachment,
            bool requireResidentKey,
            IList<Algorithm> algorithms,
            AttestationConveyancePreference attestation,
            int timeoutMilliseconds,
            IList<byte[]> excludeCredentialIds,
            EnterpriseAttestationType enterpriseAttestation,
            byte[] credentialBlob,
            LargeBlobSupport largeBlob,
            bool preferResidentKey,
            bool hmacSecret,
            bool minPinLength,
            IList<string> extensions,
            WindowHandle windowHandle)
        {
            // A list without ES256 is refused, although the Windows API also accepts other
            // algorithms such as RS256.
            if (algorithms != null && !algorithms.Contains(Algorithm.ES256))
            {
                throw new NotSupportedException("The authenticator signs with ES256 only.");
            }

            // userVerification, timeoutMilliseconds, requireResidentKey, excludeCredentialIds and
            // the extension arguments are never consulted, so no timeout or exclusion error can
            // occur; Windows rejects an authenticator that already holds an excluded credential.
            byte[] credentialId = RandomNumberGenerator.GetBytes(32);
            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var point = key.ExportParameters(false).Q;

            var coseKey = new CborWriter();
            coseKey.WriteStartMap(5);
            coseKey.WriteInt32(1);
            coseKey.WriteInt32(2);
            coseKey.WriteInt32(3);
            coseKey.WriteInt32((int)Algorithm.ES256);
            coseKey.WriteInt32(-1);
            coseKey.WriteInt32(1);
            coseKey.WriteInt32(-2);
            coseKey.WriteByteString(point.X);
            coseKey.WriteInt32(-3);
            coseKey.WriteByteString(point.Y);
            coseKey.WriteEndMap();

            var aaguid = new byte[16];
            (attachment == AuthenticatorAttachment.Platform ? PlatformAaguid : Guid.Empty).TryWriteBytes(aaguid, bigEndian: true, out _);
            byte[] authenticatorData = AuthenticatorData(relyingParty.Id, 0x40, 0)
                .Concat(aaguid)
                .Concat(new[] { (byte)(credentialId.Length >> 8), (byte)credentialId.Length })
                .Concat(credentialId)
                .Concat(coseKey.Encode())
                .ToArray();
            byte[] clientData = ClientData("webauthn.create", challenge, relyingParty.Id);

            var attestationObject = new CborWriter();
            attestationObject.WriteStartMap(3);
            attestationObject.WriteTextString("fmt");
            if (attestation == AttestationConveyancePreference.None)
            {
                attestationObject.WriteTextString("none");
                attestationObject.WriteTextString("attStmt");
                attestationObject.WriteStartMap(0);
                attestationObject.WriteEndMap();
            }
            else
            {
                attestationObject.WriteTextString("packed");
                attestationObject.WriteTextString("attStmt");
                attestationObject.WriteStartMap(2);
                attestationObject.WriteTextString("alg");
                attestationObject.WriteInt32((int)Algorithm.ES256);
                attestationObject.WriteTextString("sig");
                attestationObject.WriteByteString(Sign(key, authenticatorData, clientData));
                attestationObject.WriteEndMap();
            }

            attestationObject.WriteTextString("authData");
            attestationObject.WriteByteString(authenticatorData);
            attestationObject.WriteEndMap();

            // Only platform credentials are kept, so a credential made with any other attachment
            // can never sign an assertion here afterwards.
            if (attachment == AuthenticatorAttachment.Platform)
            {
                lock (PlatformCredentials)
                {
                    PlatformCredentials.Add((new CredentialDetails
                    {
                        CredentialId = credentialId,
                        RelyingPartyInformation = relyingParty,
                        UserInformation = user,
                        Removable = true
                    }, key));
                }
            }

            return new PublicKeyCredential
            {
                Id = credentialId,
                AuthenticatorResponse = new AuthenticatorResponse { ClientDataJson = clientData, AttestationObject = attestationObject.Encode() }
            };
        }

        /// <summary>
        /// Signs the challenge with the newest kept credential of the relying party.
        /// </summary>
        public PublicKeyCredential AuthenticatorGetAssertion(string relyingPartyId, byte[] challenge, UserVerificationRequirement userVerification, WindowHandle windowHandle)
        {
            (CredentialDetails Details, ECDsa Key) credential;
            uint counter;
            lock (PlatformCredentials)
            {
                // When several credentials belong to the relying party, the newest is used without
                // offering a choice, whereas Windows lets the user pick an account.
                credential = PlatformCredentials.LastOrDefault(c => c.Details.RelyingPartyInformation?.Id == relyingPartyId);
                counter = ++_signatureCounter;
            }

            if (credential.Details == null)
            {
                throw new InvalidOperationException($"The authenticator holds no passkey for the relying party '{relyingPartyId}'.");
            }

            byte[] authenticatorData = AuthenticatorData(relyingPartyId, 0, counter);
            byte[] clientData = ClientData("webauthn.get", challenge, relyingPartyId);
            return new PublicKeyCredential
            {
                Id = credential.Details.CredentialId,
                AuthenticatorResponse = new AuthenticatorResponse
                {
                    ClientDataJson = clientData,
                    AuthenticatorData = authenticatorData,
                    Signature = Sign(credential.Key, authenticatorData, clientData),
                    UserHandle = credential.Details.UserInformation?.Id
                }
            };
        }

        /// <summary>
        /// Lists the kept platform credentials, of one relying party when one is given.
        /// </summary>
        public static List<CredentialDetails> GetPlatformCredentialList(string relyingPartyId = null)
        {
            lock (PlatformCredentials)
            {
                return PlatformCredentials
                    .Where(c => string.IsNullOrEmpty(relyingPartyId) || c.Details.RelyingPartyInformation?.Id == relyingPartyId)
                    .Select(c => c.Details)
                    .ToList();
            }
        }

        public static void DeletePlatformCredential(byte[] credentialId)
        {
            lock (PlatformCredentials)
            {
                if (PlatformCredentials.RemoveAll(c => c.Details.CredentialId.AsSpan().SequenceEqual(credentialId)) == 0)
                {
                    throw new ArgumentException("The authenticator holds no platform credential with this ID.", nameof(credentialId));
                }
            }
        }

        /// <summary>
        /// The relying party ID hash, the flags (user present and verified, plus extra) and the
        /// signature counter, big-endian.
        /// </summary>
        private static byte[] AuthenticatorData(string relyingPartyId, byte extraFlags, uint counter)
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes(relyingPartyId ?? string.Empty))
                .Concat(new[] { (byte)(0x05 | extraFlags), (byte)(counter >> 24), (byte)(counter >> 16), (byte)(counter >> 8), (byte)counter })
                .ToArray();
        }

        private static byte[] ClientData(string type, byte[] challenge, string relyingPartyId)
        {
            return JsonSerializer.SerializeToUtf8Bytes(new
            {
                type,
                challenge = Convert.ToBase64String(challenge ?? Array.Empty<byte>()).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
                origin = "https://" + relyingPartyId
            });
        }

        private static byte[] Sign(ECDsa key, byte[] authenticatorData, byte[] clientData)
        {
            return key.SignData(authenticatorData.Concat(SHA256.HashData(clientData)).ToArray(), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
    }
}
