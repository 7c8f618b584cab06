/*
 * The exception WebAPI throws; the constructor that takes only an inner exception copies that
 * exception's message as its own.
 */
using System;
namespace TalraLin
{
	public class WebAPIException : Exception
	{
		public WebAPIException()
		{
		}
		public WebAPIException(string message) : base(message)
		{
		}
		public WebAPIException(string message, System.Exception inner) : base(message, inner)
		{
		}
		public WebAPIException(System.Exception inner) : base(inner.Message, inner)
		{
		}
	}
}
