namespace Gartelix.Dashboard.HipServAdapter
{
    using System;
    using System.Net;
    using System.Text;
    using System.IO;
    using System.Threading;
    using System.Collections.Generic;
    using Gartelix.Common;

    /// <summary>
    /// Handles the interaction between HIPServ and the rest interface to HSWeb.
    /// </summary>
    public class RestClient : IRestServiceClient
    {
        public RestClient()
        {

        }
                
        /// <summary>
        /// Handles the HTTPPost of the HIPServ Service.
        /// </summary>
        /// <param name="url">The url to send the post too.</param>
        public HipServRequestResponse HttpPost(string url, Dictionary<string, string> parameters)
        {
            DBG.VERBOSE(string.Format("RestClient::HttpPost(string, Dictionary<string, string>) URL: {0}", url));
            HipServRequestResponse response = new HipServRequestResponse();
            
            try
            {
                HttpWebRequest httpWebRequest = WebRequest.Create(new System.Uri(url)) as HttpWebRequest;
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";

                StringBuilder sbParams = new StringBuilder();
                int counter = 0;
                foreach(KeyValuePair<string,string> kvp in parameters)
                {
                    sbParams.Append(WebUtility.UrlEncode(kvp.Key));
                    sbParams.Append("=");
                    sbParams.Append(WebUtility.UrlEncode(kvp.Value));
                    // Names and values are form-encoded, so "a b&c" is sent as "a+b%26c". The
                    // separator goes after every pair except the last, so "a=1&b=2" has no
                    // trailing "&". An empty dictionary yields an empty body, which is sent with
                    // ContentLength 0.
                    if (counter != parameters.Count - 1)
                    {
                        sbParams.Append("&");
                    }
                    counter++;
                }

                // The URL and the body are logged back to back, so every parameter value appears
                // in the log.
                DBG.INFO(
                    string.Format
                    (
                        "RestClient::HttpPost(string url, Dictionary<string, string> parameters): {0}{1}",
                        url,
                        sbParams.ToString()
                    )
                );

                //convert the parameters to a byte array
                byte[] bytesXmlContent = System.Text.Encoding.UTF8.GetBytes(sbParams.ToString());
                // This is the byte count of the encoded body, and it must be set before
                // GetRequestStream is called.
                httpWebRequest.ContentLength = bytesXmlContent.Length;

                //Write the byte array to the write stream
                using (Stream requestStream = httpWebRequest.GetRequestStream())
                {
                    //Write to the stream
                    requestStream.Write(bytesXmlContent, 0, bytesXmlContent.Length);

                    requestStream.Flush();
                }

                //Get the response from HIPServ.
                using (HttpWebResponse httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse)
                {
                    // StreamReader decodes as UTF-8 (or by BOM) regardless of the charset the
                    // server declares. The reader is not disposed itself; the stream closes when
                    // the response is disposed.
                    StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream());
                    response.Response = streamReader.ReadToEnd();
                }

                //If we could read from the stream where everything worked, it should be valid.
                response.HttpStatusCode = HttpStatusCode.OK;
            }
            catch (System.Net.WebException ex)
            {
                // A WebException carries a Response only when the server actually answered with a
                // failing status. DNS, connection and timeout failures have none.
                if (null != ex.Response)
                {
                    // Disposing the error response releases the connection for reuse.
                    using (var err = (HttpWebResponse)ex.Response)
                    {
                        DBG.ERROR(string.Format(
                            "HTTPPOST(url,kvp)::The server returned '{0}' with the status code {1} ({2:d}). URL: {3}",
                            err.StatusDescription, err.StatusCode, err.StatusCode, url));
                        StreamReader streamReader = new StreamReader(err.GetResponseStream());
                        response.Response = streamReader.ReadToEnd();
                        // The server's error body and status are returned instead of thrown, so
                        // callers must check HttpStatusCode rather than rely on an exception.
                        response.HttpStatusCode = err.StatusCode;
                    }
                }
                else
                {
                    // A bare throw keeps the original stack trace. Callers see the WebException
                    // only when no server reply exists.
                    throw;
                }
            }

            // Any status that did not throw, including 201 or 204, has been recorded as OK.
            return response;
        }

