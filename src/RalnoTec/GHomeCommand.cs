namespace RalnoTec
{
    /// <summary>
    /// Extended commands passed to the sign-in SDK's doExtend, sent as their int value
    /// (EXTEND_COMMAND_EXIT_PAGE = 0, EXTEND_COMMAND_SUBMIT_EXTEND_DATA = 1).
    /// </summary>
    public enum GHomeCommand
    {
        EXTEND_COMMAND_EXIT_PAGE,
        EXTEND_COMMAND_SUBMIT_EXTEND_DATA,
    }
}
