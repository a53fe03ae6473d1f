/*
 * Wraps the Windows secur32 security functions so one process can run either side of a Kerberos
 * handshake and then act as the authenticated client. A caller creates an SSPIHelper and calls
 * InitializeClient first with a null server token. It then passes each token it gets back to
 * InitializeServer (or to a remote peer), and feeds the reply into InitializeClient again,
 * repeating until bContinueProcessing comes back false. The helper instance keeps the credential
 * and context handles and the "already acquired" flags between these calls, so the whole exchange
 * must go through the same instance. Once the server context exists, Impersonate,
 * RevertImpersonation and GetUserSID act on it. Token bytes cross into native code through
 * unmanaged buffers, which must be disposed, and any failing status code is raised as an
 * SSPIException that carries the native code.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;
using System.Security.Permissions;
using System.Security;

/***************************************************************
 * Security Support Provider Interface (SSPI)
 *   AcquireCredentialsHandle	(Win9x)
 *   InitializeSecurityContext	(Win9x)
 *   AcceptSecurityContext		(Win9x)
 *   ImpersonateSecurityContext	(Win2k or better)
 *   RevertSecurityContext		(Win2k or better)
 *   QuerySecurityContextToken  (Win2k or better)
 *
 ***************************************************************/

/// <summary>
/// SecBuffer should really just be an inner struct for SecBufferDesc. I pulled
/// it out so the MultipleSecBufferHelper class could be a helper for both
/// client, server, and general use.
/// </summary>
[ComVisible(false)]
public struct SecBuffer : IDisposable
{
	/// <summary>
	/// The struct is passed to native code as is, so these three fields must keep this order and
	/// these types, laid out with the default sequential layout.
	/// </summary>
	public int   cbBuffer;      // Specifies the size, in bytes, of the buffer.
	public int   BufferType;    // Flags that indicate the type of buffer
	public IntPtr pvBuffer;     // Pointer to the buffer

	/// <summary>
	/// Create a buffer of the specified size. This does
	///  not actually buffer the array.
	/// </summary>
	/// <param name="bufferSize"></param>
	public SecBuffer(int bufferSize)
	{
		this.cbBuffer = bufferSize;
		this.BufferType = (int) SecBufferType.SECBUFFER_TOKEN;
		// The memory is not zeroed, so its contents are undefined until something writes them.
		// This struct owns the block, and only Dispose frees it.
		this.pvBuffer = Marshal.AllocHGlobal(bufferSize);
	}

	/// <summary>
	/// Create a buffer using a byte array
	/// </summary>
	/// <param name="secBufferBytes"></param>
	/// <remarks>
	/// When you pass an array of 0 lenght to the InitializeSecurityContext
	/// it gives an SEC_E_ERROR. Yet, InitializeSecurityContext expects a 
	/// non-null pointer as args 7. If you have a null pvBuffer when doing
	/// SSPI round trips the SSPI code will error out as a bad pointer.
	/// Since its not null, but an array of zero bytes you end up getting SEC_I_CONTINUE_NEEDED
	/// which is what we want.
	/// </remarks>
	public SecBuffer(byte[] secBufferBytes)
	{
		// A null array fails here with a NullReferenceException. An empty array is allowed and
		// yields a zero-length allocation, which the remarks above rely on.
		this.cbBuffer = secBufferBytes.Length;
		this.BufferType = (int) SecBufferType.SECBUFFER_TOKEN;
		// The bytes are copied into unmanaged memory so native code gets memory that cannot move.
		// The caller's array is not referenced afterwards.
		this.pvBuffer = Marshal.AllocHGlobal(this.cbBuffer);
		Marshal.Copy(secBufferBytes, 0, this.pvBuffer, this.cbBuffer);
	}

	/// <summary>
	/// Create a buffer using a byte array and the given type of buffer
	/// </summary>
	/// <param name="secBufferBytes"></param>
	/// <param name="bufferType"></param>
	public SecBuffer(byte[] secBufferBytes, SecBufferType bufferType)
	{
		this.cbBuffer = secBufferBytes.Length;
		this.BufferType = (int) bufferType;
		this.pvBuffer = Marshal.AllocHGlobal(this.cbBuffer);
		Marshal.Copy(secBufferBytes, 0, this.pvBuffer, this.cbBuffer);
	}

