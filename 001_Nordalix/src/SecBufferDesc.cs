/*
 * The SSPI buffer descriptor: a version, a buffer count and a pointer to one SecBuffer, laid out
 * sequentially. The descriptor owns both the SecBuffer block and the buffer it points to, and
 * Dispose frees them.
 */
using System;
using System.Runtime.InteropServices;

[ComVisible(false)]
[StructLayout(LayoutKind.Sequential)]
public struct SecBufferDesc : IDisposable
{
	public int ulVersion;
	public int cBuffers;
	public IntPtr pBuffers;

	/// <summary>
	/// An output descriptor with room for a token of bufferSize bytes.
	/// </summary>
	public SecBufferDesc(int bufferSize) : this(new SecBuffer(bufferSize))
	{
	}

	/// <summary>
	/// An input descriptor holding a copy of the token's bytes.
	/// </summary>
	public SecBufferDesc(byte[] secBufferBytes) : this(new SecBuffer(secBufferBytes))
	{
	}

	private SecBufferDesc(SecBuffer secBuffer)
	{
		ulVersion = (int) SecBufferType.SECBUFFER_VERSION;
		cBuffers = 1;
		pBuffers = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SecBuffer)));
		Marshal.StructureToPtr(secBuffer, pBuffers, false);
	}

	public void Dispose()
	{
		if (pBuffers != IntPtr.Zero)
		{
			((SecBuffer) Marshal.PtrToStructure(pBuffers, typeof(SecBuffer))).Dispose();
			Marshal.FreeHGlobal(pBuffers);
			pBuffers = IntPtr.Zero;
		}
	}

	/// <summary>
	/// Copies the bytes that the buffer holds now; cbBuffer tells how many were written.
	/// </summary>
	public byte[] GetSecBufferByteArray()
	{
		if (pBuffers == IntPtr.Zero)
		{
			throw new InvalidOperationException("Object has already been disposed!!!");
		}

		var secBuffer = (SecBuffer) Marshal.PtrToStructure(pBuffers, typeof(SecBuffer));
		var bytes = new byte[secBuffer.cbBuffer];
		if (secBuffer.cbBuffer > 0)
		{
			Marshal.Copy(secBuffer.pvBuffer, bytes, 0, secBuffer.cbBuffer);
		}

		return bytes;
	}
}
