using System.Windows.Forms;

namespace MailClient
{
	/// <summary> Base class for mail communications run in separate threads.</summary>
	public abstract class Communicator
	{
		/// <summary> The current communication protocol. </summary>
		protected Communication communication;

		/// <summary> Stops the current communication. </summary>
		public bool Stop()
		{
			// Closing the connection makes a blocked read in the worker thread fail, which ends
			// the thread.
			if(communication!=null)
			{
				communication.Stop();
			}
			stopRequested = true;
			// This returns whether the worker has already finished; a false result means it is
			// still running.
			return stopped;
		}
		
		/// <summary> Indicator whether a stop is requested or not. </summary>
		protected bool stopRequested;
		
		/// <summary> Indicator whether the thread is stopped or not. </summary>
		protected bool stopped;
	}
}
