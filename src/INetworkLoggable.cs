namespace com.torvinex.network
{
  	/**
   	 * Simple interface for objects which are loggable
   	 */
	public interface INetworkLoggable
	{
		void LogNetwork(string message);
		/// <summary>
		/// Errors have their own method, separate from ordinary network messages.
		/// </summary>
		void LogNetworkError(string message);
	}
}
