/*
 * Declares the subset of Excel COM types needed to start a workbook session and search its cells.
 * _Application gives Workbooks, and Workbooks.Open loads a Workbook. Its flags (DisplayAlerts,
 * ScreenUpdating, EnableEvents, AutomationSecurity, Visible) control how the session runs, and
 * Quit ends it. Range supports locating cells with Find and then FindNext, reading their Address,
 * Row and Column, and getting or setting Value. Sheets, Workbooks and Range enumerate through the
 * COM enumerator. Every member is reached by its DispId, so those ids must match Excel's type
 * library.
 */
namespace Microsoft.Office.Interop.Excel
{
    using Microsoft.Office.Core;
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.CustomMarshalers;

    /// <summary>
    /// InterfaceIsIDispatch sends every call through IDispatch by DispId. That is why declaring
    /// only some of Range's members still works.
    /// </summary>
    [TypeIdentifier, Guid("00020846-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport]
    public interface Range : IEnumerable
    {
        /// <summary>
        /// IndexerName("Address") turns Excel's parameterised Address property into a C# indexer.
        /// All arguments are optional, and ReferenceStyle defaults to xlA1, so a cell comes back as
        /// text such as "$B$3" unless RowAbsolute or ColumnAbsolute is false or xlR1C1 is
        /// requested.
        /// </summary>
        [IndexerName("Address")]
        [DispId(0xec)]
        string this[
            [Optional, MarshalAs(UnmanagedType.Struct), In] 
            object RowAbsolute, 
            [MarshalAs(UnmanagedType.Struct), In, Optional] object ColumnAbsolute, 
            [Optional, DefaultParameterValue(XlReferenceStyle.xlA1), In] 
            XlReferenceStyle ReferenceStyle, 
            [In, Optional, MarshalAs(UnmanagedType.Struct)] 
            object External, 
            [In, Optional, MarshalAs(UnmanagedType.Struct)] 
            object RelativeTo]
        {
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [DispId(0xec)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        [DispId(240)]
        int Column
        {
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [DispId(240)]
            get;
        }
        [DispId(0x76)]
        int Count
        {
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [DispId(0x76)]
            get;
        }
        /// <summary>
        /// Returns the first matching cell, or null when Excel finds nothing, so callers must test
        /// for null before using the result. Arguments left out are sent as missing, and Excel then
        /// reuses the settings from the previous search.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(0x18e)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        Range Find(
            [MarshalAs(UnmanagedType.Struct), In] object What, 
            [Optional, MarshalAs(UnmanagedType.Struct), In] object After, 
            [In, Optional, MarshalAs(UnmanagedType.Struct)] object LookIn, 
            [Optional, MarshalAs(UnmanagedType.Struct), In] object LookAt, 
            [MarshalAs(UnmanagedType.Struct), In, Optional] object SearchOrder, 
            [Optional, DefaultParameterValue(XlSearchDirection.xlNext), In] 
            XlSearchDirection SearchDirection, 
            [In, Optional, MarshalAs(UnmanagedType.Struct)] object MatchCase, 
            [MarshalAs(UnmanagedType.Struct), In, Optional] object MatchByte, 
            [In, Optional, MarshalAs(UnmanagedType.Struct)] object SearchFormat);
        /// <summary>
        /// Continues the search set up by Find, using the same settings. Excel wraps back to the
        /// start of the range, so a loop must stop when the returned cell's Address equals the
        /// first match's address, or it never ends.
        /// </summary>
        [DispId(0x18f)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Range FindNext([MarshalAs(UnmanagedType.Struct), In, Optional] object After);
        /// <summary>
        /// DispId -4 is the standard new-enum id. The custom marshaler wraps the returned
        /// IEnumVARIANT as an IEnumerator, so foreach over a Range yields its cells. The new
        /// keyword hides IEnumerable.GetEnumerator with this COM-backed version.
        /// </summary>
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalCookie="", MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [DispId(-4)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        new IEnumerator GetEnumerator();
        [DispId(0x101)]
        int Row
        {
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispId(0x101)]
            get;
        }
        /// <summary>
        /// SpecialName with get_/set_ names declares Value as a parameterised COM property, so C#
        /// calls get_Value and set_Value directly. The result is a VARIANT: a single value for one
        /// cell and a 2-D array for a block.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), SpecialName]
        [DispId(6)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object get_Value([MarshalAs(UnmanagedType.Struct), In, Optional] object RangeValueDataType);
        /// <summary>
        /// p1 holds the value to write. RangeValueDataType comes first and is normally left
        /// missing.
        /// </summary>
        [DispId(6)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig), SpecialName]
        void set_Value([In, Optional, MarshalAs(UnmanagedType.Struct)] object RangeValueDataType, [In, Optional, MarshalAs(UnmanagedType.Struct)] object p1);
    }

    /// <summary>
    /// Cancel is passed by reference, so a handler that sets it to true tells Excel not to close
    /// the workbook.
    /// </summary>
    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.WorkbookEvents_BeforeCloseEventHandler")]
    public delegate void WorkbookEvents_BeforeCloseEventHandler([In, Out] ref bool Cancel);

    [TypeIdentifier, ComImport, DefaultMember("_Default"), Guid("000208D7-0000-0000-C000-000000000046")]
    public interface Sheets : IEnumerable
    {
        /// <summary>
        /// Count is read through DispId 0x76, the same id that Range and Workbooks use for Count.
        /// </summary>
        [DispId(0x76)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x76)]
get; }
        [DispId(-4)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalCookie="", MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    [TypeIdentifier, ComImport, Guid("000208DB-0000-0000-C000-000000000046"), DefaultMember("_Default")]
    public interface Workbooks : IEnumerable
    {
        [DispId(0x76)]
        int Count { [DispId(0x76), MethodImpl(MethodImplOptions.InternalCall)]
get; }
        /// <summary>
        /// LCIDConversion(15) has the runtime insert the locale id as the sixteenth unmanaged
        /// argument, after CorruptLoad. Only Filename is required, and each optional argument left
        /// out reaches Excel as missing.
        /// </summary>
        [LCIDConversion(15), MethodImpl(MethodImplOptions.InternalCall), DispId(0x783)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Workbook Open([MarshalAs(UnmanagedType.BStr), In] string Filename, [In, Optional, MarshalAs(UnmanagedType.Struct)] object UpdateLinks, [In, Optional, MarshalAs(UnmanagedType.Struct)] object ReadOnly, [MarshalAs(UnmanagedType.Struct), In, Optional] object Format, [MarshalAs(UnmanagedType.Struct), In, Optional] object Password, [MarshalAs(UnmanagedType.Struct), Optional, In] object WriteResPassword, [In, Optional, MarshalAs(UnmanagedType.Struct)] object IgnoreReadOnlyRecommended, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Origin, [MarshalAs(UnmanagedType.Struct), In, Optional] object Delimiter, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Editable, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Notify, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Converter, [MarshalAs(UnmanagedType.Struct), Optional, In] object AddToMru, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Local, [In, Optional, MarshalAs(UnmanagedType.Struct)] object CorruptLoad);
    }

    [TypeIdentifier, ComImport, Guid("000208DA-0000-0000-C000-000000000046")]
    public interface Workbook
    {
    }

    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.XlReferenceStyle")]
    public enum XlReferenceStyle
    {
        xlA1 = 1,
        xlR1C1 = -4150
    }

    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.XlSearchDirection")]
    public enum XlSearchDirection
    {
        xlNext = 1,
        xlPrevious = 2
    }

    /// <summary>
    /// DefaultMember("_Default") with DispId 0 marks _Default as the value COM returns when the
    /// application object is read as a plain value.
    /// </summary>
    [TypeIdentifier, Guid("000208D5-0000-0000-C000-000000000046"), DefaultMember("_Default"), ComImport]
    public interface _Application
    {
        [DispId(0x132)]
        string ActivePrinter
        {
            // LCIDConversion(0) passes the locale id as the first unmanaged argument, ahead of the
            // property value.
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x132), LCIDConversion(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [LCIDConversion(0), DispId(0x132), MethodImpl(MethodImplOptions.InternalCall)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }
        [DispId(0x23c)]
        Workbooks Workbooks
        {
            [DispId(0x23c), MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
get;
        }
        [DispId(0)]
        string _Default
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
get;
        }
        /// <summary>
        /// Setting this to false stops Excel's prompts from blocking automation. Excel then uses
        /// the default answer to each prompt.
        /// </summary>
        [DispId(0x157)]
        bool DisplayAlerts
        {
            [LCIDConversion(0), DispId(0x157), MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [LCIDConversion(0), DispId(0x157), MethodImpl(MethodImplOptions.InternalCall)]
            [param: In]
            set;
        }
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x12e)]
        void Quit();
        [DispId(0x17e)]
        bool ScreenUpdating
        {
            [LCIDConversion(0), DispId(0x17e), MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x17e), LCIDConversion(0)]
            [param: In]
            set;
        }
        [DispId(0x22e)]
        bool Visible
        {
            [LCIDConversion(0), DispId(0x22e), MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), LCIDConversion(0), DispId(0x22e)]
            [param: In]
            set;
        }
        [DispId(0x4bc)]
        bool EnableEvents
        {
            [DispId(0x4bc), MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(0x4bc), MethodImpl(MethodImplOptions.InternalCall)]
            [param: In]
            set;
        }
        /// <summary>
        /// Takes an MsoAutomationSecurity value from the Office core types. For example,
        /// msoAutomationSecurityForceDisable (3) disables macros in files opened afterwards.
        /// </summary>
        [DispId(0x795)]
        MsoAutomationSecurity AutomationSecurity
        {
            [DispId(0x795), MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x795)]
            [param: In]
            set;
        }
        /// <summary>
        /// Handle of Excel's main window, declared as int. To use it with Win32 calls, it must be
        /// converted to IntPtr.
        /// </summary>
        [DispId(0x79e)]
        int Hwnd
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x79e)]
get;
        }
    }
}
