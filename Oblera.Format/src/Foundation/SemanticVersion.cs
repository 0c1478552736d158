using System;

namespace Oblera
{
    /// <summary>
    /// A "major.minor.patch" version.
    /// </summary>
    public sealed class SemanticVersion
    {
        public int Major { get; }
        public int Minor { get; }
        public int Patch { get; }

        public SemanticVersion(int major, int minor, int patch)
        {
            Major = major;
            Minor = minor;
            Patch = patch;
        }

        /// <summary>
        /// Stands for a version that could not be read.
        /// </summary>
        public static SemanticVersion Unknown { get; } = new SemanticVersion(0, 0, 0);

        /// <summary>
        /// Parses "major[.minor[.patch]]"; returns null for anything else.
        /// </summary>
        public static SemanticVersion Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            var parts = text.Trim().Split('.');
            if (parts.Length > 3)
                return null;
            var numbers = new int[3];
            for (var i = 0; i < parts.Length; ++i)
                if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, null, out numbers[i]))
                    return null;
            return new SemanticVersion(numbers[0], numbers[1], numbers[2]);
        }

        public bool IsEqualTo(SemanticVersion other)
            => other != null && Major == other.Major && Minor == other.Minor && Patch == other.Patch;

        public override string ToString()
            => $"{Major}.{Minor}.{Patch}";
    }

    public static class SemanticVersionExtensions
    {
        public static SemanticVersion ToSemanticVersion(this Version version)
            => new SemanticVersion(version.Major, Math.Max(version.Minor, 0), Math.Max(version.Build, 0));
    }
}
