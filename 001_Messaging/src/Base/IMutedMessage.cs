namespace Base
{
    /// <summary>
    /// Messages of a type that implements this are not written to the log.
    /// </summary>
    public interface IMutedMessage
    {
    }
}
