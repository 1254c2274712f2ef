/*
 * Writes a string to a file path, overwriting any existing contents.
 */
using System.IO;

namespace SharePointPerm
{
		public class FileHelper
		{
				public static void SaveFile(string FileContents, string FilePath)
				{
						File.WriteAllText(FilePath, FileContents);
				}
		}
}
