/*
 * COM interop definitions for a document host: the enums used by check-in, check-out, state and
 * capability queries, and three dispatchable interfaces for a document, a document factory and a
 * document viewer. Each interface is imported by its GUID, and every member has a fixed DispId, so
 * calls only reach the right host member while those numbers match the host's.
 */
using System.Runtime.InteropServices;

namespace LDE
{
	#region enums
	[TypeLibType(TypeLibTypeFlags.FDispatchable)]
	public enum CheckInEnum // Name for .NET
	{
		/// <summary>
		/// Passed as the Options argument of IDocument.CheckIn, where the default value is used
		/// when a caller omits it.
		/// </summary>
		lkCheckInDefault = 0,
		lkCheckInKeepCheckedOut = 1,
		lkCheckInAbandonChanges = 2
	}
	[TypeLibType(TypeLibTypeFlags.FDispatchable)]
	public enum CheckOutEnum // Name for .NET
	{
		lkCheckOutDefault = 0,
		lkCheckOutReadOnly = 1,
		lkCheckOutNoLock = 2
	}
	[TypeLibType(TypeLibTypeFlags.FDispatchable)]
	public enum DocumentFactorySupportsEnum // Name for .NET
	{
		/// <summary>
		/// Selects what the Parameter of IDocumentFactory.Supports is checked against.
		/// </summary>
		lkDocumentFactorySupportsExtension = 1,
		lkDocumentFactorySupportsDocumentField = 2
	}
	[TypeLibType(TypeLibTypeFlags.FDispatchable)]
	public enum DocumentStateEnum // Name for .NET
	{
		/// <summary>
		/// Each value is a single distinct bit (2, 4, 8, 16), with 0 for none. If a State may carry
		/// more than one bit, test it with bitwise AND; for example, 6 &amp; 4 is nonzero for
		/// ReadOnly.
		/// </summary>
		lkDocumentStateNone = 0,
		lkDocumentStateCheckedOut = 2,
		lkDocumentStateReadOnly = 4,
		lkDocumentStateUnavailable = 8,
		lkDocumentStateLocked = 16
	}
	[TypeLibType(TypeLibTypeFlags.FDispatchable)]
	public enum DocumentViewerSupportsEnum // Name for .NET
	{
		/// <summary>
		/// Selects the capability that IDocumentViewer.Supports is asked about.
		/// </summary>
		lkDocumentViewerSupportsExtension = 1,
		lkDocumentViewerSupportsOpen = 2,
		lkDocumentViewerSupportsPrintOut = 3,
		lkDocumentViewerSupportsEdit = 4,
		lkDocumentViewerSupportsPrintDialog = 5
	}
	[TypeLibType(TypeLibTypeFlags.FDispatchable)]
	public enum EvalTypeEnum // Name for .NET
	{
		lkEvalTypeValue = 0,
		lkEvalTypeText = 1,
		lkEvalTypeAuto = 2
	}
	#endregion

	#region interfaces
	/// <summary>
	/// ComImport with this GUID binds to the host's existing interface rather than defining a new
	/// one.
	/// </summary>
	[ComImport,
	 TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable),
	 Guid("C66641B4-ED0F-4259-B52E-A3DB90EC76F9")]
	public interface IDocument // Name for .NET
	{
		[DispId(161)]
		void CheckIn([In] CheckInEnum Options = CheckInEnum.lkCheckInDefault);

		[DispId(162)]
		void CheckOut([In] CheckOutEnum Options = CheckOutEnum.lkCheckOutDefault);

		/// <summary>
		/// Read-only, and marshalled as a BSTR.
		/// </summary>
		[DispId(234)]
		string FileName { [DispId(234)][return: MarshalAs(UnmanagedType.BStr)] get; }

		[DispId(412)]
		DocumentStateEnum State { [DispId(412)] get; }

		/// <summary>
		/// The getter and setter share dispatch id 226, which is the same id as the property.
		/// </summary>
		[DispId(226)]
		string Extension
		{
			[DispId(226)][return: MarshalAs(UnmanagedType.BStr)] get;
			[DispId(226)][param: In, MarshalAs(UnmanagedType.BStr)] set;
		}

		[DispId(292)]
		void Load([In, MarshalAs(UnmanagedType.BStr)] string FileName);

		/// <summary>
		/// Uses id 313, the same id as IDocumentFactory.Name.
		/// </summary>
		[DispId(313)]
		string Name
		{
			[DispId(313)][return: MarshalAs(UnmanagedType.BStr)] get;
			[DispId(313)][param: In, MarshalAs(UnmanagedType.BStr)] set;
		}
	}

	[ComImport,
	 TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable),
	 Guid("A25B9267-6E15-4E0E-86DC-93941FB2BA33")]
	public interface IDocumentFactory // Name for .NET
	{
		[DispId(313)]
		string Name { [DispId(313)][return: MarshalAs(UnmanagedType.BStr)] get; }

		[DispId(265)]
		string GUID { [DispId(265)][return: MarshalAs(UnmanagedType.BStr)] get; }

		/// <summary>
		/// Record and DocumentTemplate go across as COM interface pointers, and the created
		/// Document comes back the same way.
		/// </summary>
		[DispId(183)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Document Create(
			[In, MarshalAs(UnmanagedType.Interface)] Record Record,
			[In, MarshalAs(UnmanagedType.Interface)] DocumentTemplate Template);

		/// <summary>
		/// UnmanagedType.Struct on an object parameter marshals it as a VARIANT, so Parameter can
		/// carry whatever value the chosen Type calls for.
		/// </summary>
		[DispId(418)]
		bool Supports(
		[In] DocumentFactorySupportsEnum Type,
		[In, MarshalAs(UnmanagedType.Struct)] object Parameter);
	}

	/// <summary>
	/// This viewer interface receives documents as COM interface pointers in Open and PrintOut.
	/// </summary>
	[ComImport,
	 TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable),
	 Guid("140048B2-FF71-4331-8E48-1BE0936B20C8")]
	public interface IDocumentViewer // Name for .NET
	{
		[DispId(321)]
		void Open([In, MarshalAs(UnmanagedType.Interface)] Document Document);

		[DispId(348)]
		void PrintOut([In, MarshalAs(UnmanagedType.Interface)] Document Document);

		/// <summary>
		/// Shares dispatch id 418 with IDocumentFactory.Supports, and Parameter is again sent as a
		/// VARIANT.
		/// </summary>
		[DispId(418)]
		bool Supports([In] DocumentViewerSupportsEnum Type,
		[In, MarshalAs(UnmanagedType.Struct)] object Parameter);
	}
	#endregion
}
