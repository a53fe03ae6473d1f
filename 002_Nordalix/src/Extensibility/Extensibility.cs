/*
 * COM-visible definitions of the add-in connection interface and its two mode enums. They carry
 * fixed GUIDs and dispatch ids so a host calling through late binding reaches the right members.
 * The ids and enum values are part of that binary contract, so changing or renumbering them breaks
 * calls coming from the host.
 */
using System;
using System.Runtime.InteropServices;

namespace Extensibility
{
	#region enums

	/// <summary>ext_ConnectMode.</summary>
	[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
	[ComVisible(true)]
	[Guid("289E9AF1-4973-11D1-AE81-00A0C90F26F4")]
	public enum ext_ConnectMode
	{
		/// <summary>
		/// These numeric values cross the COM boundary as the ConnectMode argument of OnConnection,
		/// so each one must stay exactly as written.
		/// </summary>
		ext_cm_AfterStartup = 0,
		ext_cm_Startup = 1,
		ext_cm_External = 2,
		ext_cm_CommandLine = 3,
		ext_cm_Solution = 4,
		ext_cm_UISetup = 5
	}

	/// <summary>ext_DisconnectMode.</summary>
	[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
	[ComVisible(true)]
	[Guid("289E9AF2-4973-11D1-AE81-00A0C90F26F4")]
	public enum ext_DisconnectMode
	{
		/// <summary>
		/// Passed as RemoveMode to OnDisconnection, so the same rule applies: values must not
		/// change.
		/// </summary>
		ext_dm_HostShutdown = 0,
		ext_dm_UserClosed = 1,
		ext_dm_UISetupComplete = 2,
		ext_dm_SolutionClosed = 3
	}

	#endregion

	#region interfaces

	/// <summary>IDTExtensibility2.</summary>
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDual)]
	[Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744")]
	[ComVisible(true)]
	public interface IDTExtensibility2
	{
		/// <summary>Implement the OnConnection method of the IDTExtensibility2 interface to receive notification when the Add-in is connected to the host application.</summary>
		[DispId(1)]
		void OnConnection(
			[In, MarshalAs(UnmanagedType.IDispatch)] object Application,
			[In] ext_ConnectMode ConnectMode,
			[In, MarshalAs(UnmanagedType.IDispatch)] object AddInInst,
			[In] ref Array custom);

		/// <summary>Implement the OnDisconnection method of the IDTExtensibility2 interface to receive notification when the Add-in is disconnected from the host application.</summary>
		[DispId(2)]
		void OnDisconnection(
			[In] ext_DisconnectMode RemoveMode,
			[In] ref Array custom);

		/// <summary>Implement the OnAddInsUpdate method of the IDTExtensibility2 interface to receive notification when the collection of Add-ins has changed.</summary>
		[DispId(3)]
		void OnAddInsUpdate([In] ref Array custom);

		/// <summary>Implement the OnStartupComplete method of the IDTExtensibility2 interface to receive notification when the host application has completed loading.</summary>
		[DispId(4)]
		void OnStartupComplete([In] ref Array custom);

		/// <summary>Implement the OnBeginShutdown method of the IDTExtensibility2 interface to receive notification that the host application is being unloaded.</summary>
		[DispId(5)]
		void OnBeginShutdown([In] ref Array custom);
	}
	#endregion
}
