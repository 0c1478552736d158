using System;
using System.IO;

namespace Oblera
{
    /// <summary>
    /// Folders and version values shared by every OBLERA part.
    /// </summary>
    public static class Constants
    {
        public const string ObleraDirName = "OBLERA";

        /// <summary>
        /// Scratch folder in the user's temp directory.
        /// </summary>
        public static readonly string TempObleraDir = Path.Combine(Path.GetTempPath(), ObleraDirName);

        /// <summary>
        /// The user's documents folder for OBLERA files.
        /// </summary>
        public static readonly string MyDocumentsObleraDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ObleraDirName);

        /// <summary>
        /// %LOCALAPPDATA%/OBLERA
        /// </summary>
        public static readonly string LocalAppDataObleraDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ObleraDirName);

        /// <summary>
        /// The directory of the running program.
        /// </summary>
        public static readonly string ExeDirectoryPath = AppContext.BaseDirectory;

        /// <summary>
        /// The version of the OBLERA assemblies.
        /// </summary>
        public static readonly Version AssemblyVersion = typeof(Constants).Assembly.GetName().Version;

        /// <summary>
        /// AssemblyVersion as "major.minor.patch".
        /// </summary>
        public static readonly string VersionString = AssemblyVersion.ToSemanticVersion().ToString();
    }
}
