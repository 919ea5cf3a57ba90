namespace ADeLe
{
    /// <summary>
    /// A shortcut that a package's manifest declares
    /// </summary>
    public class ShortcutInfo
    {
        public string Name { get; set; }
        /// <summary>
        /// This is the manifest's Target as written, with its bracketed folder token unresolved.
        /// </summary>
        public string TargetPath { get; set; }
        public string PackageId { get; set; }
    }
}
