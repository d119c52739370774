namespace GalnoNo.Packager
{
    // Packager.exe refuses to read GalnoNo.pak if its SHA-256 differs from this.
    static class PakHash
    {
        /// <summary>
        /// Uppercase hex without separators, the same form Templates.Load builds. It must change
        /// whenever GalnoNo.pak changes.
        /// </summary>
        public const string Sha256 = "56D55D9D58F86408C595F2967FF323DA9723281AB4F11F848F52D8FD6B533857";
    }
}
