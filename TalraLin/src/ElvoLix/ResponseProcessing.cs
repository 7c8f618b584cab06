using TalraLin;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ElvoLix
{
    /// <summary>
    /// Static class to house extension helpers handling response messages
    /// </summary>
    public static class ResponseProcessing
    {
        /// <summary>
        /// Processing a HttpResponseMessage into a typed .NET object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="response"></param>
        /// <returns></returns>
        public static async Task<T> ProcessResponsePayload<T>( HttpResponseMessage response) where T : class
        {

            // Returns null, not an exception, when the response has no content.
            if (response.Content != null)
            {
                var strResponse = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {

                    // A body of "null" or empty text deserializes to null and is reported as a
                    // conversion failure.
                    T result = JsonConvert.DeserializeObject<T>(strResponse);

                    if (result == null)
                    {

                        throw new WebAPIException(
                            $"Failed to convert response to type {typeof(T)}");
                    }

                    return result;
                }
                else
                {
                    // REST API Error Response - Turn it into an exception
                    var errorResponse =
                     JsonConvert.DeserializeObject<HttpErrorResponse>(strResponse);

                    // Falls back to the raw body when it has no detail field or is JSON null. A
                    // body that is not valid JSON makes DeserializeObject throw instead.
                    throw new WebAPIException( errorResponse?.detail ?? strResponse);
                }
            }
            return null;
        }
    }
}
