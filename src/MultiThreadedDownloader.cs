/*
 * Downloads queued files from a download center over HTTP, using a small pool of worker tasks and
 * resuming partial files with Range requests. TaskDownloadAsync takes object[] parameter records
 * from a shared queue, turns each into a FileItem and passes it to DownloadFileAsync.
 * DownloadFileAsync checks the target path, chooses between skip, resume and fresh download,
 * streams the body to disk, and reports the final on-disk length in a DownloadResult. A failed
 * record is written back with its resume offset and redownload flag and queued again. Workers keep
 * looping until the queue drains, the token is cancelled, or a fatal error or the retry cap
 * cancels criticalCTS.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Http;
using static NordaFen.Utils;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using System.Web.UI;
using static System.Collections.Specialized.BitVector32;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Remoting.Messaging;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Diagnostics.Eventing.Reader;

namespace NordaFen
{
	public sealed class DownloadOptions
	{
		public int MaxConcurrency { get; set; } = Environment.ProcessorCount;
		public int MaxRetries { get; set; } = 3;
		public TimeSpan RetryBaseDelay { get; set; } = TimeSpan.FromSeconds(1);
		/// <summary>
		/// Used both as the FileStream buffer size and as the size of each chunk read from the
		/// response stream.
		/// </summary>
		public int BufferSize { get; set; } = 81920;
		public bool SkipIfVerified { get; set; } = true;
		/// <summary>
		/// When true, DownloadFileAsync creates the target folder for a file that is not on disk
		/// yet, and any failure there is reported as fatal.
		/// </summary>
		public bool EnsureDirectory { get; set; } = true;
	}

	public sealed class FileItem
	{
		public string encryptedFileLink { get; set; }
		public string Folder { get; set; }
		public string FileName { get; set; }
		public bool ReDownload { get; set; }
		public string ExpectedSha256 { get; set; }
		/// <summary>
		/// Compared with the on-disk length to decide between skip, resume and redownload; a null
		/// value never equals any length.
		/// </summary>
		public long? ExpectedSize { get; set; }
		public bool Finished { get; set; } = false;
	}

	public sealed class DownloadResult
	{
		public bool OK { get; set; }
		/// <summary>
		/// DownloadFileAsync sets this to the final on-disk length, or to 0 when the file grew past
		/// the expected size, and TaskDownloadAsync uses it as the resume offset.
		/// </summary>
		public long BytesDownloaded { get; set; }  //how many bytes that are already downloaded
		public string FilePath { get; set; }
		/// <summary>
		/// When non-empty, TaskDownloadAsync reports this text as errMsg, sets
		/// downloadThreadNeedsToStop and cancels criticalCTS.
		/// </summary>
		public string fatalDownloadError { get; set; }
		public Exception ExceptionError { get; set; }
	}

	public sealed class ScanResult
	{
		public bool Completed { get; set; }
		public bool bRedownloadFile { get; set; }
		/// <summary>
		/// Keeps -1 only when the check threw; otherwise the scanner sets it to the number of bytes
		/// that can be kept, with 0 meaning start over.
		/// </summary>
		public long finishedFileSize { get; set; } = -1;  //how many bytes that are downloaded
	}

	public sealed class MultiThreadedDownloader : IDisposable
	{
		private readonly ConcurrentQueue<FileItem> _queue;
		private readonly HttpClient _httpClient;
		private readonly DownloadOptions _options;

		/// <summary>
		/// Caps failed attempts summed over all files in one TaskDownloadAsync call; the 51st
		/// failure cancels criticalCTS.
		/// </summary>
		private const long MAX_RETRY_FILES = 50;

		public MultiThreadedDownloader(ConcurrentQueue<FileItem> queue = null, HttpClient httpClient = null, DownloadOptions options = null)
		{
			_queue = queue;
			_options = options ?? new DownloadOptions();
			_httpClient = httpClient ?? new HttpClient();
			// Set on the client even when one is passed in, so it applies to every SendAsync this
			// class makes.
			_httpClient.Timeout = TimeSpan.FromSeconds(15);
		}

		/// <summary>
		/// Record fields read here are [0] folder, [1] file name, [3] expected size, [4] encrypted
		/// link, [5] redownload flag and [8] per-file retry count, and [2] receives the resume
		/// offset on failure. The returned flag is false if any attempt failed, even one that later
		/// succeeded on retry, and errMsg holds the last fatal message.
		/// </summary>
		public async Task<(bool bAllFinishedFine, string errMsg)> TaskDownloadAsync(
			ConcurrentQueue<object[]> needDownloadFiles,
			IProgress<string> progress,
			CancellationToken token)
		{
			// Fixed at two workers; _options.MaxConcurrency is not consulted.
			int maxConcurrent = 2;
			var downloadTasks = new Task[maxConcurrent];
			bool bAllFinishedFine = true;
			string errMsg = null;
			long retry_files = 0;

			// Create concurrent worker tasks (each task takes items when available)
			for (int t = 0; t < maxConcurrent; t++)
			{
				downloadTasks[t] = Task.Run(async () =>
				{
					// Count is checked before dequeuing, so a worker can exit while the other
					// still holds an item it may requeue; the worker that is still looping then
					// picks that item up.
					while (!token.IsCancellationRequested && needDownloadFiles.Count > 0)
					{
						DownloadResult ret = null;
						int n_individual_retries = 0;
						FileItem ret_file = new FileItem();
						object[] _downloadFileParameters;
						needDownloadFiles.TryDequeue(out _downloadFileParameters);
						// The other worker emptied the queue between the Count check and the
						// dequeue.
						if (_downloadFileParameters == null)
							break;

						ret_file.Folder = (string)_downloadFileParameters[0];
						ret_file.FileName = (string)_downloadFileParameters[1];
						// Convert.ToInt64 accepts the size whether it was boxed as an int or a
						// long.
						ret_file.ExpectedSize = Convert.ToInt64(_downloadFileParameters[3]);
						ret_file.encryptedFileLink = (string)_downloadFileParameters[4];
						ret_file.ReDownload = (bool)_downloadFileParameters[5];
						n_individual_retries = (int)_downloadFileParameters[8];

						try
						{
							ret = await DownloadFileAsync(ret_file, progress, token).ConfigureAwait(false);
						}
						catch (Exception e)
						{
							// A thrown exception is treated as a failure with nothing downloaded,
							// so below the record is requeued as a fresh redownload.
							ret = new DownloadResult();
							ret.OK = false;
							bAllFinishedFine = false;
						}

						if (!ret.OK)
						{
							bAllFinishedFine = false;

							// This branch only raises the stop signals; the record is still
							// counted and requeued below.
							if (!string.IsNullOrEmpty(ret.fatalDownloadError))
							{
								downloadThreadNeedsToStop = true;
								errMsg = ret.fatalDownloadError;
								criticalCTS.Cancel();
							}

							n_individual_retries += 1;
							// Both workers share this counter, hence Interlocked: 50 failures
							// across all files are allowed and the 51st trips the stop.
							if (Interlocked.Increment(ref retry_files) > MAX_RETRY_FILES)
							{
								downloadThreadNeedsToStop = true;
								errMsg = "Too many retries";
								criticalCTS.Cancel();
							}
							_downloadFileParameters[8] = n_individual_retries;

							// A positive length means resume. For example, 4000 bytes on disk sets
							// [2] to 4000 and clears the redownload flag, while 0 forces a fresh
							// download on the next pass.
							if (ret.BytesDownloaded > 0)
							{
								_downloadFileParameters[2] = ret.BytesDownloaded;
								_downloadFileParameters[5] = false;
							}
							else
							{
								_downloadFileParameters[2] = 0;
								_downloadFileParameters[5] = true;
							}

							needDownloadFiles.Enqueue(_downloadFileParameters);
						}

						ret = null;
						_downloadFileParameters = null;
					}
				});
			}

			await Task.WhenAll(downloadTasks).ConfigureAwait(false);

			return (bAllFinishedFine, errMsg);
		}

		// Core method: download a single file (supports resume via Range and partial file check for expected size)
		private async Task<DownloadResult> DownloadFileAsync(FileItem item, IProgress<string> progress, CancellationToken token)
		{
			// The steps run in order: path check, measure any existing file, create the folder,
			// check write access, optionally delete, then send the request. Each early failure
			// sets fatalDownloadError so the caller stops the run.
			string downloadCenterURL = getDownloadCenterURL();
			long existingLength = 0;
			long localBytesRead = 0;
			DownloadResult ret = new DownloadResult();
			ret.BytesDownloaded = 0;

			// Prepare file path and folder
			string baseFolder = downloadFolder + downloadCategoryAsPath;
			string filePath = baseFolder + item.Folder;
			string currentDownloadingFileName = filePath + item.FileName;
			// Both the folder and the full file path must resolve inside baseFolder, so a record
			// whose folder or name contains '..' segments cannot write outside it.
			if (!IsWithinFolder(baseFolder, filePath) || !IsWithinFolder(baseFolder, currentDownloadingFileName))
			{
				ret.fatalDownloadError = "Invalid file location '" + currentDownloadingFileName + "'.";
				ret.OK = false;
				return ret;
			}
			if (File.Exists(currentDownloadingFileName))
			{
				FileInfo existingInfo = new FileInfo(currentDownloadingFileName);
				existingLength = existingInfo.Length;
			}
			else
			{
				if (_options.EnsureDirectory && !string.IsNullOrEmpty(filePath))
				{
					try
					{
						Directory.CreateDirectory(filePath);
					}
					catch (Exception e)
					{
						ret.fatalDownloadError = "Failed to create folder '" + filePath + "'. Please make sure you have write access to this folder.";
						ret.OK = false;
						return ret;
					}
				}
			}

			if (!HasWriteAccess(filePath))
			{
				ret.fatalDownloadError = "Please make sure you have write access to this folder '" + filePath + "'.";
				ret.OK = false;
				return ret;
			}

			// A redownload deletes the file before the request. Deleting a missing file is not an
			// error, and only an IOException becomes a fatal message.
			if (item.ReDownload)
			{
				try
				{
					File.Delete(currentDownloadingFileName);
				}
				catch (IOException)
				{
					ret.fatalDownloadError = "Failed to delete file '" + currentDownloadingFileName + "'. Please make sure this file is not being used by another application.";
					ret.OK = false;
					return ret;
				}

				existingLength = 0;
			}

			// The link is URL-encoded because it travels as a query-string value.
			downloadCenterURL = downloadCenterURL + "packageDownload.aspx?FileLink=" + System.Web.HttpUtility.UrlEncode(item.encryptedFileLink) + "&rand=245&DMBuild=3000";
			a_file_downloading_time = 0;

			HttpRequestMessage request = null;
			try
			{
				request = new HttpRequestMessage(HttpMethod.Get, downloadCenterURL);
				// RangeHeaderValue(existingLength, null) asks for the bytes from that offset to
				// the end of the file.
				if (existingLength > 0)
				{
					// file already exists and the file already finished downloading
					if (existingLength == item.ExpectedSize)
					{
						ret.OK = true;
						return ret;
					}

					// have part of this file, continue to download
					request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existingLength, null);
				}
			}
			catch (Exception)
			{
			}

			try
			{
				using (HttpResponseMessage response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
				{
					response.EnsureSuccessStatusCode();

					// Determine the file open mode
					// - If re-downloading is required, use Create mode (clear old content)
					// - If server returns 206 and there is existing data, use Append mode (continue downloading)
					// - Otherwise, use Create mode (new file or full download)
					FileMode fileMode;
					// Append is used only when the server honoured the Range request with 206. A
					// 200 reply carries the whole file, so it overwrites from the start even when
					// existingLength > 0.
					if (!item.ReDownload && existingLength > 0 && response.StatusCode == HttpStatusCode.PartialContent)
					{
						// Scenario: Checkpoint resume
						fileMode = FileMode.Append;
					}
					else
					{
						// Scenario: Re-download from scratch, or server doesn't support resume (returns 200)
						fileMode = FileMode.Create;
					}

					try
					{
						using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
						using (FileStream fileStream = new FileStream(currentDownloadingFileName, fileMode, FileAccess.Write, FileShare.None, _options.BufferSize, useAsync: true))
						{
							byte[] buffer = new byte[_options.BufferSize];
							bool bWritingFile = false;	// an IO error while reading is the network's, and the download goes on later
							try
							{
								int read;
								while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
								{
									bWritingFile = true;
									await fileStream.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
									bWritingFile = false;

									if (token.IsCancellationRequested)
									{
										break;
									}

									// Update byte counters
									localBytesRead += read;
									a_file_downloading_time += 1;

									// Progress counters are updated per chunk, and localBytesRead
									// keeps this call's total so they can be rolled back if the
									// file turns out too long.
									AddToDownloadedSize(read);
									AddToUpdRemainingBytes(-read);
									AddToRemainingFileSize(-read);
								}
							}
							catch (OperationCanceledException e)
							{
								//user cancels
								ret.OK = false;
								// Cancellation returns with BytesDownloaded 0, so
								// TaskDownloadAsync requeues the record with the redownload flag
								// set.
								return ret;
							}
							catch (IOException e) when (bWritingFile)
							{
								ret.OK = false;
								// The low 16 bits of the HRESULT hold the Win32 error code, and 39
								// and 112 are the disk-full codes checked below.
								int HRresult = Marshal.GetHRForException(e) & 0xFFFF;
								ret.fatalDownloadError = "Please make sure you have write access to this folder '" + filePath + "'.";

								// Check if the error is due to insufficient disk space
								if (HRresult == 39 || HRresult == 112)
								{
									ret.fatalDownloadError = utilNotEnoughDiskSpace(0);
								}

								// Falls back to the exception text when utilNotEnoughDiskSpace
								// returned nothing.
								if (string.IsNullOrEmpty(ret.fatalDownloadError))
								{
									ret.fatalDownloadError = e.Message;
								}

								a_file_downloading_time = 0;
								return ret;
							}
							catch (Exception)
							{
							}
						}
					}
					catch (IOException e)
					{
						// the file is locked by another process, try again later
						if (testFileLockException(e))
						{
							Task.Delay(2000).Wait();
							ret.OK = false;
							return ret;
						}
					}
					catch (Exception)
					{
					}
				}
			}
			catch (Exception)
			{
			}
			// Whatever happened above, success is judged only by comparing the length on disk with
			// ExpectedSize.
			a_file_downloading_time = 0;

			// calculate how many bytes that are downloaded
			if (File.Exists(currentDownloadingFileName))
			{
				FileInfo finalInfo = new FileInfo(currentDownloadingFileName);
				existingLength = finalInfo.Length;
			}

			ret.BytesDownloaded = existingLength;
			if (existingLength != item.ExpectedSize)
			{
				ret.OK = false;

				// a shorter file is resumed, a longer one downloaded again
				if (existingLength > item.ExpectedSize)
				{
					// Example: 1000 expected, 400 on disk and 700 appended gives 1100 bytes.
					// BytesDownloaded becomes 0 so the next pass redownloads, and the 700 counted
					// bytes are added back to the remaining totals.
					ret.BytesDownloaded = 0;
					AddToUpdRemainingBytes(localBytesRead);
					AddToRemainingFileSize(localBytesRead);
				}
				return ret;
			}

			ret.OK = true;
			ret.fatalDownloadError = null;
			return ret;
		}

		private static bool IsWithinFolder(string baseFolder, string path)
		{
			try
			{
				char sep = Path.DirectorySeparatorChar;
				// The trailing separator stops a sibling with a shared prefix from passing, so
				// base C:\data\ does not prefix C:\data2\x\. An empty base means the current
				// directory, and any path error yields false.
				string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder).TrimEnd(sep) + sep;
				string fullPath = Path.GetFullPath(path).TrimEnd(sep) + sep;
				return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception)
			{
				return false;
			}
		}

		public void Dispose()
		{
			_httpClient?.Dispose();
		}
	}
}
