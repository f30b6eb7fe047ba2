using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security;
using System.Threading;
using System.Web;
using System.Windows.Forms;

namespace NordaFen
{
	class testDownload
	{
		private Encrypt_3DES		encryptBox;
		private Encrypt_AES			AESEncryptBox;
		private const string		SERVER_SPEED_TEST_FILE = "serverFile.dat" ;
		private string				testDownloadError;
		private System.Windows.Forms.Timer		testDownloadSpeedTimer;
		private System.Windows.Forms.Timer		quickErrorTimer;
		private Stopwatch			stopwatch;
		private long				downloadStartTicks;
		private long				totalDownloadedFileSize;
		private double				DownloadRate;
		private bool				testDownloadNeedStop;
		private Thread				downloader;

		public testDownload ()
		{
			encryptBox				= new Encrypt_3DES();
			AESEncryptBox			= new Encrypt_AES();
			testDownloadError		= null;
			testDownloadNeedStop	= false;
			totalDownloadedFileSize	= 0;
			DownloadRate			= 0;
			testDownloadSpeedTimer	= new System.Windows.Forms.Timer();
			testDownloadSpeedTimer.Enabled	= true;
			testDownloadSpeedTimer.Interval = 10000; 		// 10 seconds
			testDownloadSpeedTimer.Tick += new EventHandler(testDownloadSpeedTimer_Tick);
			testDownloadSpeedTimer.Start();

			quickErrorTimer			= new System.Windows.Forms.Timer();
			quickErrorTimer.Enabled	= true;
			quickErrorTimer.Interval = 3000; 		// 3 seconds
			quickErrorTimer.Tick += new EventHandler(quickErrorTimer_Tick);
			quickErrorTimer.Start();

			stopwatch				= Stopwatch.StartNew();
			// The start mark is taken before the request is sent, so the rate also counts
			// connection and response time, not only the transfer.
			downloadStartTicks		= stopwatch.ElapsedTicks;

			//
			// the actual http download occurs in separated thead, so that the scheduled time 
			//   handled by the system.windows.forms.timer is not affected.
			//
			downloader = new Thread ( 
				() => {
					testDownloading();
				}
				);
			downloader.Start();
		}

