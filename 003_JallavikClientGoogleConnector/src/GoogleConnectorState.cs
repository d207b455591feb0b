namespace Jallavik.Client.GoogleConnector
{
    /// <summary>
    /// State of a search node's account, shown to the host by name.
    /// </summary>
    internal enum GoogleConnectorState
    {
        Invalid,
        Unknown,
        Available,
        UserDeclined,
        DisabledByAdmin
    }
}
