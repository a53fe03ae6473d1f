/*
 * Declares Office core COM types that form a navigation chain from a diagram node to editable
 * text: DiagramNode.TextShape gives a Shape, Shape.TextFrame2 gives its frame, and
 * TextFrame2.TextRange gives a TextRange2. Text can then be read, written or replaced. Each
 * interface is tied to its COM counterpart by GUID through TypeIdentifier. Members are invoked by
 * the DispId they carry, so each DispId must match the Office type library. The enums supply the
 * typed values that these calls and the Excel declarations take.
 */
namespace Microsoft.Office.Core
{
    using Lime;
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [TypeIdentifier, Guid("000C0370-0000-0000-C000-000000000046")]
    [ComImport]
    public interface DiagramNode : _IMsoDispObj
    {
        /// <summary>
        /// Returns the shape that holds the node's text, marshalled as an interface pointer. It is
        /// the first step in the chain down to TextRange2.
        /// </summary>
        [DispId(106)]
        Shape TextShape { [MethodImpl(MethodImplOptions.InternalCall), DispId(106)] [return: MarshalAs(UnmanagedType.Interface)]
get; }
    }

    [TypeIdentifier, Guid("000C0300-0000-0000-C000-000000000046")]
    [ComImport]
    public interface _IMsoDispObj
    {
    }

    [TypeIdentifier("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core.MsoAutomationSecurity")]
    public enum MsoAutomationSecurity
    {
        /// <summary>
        /// The numeric values must equal the Office constants, because the enum is passed to COM as
        /// a plain integer.
        /// </summary>
        msoAutomationSecurityByUI = 2,
        msoAutomationSecurityForceDisable = 3,
        msoAutomationSecurityLow = 1
    }

    [TypeIdentifier("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core.MsoShapeType")]
    public enum MsoShapeType
    {
        msoShapeTypeMixed = -2,
        msoAutoShape = 1,
        msoCallout = 2,
        msoChart = 3,
        msoComment = 4,
        msoFreeform = 5,
        msoGroup = 6,
        msoEmbeddedOLEObject = 7,
        msoFormControl = 8,
        msoLine = 9,
        msoLinkedOLEObject = 10,
        msoLinkedPicture = 11,
        msoOLEControlObject = 12,
        msoPicture = 13,
        msoPlaceholder = 14,
        msoTextEffect = 15,
        msoMedia = 16,
        msoTextBox = 17,
        msoScriptAnchor = 18,
        msoTable = 19,
        msoCanvas = 20,
        msoDiagram = 21,
        msoInk = 22,
        msoInkComment = 23,
        msoSmartArt = 24,
        msoSlicer = 25,
        msoWebVideo = 26
    }

    [TypeIdentifier("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core.MsoTriState")]
    public enum MsoTriState
    {
        /// <summary>
        /// msoTrue is -1 because it matches the COM VARIANT_BOOL true. msoCTrue is 1. For Replace's
        /// MatchCase and WholeWords, pass msoTrue rather than a C# bool cast to 1.
        /// </summary>
        msoTrue = -1,
        msoFalse = 0,
        msoCTrue = 1,
        msoTriStateToggle = -3,
        msoTriStateMixed = -2
    }

    [TypeIdentifier, Guid("000C031C-0000-0000-C000-000000000046")]
    [ComImport]
    public interface Shape : _IMsoDispObj
    {
        /// <summary>
        /// Gets the shape's text frame, the step between a Shape and its TextRange2.
        /// </summary>
        [DispId(145)]
        TextFrame2 TextFrame2 { [MethodImpl(MethodImplOptions.InternalCall), DispId(145)] [return: MarshalAs(UnmanagedType.Interface)]
get; }
    }

    [TypeIdentifier, Guid("000C0398-0000-0000-C000-000000000046")]
    [ComImport]
    public interface TextFrame2 : _IMsoDispObj
    {
        [DispId(114)]
        TextRange2 TextRange { [MethodImpl(MethodImplOptions.InternalCall), DispId(114)] [return: MarshalAs(UnmanagedType.Interface)]
get; }
    }

    [TypeIdentifier, Guid("000C0397-0000-0000-C000-000000000046"), DefaultMember("Text")]
    [ComImport]
    public interface TextRange2 : _IMsoDispObj, IEnumerable
    {
        /// <summary>
        /// DispId 0 makes Text the default member, which DefaultMember("Text") also records.
        /// Setting it replaces the whole range's text.
        /// </summary>
        [DispId(0)]
        string Text { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)]
get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [param: In, MarshalAs(UnmanagedType.BStr)]
set; }
        /// <summary>
        /// Finds FindWhat and substitutes ReplaceWhat, starting after character position After. By
        /// default the search ignores case and matches partial words, because both tri-states
        /// default to msoFalse.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(0x20)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        TextRange2 Replace([In, MarshalAs(UnmanagedType.BStr)] string FindWhat, [In, MarshalAs(UnmanagedType.BStr)] string ReplaceWhat, [In] int After = 0, [In] MsoTriState MatchCase = MsoTriState.msoFalse, [In] MsoTriState WholeWords = MsoTriState.msoFalse);
    }
}
