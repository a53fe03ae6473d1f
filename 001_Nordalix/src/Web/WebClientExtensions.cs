/*
 * Adds a Post helper to WebClient that sends an object as a JSON body and returns the response
 * parsed into a given class. The payload goes through ToJson, and the response text through
 * FromJsonString, both using UTF-8 for the byte conversion. The string overload only
 * builds the Uri and delegates to the Uri overload.
 */
using System;
using System.Net;
using System.Text;

namespace Nordalix.Web
{
    /// <summary>
    /// Higher level convenience methods for WebClient
    /// </summary>
    public static class WebClientExtensions
    {
        /// <summary>
        /// Posts a JSON payload to the specified URI.
        /// </summary>
        /// <typeparam name="Response">The type of the response.</typeparam>
        /// <param name="client">The web client.</param>
        /// <param name="uri">The target URI.</param>
        /// <param name="payload">The POST payload.</param>
        /// <returns></returns>
        public static Response Post<Response>(this WebClient client, Uri uri, object payload) where Response : class
        {
            // The header stays set on this WebClient, so later requests through the same client
            // also send it.
            client.Headers["Content-Type"] = "application/json";
            byte[] resultBytes = client.UploadData(uri, "POST", Encoding.UTF8.GetBytes(payload.ToJson()));
            // The call is synchronous, so an HTTP error status surfaces as the WebException thrown
            // by UploadData before this parsing runs.
            return Encoding.UTF8.GetString(resultBytes).FromJsonString<Response>();
        }

        /// <summary>
        /// Posts a JSON payload to the specified URI.
        /// </summary>
        /// <typeparam name="Response">The type of the response.</typeparam>
        /// <param name="client">The web client.</param>
        /// <param name="baseUrl">The base URL.</param>
        /// <param name="cmdRelativePath">The command relative path.</param>
        /// <param name="payload">The payload.</param>
        /// <returns></returns>
        public static Response Post<Response>(this WebClient client, string baseUrl, string cmdRelativePath, object payload) where Response : class
        {
            return client.Post<Response>(new Uri(baseUrl + cmdRelativePath), payload);
        }
    }
}
