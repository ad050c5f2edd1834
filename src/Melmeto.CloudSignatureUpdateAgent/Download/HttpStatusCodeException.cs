namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    using System.Net;
    using System.Net.Http;

    /// <summary>
    /// An HTTP answer that was not successful.
    /// </summary>
    internal class HttpStatusCodeException : HttpRequestException
    {
        public HttpStatusCodeException(HttpStatusCode statusCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
        }

        /// <summary>
        /// The exception is also an HttpRequestException, so type tests for that class match it
        /// too.
        /// </summary>
        public HttpStatusCode StatusCode { get; }
    }
}
