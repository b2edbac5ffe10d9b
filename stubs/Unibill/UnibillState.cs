// Stand-in for Unibill (the store-billing plug-in): how the biller's start-up went.
public enum UnibillState
{
	SUCCESS,
	SUCCESS_WITH_ERRORS,
	CRITICAL_ERROR,
}