        /// <summary>
        /// Handles the HTTPPost of the HIPServ REST interface.
        /// </summary>
        /// <param name="url">The url we're sending this to.</param>
        /// <param name="xmlContent">The xml we'd like to post.</param>
        public HipServRequestResponse HttpPost(string url, string xmlContent, string sessionID)
        {
            HipServRequestResponse response = new HipServRequestResponse();

            try
            {
                // A null xmlContent throws NullReferenceException when converted, after the
                // request object is built but before anything is sent.
                HttpWebRequest httpWebRequest = WebRequest.Create(new System.Uri(url)) as HttpWebRequest;
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/xml";
                // The value goes into the Cookie header verbatim, so sessionID must already be in
                // "name=value" form.
                httpWebRequest.Headers.Add(HttpRequestHeader.Cookie, sessionID);

                //convert the xml content to a byte array
                byte[] bytesXmlContent = System.Text.Encoding.UTF8.GetBytes(xmlContent.ToString());
                // This is the UTF-8 byte length, which multi-byte characters in the XML make
                // larger than xmlContent.Length. It must be set before the request stream is
                // opened.
                httpWebRequest.ContentLength = bytesXmlContent.Length;

                //Write the byte array to the write stream
                using (Stream requestStream = httpWebRequest.GetRequestStream())
                {
                    //Write to the stream
                    requestStream.Write(bytesXmlContent, 0, bytesXmlContent.Length);

                    requestStream.Flush();
                }

                //Get the response from HIPServ.
                using (HttpWebResponse httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse) 
                {
                    StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream());
                    response.Response = streamReader.ReadToEnd();
                }

                //If we could read from the stream where everything worked, it should be valid.
                response.HttpStatusCode = HttpStatusCode.OK;
            }
            catch (System.Net.WebException ex)
            {
                // Only a server reply is turned into a response. Transport failures are rethrown
                // below.
                if (null != ex.Response)
                {
                    using (var err = (HttpWebResponse)ex.Response)
                    {
                        // The log includes the full XML body that was posted.
                        DBG.ERROR(string.Format(
                            "HTTPPOST(url,xml)::The server returned '{0}' with the status code {1} ({2:d}. URL: {3} Content: {4}",
                            err.StatusDescription, err.StatusCode, err.StatusCode, url, xmlContent));
                        // The body the server sent with its error status becomes the response
                        // text.
                        StreamReader streamReader = new StreamReader(err.GetResponseStream());
                        response.Response = streamReader.ReadToEnd();
                        response.HttpStatusCode = err.StatusCode;
                    }
                }
                else
                {
                    throw;
                }
            }

