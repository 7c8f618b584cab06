/*
 * Request body for user notification posts: target user, system ID, message text and notification
 * type.
 */
namespace TalraLin.Requests
{
	public class WebAPIUserNotification
	{
		public EOSUser User { get; set; }

		public string SystemID { get; set; }

		public string Message { get; set; }

		public NotificationType MessageType { get; set; }

		public WebAPIUserNotification()
		{
		}
	}
}