		// 
		// main downloader routine
		//
		public bool testDownloading()
		{
			string encFileName = encryptBox.Encrypt(" |" + Utils.userPasswd + "|1|127.0.0.1|" + SERVER_SPEED_TEST_FILE + "|"+ AESEncryptBox.Encrypt("Packages/Data/ServerTester") );
			Random randomGenerator = new Random();
			string downloadCenterURL = Utils.getDownloadCenterURL();
			// The random value makes each request URL distinct, so a cache does not answer it.
			string requestURL	= downloadCenterURL + "packageDownload.aspx?FileLink=" + HttpUtility.UrlEncode(encFileName) + "&rand=" + randomGenerator.Next().ToString();

			HttpWebResponse			webResponse;

			double frequencyCorrect = Convert.ToDouble(Stopwatch.Frequency);
			long	stopwatchTicks = 0;
			long	testDownloadSize	= 1000000;	// byte

			//
			// very important for encription or https
			//
			if ( Utils.useTLSConnection() )
			{
				// These ServicePointManager settings are process-wide and also apply to later
				// requests.
				ServicePointManager.Expect100Continue	= true;
				ServicePointManager.SecurityProtocol	= SecurityProtocolType.Tls12;
			}

			if ( !Utils.setupProxy(false))
			{
				this.testDownloadError = Utils.CONNECTION_FAIL_MESSAGE + "\n\n(error code: 10003).";
				return false;
			}

			try
			{
				HttpWebRequest httpReq	= (HttpWebRequest) WebRequest.Create ( requestURL );
				
				httpReq.Proxy			= Utils.getProxy();
				httpReq.Method			= "GET";
				httpReq.ContentType		= "application/x-www-form-urlencoded";
				// Asks for the content from byte 0 onward.
				httpReq.AddRange(0);
				webResponse				= (HttpWebResponse) httpReq.GetResponse();
			}
			catch ( Exception e )
			{
				Utils.detail_error_message = e.Message;
				this.testDownloadError = Utils.CONNECTION_FAIL_MESSAGE + "\n\n(error code: 10004).";
				return false;
			}

			// An unknown length (-1) or empty body ends the test without an error text, so only
			// the 10-second tick reports.
			if ( webResponse.ContentLength < 1 )
			{
				webResponse.Close();
				return false;
			}

			if ( testDownloadNeedStop )
			{
				webResponse.Close();
				return false;
			}

			string	downloadFolder		= Utils.utilGetConfigValue("downloadFolder");
			try
			{
				if ( !Directory.Exists(downloadFolder) )
				{
					Directory.CreateDirectory(downloadFolder);
				}
			}
			catch ( Exception e )
			{
				Utils.detail_error_message = e.Message;
				this.testDownloadError = string.Format("Please make sure you have write access to the folder '{0}'.", downloadFolder) + "\n\n(error code: 10005).";
				return false;
			}

			string testDownloadLocalPath		= downloadFolder + "\\" + "temp.dat";

			Stream			responseStream		= null;
			FileStream		fos					= null;

			try
			{
				responseStream					= webResponse.GetResponseStream();
				// FileMode.Create overwrites any temp.dat left by an earlier run.
				fos								= new FileStream(testDownloadLocalPath, FileMode.Create );

				byte[]		Buffer				= new byte[2048];
				int			chunk				= 0;
				long		totalBytesRead		= 0;
				double		elapsedTime			= 0;

				// Stops after about 1,000,000 bytes, at end of stream, or once a timer sets the
				// stop flag.
				while ( !testDownloadNeedStop && totalBytesRead < testDownloadSize)
				{
					try
					{
						chunk	= responseStream.Read(Buffer, 0, Buffer.Length);
					}
					catch ( Exception )
					{
						chunk	= 0;		// a failed read ends the test with the bytes that came
					}

					if ( chunk <= 0 )
						break;

					fos.Write(Buffer, 0, chunk);
					if ( stopwatch != null )
						stopwatchTicks = stopwatch.ElapsedTicks;

					totalBytesRead				+= chunk;
					//
					// if download size exceed 10M, stop the test download
					//
					if ( totalBytesRead > 10000000 )
						break;

					// Written on the downloader thread and read by the 10-second tick on the UI
					// thread.
					totalDownloadedFileSize		+= chunk;
					// Seconds since construction. With a Frequency of 10,000,000 and 25,000,000
					// elapsed ticks this is 2.5 s, so 1,000,000 bytes give a rate of 400,000 bytes
					// per second, rounded to a whole number.
					elapsedTime					= ((double)stopwatchTicks-(double)downloadStartTicks) / frequencyCorrect;
					DownloadRate				= Convert.ToInt64(totalDownloadedFileSize / elapsedTime);
				}

				responseStream.Close();
				fos.Close();

				stopwatch.Stop();
			}
			catch ( IOException ioe )
			{
				// The low 16 bits of the HRESULT hold the Win32 error code; 39 and 112 are the two
				// disk-full codes.
				int hr				= System.Runtime.InteropServices.Marshal.GetHRForException(ioe) & 0xFFFF;
				if ((hr == 39) || (hr == 112))
				{
					// disk is full!
					this.testDownloadError = Utils.utilNotEnoughDiskSpace(0);
				}
				else
				{
					this.testDownloadError = ioe.Message;
				}
				responseStream.Close();

				try
				{
					if ( fos != null )
						fos.Dispose();
				}
				catch ( Exception )
				{
					return false;
				}
				// your download failed
				return false;
			}
			catch ( Exception e )
			{
				this.testDownloadError = e.Message;
				if ( responseStream != null )
					responseStream.Close();

				if ( fos != null )
					fos.Close();
				return false;
			}

			if ( responseStream != null )
				responseStream.Close();

			if ( fos != null )
				fos.Close();

			if ( testDownloadNeedStop )
				return false;

			FileStream	inStream		= null;
			try
			{
				// FileMode.Open throws if the file is missing, so success means the file exists.
				inStream = new FileStream(testDownloadLocalPath, FileMode.Open);
			}
			catch ( Exception )
			{
				return false;
			}

			if ( inStream != null )
				inStream.Close();

			return true;
		}

		//
		// Called once after 3 seconds to report an early download error.
		//
		private void quickErrorTimer_Tick(Object sender, EventArgs e)
		{
			// Stopped first so this check runs only once.
			quickErrorTimer.Stop();

			// Only an error set within the first 3 seconds is reported here; later errors go out
			// with the 10-second report.
			if ( testDownloadError != null )
			{
				testDownloadSpeedTimer.Stop();			// @NOTE! stop timers as soon as possible!
				testDownloadNeedStop		= true;
				if ( downloader != null )
					downloader.Join(1000);					// gracefully stop downloader thread in the mode of "take your time".
															// We are not waiting downloader thread to completely stop here.

				downloader					= null;		// give up waiting for downloader, we are already stop timers and set flags

				Utils.testDownloaderCallback(testDownloadError, 0, 0);
			}
		}

		//
		// Log speed is called after 10 seconds.
		//
		private void testDownloadSpeedTimer_Tick(Object sender, EventArgs e)
		{
			testDownloadSpeedTimer.Stop();			// @NOTE! stop timers as soon as possible!
			testDownloadNeedStop		= true;
			// Join blocks the UI thread for up to one second.
			if ( downloader != null )
				downloader.Join(1000);					// gracefully stop downloader thread in the mode of "take your time".
														// We are not waiting downloader thread to completely stop here.

			downloader					= null;		// give up waiting for downloader, we are already stop timers and set flags

			// The error text may be null here; the size and rate are whatever was reached by then.
			Utils.testDownloaderCallback(testDownloadError, totalDownloadedFileSize, DownloadRate);
		}

	}
}
