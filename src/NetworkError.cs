namespace com.torvinex.network
{
    // Enumeration of all errors which may be sent to callbacks through INetwork.OnFatalError
    public enum NetworkErrorType
    {
        /// <summary>
        /// This is also the value of DalneTec.readFailure that means no failure is recorded.
        /// </summary>
        UNKNOWN = 0,
        DISCONNECT = 1,
        TIMEOUT = 2,
        DECODE = 3
    }

    public delegate void NetworkFatalError(NetworkErrorType errorType);
}
