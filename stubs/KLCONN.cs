// Stand-in for the KSC host's connector API (KLCONN): only the enums this connector uses.
namespace KLCONN
{
	public enum AppState
	{
		APP_STATE_INACTIVE,
		APP_STATE_RUNNING
	}

	public enum ProdCompStatus
	{
		PC_UNKNOWN,
		PC_NOT_RUN,
		PC_RUNNING,
		PC_ERROR
	}
}
