/*
 * Names the embedded helper executable resource and the SHA-256 digest expected for it.
 */
namespace DaldeTor
{
    internal static class EmbeddedDriverHelperInfo
    {
        internal const string ResourceName = "DaldeTor.PelviLinDriverDeployHelper.exe";
        internal const string Sha256 = "fdd19ee797450c0d3a402a390fcf8ae8effc158848ea94b471d404b00d40782d";
    }
}
