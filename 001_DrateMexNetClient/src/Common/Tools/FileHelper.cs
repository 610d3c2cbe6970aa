using System.IO;

namespace Common.Tools
{
	public static class FileHelper
	{
		// Deletes the directory if it exists; read-only files do not stop the deletion.
		public static void DeleteDir(string dir, bool recursive)
		{
			if (!Directory.Exists(dir))
				return;
			if (recursive) {
				foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
					File.SetAttributes(file, FileAttributes.Normal);
			}
			Directory.Delete(dir, recursive);
		}
	}
}
