/*
 * Sends JSON POST requests to a remote service for user notifications, instrument registration and
 * license operations, through static methods that share one base address in APIURI. Each call
 * builds its own HttpClient, serializes its request with Json.NET, posts to a fixed relative path
 * and hands the HttpResponseMessage to ElvoLix.ResponseProcessing.ProcessResponsePayload for the
 * typed result. Every method except SendUserNotification first wraps its request object in a
 * WebApiRequest as its Payload. Results come back in a WebAPIStatus, and any exception along the
 * way is rethrown as a WebAPIException, so callers detect failure by catching it rather than by
 * reading IsSuccess.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Text;
using System.Net.Http.Headers;
using TalraLin;
using TalraLin.Requests;

namespace TalraLin
{
	/// <summary>
	/// Holds no instance state; the only shared state is the static base address, which each method
	/// reads when it builds its client.
	/// </summary>
	public class WebAPI
	{
		/// <summary>
		/// Default base address, used until APIURI is assigned.
		/// </summary>
		static Uri _apiURI = new Uri("https://notify-api.example/");
		static Uri _debugURI = new Uri("http://localhost:5000/");

		/// <summary>
		/// Shared by every method and caller; a new value applies to clients created after the
		/// assignment, not to requests already in flight.
		/// </summary>
		public static Uri APIURI
		{
			get
			{
				return _apiURI;
			}
			// Set by the program from its settings (IxraNo: appSettings "TalraLinWebApiAddress").
			set
			{
				_apiURI = value;
			}
		}

		/// <summary>
		/// Posts the WebAPIUserNotification itself as the JSON body, without the WebApiRequest
		/// envelope the other methods use, leaving SystemID null and MessageType at its default,
		/// NotificationType.Message.
		/// </summary>
		public static async Task<WebAPIStatus<WebApiResponse>> SendUserNotification(EOSUser user, string message)
		{
			WebAPIStatus<WebApiResponse> ret = new WebAPIStatus<WebApiResponse>();

			try
			{
				// A new client is created on each call, so the headers set below apply only to
				// this request.
				HttpClient _httpClient = new HttpClient
				{
					BaseAddress = APIURI
				};

				// Clearing first leaves application/json as the only Accept value; the
				// registration and license methods do not set one.
				_httpClient.DefaultRequestHeaders.Accept.Clear();
				_httpClient.DefaultRequestHeaders.Accept.Add(
					new MediaTypeWithQualityHeaderValue("application/json"));

				WebAPIUserNotification request = new WebAPIUserNotification() { User = user, Message = message };
				
				HttpResponseMessage response = await _httpClient.PostAsync($"/user/notify", new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"));
				// If ProcessResponsePayload throws, control jumps to the catch below and IsSuccess
				// is never set.
				ret.ResponseContent = await ElvoLix.ResponseProcessing.ProcessResponsePayload<WebApiResponse>(response);
				// Set once posting and payload processing finish without throwing, whatever the
				// status code: a 404 response that processes without an exception still yields
				// IsSuccess true with ReturnCode 404.
				ret.IsSuccess = true;

				// HttpStatusCode cast to its number, so OK becomes 200.
				ret.ReturnCode = (int)response.StatusCode;
			}
			catch (Exception e)
			{
				// Wraps the caught exception itself, whose message becomes the WebAPIException
				// message; the registration and license methods wrap the inner exception instead
				// when one exists.
				throw new WebAPIException(e);
			}
			return ret;
		}

		/// <summary>
		/// Same endpoint and header setup as SendUserNotification, but the notification, with
		/// MessageType set explicitly to Message, is sent inside a WebApiRequest as its Payload.
		/// </summary>
		public static async Task<WebAPIStatus<WebApiResponse>> SendUserTestMessage(EOSUser user, string message)
		{
			WebAPIStatus<WebApiResponse> ret = new WebAPIStatus<WebApiResponse>();

			try
			{
				HttpClient _httpClient = new HttpClient
				{
					BaseAddress = APIURI
				};

				_httpClient.DefaultRequestHeaders.Accept.Clear();
				_httpClient.DefaultRequestHeaders.Accept.Add(
					new MediaTypeWithQualityHeaderValue("application/json"));

				WebAPIUserNotification request = new WebAPIUserNotification() { User = user, MessageType = NotificationType.Message, Message = message };
				WebApiRequest apiReq = new WebApiRequest() { Payload = request };

				HttpResponseMessage response = await _httpClient.PostAsync($"/user/notify", new StringContent(JsonConvert.SerializeObject(apiReq), Encoding.UTF8, "application/json"));
				ret.ResponseContent = await ElvoLix.ResponseProcessing.ProcessResponsePayload<WebApiResponse>(response);
				ret.IsSuccess = true;

				ret.ReturnCode = (int)response.StatusCode;
			}
			catch (Exception e)
			{
				throw new WebAPIException(e);
			}
			return ret;
		}

		/// <summary>
		/// Posts to /instrument/requestregister inside a WebApiRequest envelope; the same request
		/// type also drives the unregister-request, register and unregister calls below.
		/// </summary>
		public static async Task<WebAPIStatus<WebApiResponse>> SendInstrumentRegistrationRequest(WebApiSystemRegistrationRequest register)
		{
			WebAPIStatus<WebApiResponse> ret = new WebAPIStatus<WebApiResponse>();

			try
			{
				HttpClient _httpClient = new HttpClient();
				_httpClient.BaseAddress = APIURI;
				WebApiRequest request = new WebApiRequest() {  Payload = register };
				
				HttpResponseMessage response = await _httpClient.PostAsync($"/instrument/requestregister", new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"));
				ret.ResponseContent = await ElvoLix.ResponseProcessing.ProcessResponsePayload<WebApiResponse>(response);
				ret.IsSuccess = true;

				ret.ReturnCode = (int)response.StatusCode;
			}
			catch (Exception e)
			{
				// Unwraps one level: when PostAsync throws an HttpRequestException whose
				// InnerException is a SocketException, the WebAPIException carries the
				// SocketException and its message, and the outer exception is dropped.
				throw new WebAPIException(e.InnerException ?? e);
			}
			return ret;
		}

		/// <summary>
		/// Differs from SendInstrumentRegistrationRequest only in its path,
		/// /instrument/requestunregister; its exception unwrapping and success rules are the same.
		/// </summary>
		public static async Task<WebAPIStatus<WebApiResponse>> SendInstrumentUnregisterRequest(WebApiSystemRegistrationRequest register)
		{
			WebAPIStatus<WebApiResponse> ret = new WebAPIStatus<WebApiResponse>();

			try
			{
				HttpClient _httpClient = new HttpClient();
				_httpClient.BaseAddress = APIURI;
				WebApiRequest request = new WebApiRequest() { Payload = register };
				
				HttpResponseMessage response = await _httpClient.PostAsync($"/instrument/requestunregister", new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"));
				ret.ResponseContent = await ElvoLix.ResponseProcessing.ProcessResponsePayload<WebApiResponse>(response);
				ret.IsSuccess = true;

				ret.ReturnCode = (int)response.StatusCode;
			}
			catch (Exception e)
			{
				throw new WebAPIException(e.InnerException ?? e);
			}
			return ret;
		}

		/// <summary>
		/// Apart from the path, /instrument/register rather than /instrument/requestregister, the
		/// code is identical to SendInstrumentRegistrationRequest.
		/// </summary>
		public static async Task<WebAPIStatus<WebApiResponse>> SendInstrumentRegistration(WebApiSystemRegistrationRequest register)
		{
			WebAPIStatus<WebApiResponse> ret = new WebAPIStatus<WebApiResponse>();

			try
			{
				HttpClient _httpClient = new HttpClient();
				_httpClient.BaseAddress = APIURI;
				WebApiRequest request = new WebApiRequest() { Payload = register };
				
				HttpResponseMessage response = await _httpClient.PostAsync($"/instrument/register", new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"));
				ret.ResponseContent = await ElvoLix.ResponseProcessing.ProcessResponsePayload<WebApiResponse>(response);
				ret.IsSuccess = true;

				ret.ReturnCode = (int)response.StatusCode;
			}
			catch (Exception e)
			{
				throw new WebAPIException(e.InnerException ?? e);
			}
			return ret;
		}

		/// <summary>
		/// Counterpart of SendInstrumentRegistration at /instrument/unregister, with identical
		/// request wrapping and error handling.
		/// </summary>
		public static async Task<WebAPIStatus<WebApiResponse>> SendInstrumentUnregister(WebApiSystemRegistrationRequest register)
		{
			WebAPIStatus<WebApiResponse> ret = new WebAPIStatus<WebApiResponse>();

			try
			{
				HttpClient _httpClient = new HttpClient();
				_httpClient.BaseAddress = APIURI;
				WebApiRequest request = new WebApiRequest() { Payload = register };
				
				HttpResponseMessage response = await _httpClient.PostAsync($"/instrument/unregister", new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"));
				ret.ResponseContent = await ElvoLix.ResponseProcessing.ProcessResponsePayload<WebApiResponse>(response);
				ret.IsSuccess = true;

				ret.ReturnCode = (int)response.StatusCode;
			}
			catch (Exception e)
			{
				throw new WebAPIException(e.InnerException ?? e);
			}
			return ret;
		}

		/// <summary>
		/// The type argument given to ProcessResponsePayload must match the WebAPIStatus type, as
		/// it does here with WebApiLicenseActivationResponse.
		/// </summary>
		public static async Task<WebAPIStatus<WebApiLicenseActivationResponse>> SendLicenseActivationRequest(WebApiLicenseActivationRequest activate)
		{
			WebAPIStatus<WebApiLicenseActivationResponse> ret = new WebAPIStatus<WebApiLicenseActivationResponse>();

			try
			{
				HttpClient _httpClient = new HttpClient();
				_httpClient.BaseAddress = APIURI;
				WebApiRequest request = new WebApiRequest() { Payload = activate };
				
				HttpResponseMessage response = await _httpClient.PostAsync($"/license/activate", new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"));
				ret.ResponseContent = await ElvoLix.ResponseProcessing.ProcessResponsePayload<WebApiLicenseActivationResponse>(response);
				ret.IsSuccess = true;

				ret.ReturnCode = (int)response.StatusCode;
			}
			catch (Exception e)
			{
				throw new WebAPIException(e.InnerException ?? e);
			}
			return ret;
		}

		/// <summary>
		/// Reuses the activation request and response types, posting to /license/deactivate.
		/// </summary>
		public static async Task<WebAPIStatus<WebApiLicenseActivationResponse>> SendLicenseDeactivationRequest(WebApiLicenseActivationRequest activate)
		{
			WebAPIStatus<WebApiLicenseActivationResponse> ret = new WebAPIStatus<WebApiLicenseActivationResponse>();

			try
			{
				HttpClient _httpClient = new HttpClient();
				_httpClient.BaseAddress = APIURI;
				WebApiRequest request = new WebApiRequest() { Payload = activate };
				
				HttpResponseMessage response = await _httpClient.PostAsync($"/license/deactivate", new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"));
				ret.ResponseContent = await ElvoLix.ResponseProcessing.ProcessResponsePayload<WebApiLicenseActivationResponse>(response);
				ret.IsSuccess = true;

				ret.ReturnCode = (int)response.StatusCode;
			}
			catch (Exception e)
			{
				throw new WebAPIException(e.InnerException ?? e);
			}
			return ret;
		}

		/// <summary>
		/// The parameter named activate holds an allocation request, which is posted to
		/// /license/allocate and answered with a WebApiLicenseAllocationResponse.
		/// </summary>
		public static async Task<WebAPIStatus<WebApiLicenseAllocationResponse>> SendLicenseAllocationRequest(WebApiLicenseAllocationRequest activate)
		{
			WebAPIStatus<WebApiLicenseAllocationResponse> ret = new WebAPIStatus<WebApiLicenseAllocationResponse>();

			try
			{
				HttpClient _httpClient = new HttpClient();
				_httpClient.BaseAddress = APIURI;
				WebApiRequest request = new WebApiRequest() { Payload = activate };
				
				HttpResponseMessage response = await _httpClient.PostAsync($"/license/allocate", new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"));
				ret.ResponseContent = await ElvoLix.ResponseProcessing.ProcessResponsePayload<WebApiLicenseAllocationResponse>(response);
				ret.IsSuccess = true;

				ret.ReturnCode = (int)response.StatusCode;
			}
			catch (Exception e)
			{
				throw new WebAPIException(e.InnerException ?? e);
			}
			return ret;
		}

		/// <summary>
		/// Like every method here, it creates a client per call and throws WebAPIException instead
		/// of returning IsSuccess false.
		/// </summary>
		public static async Task<WebAPIStatus<WebApiLicenseUpdateResponse>> SendLicenseUpdateRequest(WebApiLicenseUpdateRequest update)
		{
			WebAPIStatus<WebApiLicenseUpdateResponse> ret = new WebAPIStatus<WebApiLicenseUpdateResponse>();

			try
			{
				HttpClient _httpClient = new HttpClient();
				_httpClient.BaseAddress = APIURI;
				WebApiRequest request = new WebApiRequest() { Payload = update };
				
				HttpResponseMessage response = await _httpClient.PostAsync($"/license/update", new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"));
				ret.ResponseContent = await ElvoLix.ResponseProcessing.ProcessResponsePayload<WebApiLicenseUpdateResponse>(response);
				ret.IsSuccess = true;

				ret.ReturnCode = (int)response.StatusCode;
			}
			catch (Exception e)
			{
				throw new WebAPIException(e.InnerException ?? e);
			}
			return ret;
		}

		/// <summary>
		/// Shares the WebApiLicenseAuthenticationRequest body with SendLicenseAuthenticationRequest
		/// but posts to /license/list and expects a WebApiLicensesResponse.
		/// </summary>
		public static async Task<WebAPIStatus<WebApiLicensesResponse>> SendLicenseListRequest(WebApiLicenseAuthenticationRequest activate)
		{
			WebAPIStatus<WebApiLicensesResponse> ret = new WebAPIStatus<WebApiLicensesResponse>();

			try
			{
				HttpClient _httpClient = new HttpClient();
				_httpClient.BaseAddress = APIURI;
				WebApiRequest request = new WebApiRequest() { Payload = activate };
				
				HttpResponseMessage response = await _httpClient.PostAsync($"/license/list", new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"));
				ret.ResponseContent = await ElvoLix.ResponseProcessing.ProcessResponsePayload<WebApiLicensesResponse>(response);
				ret.IsSuccess = true;

				ret.ReturnCode = (int)response.StatusCode;
			}
			catch (Exception e)
			{
				throw new WebAPIException(e.InnerException ?? e);
			}
			return ret;
		}

		/// <summary>
		/// Takes the same request type as SendLicenseListRequest, posts it to /license/authenticate
		/// and reads the result as a WebApiLicenseAuthenticationResponse.
		/// </summary>
		public static async Task<WebAPIStatus<WebApiLicenseAuthenticationResponse>> SendLicenseAuthenticationRequest(WebApiLicenseAuthenticationRequest activate)
		{
			WebAPIStatus<WebApiLicenseAuthenticationResponse> ret = new WebAPIStatus<WebApiLicenseAuthenticationResponse>();

			try
			{
				HttpClient _httpClient = new HttpClient();
				_httpClient.BaseAddress = APIURI;
				WebApiRequest request = new WebApiRequest() { Payload = activate };
				
				HttpResponseMessage response = await _httpClient.PostAsync($"/license/authenticate", new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"));
				ret.ResponseContent = await ElvoLix.ResponseProcessing.ProcessResponsePayload<WebApiLicenseAuthenticationResponse>(response);
				ret.IsSuccess = true;

				ret.ReturnCode = (int)response.StatusCode;
			}
			catch (Exception e)
			{
				throw new WebAPIException(e.InnerException ?? e);
			}
			return ret;
		}
	}
}
