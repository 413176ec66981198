using System;
using System.IO;
using System.Data;
using System.Diagnostics;
using ICSharpCode.SharpZipLib.GZip;

namespace SharedUtility
{
	public class IOUtil
	{
		public static string GetModuleDirectory(string moduleName)
		{
			// locate the view definition file via the path of the currently running process
			string filename = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
			// strip off name of process to return the directory it's running in
			filename = Path.GetDirectoryName(filename);
			return filename;
		}


		/// <summary>
		/// Given a directory, add the directory of the module if the first check fails.
		/// </summary>
		/// <param name="directory"></param>
		/// <param name="testFile"></param>
		/// <param name="module"></param>
		/// <returns></returns>
		 public static string DetermineRequiredDirectory(string directory, string testFile, string module)
		{
			// Tried as given first (a relative path resolves against the working directory), then
			// under the process directory.
			if (!File.Exists(Path.Combine(directory, testFile)))
			{
				string parentDirectoryPath = GetModuleDirectory(module);
				string path2 = Path.Combine(parentDirectoryPath, directory);
				if (File.Exists(Path.Combine(path2, testFile)))
				{
					directory = path2;
				}
				else
				{
					throw new Exception("Unable to find required file: " + testFile + " at location: " + directory + ", or " + path2);
				}

			}
			return directory;
		}

 		/// <summary>
 		/// Checks at most the first 30 bytes; zero and bytes above 127, UTF-8 accented letters
 		/// included, count as binary: 6 such bytes give false, 5 give true.
 		/// </summary>
 		public static bool DocumentContainsPlainLatinText(byte[] content, int length)
		{

			int binCharCount = 0;
			for (int i=0; i<length && i<30; i++)
			{
				// If the byte is not Latin or csv, then increment our binary char count,
				if (content[i] > 127 || content[i]==0)
					binCharCount++;
			}
			// if we have 5 binary characters, we have a bin file
			if (binCharCount > 5)
				return false;
			return true;
		}

		public static byte[] ReadBytes(Stream stream)
		{
			int bytesRead = 0;
			byte[] tempBuffer = new byte[10240];

			MemoryStream ms = new MemoryStream();

			// These try/excepts are needed because of ICSharpLib bug (as of 0.81)
			// causing an exception to be thrown at EOF (even if you're not at EOF
			// yet).  The following code for reading the decompressed stream
			// avoids this by depending on the size of the decompressed stream rather
			// than the returned first (and the stream grows to whatever size it needs only)
			// as more data is squeezed out of it when you read it.  Once your bytes read drops below
			// the buffer size, you know you have reached the end of the document.

			// The downside to doing this is that if the stream really is corrupt, then
			// we could run out of memory, so we have to limit the amount of data that we attempt to read.
			try
			{
				while( (bytesRead = stream.Read(tempBuffer, 0, tempBuffer.Length)) != 0)
				{
					ms.Write(tempBuffer, 0, bytesRead);
					bytesRead = 0;
					// 104857600 is 100 * 1024 * 1024; the check follows the write, so the result
					// can pass it by up to one 10240-byte chunk.
					if (ms.Position > 104857600)
						break;
				}
			}
			catch (Exception )
			{
				// we could get a IOException, ArgumentOutOfRangeException, or a SharpZip.ZipException (SharpZip bug as of 0.81)
				// just write out what we have (a chunk already written is not written again)
				ms.Write(tempBuffer, 0, bytesRead);
			}

			// copy this stream in to a byte buffer and return it
			return ms.ToArray();
		}

		public static byte[] StringToBytes(string inputString)
		{
			return XmlUtil.Encoder.GetBytes(inputString);
		}

		public static string BytesToString(byte[] inputBytes)
		{
			return XmlUtil.Encoder.GetString(inputBytes);
		}

		public static byte[] ZipEncodedText(byte[] data, int compressionLevel)
		{
			if (data != null && compressionLevel != 0)
			{
				MemoryStream ms = new MemoryStream();
				GZipOutputStream gz = new GZipOutputStream(ms);
				gz.SetLevel(compressionLevel);
				gz.Write( data, 0, data.Length );
				// Close writes the gzip trailer, so it must come before ToArray, which still works
				// on a closed MemoryStream.
				gz.Close();
				data = ms.ToArray();
			}
			return data;
		}

		public static byte[] UnzipEncodedText(byte[] data, int compressionLevel)
		{
			if (compressionLevel != 0)
			{
				// Only data that starts with the gzip magic bytes is inflated; other data comes
				// back unchanged.
				if (data.Length > 2 && data[0] == 0x1f && data[1] == 0x8b)
				{
					MemoryStream ms = new MemoryStream(data);
					GZipInputStream gz = new GZipInputStream(ms);

					// ReadBytes caps the output at about 100 MB and returns what it got if reading
					// fails.
					data = ReadBytes(gz);
				}
			}
			return data;
		}

		public static string FindFile(string filename, string moduleName)
		{
			if (!File.Exists(filename))
			{
				string directory = GetModuleDirectory(moduleName);
				filename = Path.Combine(directory, filename);
			}
			return filename;
		}

		/// <summary>
		/// Return of false means no character is available.
		/// </summary>
		/// <param name="block"></param>
		/// <param name="keyInfo"></param>
		/// <returns></returns>
		public static bool GetChar(bool block, out ConsoleKeyInfo keyInfo)
		{
			// With block true, ReadKey waits for a key; ReadKey also echoes the key to the
			// console.
			if (block || Console.KeyAvailable)
			{
				keyInfo = Console.ReadKey();
				return true;
			}
			else
			{
				keyInfo = new ConsoleKeyInfo();
				return false;
			}
		}
	}
}
