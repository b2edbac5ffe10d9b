namespace RalnoTec
{
    /// <summary>
    /// What a GBaseUpdate callback reports: one value per patcher callback, plus the network
    /// probe made before the check.
    /// </summary>
    public enum GUpdateEvent
    {
        CHECK_NETWORK,
        CHECK_UPDATE_RESULT,
        DOWNLOAD_START,
        DOWNLOAD_PROGRESS,
        DOWNLOAD_FINISH,
        DOWNLOAD_CANCEL,
        CHECK_MD5_START,
        CHECK_MD5_FINISH,
        ERROR,
    }
}
