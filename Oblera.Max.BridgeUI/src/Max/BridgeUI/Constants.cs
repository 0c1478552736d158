/*
 * Shared paths and limits for the 3ds Max importer: its folder under the OBLERA temp directory,
 * log files inside it, and the full value of the progress bar.
 */
using System.IO;

namespace Oblera.Max.BridgeUI
{
	public static class Constants
	{
		public const string Max_Importer = "3ds Max Importer";

		public static readonly string ImporterTempDir = Path.Combine(Oblera.Constants.TempObleraDir, Max_Importer);

		public const double ProgressBarMaxValue = 100d;

		/// <summary>
		/// Example: "stub" gives ImporterTempDir\Logs\Oblera3dsMaxImporter-stub.log.
		/// </summary>
		public static string GetLogFilepath(string year)
		{
			return Path.Combine(ImporterTempDir, "Logs", $"Oblera3dsMaxImporter-{year}.log");
		}
	}
}
