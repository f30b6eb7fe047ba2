// A stand-in for the download center, which cannot be had here: it serves the files under a root
// folder to the encrypted links of packageDownload.aspx, and writes the package list the program reads.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Linq;

namespace NordaFen.Stubs
{
	public sealed class DownloadCenter : IDisposable
	{
		private readonly string root;
		private readonly HttpListener listener = new HttpListener();

		// set by a test: the next file sent stops after this many bytes, as when the network drops
		public long CutAfter;

		public static void Main(string[] args)
		{
			DownloadCenter center = new DownloadCenter(args[0], args[1]);
			if (args.Length > 3)
				WriteList(args[0], args[2], args[3]);
			Console.WriteLine("Serving '" + args[0] + "' at " + args[1]);
			Thread.Sleep(Timeout.Infinite);
		}

		public DownloadCenter(string root, string prefix)
		{
			this.root = Path.GetFullPath(root);
			listener.Prefixes.Add(prefix);
			listener.Start();
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					try
					{
						HttpListenerContext context = listener.GetContext();
						ThreadPool.QueueUserWorkItem(_ => Serve(context));
					}
					catch (Exception)
					{
					}
				}
			}) { IsBackground = true }.Start();
		}

		// the link's fields: 4 is the file's name, 5 its folder under the root, encrypted with AES
		private string LocalPath(string fileLink)
		{
			string[] fields = new Encrypt_3DES().Decrypt(fileLink).Split('|');
			if (fields.Length < 6)
				return null;
			return Path.Combine(root, new Encrypt_AES().Decrypt(fields[5]), fields[4]);
		}

		private static string FileLink(string folder, string name)
		{
			return new Encrypt_3DES().Encrypt(" |" + Utils.userPasswd + "|1|127.0.0.1|" + name + "|" + new Encrypt_AES().Encrypt(folder));
		}

		private void Serve(HttpListenerContext context)
		{
			HttpListenerResponse response = context.Response;
			try
			{
				string path = context.Request.Url.AbsolutePath.EndsWith("/packageDownload.aspx") ? LocalPath(context.Request.QueryString["FileLink"]) : null;
				if (path == null || !File.Exists(path))
				{
					response.StatusCode = 404;
					return;
				}

				using (FileStream fs = File.OpenRead(path))
				{
					// only the form "bytes=N-" is asked for
					string range = context.Request.Headers["Range"];
					long start = range == null ? 0 : long.Parse(range.Substring(6).TrimEnd('-'));
					if (range != null)
					{
						response.StatusCode = 206;
						response.AddHeader("Content-Range", "bytes " + start + "-" + (fs.Length - 1) + "/" + fs.Length);
					}
					response.ContentLength64 = fs.Length - start;
					fs.Seek(start, SeekOrigin.Begin);
					long cut = Interlocked.Exchange(ref CutAfter, 0);
					if (cut > 0)
					{
						byte[] part = new byte[cut];
						response.OutputStream.Write(part, 0, fs.Read(part, 0, part.Length));
						response.Abort();
						return;
					}
					fs.CopyTo(response.OutputStream);
				}
			}
			catch (Exception)
			{
				// the client closed the connection early, as the speed test does
			}
			finally
			{
				try
				{
					response.Close();
				}
				catch (Exception)
				{
				}
			}
		}

		// the list of every file below the package folder, in the shape of the program's cache
		public static void WriteList(string root, string packageFolder, string listFile)
		{
			root = Path.GetFullPath(root);
			string package = Path.GetFullPath(packageFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			XElement list = new XElement("NordaFenFileList");
			foreach (string file in Directory.GetFiles(package, "*", SearchOption.AllDirectories).OrderBy(f => f))
			{
				string dir = Path.GetDirectoryName(file) + Path.DirectorySeparatorChar;
				string folder = dir.Substring(package.Length).Replace(Path.DirectorySeparatorChar, '\\');
				string underRoot = Path.GetDirectoryName(file).Substring(root.Length).Trim(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
				byte[] data = File.ReadAllBytes(file);
				byte[] prob = new byte[10];
				for (int i = 0; i < 10 && data.Length > 0; i++)
					prob[i] = data[(data.Length / 10) * i];

				list.Add(new XElement("File",
					new XAttribute("Name", Path.GetFileName(file)),
					new XAttribute("Folder", folder),
					new XAttribute("Size", data.Length),
					new XAttribute("ETag", File.GetLastWriteTimeUtc(file).Ticks.ToString()),
					new XAttribute("FileHash", BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "")),
					new XAttribute("FileProb", Convert.ToBase64String(prob)),
					new XAttribute("FileLink", FileLink(underRoot, Path.GetFileName(file)))));
			}
			new XDocument(list).Save(listFile);
		}

		public void Dispose()
		{
			listener.Abort();
		}
	}
}
