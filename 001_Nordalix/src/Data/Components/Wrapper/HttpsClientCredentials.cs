using System.Runtime.InteropServices;
using static Nordalix.Data.Components.Wrapper.Relay;

namespace Nordalix.Data.Components.Wrapper
{
    /// <summary>
    /// Simple class to hold the destination server specific credentials of the
    /// currently logged in user (if any).
    /// </summary>
    [ComVisible(false)]
    class HttpsClientCredentials
    {
        /// <summary>
        /// Initializes a new instance of the HttpsClientCredentials class.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        public HttpsClientCredentials(string Username, string password)
        {
            this.Username = Username;
            this.Password = password;
        }

        /// <summary>
        /// Gets/sets the username.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Gets/sets the password.
        /// </summary>
        public string Password { get; set; }
    }
}
