namespace DaldeTor
{
    internal static class EmbeddedDriverHelperInfo
    {
        internal const string ResourceName = "DaldeTor.PelviLinDriverDeployHelper.exe";
        /// <summary>
        /// Expected SHA-256 of the embedded helper resource, as lowercase hex.
        /// </summary>
        internal const string Sha256 = "c3dd3c908996cae684867c89c0cc5f3bf8d63f818156f29c1433e5b7cef7f307";
    }
}
