/*
 * Writes one file into a newly created zip archive at ZipPath, under the file's own name without
 * folders. Zip returns false on any exception, including when the archive already exists.
 */
using System.IO;
using System.IO.Compression;

namespace ElneFen.SyvonixDAL
{
	/// <summary>
	/// Writes one file into a new zip archive.
	/// </summary>
	public class Zipper
	{
		private readonly string _filePath;

		public Zipper(string zipPath, string filePath)
		{
			ZipPath		= zipPath;
			_filePath	= filePath;
		}

		public string ZipPath {get; private set;}

		public bool Zip()
		{
			try
			{
				using (ZipArchive archive = ZipFile.Open(ZipPath, ZipArchiveMode.Create))
					archive.CreateEntryFromFile(_filePath, Path.GetFileName(_filePath));
				return true;
			}
			catch
			{
				return false;
			}
		}
	}
}