            return response;
        }

        /// <summary>
        /// Handles the HTTPPost of the HIPServ REST interface.
        /// </summary>
        /// <param name="url">The url we're sending this to.</param>
        /// <param name="xmlContent">The xml we'd like to post.</param>
        public HipServRequestResponse HttpPost(string url, string xmlContent)
        {
            HipServRequestResponse response = new HipServRequestResponse();

            try
            {
                // Same as the session overload but with no Cookie header, so the server sees the
                // request as unauthenticated unless the URL carries the session.
                HttpWebRequest httpWebRequest = WebRequest.Create(new System.Uri(url)) as HttpWebRequest;
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/xml";

                //convert the xml content to a byte array
                byte[] bytesXmlContent = System.Text.Encoding.UTF8.GetBytes(xmlContent.ToString());
                // This is the UTF-8 byte count, set before GetRequestStream.
                httpWebRequest.ContentLength = bytesXmlContent.Length;

                //Write the byte array to the write stream
                using (Stream requestStream = httpWebRequest.GetRequestStream())
                {
                    //Write to the stream
                    requestStream.Write(bytesXmlContent, 0, bytesXmlContent.Length);

                    requestStream.Flush();
                }

                //Get the response from HIPServ.
                using (HttpWebResponse httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse) 
                {
                    StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream());
                    response.Response = streamReader.ReadToEnd();
                }

                //If we could read from the stream where everything worked, it should be valid.
                response.HttpStatusCode = HttpStatusCode.OK;
            }
            catch (System.Net.WebException ex)
            {
                // Server replied with a failing status; its body and code are returned below.
                if (null != ex.Response)
                {
                    using (var err = (HttpWebResponse)ex.Response)
                    {
                        DBG.ERROR(string.Format("HTTPPOST(url,xml)::The server returned '{0}' with the status code {1} ({2:d}. URL: {3} Content: {4}",
                            err.StatusDescription, err.StatusCode, err.StatusCode, url, xmlContent));
                        StreamReader streamReader = new StreamReader(err.GetResponseStream());
                        response.Response = streamReader.ReadToEnd();
                        response.HttpStatusCode = err.StatusCode;
                    }
                }
                else
                {
                    // No server reply exists, so the WebException is rethrown unchanged.
                    throw;
                }
            }

            return response;
        }
        
        /// <summary>
        /// Handles the HTTPGet from the HIPServ Rest Interface.
        /// </summary>
        /// <param name="url">The HTTP Get URL we're using.</param>
        public HipServRequestResponse HttpGet(string url)
        {
            // -1 is not positive, so the request keeps the HttpWebRequest default timeout of 100
            // seconds.
            return HttpGet(url, -1);
        }

        /// <summary>
        /// Handles the HTTPGet from the HIPServ Rest Interface.
        /// </summary>
        /// <param name="url">The HTTP Get URL we're using.</param>
        public HipServRequestResponse HttpGet(string url, int timeout)
        {
            DBG.VERBOSE(string.Format("RestClient::HttpGet(string) URL: {0}", url));

            HipServRequestResponse response = new HipServRequestResponse();
            try
            {
                // Method is left unset, so the request is a GET.
                HttpWebRequest httpWebRequest = WebRequest.Create(new System.Uri(url)) as HttpWebRequest;

                // Timeout is in milliseconds. Zero or negative values leave the default in place.
                if (timeout > 0)
                {
                  httpWebRequest.Timeout = timeout;
                }

                // If the timeout expires, the WebException has no Response and is rethrown below.
                using (HttpWebResponse httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse)
                {
                    StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream());
                    response.Response = streamReader.ReadToEnd();
                }

                //If we could read from the stream where everything worked, it should be valid.
                response.HttpStatusCode = HttpStatusCode.OK;
            }
            catch (System.Net.WebException exception)
            {
                // Only failing statuses with a server reply are converted into a returned
                // response.
                if (null != exception.Response)
                {
                    using (var err = (HttpWebResponse)exception.Response)
                    {
                        DBG.ERROR(string.Format(
                            "HTTPGET()::The server returned '{0}' with the status code {1} ({2:d}). URL: {3}",
                                                    err.StatusDescription, err.StatusCode, err.StatusCode, url));
                        StreamReader streamReader = new StreamReader(err.GetResponseStream());
                        response.Response = streamReader.ReadToEnd();
                        // The caller receives the real status, for example 404, along with
                        // whatever body the server sent.
                        response.HttpStatusCode = err.StatusCode;
                    }
                }
                else
                {
                    // A timeout or connection failure reaches the caller as the original
                    // WebException.
                    throw;
                }
            }

            return response;
        }

        /// <summary>
        /// Handles the HTTPGPut of the HIPServ REST interface.
        /// </summary>
        public HipServRequestResponse HttpPut(string url, string xmlContent)
        {
            HipServRequestResponse response = new HipServRequestResponse();

            try
            {
                // Same flow as the XML POST, but with the PUT verb and no session cookie.
                HttpWebRequest httpWebRequest = WebRequest.Create(new System.Uri(url)) as HttpWebRequest;
                httpWebRequest.Method = "PUT";
                httpWebRequest.ContentType = "application/xml";

                //convert the xml content to a byte array
                byte[] bytesXmlContent = System.Text.Encoding.UTF8.GetBytes(xmlContent.ToString());
                // This is the UTF-8 byte length of the XML, set before the request stream is
                // opened.
                httpWebRequest.ContentLength = bytesXmlContent.Length;

                //Write the byte array to the write stream
                using (Stream requestStream = httpWebRequest.GetRequestStream())
                {
                    //Write to the stream
                    requestStream.Write(bytesXmlContent, 0, bytesXmlContent.Length);

                    requestStream.Flush();
                }

                //Get the response from HIPServ.
                using (HttpWebResponse httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse)
                {
                    StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream());
                    response.Response = streamReader.ReadToEnd();
                }

                //If we could read from the stream where everything worked, it should be valid.
                response.HttpStatusCode = HttpStatusCode.OK;
            }
            catch (System.Net.WebException ex)
            {
                // The server replied with a failing status; the reply is returned rather than
                // thrown.
                if (null != ex.Response)
                {
                    using (var err = (HttpWebResponse)ex.Response)
                    {
                        DBG.ERROR(string.Format(
                            "HTTPUT()::The server returned '{0}' with the status code {1} ({2:d}). URL: {3}",
                                                    err.StatusDescription, err.StatusCode, err.StatusCode, url));
                        StreamReader streamReader = new StreamReader(err.GetResponseStream());
                        response.Response = streamReader.ReadToEnd();
                        response.HttpStatusCode = err.StatusCode;
                    }
                }
                else
                {
                    // No reply from the server, so the original exception propagates.
                    throw;
                }
            }

            // HttpStatusCode is OK for any non-throwing status, otherwise it is the code the
            // server returned.
            return response;
        }
    }
}
