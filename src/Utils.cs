using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using NordaFen.asyncModels;

namespace NordaFen
{
	/// <summary>
	/// Settings, shared counters and file checks used by the scanner, the downloader and the speed test.
	/// </summary>
	public static class Utils
	{
		public const string CONNECTION_FAIL_MESSAGE = "Failed to connect to the download center. Please check your network connection and proxy setting.";

		// set by the start from the settings downloadFolder and downloadCategory, each ending with a path separator
		public static string downloadFolder = "";
		public static string downloadCategoryAsPath = "";

		public static string userPasswd = "";
		public static string detail_error_message;

		// byte counters: the start sets them before a download and reads them after it
		public static long downloadedSize;
		public static long updRemainingBytes;
		public static long remainingFileSize;

		public static long a_file_downloading_time;
		public static bool downloadThreadNeedsToStop;
		public static CancellationTokenSource criticalCTS = new CancellationTokenSource();

		private static WebProxy proxy;
		private static Configuration config;

		// ==========================================================
		// Settings

		// read from the configuration file itself: under Mono, the first use of HttpUtility swaps the
		// configuration system behind ConfigurationManager.AppSettings for System.Web's, which finds no
		// settings in a host without an entry assembly, such as the test runner
		public static string utilGetConfigValue(string key)
		{
			config = config ?? ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
			KeyValueConfigurationElement setting = config.AppSettings.Settings[key];
			if (setting == null)
				throw new DMException("The setting '" + key + "' is missing from the configuration file.");
			return setting.Value;
		}

		public static string getDownloadCenterURL()
		{
			string url = utilGetConfigValue("downloadCenterURL");
			return url.EndsWith("/") ? url : url + "/";
		}

		public static bool useTLSConnection()
		{
			return getDownloadCenterURL().StartsWith("https:", StringComparison.OrdinalIgnoreCase);
		}

		// an empty proxy setting means a direct connection; false when the setting is no valid address
		public static bool setupProxy(bool bUseDefaultCredentials)
		{
			string address = utilGetConfigValue("proxy");
			proxy = null;
			if (address == "")
				return true;

			Uri proxyUri;
			if (!Uri.TryCreate(address, UriKind.Absolute, out proxyUri))
				return false;

			proxy = new WebProxy(proxyUri);
			proxy.UseDefaultCredentials = bUseDefaultCredentials;
			return true;
		}

		public static IWebProxy getProxy()
		{
			return proxy;
		}

		// ==========================================================
		// Counters, shared by both download workers

		public static void AddToDownloadedSize(long bytes)
		{
			Interlocked.Add(ref downloadedSize, bytes);
		}

		public static void AddToUpdRemainingBytes(long bytes)
		{
			Interlocked.Add(ref updRemainingBytes, bytes);
		}

		public static void AddToRemainingFileSize(long bytes)
		{
			Interlocked.Add(ref remainingFileSize, bytes);
		}

		// ==========================================================
		// Local files

		public static string GetLocalFilePath(string folder, string name)
		{
			return downloadFolder + downloadCategoryAsPath + folder + name;
		}

		public static bool HasWriteAccess(string folder)
		{
			try
			{
				string testFile = Path.Combine(folder, Path.GetRandomFileName());
				File.Create(testFile).Close();
				File.Delete(testFile);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		// a sharing (32) or lock (33) violation
		public static bool testFileLockException(IOException e)
		{
			int errorCode = e.HResult & 0xFFFF;
			return errorCode == 32 || errorCode == 33;
		}

		public static string utilNotEnoughDiskSpace(long size)
		{
			string message = "There is not enough space on the disk";
			if (size > 0)
				message += " for " + size + " bytes";
			return message + ". Please free some disk space and try again.";
		}

		// ==========================================================
		// The cache of verified files, keyed Folder + Name as FileInfoStore loads it

		// false when the file changed on the server since it was cached
		public static bool CheckFileETag_fileinfostore(string folder, string name, string ETag, string FileHash, long fileSize, string filePath)
		{
			FileRecord record;
			ETag = ETag ?? "";
			if (!ScanState.Records.TryGetValue(folder + name, out record))
			{
				ScanState.Records[folder + name] = new FileRecord { Name = name, Folder = folder, Size = fileSize, ETag = ETag };
				return true;
			}

			if (record.ETag == ETag)
				return true;

			record.ETag = ETag;
			record.Size = fileSize;
			record.FileHash = null;
			return false;
		}

		// the local file is hashed only when the cache does not already hold this hash for this size
		public static bool CheckFileHash_fileinfostore(string folder, string name, string FileHash, long fileSize, ref long numProcessed, string filePath)
		{
			FileRecord record;
			ScanState.Records.TryGetValue(folder + name, out record);
			if (record != null && record.Size == fileSize && record.FileHash != null && string.Equals(record.FileHash, FileHash, StringComparison.OrdinalIgnoreCase))
				return true;

			string localHash;
			using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
			using (SHA256 sha = SHA256.Create())
			{
				localHash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
				numProcessed += fs.Length;
			}

			if (!string.Equals(localHash, FileHash, StringComparison.OrdinalIgnoreCase))
				return false;

			if (record != null)
				record.FileHash = FileHash;
			return true;
		}

		// ==========================================================
		// The speed test's result: printed, then the message loop of the start ends

		public static void testDownloaderCallback(string error, long size, double rate)
		{
			if (error != null)
				Console.WriteLine(error);
			else
				Console.WriteLine("Downloaded " + size + " bytes at " + (long)rate + " bytes per second.");
			Application.ExitThread();
		}
	}
}
