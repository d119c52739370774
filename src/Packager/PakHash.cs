namespace GalnoNo.Packager
{
    // Packager.exe refuses to read GalnoNo.pak if its SHA-256 differs from this.
    static class PakHash
    {
        /// <summary>
        /// Uppercase hex without separators, the same form Templates.Load builds. It must change
        /// whenever GalnoNo.pak changes.
        /// </summary>
        public const string Sha256 = "77FFBD00A226EDE947FF173186233D31DB5A52A019F76433BE18CC37AA3D8EC6";
    }
}
