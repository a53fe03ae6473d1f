/*
 * Names the SSPI security buffer type codes; VERSION and EMPTY both equal zero.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;

[ComVisible(false)]
public enum SecBufferType
{
    SECBUFFER_VERSION	= 0,   // For clarity we using a enum instead of a const there
    SECBUFFER_EMPTY		= 0,
    SECBUFFER_DATA		= 1,
    SECBUFFER_TOKEN		= 2,
}
