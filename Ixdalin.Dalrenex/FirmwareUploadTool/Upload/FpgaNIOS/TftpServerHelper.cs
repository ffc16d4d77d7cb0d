using System;
using System.Linq;
using System.Net;
using Ixdalin.Dalrenex.Helpers.Tftp;
using Oca.HostInterface.Interfaces;

namespace Ixdalin.Dalrenex.FirmwareUploadTool.Upload.FpgaNIOS
{
	/// <summary>
	/// Static class to handle TFTP server instance and events
	/// </summary>
	internal class TftpServerHelper
	{
		public const int MAXIMUM_NUMBER_HANDLERS = 100;

		/// <summary>
		/// Event on progress
		/// </summary>
		public static event EventHandler<TftpProgressEventArgs> SessionProgress = null;

		/// <summary>
		/// Event on completion
		/// </summary>
		public static event EventHandler<TftpFinishedEventArgs> SessionFinished = null;


		/// <summary>
		/// Count of active clients requesting TFTP reads
		/// </summary>
		private static uint m_activeClients = 0;
	

		/// <summary>
		/// TFTP server's instance
		/// </summary>
		private static TftpServer m_server = null;

		
		/// <summary>
		/// Get the TFTP server endpoint
		/// </summary>
		public static IPEndPoint ServerEndPoint
		{
			// Throws NullReferenceException while no server is running, since m_server is then
			// null.
			get { return m_server.LocalEndPoint; }
		}


		/// <summary>
		/// Start using TFTP server
		/// </summary>
		/// <param name="localIPAddress"></param>
		/// <returns></returns>
		public static bool StartUsingServer(IPAddress localIPAddress, byte progressInterval, int port)
		{
			bool success = true;


			// Count and server are changed together under one lock so two uploaders cannot both
			// create a server.
			lock (m_locker)
			{
				// start if required
				if (0 == m_activeClients)
				{
					if (null != localIPAddress)
					{
						// new server instance
						m_server = new TftpServer(localIPAddress, port);

						// initialize
						m_server.Initialize(MAXIMUM_NUMBER_HANDLERS, progressInterval);

						OcfHostInterface.LogInfo("Started TFTP server on {0}:{1}", localIPAddress, m_server.LocalEndPoint?.Port);

						if (null != ServerEndPoint)
						{
							// The count rises only once the server has an endpoint; a failed start
							// leaves it at zero so the next caller retries.
							m_activeClients++;

							m_server.SessionProgress += OnSessionProgress;
							m_server.SessionFinished += OnSessionFinished;
						}
						else
						{
							// A server without an endpoint is torn down at once, so no
							// half-started instance stays shared.
							m_server.Teardown();
							m_server = null;
							success = false;
						}
					}
					else
					{
						OcfHostInterface.LogError("No local IPv4 address found");
						success = false;
					}
				}
				else
				{
					// Later callers only join the running server; their address, port and progress
					// interval are ignored.
					m_activeClients++;
				}
			}


			return success;
		}


		/// <summary>
		/// Stop using TFTP server
		/// </summary>
		public static void StopUsingServer()
		{
			lock (m_locker)
			{
				// Each successful StartUsingServer needs exactly one matching call here; the count
				// is unsigned, so an extra call wraps it below zero.
				m_activeClients--;

				// stop if required
				if (0 == m_activeClients)
				{
					// Handlers are detached before teardown so no late event reaches subscribers
					// of a stopped server.
					m_server.SessionFinished -= OnSessionFinished;
					m_server.SessionProgress -= OnSessionProgress;

					// Logged before teardown while the endpoint can still be read.
					OcfHostInterface.LogInfo("Stopping TFTP server on {0}", ServerEndPoint.ToString());
					m_server.Teardown();
					m_server = null;
				}
			}
		}


		/// <summary>
		/// Add data to server memory
		/// </summary>
		/// <param name="data"></param>
		public static bool AddData(string fileName, byte[] data)
		{
			bool success = false;


			// Returns false while no server is running, so images must be added only between start
			// and stop.
			if (null != m_server)
			{
				success = m_server.AddData(fileName, data);
			}

			
			return success;
		}


		/// <summary>
		/// Remove data from server memory
		/// </summary>
		/// <param name="fileName"></param>
		public static void RemoveData(string fileName)
		{
			if (null != m_server)
			{
				m_server.RemoveData(fileName);
			}
		}


		/// <summary>
		/// Dispatch events to outside world
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		static private void OnSessionProgress(object sender, TftpProgressEventArgs e)
		{
			// Server events are forwarded to the static events so all uploaders share one
			// subscription point.
			if (null != SessionProgress)
			{
				SessionProgress(sender, e);
			}
		}

		/// <summary>
		/// Dispatch events to outside world
		/// </summary>
		static private void OnSessionFinished(object sender, TftpFinishedEventArgs e)
		{
			if (null != SessionFinished)
			{
				SessionFinished(sender, e);
			}
		}


		/// <summary>
		/// Locker
		/// </summary>
		static private object m_locker = new object();


		/// <summary>
		/// Private constructor to avoid unexpected usage
		/// </summary>
		private TftpServerHelper()
		{
		}
	}
}
