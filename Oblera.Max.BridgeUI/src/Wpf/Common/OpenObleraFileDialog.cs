using System.IO;
using Microsoft.Win32;

namespace Oblera.Wpf.Common
{
	/// <summary>
	/// Keeps the folder of the last picked file across calls for the life of the process.
	/// </summary>
	public static class OpenObleraFileDialog
	{
		private static string _lastDirectory = null;

		/// <summary>
		/// Creates a file dialog prompting the user to select a .oblera file.
		/// </summary>
		public static OpenFileDialog CreateOpenObleraFileDialog(string lastDirectory)
		{
			var dialog = new OpenFileDialog();

			// A null or empty directory starts the dialog in the documents OBLERA folder.
			if (string.IsNullOrEmpty(lastDirectory))
				dialog.InitialDirectory = Constants.MyDocumentsObleraDir;
			else
				dialog.InitialDirectory = lastDirectory;

			dialog.CheckFileExists = true;
			dialog.Filter = "OBLERA files (*.oblera)|*.oblera";

			return dialog;
		}

		public static bool TryGetObleraFilepath(out string filepath)
		{
			var dialog = CreateOpenObleraFileDialog(_lastDirectory);

			// A cancelled or closed dialog leaves the remembered directory unchanged.
			if (dialog.ShowDialog() != true)
			{
				filepath = null;
				return false;
			}

			filepath = dialog.FileName;
			_lastDirectory = System.IO.Path.GetDirectoryName(filepath); // Update last directory.
			return true;
		}
	}
}
