namespace com.torvinex.network
{
	/**
	 * Class representing an inbound message
	 */
	class InboundMessage
	{
		/**
		 * The call the inbound message is in response to.  If the message is not due to a call,
		 * then this will be null. 
		 */
		public NetworkCall AssociatedCall;

		/**
		 * The resulting message
		 */
		public NetworkResponse Message;

		/// <summary>
		/// Only Message is set here. AssociatedCall stays null unless assigned afterwards.
		/// </summary>
		public InboundMessage(NetworkResponse response)
		{
			Message = response;
		}
	}
}
