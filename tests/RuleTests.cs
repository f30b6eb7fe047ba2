/*
 * Checks the rules below the download: link encryption round trips, how the cache file is written
 * and reloaded, and how the scanner sorts local files into complete, resumable or refetched ones.
 * Tests that touch ScanState start from Files.Reset.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NordaFen.asyncModels;
using Xunit;

namespace NordaFen.Tests
{
	public class RuleTests
	{
		[Fact]
		public void LinksSurviveEncryptionAndGarbageDecryptsToEmpty()
		{
			// Non-ASCII characters check that both ciphers keep the UTF-8 bytes intact.
			string text = " |pw|1|127.0.0.1|Straße Ω.dat|Packages/Data";
			Assert.Equal(text, new Encrypt_AES().Decrypt(new Encrypt_AES().Encrypt(text)));
			Assert.Equal(text, new Encrypt_3DES().Decrypt(new Encrypt_3DES().Encrypt(text)));
			Assert.Equal("", new Encrypt_AES().Decrypt("bm90IGEgbGluaw=="));
			// This text is not base64, so FromBase64String throws and Decrypt's catch returns "".
			Assert.Equal("", new Encrypt_3DES().Decrypt("not a link"));
		}

		[Fact]
		public void CacheKeepsEveryAttributeAndTheLastOfDuplicates()
		{
			Files.Reset();
			ScanState.Records["sub/a.bin"] = new FileRecord { Name = "a.bin", Folder = "sub/", Size = 5, ETag = "e1", FileHash = "H" };
			FileInfoStore.SaveToXml();
			string cache = FileInfoStore.XMLFile;
			FileInfoStore.Dispose();
			FileInfoStore.SaveToXml();		// no path: nothing is written, nothing ends the process

			FileInfoStore.XMLFile = cache;
			FileInfoStore.LoadFromXml();
			FileRecord r = ScanState.Records["sub/a.bin"];
			Assert.Equal(new object[] { "a.bin", "sub/", 5L, "e1", "H" }, new object[] { r.Name, r.Folder, r.Size, r.ETag, r.FileHash });

			// Both records share the key "b"; loading keeps the later one.
			File.WriteAllText(cache, "<NordaFenFileList><File Name='b' Folder='' Size='1' ETag='old' /><File Name='b' Folder='' Size='2' ETag='new' /></NordaFenFileList>");
			FileInfoStore.LoadFromXml();
			Assert.Equal("new", ScanState.Records["b"].ETag);
			Assert.Equal(2L, ScanState.Records["b"].Size);
		}

		[Fact]
		public void ScanQueuesWhatIsMissingOrBrokenAndTrustsTheCache()
		{
			Files.Reset();
			var data = new Dictionary<string, byte[]>();
			foreach (string name in new[] { "complete", "partial", "longer", "probe", "etag", "cached" })
				data[name] = Files.Make(name, 1000, data.Count);
			string list = Files.List();
			var listed = Program.readList(list).ToDictionary(f => (string)f[1]);

			File.WriteAllBytes(Utils.GetLocalFilePath("", "complete"), data["complete"]);
			// A correct 400-byte prefix is kept and resumed, with 600 bytes left.
			File.WriteAllBytes(Utils.GetLocalFilePath("", "partial"), data["partial"].Take(400).ToArray());
			// A file longer than listed is deleted and queued anew from 0.
			File.WriteAllBytes(Utils.GetLocalFilePath("", "longer"), data["longer"].Concat(new byte[] { 7 }).ToArray());
			byte[] probe = data["probe"].Take(400).ToArray();
			probe[100] ^= 0x0F;				// (1000 / 10) * 1 is a probe position
			File.WriteAllBytes(Utils.GetLocalFilePath("", "probe"), probe);
			File.WriteAllBytes(Utils.GetLocalFilePath("", "etag"), data["etag"]);
			// The cached ETag differs from the listed one, so the record's hash is dropped and the
			// file fetched again.
			ScanState.Records["etag"] = new FileRecord { Name = "etag", Folder = "", Size = 1000, ETag = "before" };
			byte[] cached = (byte[])data["cached"].Clone();
			cached[150] ^= 0x0F;			// not a probe position
			File.WriteAllBytes(Utils.GetLocalFilePath("", "cached"), cached);
			// With size, ETag and hash matching the cache, the file is not hashed, so the change
			// at byte 150 goes unseen.
			ScanState.Records["cached"] = new FileRecord { Name = "cached", Folder = "", Size = 1000, ETag = (string)listed["cached"][6], FileHash = (string)listed["cached"][10] };

			var scan = new MultiThreadedScanner().TaskScanAsync(Program.readList(list), null, CancellationToken.None).Result;

			// name: bytes already done, downloaded anew
			var queued = scan.needDownloadFilesArrQ.ToDictionary(f => (string)f[1], f => System.Convert.ToInt64(f[2]) + ":" + f[5]);
			Assert.Equal(new Dictionary<string, string> { { "partial", "400:False" }, { "longer", "0:True" }, { "probe", "0:True" }, { "etag", "0:True" } }, queued);
			Assert.False(File.Exists(Utils.GetLocalFilePath("", "longer")));
			// 600 left of partial plus three whole files of 1000.
			Assert.Equal(600 + 1000 + 1000 + 1000, scan.needDownloadFileTotalSize);
			Assert.Null(ScanState.Records["etag"].FileHash);
			// complete was hashed once, and its hash is now kept in the record.
			Assert.Equal((string)listed["complete"][10], ScanState.Records["complete"].FileHash);
		}
	}
}
