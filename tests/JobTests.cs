/*
 * Runs the program end to end against a local HttpListener download center: the speed test, a
 * package download with resume, a second run that skips verified files, and the error stops.
 * Printed swaps Console.Out so each test can assert on what Program and
 * Utils.testDownloaderCallback print. Every test first calls Files.Reset, since they share the
 * static counters and cache in Utils and ScanState.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using NordaFen.asyncModels;
using NordaFen.Stubs;
using Xunit;

namespace NordaFen.Tests
{
	public class JobTests
	{
		// what the start prints while it runs
		private static string Printed(Action run)
		{
			TextWriter console = Console.Out;
			StringWriter printed = new StringWriter();
			Console.SetOut(printed);
			try
			{
				run();
			}
			finally
			{
				// Restored in finally so that a failing run does not leave later tests writing
				// into this StringWriter.
				Console.SetOut(console);
			}
			return printed.ToString();
		}

		private static string SpeedTest()
		{
			// Application.Run blocks until Utils.testDownloaderCallback prints the result and
			// calls Application.ExitThread.
			return Printed(() => { new testDownload(); Application.Run(); });
		}

		[Fact]
		public void SpeedTestReportsTheRateOrTheConnectionError()
		{
			Files.Reset();
			// No center is listening yet, so the speed test can only print a connection error
			// carrying this code.
			Assert.Contains("(error code: 10004)", SpeedTest());

			// From Packages/Demo the relative path climbs to Root/Packages/Data/ServerTester,
			// where the speed test's file is served.
			Files.Make("../Data/ServerTester/serverFile.dat", 2000000);
			using (Files.Center())
			{
				Match result = Regex.Match(SpeedTest(), @"Downloaded (\d+) bytes at (\d+) bytes per second");
				Assert.True(result.Success);
				// Of the 2,000,000-byte file about 1,000,000 bytes are expected, with up to 2048
				// more allowed.
				Assert.InRange(long.Parse(result.Groups[1].Value), 1000000, 1000000 + 2048);
				Assert.True(long.Parse(result.Groups[2].Value) > 0);
			}
		}

		[Fact]
		public void PackageArrivesWholeAndAHalfWrittenFileIsResumed()
		{
			Files.Reset();
			byte[] a = Files.Make("a.bin", 300000);
			byte[] c = Files.Make(@"sub/deeper/c.bin", 123457, 7);
			Files.Make(@"sub/b.txt", 6, 3);
			string list = Files.List();
			using (DownloadCenter center = Files.Center())
			{
				Assert.Equal(0, Program.downloadPackage(list).Result);
				Assert.Equal(a, File.ReadAllBytes(Utils.GetLocalFilePath("", "a.bin")));
				Assert.Equal(c, File.ReadAllBytes(Utils.GetLocalFilePath("", "sub/deeper/c.bin")));
				// The first run fetches all three files: 300000 + 123457 + 6 = 423463 bytes.
				Assert.Equal(300000 + 123457 + 6, Utils.downloadedSize);

				// a.bin keeps only its first 100000 bytes, so after the cache reload only the
				// other 200000 are fetched.
				File.WriteAllBytes(Utils.GetLocalFilePath("", "a.bin"), a.Take(100000).ToArray());
				Program.setupDownloadFolder();
				Assert.Equal(3, ScanState.Records.Count);		// loaded from the cache file
				Assert.Equal(0, Program.downloadPackage(list).Result);
				Assert.Equal(a, File.ReadAllBytes(Utils.GetLocalFilePath("", "a.bin")));
				Assert.Equal(200000, Utils.downloadedSize);

				// a transfer cut off partway goes on from where it stopped
				File.Delete(Utils.GetLocalFilePath("", "a.bin"));
				// The center sends 100000 bytes of the next file and aborts; Interlocked.Exchange
				// clears CutAfter, so the follow-up Range request is served whole and the total is
				// 300000.
				center.CutAfter = 100000;
				Assert.Equal(0, Program.downloadPackage(list).Result);
				Assert.Equal(a, File.ReadAllBytes(Utils.GetLocalFilePath("", "a.bin")));
				Assert.Equal(300000, Utils.downloadedSize);
			}
		}
	
		[Fact]
		public void SecondRunDownloadsNothingButAFileChangedOnTheServer()
		{
			Files.Reset();
			Files.Make("a.bin", 50000);
			Files.Make(@"sub/b.bin", 40000, 5);
			using (Files.Center())
			{
				Assert.Equal(0, Program.downloadPackage(Files.List()).Result);
				Program.setupDownloadFolder();
				// Main with a list argument goes through downloadPackage, and every file passes
				// the scan.
				Assert.Contains("2 files listed, 0 to download.", Printed(() => Assert.Equal(0, Program.Main(new[] { Files.List() }))));
				Assert.Equal(0, Utils.downloadedSize);

				byte[] changed = Files.Make(@"sub/b.bin", 40000, 9);
				// The ETag is the write time in ticks, so moving it an hour ahead makes it differ
				// from the cached one.
				File.SetLastWriteTimeUtc(Path.Combine(Files.Root, "Packages", "Demo", "sub", "b.bin"), DateTime.UtcNow.AddHours(1));
				Program.setupDownloadFolder();
				Assert.Equal(0, Program.downloadPackage(Files.List()).Result);
				Assert.Equal(changed, File.ReadAllBytes(Utils.GetLocalFilePath("", "sub/b.bin")));
				Assert.Equal(40000, Utils.downloadedSize);
			}
		}

		[Fact]
		public void DownloadStopsOnAFolderOutsideTheDownloadFolderAndOnTooManyRetries()
		{
			Files.Reset();
			Directory.CreateDirectory(Files.Root);
			string list = Path.Combine(Files.Root, "bad.xml");
			using (Files.Center())
			{
				// readList turns these backslashes into separators, giving a folder above the
				// download folder.
				File.WriteAllText(list, "<NordaFenFileList><File Name='x' Folder='..\\..\\' Size='10' ETag='1' FileLink='x' /></NordaFenFileList>");
				Assert.Contains("Invalid file location", Printed(() => Assert.Equal(1, Program.downloadPackage(list).Result)));

				// The link 'x' decrypts to "", so the center answers 404 every time until the
				// retries run out.
				File.WriteAllText(list, "<NordaFenFileList><File Name='x' Folder='' Size='10' ETag='1' FileLink='x' /></NordaFenFileList>");
				Assert.Contains("Too many retries", Printed(() => Assert.Equal(1, Program.downloadPackage(list).Result)));
			}
			// Main catches the load failure for the absent list, prints its message and returns 1.
			Assert.Contains("Could not find", Printed(() => Assert.Equal(1, Program.Main(new[] { "missing.xml" }))));
		}
	}
}
