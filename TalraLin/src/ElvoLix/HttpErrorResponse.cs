namespace ElvoLix
{
    /// <summary>
    /// Class that models the Problem Details JSON structure of ASPNET Core responses
    /// https://github.com/aspnet/Mvc/blob/master/src/Microsoft.AspNetCore.Mvc.Core/ModelBinding/ValidationProblemDetails.cs
    /// </summary>
    public class HttpErrorResponse
    {
        /// <summary>
        /// Lower-case names mirror the problem-details JSON fields. ResponseProcessing reads
        /// detail.
        /// </summary>
        public int status { get; set; }
        public string detail { get; set; }
        public string title { get; set; }
        public string type { get; set; }
    };
}
