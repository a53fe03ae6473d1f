using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using static Nordalix.Data.Components.Wrapper.Relay;
using Nordalix.Hosting.Models;
using Nordalix.Web;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace Nordalix.Data.Components.Wrapper.Classes
{
	/// <summary>
	/// Wrapper class for making HTTP/1.1 requests
	/// to the Core TNG API.
	/// </summary>
	[ComVisible(false)]
	public class TngRequest
	{
		/// <summary>
		/// Creates a request
		/// </summary>
		/// <param name="url">the url for the request</param>
		/// <param name="method">the method to use, in upper-case</param>
		public TngRequest(string url, string method, string contentType = "application/json")
		{
			var request = (HttpWebRequest)WebRequest.Create(url.Slash(""));

			request.Method = method;
			request.ContentType = contentType;
			request.KeepAlive = true;
			request.Timeout = (int)new TimeSpan(0, 5, 0).TotalMilliseconds;
			request.UserAgent = BackgroundData.UserAgent;
			if (SkipCertificateValidation(request.RequestUri))
			{
				request.ServerCertificateValidationCallback = delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) { return true; };
			}

			this.Request = request;
		}

		#region Public Instance Properties

		/// <summary>
		/// Sets the HttpWebRequest.Accept property, which
		/// is the equivalent to the Accept header.
		/// </summary>
		/// 
		/// <returns>Returns NULL</returns>
		public string Accept { set { this.Request.Accept = value; } }

		/// <summary>
		/// The underlying HttpWebRequest
		/// </summary>
		public HttpWebRequest Request { get; private set; }

		/// <summary>
		/// The HttpWebResponse present after requesting
		/// </summary>
		public HttpWebResponse Response { get; private set; }

		/// <summary>
		/// Custom header (a non-standard)
		/// </summary>
		/// 
		/// <returns>Returns NULL</returns>
		public string SessionIdentifier { set { this.Request.Headers.Add("sessionid", value); } }

		/// <summary>
		/// A method that instantiates the COM Exception during Send.
		/// Takes the exception as argument
		/// </summary>
		public Func<Exception, COMException> ExceptionFunc { get; set; }

		/// <summary>
		/// A method that instantiates the COM Exception during Send using the webresponse.
		/// </summary>
		public Func<HttpWebResponse, COMException> ResponseExceptionFunc { get; set; }
		#endregion

		#region Public Instance Methods

		/// <summary>
		/// Return the response data as an array of bytes
		/// </summary>
		/// <returns>
		/// the response data as an array of bytes
		/// </returns>
		public byte[] GetResponseData()
		{
			var stream = this.GetResponseStream();

			if (stream == null)
				return new Byte[] { };

			try
			{
				using (var memoryStream = new MemoryStream())
				{
					stream.CopyTo(memoryStream);
					return memoryStream.ToArray();
				}
			}
			finally
			{
				stream.Close();
			}
		}

		/// <summary>
		/// Object from json response.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		public T GetResponseObject<T>() where T : class
		{
			return JsonConvert.DeserializeObject<T>(this.GetResponseString());
		}

		/// <summary>
		/// Return the response data as a stream
		/// </summary>
		/// <returns>
		/// the response data as a stream

		/// </returns>
		public Stream GetResponseStream()
		{
			return this.GetResponseStream(this.Response);
		}

		/// <summary>
		/// Return the response data as a string
		/// </summary>
		/// <returns>
		/// the response data as a string
		/// </returns>
		public string GetResponseString()
		{
			return this.GetResponseString(this.Response);
		}

		/// <summary>
		/// Sends the HTTP request.
		/// </summary>
		public void Send()
		{
			try
			{
				if (this.Request.Method != "GET")
				{
					// avoids null pointer when body is empty
					this.Request.ContentLength = 0;
				}

				this.Response = this.Request.GetResponse() as HttpWebResponse;
			}
			catch (Exception exception)
			{
				var comException = GetComException(exception);
				if (comException != null)
					throw comException;

				throw;
			}
		}

		/// <summary>
		/// Sends the HTTP request with a payload.
		/// </summary>
		/// <param name="payload">Request payload</param>
		public void Send(byte[] payload)
		{
			try
			{
				if (payload == null)
				{
					payload = new byte[] { };
				}

				this.Request.ContentLength = payload.Length;

				using (var requestStream = this.Request.GetRequestStream())
				{
					// request body
					requestStream.Write(payload, 0, payload.Length);

					// HTTP response
					this.Response = this.Request.GetResponse() as HttpWebResponse;
				}
			}
			catch (Exception exception)
			{
				var comException = GetComException(exception);
				if (comException != null)
					throw comException;

				throw;
			}
		}

		#endregion

		#region Private Instance Methods

		private COMException DefaultExceptionFunc(Exception exception)
		{
			var webException = exception as WebException;
			if (webException != null && 
				(webException.Status == WebExceptionStatus.ConnectFailure ||
				webException.Status == WebExceptionStatus.NameResolutionFailure ||
				webException.Status == WebExceptionStatus.Timeout ||
				webException.Status == WebExceptionStatus.SecureChannelFailure ||
				webException.Status == WebExceptionStatus.ProxyNameResolutionFailure))
			{
				return new COMException(exception.Message, HresultServerNotAvailable);
			}
			return null;
		}

		private COMException DefaultResponseExceptionFunc(HttpWebResponse response)
		{
			var hResult = 0;
			switch (response.StatusCode)
			{
				case HttpStatusCode.NotFound:
					hResult = HresultHttpNotFound;
					break;

				case HttpStatusCode.Conflict:
					hResult = HresultHttpConflict;
					break;

				case HttpStatusCode.InternalServerError:
					hResult = HresultServerNotAvailable;
					break;

				case HttpStatusCode.ServiceUnavailable:
					hResult = Session.HresultServiceUnavailable;
					break;
			}
			if (hResult != 0)
			{
				return new COMException(this.GetResponseString(response), hResult);
			}
			return null;
		}

		private COMException GetComException(Exception exception)
		{
			COMException comException = null;
			// parse webresponse for errorcode
			var webException = exception as WebException;
			if (webException != null)
			{
				var webResponse = webException.Response as HttpWebResponse;
				if (webResponse != null)
				{
					if (this.ResponseExceptionFunc != null)
						comException = this.ResponseExceptionFunc.Invoke(webResponse);
					return comException ?? this.DefaultResponseExceptionFunc(webResponse);
				}
			}

			// exception parsing
			if (this.ExceptionFunc != null)
				comException = this.ExceptionFunc.Invoke(exception);
			return comException ?? this.DefaultExceptionFunc(exception);
		}

		private Stream GetResponseStream(HttpWebResponse response)
		{
			if (response == null)
				return null;

			var stream = response.GetResponseStream();
			if (stream == null)
				return null;

			if (response.ContentEncoding.ToLower().Contains("gzip"))
				return new GZipStream(stream, CompressionMode.Decompress);
			else if (response.ContentEncoding.ToLower().Contains("deflate"))
				return new DeflateStream(stream, CompressionMode.Decompress);

			return stream;
		}

		private string GetResponseString(HttpWebResponse response)
		{
			var stream = this.GetResponseStream(response);

			if (stream == null)
				return string.Empty;

			try
			{
				using (var readStream = new StreamReader(stream, Encoding.UTF8))
				{
					return readStream.ReadToEnd();
				}
			}
			finally
			{
				stream.Close();
			}
		}

		#endregion

		#region Private Static Fields

		internal const int HresultServerNotAvailable = unchecked((int)0x800706BA);
		internal const int HresultHttpConflict = unchecked((int)0x80048012);
		internal const int HresultHttpNotFound = unchecked((int)0x80048013);

		#endregion
	}
}
