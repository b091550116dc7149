/// <summary>
/// Tracks application state: running from creation, inactive after StopIntegration, with no way
/// back.
/// </summary>
internal class RenviliaApplicationDataProvider
{
	private KLCONN.AppState state = KLCONN.AppState.APP_STATE_RUNNING;

	internal KLCONN.AppState GetProductState()
	{
		return state;
	}

	internal void StopIntegration()
	{
		state = KLCONN.AppState.APP_STATE_INACTIVE;
	}
}
