using System.Collections.Generic;
using System.Net;
using System.Diagnostics;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace Nordalix.Data.Components.Wrapper
{
	/// <summary>
	/// Stores server authentication settings.
	/// </summary>
	[ComVisible(false)]
    class HttpsClientCredentialStore
    {
        protected static Dictionary<string, HttpsClientCredentials> _credentials = new Dictionary<string, HttpsClientCredentials>();
        private static bool _hasInitServerAuthentication;

        /// <summary>
        /// Set the credentials for the currently logged in user for usage when
        /// communicating to the specified server.
        /// </summary>
        /// <param name="server">The target server.</param>
        /// <param name="username">The username of the user on the given server.</param>
        /// <param name="password">The password of the user on the given server.</param>
        public static void SetClientCredentials(string server, string Username, string password)
        {
            if (_credentials.ContainsKey(server))
            {
                var creds = _credentials[server];
                creds.Username = Username;
                creds.Password = password;
            }
            else
            {
                _credentials.Add(server, new HttpsClientCredentials(Username, password));
            }
        }

        /// <summary>
        /// Get the credentials for the currently logged in user for usage when
        /// communicating to the specified server.
        /// </summary>
        /// <param name="server"></param>
        /// <returns>A HttpsClientCredentials instance or null if no credentials are set for the specified server.</returns>
        public static HttpsClientCredentials GetClientCredentials(string server)
        {
            HttpsClientCredentials creds = null;

            if (_credentials.ContainsKey(server))
            {
                creds = _credentials[server];
            }

            return creds;
        }

        /// <summary>
        /// Just a little helper
        /// </summary>
        public static void InitializeServerAuthenticationCallback()
        {
            if (!_hasInitServerAuthentication)
            {
                ServicePointManager.ServerCertificateValidationCallback += AuthenticateServerCertificate;
                _hasInitServerAuthentication = true;
            }
        }

        /// <summary>
        /// Callback used to validate the SSL certificate. Rejects self-signed certs with an untrusted root.
        /// </summary>
            private static bool AuthenticateServerCertificate(
            object sender,
            X509Certificate cert,
            X509Chain chain,
            SslPolicyErrors errors)
        {
            // Good old SSL certificate, nothing to discuss
            if (errors == SslPolicyErrors.None)
                return true;

            // Certificate from another than a registered and trusted domain. Exception for self-signed certs.
            if ((errors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                if (chain != null)
                {
                    // Check for self-signed certs and untrusted root in status
                    foreach (X509ChainStatus cs in chain.ChainStatus)
                    {
                        if (cert.Subject == cert.Issuer && cs.Status == X509ChainStatusFlags.UntrustedRoot)
                        {
                            WriteInvalidCertToEventLog(cert, errors, "Self-signed certificates with an untrusted root are invalid.");
                            return false;
                        }

                        if (cs.Status != X509ChainStatusFlags.NoError)
                        {
                            WriteInvalidCertToEventLog(cert, errors);
                            return false;
                        }
                    }
                }
                return true;
            }

            WriteInvalidCertToEventLog(cert, errors);

            // Welp, we give up.
            return false;
        }

        private static void WriteInvalidCertToEventLog(X509Certificate cert, SslPolicyErrors errors)
        {
            WriteInvalidCertToEventLog(cert, errors, "<no description>");
        }

        private static void WriteInvalidCertToEventLog(X509Certificate cert, SslPolicyErrors errors, string message)
        {
            if(!EventLog.SourceExists("Nordalix Lime"))
                EventLog.CreateEventSource("Nordalix Lime", "Nordalix");

            string logMessage = string.Format("Failed to validate server certificate: \n{0}Error: {1}\n\nDescription: {2}",
                cert.ToString(),
                errors.ToString(),
                message);

            EventLog.WriteEntry("Nordalix Lime", logMessage, EventLogEntryType.Error);
        }
    }
}