	/// <summary>
	/// Dispose this buffer. This must be called once for each instance
	/// else, memory leaks will happen. (To save complexity, this could
	///  have been marked as SecurityCritical, CompSafeHandle, etc.)
	/// </summary>
	public void Dispose()
	{
		// Zeroing the pointer makes a repeat Dispose on this same value a no-op. Because SecBuffer
		// is a value type, every copy holds the same pointer, so exactly one copy should be
		// disposed.
		if (this.pvBuffer != IntPtr.Zero)
		{
			Marshal.FreeHGlobal(this.pvBuffer);
			this.pvBuffer = IntPtr.Zero;
		}
	}
}

/// <summary>
/// MultipleSecBufferHelper is used to pass an array of buffers to 
/// the Initialize or Accept security context. It is because of this
/// that the backing type for SecBufferDesc is an array.
/// </summary>
[ComVisible(false)]
public struct MultipleSecBufferHelper
{
	public byte[] Buffer;
	public SecBufferType BufferType;
	/// <summary>
	/// Create a new MultipleSecBufferHelper with the specified buffer and type
	/// </summary>
	/// <param name="buffer"></param>
	/// <param name="bufferType"></param>
	public MultipleSecBufferHelper(byte[] buffer, SecBufferType bufferType)
	{
		// Unlike SecBuffer, this helper rejects empty input, so a zero-length token has to go
		// through SecBuffer instead.
		if (buffer == null || buffer.Length == 0) throw new ArgumentException("buffer cannot be null or 0 length");

		this.Buffer = buffer;
		this.BufferType = bufferType;

	}
}

/// <summary>
/// SECURITY_INTEGER takes the place of a quad that is actually defined as
///  an IEEE 754 8 byte 2's compliment double, or any number of other weird
///  combinations. For .NET, we're treating it as a standard struct with
///  an uint and an int. I've setup a test script for it, and it compiles 
///  correctly and everything maps as it should. I don't really intend on using
///  this field.
/// </summary>
[ComVisible(false)]
public struct SECURITY_INTEGER
{
	/// <summary>
	/// Standard constructor
	/// </summary>
	/// <param name="dummy"></param>
	public SECURITY_INTEGER (int dummy){
		// The dummy argument is ignored. A parameterized constructor is needed because C# of this
		// framework forbids an explicit parameterless struct constructor, and both fields start at
		// zero either way.
		LowPart = 0;
		HighPart = 0;
	}
	public UInt32 LowPart;
	public Int32 HighPart;
}

/// <summary>
/// This is mapped as an IntPtr that is being used purely as a struct.
/// </summary>
[ComVisible(false)]
public struct SECURITY_HANDLE 
{
	/// <summary>
	/// Standard constructor
	/// </summary>
	/// <param name="dummy"></param>
	public SECURITY_HANDLE(int dummy)
	{
		// Both pointer-sized halves start at zero, which the code treats as "no handle yet" before
		// the native call fills them in.
		LowPart = HighPart = IntPtr.Zero;
	}
	public IntPtr LowPart;
	public IntPtr HighPart;
}

namespace SSPI
{
	/// <summary>
	/// Helper class
	/// </summary>
    [ComVisible(false)]
    public class SSPIHelper
	{
		public const int TOKEN_QUERY = 8;
		#region Constants
		public const int SEC_E_OK					= 0x00000000;
		public const int SEC_I_CONTINUE_NEEDED		= 0x00090312;
		private const int SECPKG_CRED_OUTBOUND		= 0x00000002;
		private const int SECURITY_NATIVE_DREP		= 0x00000010;
		private const int SECPKG_CRED_INBOUND		= 0x00000001;
		/// <summary>
		/// Each InitializeClient and InitializeServer call allocates an output descriptor of this
		/// many bytes to receive the next token.
		/// </summary>
		private const int MAX_TOKEN_SIZE			= 12288;

