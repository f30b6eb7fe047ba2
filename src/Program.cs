using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using NordaFen.asyncModels;

namespace NordaFen
{
	/// <summary>
	/// The start: with no argument it tests the download speed, with a package list it downloads the package.
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static int Main(string[] args)
		{
			try
			{
				setupDownloadFolder();

				if (args.Length == 0)
				{
					new testDownload();
					Application.Run();
					return 0;
				}

				return downloadPackage(args[0]).Result;
			}
			catch (Exception e)
			{
				Console.WriteLine((e.InnerException ?? e).Message);
				return 1;
			}
		}

		// the download folder and the cache of verified files in it
		public static void setupDownloadFolder()
		{
			Utils.downloadFolder = withSeparator(Utils.utilGetConfigValue("downloadFolder"));
			Utils.downloadCategoryAsPath = withSeparator(Utils.utilGetConfigValue("downloadCategory"));
			Directory.CreateDirectory(Utils.GetLocalFilePath("", ""));

			// as at a new start, the records come from the cache file alone
			FileInfoStore.Dispose();
			FileInfoStore.XMLFile = Utils.GetLocalFilePath("", "NordaFenCache.xml");
			FileInfoStore.LoadFromXml();
		}

		private static string withSeparator(string folder)
		{
			return folder.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
		}

		// one object[] a file, in the slots the scanner and the downloader read
		public static ConcurrentQueue<object[]> readList(string listFile)
		{
			ConcurrentQueue<object[]> needScanFiles = new ConcurrentQueue<object[]>();
			foreach (XElement x in XDocument.Load(listFile).Root.Elements("File"))
			{
				// the list's folders end with '\', as on the download center
				string folder = ((string)x.Attribute("Folder") ?? "").Replace('\\', Path.DirectorySeparatorChar);
				needScanFiles.Enqueue(new object[] { folder, (string)x.Attribute("Name"), 0L, (long)x.Attribute("Size"), (string)x.Attribute("FileLink"), false,
					(string)x.Attribute("ETag"), null, 0, (string)x.Attribute("FileProb"), (string)x.Attribute("FileHash") });
			}
			return needScanFiles;
		}

		// scans the package's local files, then downloads those missing or broken; 0 when all is done
		public static async Task<int> downloadPackage(string listFile)
		{
			ConcurrentQueue<object[]> needScanFiles = readList(listFile);
			int listedFiles = needScanFiles.Count;

			var scan = await new MultiThreadedScanner().TaskScanAsync(needScanFiles, null, CancellationToken.None);
			FileInfoStore.SaveToXml();

			Utils.downloadedSize = 0;
			Utils.updRemainingBytes = scan.needDownloadFileTotalSize;
			Utils.remainingFileSize = scan.needDownloadFileTotalSize;
			Utils.downloadThreadNeedsToStop = false;
			Utils.criticalCTS = new CancellationTokenSource();
			Console.WriteLine(listedFiles + " files listed, " + scan.needDownloadFilesArrQ.Count + " to download.");

			string errMsg;
			using (MultiThreadedDownloader downloader = new MultiThreadedDownloader())
			{
				errMsg = (await downloader.TaskDownloadAsync(scan.needDownloadFilesArrQ, null, Utils.criticalCTS.Token)).errMsg;
			}
			FileInfoStore.SaveToXml();

			Console.WriteLine(Utils.downloadedSize + " bytes downloaded.");
			if (errMsg != null)
				Console.WriteLine(errMsg);
			return errMsg == null ? 0 : 1;
		}
	}
}
