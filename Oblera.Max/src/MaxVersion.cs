namespace Oblera.Max
{
    public enum MaxVersion
    {
        /// <summary>
        /// Autodesk MAX 2019.
        /// </summary>
        M2019,

        /// <summary>
        /// Autodesk MAX 2020.
        /// </summary>
        M2020,

        /// <summary>
        /// Autodesk MAX 2021.
        /// </summary>
        M2021,

        /// <summary>
        /// Autodesk MAX 2022.
        /// </summary>
        M2022,

        /// <summary>
        /// Autodesk MAX 2023.
        /// </summary>
        M2023,

        /// <summary>
        /// Autodesk MAX 2024.
        /// </summary>
        M2024,

        /// <summary>
        /// Autodesk MAX 2025.
        /// </summary>
        M2025,

        /// <summary>
        /// Autodesk MAX 2026.
        /// </summary>
        M2026
    }
}