		#region Security Context Requirements
		public const int ISC_REQ_DELEGATE = 0x00000001;
		public const int ISC_REQ_MUTUAL_AUTH = 0x00000002;
		public const int ISC_REQ_REPLAY_DETECT = 0x00000004;
		public const int ISC_REQ_SEQUENCE_DETECT = 0x00000008;
		public const int ISC_REQ_CONFIDENTIALITY = 0x00000010;
		public const int ISC_REQ_USE_SESSION_KEY = 0x00000020;
		public const int ISC_REQ_PROMPT_FOR_CREDS = 0x00000040;
		public const int ISC_REQ_USE_SUPPLIED_CREDS = 0x00000080;
		public const int ISC_REQ_ALLOCATE_MEMORY = 0x00000100;
		public const int ISC_REQ_USE_DCE_STYLE = 0x00000200;
		public const int ISC_REQ_DATAGRAM = 0x00000400;
		public const int ISC_REQ_CONNECTION = 0x00000800;
		public const int ISC_REQ_CALL_LEVEL = 0x00001000;
		public const int ISC_REQ_FRAGMENT_SUPPLIED = 0x00002000;
		public const int ISC_REQ_EXTENDED_ERROR = 0x00004000;
		public const int ISC_REQ_STREAM = 0x00008000;
		public const int ISC_REQ_INTEGRITY = 0x00010000;
		public const int ISC_REQ_IDENTIFY = 0x00020000;
		public const int ISC_REQ_NULL_SESSION = 0x00040000;
		public const int ISC_REQ_MANUAL_CRED_VALIDATION = 0x00080000;
		public const int ISC_REQ_RESERVED1 = 0x00100000;
		public const int ISC_REQ_FRAGMENT_TO_FIT = 0x00200000; 
		#endregion

		public const int SECPKG_ATTR_SIZES = 0;

		/// <summary>
		/// Evaluates to 0x3 (delegate 0x1 | mutual auth 0x2). Both the client and the server calls
		/// request exactly these flags.
		/// </summary>
		public const int STANDARD_CONTEXT_ATTRIBUTES = ISC_REQ_DELEGATE | ISC_REQ_MUTUAL_AUTH;
		#endregion

		#region IMPORTS

		/// <summary>
		/// pszPrincipal and pszPackage receive the account name and the literal "Kerberos". The
		/// key-function and authentication-data arguments are always passed as zero.
		/// </summary>
		[DllImport("secur32", CharSet = CharSet.Auto)]
		private static extern int AcquireCredentialsHandle(
			String pszPrincipal, 
			String pszPackage,
			int fCredentialUse, 
			IntPtr PAuthenticationID, 
			IntPtr pAuthData, 
			int pGetKeyFn, 
			IntPtr pvGetKeyArgument, 
			ref SECURITY_HANDLE phCredential,
			ref SECURITY_INTEGER ptsExpiry);

			/// <summary>
			/// This overload is used on the first client leg, when there is neither a context nor
			/// input, so both are sent as IntPtr.Zero.
			/// </summary>
			[DllImport("secur32", CharSet = CharSet.Auto, SetLastError=true)]
			private static extern int InitializeSecurityContext(ref SECURITY_HANDLE phCredential, IntPtr phContext, String pszTargetName, int fContextReq, int Reserved1, int TargetDataRep, IntPtr pInput, int Reserved2, 
				out SECURITY_HANDLE phNewContext, out SecBufferDesc pOutput, out uint pfContextAttr, out SECURITY_INTEGER ptsExpiry);

			/// <summary>
			/// This overload is used on later client legs. It passes the existing context and a
			/// descriptor holding the server's token.
			/// </summary>
			[DllImport("secur32", CharSet = CharSet.Auto, SetLastError=true)]
			private static extern int InitializeSecurityContext(ref SECURITY_HANDLE phCredential, ref SECURITY_HANDLE phContext, String pszTargetName, int fContextReq, int Reserved1, int TargetDataRep, ref SecBufferDesc SecBufferDesc, int Reserved2,
				out SECURITY_HANDLE phNewContext, out SecBufferDesc pOutput, out uint pfContextAttr, out SECURITY_INTEGER ptsExpiry);

			/// <summary>
			/// The server overload for the first leg, with no prior context.
			/// </summary>
			[DllImport("secur32.Dll", CharSet = CharSet.Auto)]
			private static extern int AcceptSecurityContext(ref SECURITY_HANDLE phCredential, IntPtr phContext, ref SecBufferDesc pInput, uint fContextReq, uint TargetDataRep,
				out SECURITY_HANDLE phNewContext, out SecBufferDesc pOutput, out uint pfContextAttr, out SECURITY_INTEGER ptsTimeStamp);

