/*
 * Result wrapper holding a success flag, the HTTP status code as an integer and the typed response
 * payload.
 */
namespace TalraLin
{
	public class WebAPIStatus<T>
	{
		public bool IsSuccess { get; set; }
		public int ReturnCode { get; set; }
		public T ResponseContent { get; set; }

		public WebAPIStatus()
		{
		}
	}
}
