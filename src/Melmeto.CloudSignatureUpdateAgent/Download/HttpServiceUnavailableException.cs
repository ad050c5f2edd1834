namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    using System.Net;
    using System.Net.Http.Headers;

    /// <summary>
    /// An HTTP answer that asks to come back later (503 or 429), with the Retry-After header if it has one.
    /// </summary>
    internal sealed class HttpServiceUnavailableException : HttpStatusCodeException
    {
        public HttpServiceUnavailableException(HttpStatusCode statusCode, string message, RetryConditionHeaderValue retryAfter)
            : base(statusCode, message)
        {
            RetryAfter = retryAfter;
        }

        /// <summary>
        /// Null when the answer had no Retry-After. Otherwise it holds either a delta or a date.
        /// </summary>
        public RetryConditionHeaderValue RetryAfter { get; }
    }
}