            /// <summary>
            /// The server overload for later legs, which continues _hServerContext.
            /// </summary>
            [DllImport("secur32.Dll", CharSet = CharSet.Auto)]
            private static extern int AcceptSecurityContext(ref SECURITY_HANDLE phCredential, ref SECURITY_HANDLE phContext, ref SecBufferDesc pInput, uint fContextReq, uint TargetDataRep,
                out SECURITY_HANDLE phNewContext, out SecBufferDesc pOutput, out uint pfContextAttr, out SECURITY_INTEGER ptsTimeStamp);

			[DllImport("secur32.Dll", CharSet = CharSet.Auto)]
			public static extern int ImpersonateSecurityContext(ref SECURITY_HANDLE phContext);

			[DllImport("secur32.Dll", CharSet = CharSet.Auto)]
			public static extern int RevertSecurityContext(ref SECURITY_HANDLE phContext);

			/// <summary>
			/// On success the marshaller wraps the returned token handle in a SafeCloseHandle,
			/// which it builds through that class's private parameterless constructor.
			/// </summary>
			[DllImport("secur32.Dll", SetLastError = true, ExactSpelling = true)]
			public static extern int QuerySecurityContextToken(ref SECURITY_HANDLE phContext, out SafeCloseHandle handle);

            #endregion

            #region BASE64
#pragma warning disable ALL
		/// <summary>
		/// Each credential flag ensures AcquireCredentialsHandle runs at most once per instance.
		/// _bGotServerContext selects the AcceptSecurityContext overload and guards Impersonate and
		/// RevertImpersonation.
		/// </summary>
		private bool _bGotClientCredentials;
		private bool _bGotServerCredentials;
		private bool _bGotServerContext;

		// These are public now to make playing around with SSPIHelper easier.
		private SECURITY_HANDLE _hInboundCred = new SECURITY_HANDLE(0);
		public SECURITY_HANDLE _hServerContext = new SECURITY_HANDLE(0);

		private SECURITY_HANDLE _hOutboundCred = new SECURITY_HANDLE(0);
		public SECURITY_HANDLE _hClientContext = new SECURITY_HANDLE(0);

		/// <summary>
		/// The account name defaults to the current Windows user. It serves both as the credential
		/// principal and as the target name passed to InitializeSecurityContext, so the
		/// string-argument constructor changes both.
		/// </summary>
		private String _sAccountName = WindowsIdentity.GetCurrent().Name;
        #endregion

        #region Constructors
        public SSPIHelper()
		{
		}

