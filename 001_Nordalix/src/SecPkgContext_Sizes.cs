/*
 * Matches the SSPI context sizes result with four unsigned 32-bit byte counts, laid out
 * sequentially.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;

[ComVisible(false)]
[StructLayout(LayoutKind.Sequential)]
public struct SecPkgContext_Sizes
{
    public uint cbMaxToken;
    public uint cbMaxSignature;
    public uint cbBlockSize;
    public uint cbSecurityTrailer;
};
