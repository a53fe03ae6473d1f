/*
 * Mirrors the SSPI handle as two pointer-sized fields kept in declared order.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

[ComVisible(false)]
[StructLayout(LayoutKind.Sequential)]
public struct SecHandle
{
	IntPtr dwLower;
	IntPtr dwUpper;
};