		public SSPIHelper(string sRemotePrincipal) { _sAccountName = sRemotePrincipal; }
		#endregion
		#region Methods
		/// <summary>
		/// Produces the next client token. A null serverToken starts a new context, and a non-null
		/// one continues _hClientContext. clientToken holds whatever bytes the output buffer
		/// received, and bContinueProcessing says whether another server reply is needed.
		/// </summary>
		public void InitializeClient(out Byte[] clientToken, Byte[] serverToken, out Boolean bContinueProcessing)
		{
			clientToken = null;
			bContinueProcessing = true;
			SECURITY_INTEGER lifeTime = new SECURITY_INTEGER(0);
			int iRetVal = -1;
			// If acquisition throws, the flag stays false, so the next call tries to acquire the
			// credentials again.
			if (!_bGotClientCredentials)
			{
				iRetVal = AcquireCredentialsHandle(
							_sAccountName,
							"Kerberos",
							SECPKG_CRED_OUTBOUND,
							IntPtr.Zero,
							IntPtr.Zero,
							0,
							IntPtr.Zero,
							ref _hOutboundCred,
							ref lifeTime);
				if (iRetVal != SEC_E_OK)
				{
					throw new SSPIException("Could not acquire client credentials", iRetVal);
				}
				_bGotClientCredentials = true;
			}

			// This descriptor is always disposed in the finally below, whether the call succeeds
			// or throws.
			SecBufferDesc pre_Out = new SecBufferDesc(SSPIHelper.MAX_TOKEN_SIZE);
			try
			{			
				uint pfContextAttr = 0;
				// A null server token marks the first leg, which has no context or input yet.
				if (serverToken == null)
				{
					iRetVal = InitializeSecurityContext(
						ref _hOutboundCred,
						IntPtr.Zero,
						_sAccountName,
						STANDARD_CONTEXT_ATTRIBUTES,
						0,
						SECURITY_NATIVE_DREP,
						IntPtr.Zero,
						0,
						out _hClientContext,
						out pre_Out,
						out pfContextAttr,
						out lifeTime);
				}
				else
				{
					// The server token is copied into an unmanaged descriptor that is freed right
					// after the call, even when the call fails.
					SecBufferDesc SecBufferDesc = new SecBufferDesc(serverToken);
					try
					{
						iRetVal = InitializeSecurityContext(
							ref _hOutboundCred,
							ref _hClientContext,
							_sAccountName,
							STANDARD_CONTEXT_ATTRIBUTES,
							0,
							SECURITY_NATIVE_DREP,
							ref SecBufferDesc,
							0,
							out _hClientContext,
							out pre_Out,
							out pfContextAttr,
							out lifeTime);
					}
					finally
					{
						SecBufferDesc.Dispose();
					}
				}
				// Both success codes hand back the output bytes, because a completed exchange can
				// still carry a final token for the peer. Any other status throws, and the output
				// buffer is still freed by the finally.
				switch (iRetVal)
				{
					case SSPIHelper.SEC_E_OK:
						// We're done
						clientToken = pre_Out.GetSecBufferByteArray();
						break;
					case SSPIHelper.SEC_I_CONTINUE_NEEDED:
						// Pass to server and call back
						clientToken = pre_Out.GetSecBufferByteArray();
						break;
					default:
						throw new SSPIException("InitializeSecurityContext failed", iRetVal);
				}
			}
			finally
			{
				pre_Out.Dispose();
			}
			// Only SEC_E_OK and SEC_I_CONTINUE_NEEDED reach this line. For example, a status of
			// 0x00090312 gives true, meaning the caller must send clientToken to the server and
			// call again with the reply.
			bContinueProcessing = (iRetVal != SSPIHelper.SEC_E_OK);
		}

		/// <summary>
		/// The server half of the loop. It consumes a client token, returns the reply token, and
		/// reports whether the client must answer again. The first call creates _hServerContext,
		/// and later calls continue it.
		/// </summary>
		public void InitializeServer(Byte[] clientToken, out Byte[] serverToken, out Boolean bContinueProcessing)
		{
			serverToken = null;
			bContinueProcessing = true;
			SECURITY_INTEGER lifeTime = new SECURITY_INTEGER(0);

			// Acquire the credentials handle if we don't already have one.
			if (!_bGotServerCredentials)
			{
				int retVal = AcquireCredentialsHandle(
					_sAccountName,
					"Kerberos",
					SECPKG_CRED_INBOUND, 
					IntPtr.Zero,
					IntPtr.Zero,
					0,
					IntPtr.Zero,
					ref _hInboundCred,
					ref lifeTime);
				if (retVal != SEC_E_OK)
					throw new SSPIException("Could not acquire credentials handle", retVal);
				_bGotServerCredentials = true;
			}

			// now prepare the client token
			SecBufferDesc OutboundBufferDesc = new SecBufferDesc(SSPIHelper.MAX_TOKEN_SIZE);
			// A null clientToken throws a NullReferenceException in the descriptor constructor.
			SecBufferDesc pre_Input = new SecBufferDesc(clientToken);
			try
			{
				int iRetVal = -1;
				uint pfContextAttr = 0;
				// Before any success, no context exists, so the IntPtr.Zero overload is used.
				// After the first success the existing context is continued.
				if (!_bGotServerContext)
					iRetVal = AcceptSecurityContext(
						ref _hInboundCred,
						IntPtr.Zero,
						ref pre_Input,
						STANDARD_CONTEXT_ATTRIBUTES,
						SECURITY_NATIVE_DREP,
						out _hServerContext,
						out OutboundBufferDesc,
						out pfContextAttr,
						out lifeTime);
				else
					iRetVal = AcceptSecurityContext(
						ref _hInboundCred,
						ref _hServerContext,
						ref pre_Input,
						STANDARD_CONTEXT_ATTRIBUTES,
						SECURITY_NATIVE_DREP,
						out _hServerContext,
						out OutboundBufferDesc,
						out pfContextAttr,
						out lifeTime);
				switch (iRetVal)
				{
					// On either success code the context is recorded as existing, which is what
					// allows Impersonate, RevertImpersonation and continuation calls.
					case SSPIHelper.SEC_E_OK:
						// We're done
						if (!_bGotServerContext)
						{
							_bGotServerContext = true;
						}
						serverToken = OutboundBufferDesc.GetSecBufferByteArray();
						break;
					case SSPIHelper.SEC_I_CONTINUE_NEEDED:
						// Pass to client and call back
						if (!_bGotServerContext)
							_bGotServerContext = true;
						serverToken = OutboundBufferDesc.GetSecBufferByteArray();
						break;
					default:
						throw new SSPIException("AcceptSecurityContext failed", iRetVal);
				}
				// For example, SEC_I_CONTINUE_NEEDED yields true, meaning serverToken must go back
				// to InitializeClient. SEC_E_OK yields false, ending the exchange.
				bContinueProcessing = (iRetVal != SSPIHelper.SEC_E_OK);
			}
			finally
			{
				pre_Input.Dispose();
				OutboundBufferDesc.Dispose();
			}
		}

