namespace DMCStack.MediaRenderer
{
    /// <summary>
    /// Defines standard errors from Playback using a AVTransportProxy
    /// </summary>
    public enum StandardError
    {
        /// <summary>
        /// Generic is the first member and so the default value. Message-only
        /// StandardErrorException instances carry it.
        /// </summary>
        Generic,
        Play,
        Pause,
        Stop,
        Seek,
        Volume,
        Mute,
        FormatNotSupported,
        SeekNotSupported,
        Network
    }

    /// <summary>
    /// Notifies clients of a call to change the state of a AVTransport
    /// </summary>
    /// <param name="message">Object ID</param>
    /// <param name="value">Workflow/direction of change</param>
    public delegate void StateChangedDelegate(string message, string value);
}
