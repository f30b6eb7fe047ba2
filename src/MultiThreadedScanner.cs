/*
 * Checks files already on disk against the expected size, ETag and hash records and sampled bytes,
 * and builds the queue of files that still need downloading. TaskScanAsync runs two workers that
 * drain the incoming queue of object[] records and pass each to checkLocalFileAsync. Every
 * incomplete record moves into a new queue with its resume offset [2] and redownload flag [5]
 * filled in, in the layout the downloader reads. The workers also sum the bytes still to fetch.
 * checkLocalFileAsync compares ten bytes sampled by probeFile with the record's base64 probe
 * string.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web;
using System.Web.UI;
using static System.Collections.Specialized.BitVector32;
using static NordaFen.Utils;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Remoting.Messaging;
using System.Runtime;
using System.Diagnostics.Eventing.Reader;

namespace NordaFen
{
	public sealed class MultiThreadedScanner : IDisposable
	{
		public MultiThreadedScanner()
		{
		}

		public async Task<(bool bAllFinishedFine, ConcurrentQueue<object[]> needDownloadFilesArrQ, long needDownloadFileTotalSize)> TaskScanAsync(
			ConcurrentQueue<object[]> needScanFiles, 
			IProgress<string> progress,
			CancellationToken token)
		{
			int maxConcurrent = 2; //do not need so many sub-threads for checking local files integrity
			var scanTasks = new Task[maxConcurrent];
			bool bAllFinishedFine = true;
			long needDownloadFileTotalSize = 0;
			ConcurrentQueue<object[]> needDownloadFilesArrQ = new ConcurrentQueue<object[]>();

			// Create concurrent worker tasks (each task takes items when available)
			for (int t = 0; t < maxConcurrent; t++)
			{
				// Because the token is passed here, a worker not yet started when cancellation
				// arrives is canceled, and awaiting WhenAll then throws.
				scanTasks[t] = Task.Run(async () =>
				{
					while (!token.IsCancellationRequested && needScanFiles.Count > 0)
					{
						ScanResult ret = null;
						int n_individual_retries = 0;
						object[] _downloadFileParameters;
						needScanFiles.TryDequeue(out _downloadFileParameters);
						if (_downloadFileParameters == null)
							break;

						string fileFolder = (string)_downloadFileParameters[0];
						string fileName = (string)_downloadFileParameters[1];
						// Fields read are [0] folder, [1] name, [3] expected size, [6] ETag, [9]
						// base64 probe and [10] hash; the (long) unboxing cast below requires [3]
						// to be boxed as a long.
						string ETag = (string)_downloadFileParameters[6];
						string fileProb = (string)_downloadFileParameters[9];
						string fileHash = (string)_downloadFileParameters[10];
						long fileSize = (long)_downloadFileParameters[3];

						try
						{
							ret = await checkLocalFileAsync(
										fileFolder,
										fileName,
										ETag,
										fileProb,
										fileHash,
										fileSize).ConfigureAwait(false);
						}
						catch (Exception e)
						{
							ret = new ScanResult();
							ret.Completed = false;
							bAllFinishedFine = false;
						}

						if (!ret.Completed)
						{
							bAllFinishedFine = false;
							// Resets the per-file retry count to 0 before the download phase.
							_downloadFileParameters[8] = n_individual_retries;

							// The redownload flag is derived from finishedFileSize alone;
							// bRedownloadFile is not read here.
							if (ret.finishedFileSize > 0)
							{
								_downloadFileParameters[2] = ret.finishedFileSize;
								_downloadFileParameters[5] = false;
							}
							else
							{
								_downloadFileParameters[2] = 0;
								_downloadFileParameters[5] = true;
							}

							needDownloadFilesArrQ.Enqueue(_downloadFileParameters);

							// Adds the bytes still missing, so 1000 expected with 400 kept adds
							// 600.
							Interlocked.Add(ref needDownloadFileTotalSize, fileSize - ret.finishedFileSize);
						}

						ret = null;
						_downloadFileParameters = null;
					}
				}, token);
			}

			await Task.WhenAll(scanTasks).ConfigureAwait(false);

			return (bAllFinishedFine, needDownloadFilesArrQ, needDownloadFileTotalSize);
		}

		/// <summary>
		/// The checks run in order: ETag and hash record, the file opens, the file is not too long,
		/// a full-length hash, then sampled bytes. Completed is true only for a full-length file
		/// that passes all of them; otherwise finishedFileSize is the length to resume from, or 0.
		/// </summary>
		private async Task<ScanResult> checkLocalFileAsync(string fileFolder, string fileName, string ETag, string FileProb, string FileHash, long fileSize)
		{
			long existingLength = 0;
			string filePath = GetLocalFilePath(fileFolder, fileName);

			byte[] eachFileProb;

			byte[] downloadFileProb;
			if (FileProb == null)
				downloadFileProb = null;
			else
				downloadFileProb = Convert.FromBase64String(FileProb);

			int i = 0;

			long numProcessed = 0;

			ScanResult ret = new ScanResult();
			// On a mismatch in the info store the local copy is discarded whole and no bytes are
			// kept.
			if (!CheckFileETag_fileinfostore(fileFolder, fileName, ETag, FileHash, fileSize, filePath))
			{
				ret.finishedFileSize = 0;
				ret.bRedownloadFile = true;
				return ret;
			}

			FileStream fs = null;
			try
			{
				// Opening the file doubles as an existence check: a missing or locked file lands
				// in the catch and is downloaded fresh.
				fs = new FileStream(filePath, FileMode.Open);
				existingLength = fs.Length;
			}
			catch (Exception e)
			{
				ret.finishedFileSize = 0;
				ret.bRedownloadFile = true;
				return ret;
			}
			if (fs != null)
				fs.Close();

			if (existingLength > fileSize)
			{
				//local file size is bigger than expected size, delete the local file and re-download
				try
				{
					// A failed delete is ignored, and the record is still marked for a fresh
					// download.
					File.Delete(filePath);
				}
				catch (Exception e)
				{
					//this file is being used by other apps, possibly try to delete/download it later
				}
				ret.finishedFileSize = 0;
				ret.bRedownloadFile = true;
				return ret;
			}

			if (existingLength == fileSize)
			{
				// A full-length file with a bad hash returns finishedFileSize 0 but leaves
				// bRedownloadFile false; the caller still queues it from offset 0.
				if (!CheckFileHash_fileinfostore(fileFolder, fileName, FileHash, fileSize, ref numProcessed, filePath))
				{
					ret.finishedFileSize = 0;
					return ret;
				}
			}

			if (existingLength <= fileSize)
			{
				eachFileProb = probeFile(filePath, fileSize);

				for (i = 0; i < eachFileProb.Length; i++)
				{
					// Zero samples are skipped, so only non-zero bytes actually read are compared,
					// and a record with no probe string passes this step.
					if (eachFileProb[i] == 0)
						continue;

					if (downloadFileProb == null || i >= downloadFileProb.Length)
						continue;

					if (eachFileProb[i] != downloadFileProb[i])
					{
						ret.finishedFileSize = 0;
						ret.bRedownloadFile = true;
						return ret;
					}
				}

				// A shorter file whose samples match is kept for resume, so 400 of 1000 bytes
				// gives Completed false and finishedFileSize 400.
				ret.Completed = (existingLength >= fileSize);
				ret.finishedFileSize = existingLength;
				return ret;
			}

			//return how many bytes that has been downloaded
			ret.Completed = true;
			ret.finishedFileSize = existingLength;
			return ret;
		}

		/// <summary>
		/// Samples one byte at offsets i*(fileSize/10) for i from 0 to 9, with the division done in
		/// integer arithmetic, so a 1005-byte size gives offsets 0, 100, ..., 900. Offsets past the
		/// file's current length keep 0, and on any error the bytes read so far are returned.
		/// </summary>
		private byte[] probeFile(string filePath, long fileSize)
		{
			long[] localFileLocation = new long[10];
			byte[] eachFileProb = new byte[10];

			localFileLocation[0] = 0;
			for (int i = 1; i < 10; i++)
			{
				eachFileProb[i] = 0;
				localFileLocation[i] = System.Convert.ToInt64(Math.Floor(fileSize / 10 * (double)i));
			}

			try
			{
				using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					long length = fs.Length;

					for (int i = 0; i < 10; i++)
					{
						if (localFileLocation[i] > length)
							continue;

						fs.Seek(localFileLocation[i], SeekOrigin.Begin);
						eachFileProb[i] = Convert.ToByte(fs.ReadByte());
					}
				}
			}
			catch (Exception e)
			{
				return eachFileProb;
			}
			return eachFileProb;
		}

		public void Dispose()
		{
		}
	}
}