        /// <summary>
        /// Makes the calling thread act as the authenticated client. Each successful call should be
        /// paired with RevertImpersonation on the same instance.
        /// </summary>
        public void Impersonate()
        {
            if (!_bGotServerContext)
                throw new SSPIException("Can't impersonate without a security context");
            int i = ImpersonateSecurityContext(ref _hServerContext);
            if (i != SSPIHelper.SEC_E_OK)
                throw new SSPIException("Could not impersonate", i);
        }

        public void RevertImpersonation()
        {
            if (!_bGotServerContext)
                throw new SSPIException("Can't revert impersonation without a security context");
            int i = RevertSecurityContext(ref _hServerContext);
            if (i != SSPIHelper.SEC_E_OK)
                throw new SSPIException("Could not revert impersonation", i);
        }

        /// <summary>
        /// Gets the access token from the server context, wraps it in a WindowsIdentity, and
        /// returns the user's SID in string form, such as "S-1-5-…". The token handle is released
        /// in the finally.
        /// </summary>
        public string GetUserSID()
        {
			SafeCloseHandle handle;
            int identifyRetVal = QuerySecurityContextToken(ref _hServerContext, out handle);
            if (identifyRetVal != SEC_E_OK)
            {
                throw new SSPIException("Failed to get token from security context", identifyRetVal);
            }
            try
            {
				WindowsIdentity win = new WindowsIdentity(handle.DangerousGetHandle());
				return win.User.ToString();
			}
			finally
			{
				handle?.Dispose();
			}
        }

		#endregion

		#region SafeHandle
		/// <summary>
		/// Wraps a kernel handle so that CloseHandle runs when it is disposed or finalized. The
		/// base class treats 0 and -1 as invalid, so those values are never closed.
		/// </summary>
		[ComVisible(false)]
		public sealed class SafeCloseHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
		{
			[DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
			private static extern bool CloseHandle(IntPtr handle);
			/// <summary>
			/// The P/Invoke marshaller needs this parameterless constructor to create the instance
			/// for QuerySecurityContextToken's out parameter.
			/// </summary>
			private SafeCloseHandle() : base(true)
			{
			}
			internal SafeCloseHandle(IntPtr handle, bool ownsHandle) : base (ownsHandle)
			{
				SetHandle(handle);
			}
			protected override bool ReleaseHandle()
			{
				return CloseHandle(handle);
			}
		}
		#endregion
	}

    /// <summary>
    /// Keeps its own message and native status code. Message is overridden because the base
    /// constructor is never given the text.
    /// </summary>
    [ComVisible(false)]
    public class SSPIException : Exception
	{
		private string _message;
		private int _errorCode;
		public SSPIException(string message)
		{
			_message = message;
		}
		public SSPIException(string message, int errorCode)
		{
			_message = message;
			_errorCode = errorCode;
		}
		public override string ToString()
		{
			// The code prints as eight hex digits. For example, 0x00090312 gives "text :
			// 00090312", and a negative status prints in its two's-complement hex form. A code of
			// 0 prints the message alone, the same as when no code was given.
			if (_errorCode !=0)
				return String.Format("{0} : {1:X8}", _message, _errorCode);
			else
				return _message;
		}
		public override string Message
		{
			get {return _message;}
		}
	}
}
