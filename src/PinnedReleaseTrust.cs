/*
 * Holds the pinned Ed25519 public key, its key identifier and a build trust marker string that
 * repeats that identifier.
 */
namespace DaldeTor
{
    internal static class PinnedReleaseTrust
    {
        internal const string KeyId = "ed25519:994f18bca3638cd833fa";
        internal const string PublicKeyBase64 = "2SooZbrdVblQWicBmr+hvBXGo13+LlU5UIkQ/6O0wNs=";
        internal const string BuildTrustMarker = "PELVILIN_SETUP_TRUST_V1|ed25519:994f18bca3638cd833fa|994f18bca3638cd833fac5f81ebbe3c46854e6d640df9857d2a7d432cc4b28c0";
    }
}
