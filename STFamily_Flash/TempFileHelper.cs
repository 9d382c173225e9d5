/*
 * Copies a byte array into a new file from Path.GetTempFileName and returns its path; null leaves
 * it empty, and nothing here deletes it.
 */
using System.Linq.Expressions;
using System.IO;

namespace STFamily_Flash
{
	public static class TempFileHelper
	{
		public static string CreateTempFile(byte[] mapArray)
		{
			string tempFileName = Path.GetTempFileName();
			using (FileStream tempFileStream = File.Create(tempFileName))
			{
				if (mapArray != null)
					foreach (byte b in mapArray)
					{
						tempFileStream.WriteByte(b);
					}
			}

			return tempFileName;
		}
	}
}
