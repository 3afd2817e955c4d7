namespace DaldeTor
{
    internal static class EmbeddedDriverHelperInfo
    {
        internal const string ResourceName = "DaldeTor.PelviLinDriverDeployHelper.exe";
        /// <summary>
        /// Expected SHA-256 of the embedded helper resource, as lowercase hex.
        /// </summary>
        internal const string Sha256 = "b2e24d34b7b0ed603cae464f2b73ae8b4c054a98b4cacb73142730556dc081ac";
    }
}
