/*
 * Classifies a user notification as a plain message, experiment completion or experiment error.
 */
namespace TalraLin
{
	public enum NotificationType
	{
		Message,
		ExperimentComplete,
		ExperimentError
	}
}
