/*
 * Declares COM types used over interop: a record interface whose Eval sends an expression string
 * and returns a VARIANT, and a logout event delegate. TypeIdentifier makes each type equivalent to
 * the real COM type with the same GUID or identifier.
 */
namespace LDE
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [TypeIdentifier, Guid("2BD8BEA2-ED06-40C9-8A1C-5C125D9B89C2"), DefaultMember("Value")]
    [ComImport]
    public interface IRecord
    {
        /// <summary>
        /// The expression goes across as a BSTR and the VARIANT result comes back as a boxed
        /// object. Leaving out Type asks for value evaluation.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Struct)]
        [DispId(0xd8)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        object Eval([In, MarshalAs(UnmanagedType.BStr)] string Expression, [In] EvalTypeEnum Type = EvalTypeEnum.lkEvalTypeValue);
    }
}

namespace Lime
{
    using System;
    using System.Runtime.InteropServices;

    [TypeIdentifier("908CAFD0-7640-11D3-9325-444553540000", "Lime.IApplicationEvents_BeforeLogoutEventHandler")]
    public delegate void IApplicationEvents_BeforeLogoutEventHandler(ref bool Cancel);
}
