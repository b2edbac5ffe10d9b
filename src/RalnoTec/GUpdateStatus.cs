namespace RalnoTec
{
    /// <summary>
    /// State of a GBaseUpdate patch run; NONE, CANCEL and ERROR allow a new check to start.
    /// </summary>
    public enum GUpdateStatus
    {
        NONE,
        CHECK_UPDATE,
        DOWNLOADING,
        DONE,
        CANCEL,
        ERROR,
    }
}
