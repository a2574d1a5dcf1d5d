namespace Mimerex.Monitoring.Protocol
{
    /// <summary>
    /// Values count up from Unset = 0, for example FileHeader = 4. SaveType writes them, so
    /// inserting or reordering members changes every later code.
    /// </summary>
    public enum ProtocolObjectType : byte
    {
        Unset = 0,
        Invalid,
        ProtocolObjectArray,
        ProtocolObjectCollection,
        FileHeader,
        ClientInfo,
        AgentStarted,
        AgentTerminated,
        ProcessStarted,
        ProcessTerminated,
        UserLogin,
        UserLogout,
        ActiveWindow,
        CloseConnection,
        Data,
        SendData,
        DataCommit,
        PrivateMode,
        ActiveWindowWithURL,
        ProcessStartedAllInfo,
        FileHeaderEx,
        PrintJob,
        ActiveWindowWithTZone,
        PrintJobWithTZone,
        PrivateModeWithTZone,
        UserLoginWithTZone,
        FileHeader10,
        Dummy
    }
}
