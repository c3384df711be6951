namespace Gartelix.Dashboard.HipServAdapter
{
    using System.Collections.Generic;
    using System.Net;

    /// <summary>
    /// Client to communicate with HIP Server REST API.    
    /// </summary>
    public interface IRestServiceClient
    {
        /// <summary>
        /// Sends a post using an array of Key Pair.
        /// </summary>
        /// <param name="url">URL to access.</param>
        /// <param name="parameters">The dictionary of postdata, key, value.</param>
        /// <returns>Request response.</returns>
        HipServRequestResponse HttpPost(string url, Dictionary<string, string> parameters);

        /// <summary>
        /// Sends a post content in xml format.
        /// </summary>
        /// <param name="url">URL to access.</param>
        /// <param name="xmlContent">Xml content.</param>
        /// <returns>Request response.</returns>
        HipServRequestResponse HttpPost(string url, string xmlContent);

        /// <summary>
        /// Sends a post content in xml format.
        /// </summary>
        /// <param name="url">URL to access.</param>
        /// <param name="xmlContent">Xml content.</param>
        /// <param name="sessionID">Session ID.</param>
        /// <returns>Request response.</returns>
        HipServRequestResponse HttpPost(string url, string xmlContent, string sessionID);

        /// <summary>
        /// Sends a get request.
        /// </summary>
        /// <param name="url">URL to access.</param>
        /// <returns>Request response.</returns>
        HipServRequestResponse HttpGet(string url);

        /// <summary>
        /// Sends a put request.
        /// </summary>
        /// <param name="url">URL to access.</param>
        /// <param name="xmlContent">Xml content.</param>
        /// <returns>Request response.</returns>
        HipServRequestResponse HttpPut(string url, string xmlContent);
    }

    /// <summary>
    /// The response of the request to the Drive.
    /// </summary>
    public struct HipServRequestResponse
    {
        /// <summary>Gets or sets response content.</summary>
        public string Response;

        /// <summary>Gets or sets HttpStatusCode.</summary>
        public HttpStatusCode HttpStatusCode;

        /// <summary>Gets or sets WebExceptionStatus.</summary>
        public WebExceptionStatus WexStatus;
    }
}
