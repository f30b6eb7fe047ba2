using System;
using System.IO;
using System.Linq;
using NordaFen.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NordaFen.Tests
{
	// a fresh download folder and a package under the stand-in's root, as a new start finds them
	static class Files
	{
		public static readonly string Root = Path.GetFullPath("testRoot");

		public static void Reset()
		{
			foreach (string folder in new[] { Root, Utils.utilGetConfigValue("downloadFolder") })
				if (Directory.Exists(folder))
					Directory.Delete(folder, true);
			Program.setupDownloadFolder();
		}

		// a file of the package under the root, its content never 0 so that every probe byte counts
		public static byte[] Make(string relativePath, int size, int seed = 1)
		{
			byte[] data = Enumerable.Range(seed, size).Select(i => (byte)(i % 251 + 1)).ToArray();
			string path = Path.Combine(Root, "Packages", "Demo", relativePath);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, data);
			return data;
		}

		public static string List()
		{
			string list = Path.Combine(Root, "list.xml");
			DownloadCenter.WriteList(Root, Path.Combine(Root, "Packages", "Demo"), list);
			return list;
		}

		public static DownloadCenter Center()
		{
			return new DownloadCenter(Root, Utils.getDownloadCenterURL());
		}
	}
}
