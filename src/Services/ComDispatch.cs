/*
 * Creates a COM object by ProgID through ole32 and drives it through its IDispatch interface by
 * reading function pointers straight from the object's vtable, with no interop assembly. TryCreate
 * resolves the ProgID to a CLSID and asks for IDispatch from a local or in-process server,
 * returning null on any failure. Get, Set and Call look up a member's DISPID by name with
 * GetDispId, while GetDefault uses DISPID 0. Arguments become VARIANTs through ToVariant, go
 * through InvokeRaw, and the result comes back through FromVariant. The raw interface pointer
 * _pdisp is the state every call shares, and a VT_DISPATCH result is wrapped in a new ComDispatch
 * around the returned pointer.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalviVik.Services;

/// <summary>
/// Лёгкая обёртка поверх COM-диспетчера (IDispatch) без сторонних пакетов:
/// P/Invoke к CLSIDFromProgID / CoCreateInstance и вызовы по слотам vtable.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class ComDispatch : IDisposable
{
    private static readonly Guid IID_IDispatch = new("00020400-0000-0000-C000-000000000046");

    /// <summary>
    /// wFlags values for IDispatch::Invoke that say whether a member is called as a method, read as
    /// a property or assigned.
    /// </summary>
    private const int DISPATCH_METHOD      = 1;
    private const int DISPATCH_PROPERTYGET = 2;
    private const int DISPATCH_PROPERTYPUT = 4;

    /// <summary>
    /// VARTYPE codes for the vt field; FromVariant turns any code not listed here into null.
    /// </summary>
    private const short VT_EMPTY    = 0;
    private const short VT_NULL     = 1;
    private const short VT_I2       = 2;
    private const short VT_I4       = 3;
    private const short VT_R8       = 5;
    private const short VT_DATE     = 7;
    private const short VT_BSTR     = 8;
    private const short VT_DISPATCH = 9;
    private const short VT_BOOL     = 11;
    private const short VT_VARIANT  = 12;

    /// <summary>
    /// Under the IDispatch convention, the value being assigned in a property put must be passed as
    /// a named argument with this DISPID.
    /// </summary>
    private const int DISPID_PROPERTYPUT = -3;

    #region P/Invoke

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into a managed exception, which TryCreate
    /// catches and turns into null.
    /// </summary>
    [DllImport("ole32.dll", PreserveSig = false, CharSet = CharSet.Unicode)]
    private static extern void CLSIDFromProgID(string progId, out Guid clsid);

    [DllImport("ole32.dll", PreserveSig = false)]
    private static extern void CoCreateInstance(
        ref Guid clsid, IntPtr pUnkOuter, uint dwClsContext, ref Guid riid, out IntPtr ppv);

    /// <summary>
    /// TryCreate combines both flags, so COM may start either an out-of-process server or a DLL,
    /// whichever is registered.
    /// </summary>
    private const uint CLSCTX_LOCAL_SERVER = 0x4;  // COM-EXE
    private const uint CLSCTX_INPROC_SERVER = 0x1; // COM-DLL в своём процессе

    // VARIANT — 24 байта на x64 (vt и резерв 8 + объединение 16).
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct VARIANT
    {
        /// <summary>
        /// The type tag sits at offset 0 and the payload fields below all overlap at offset 8, so
        /// only the field that matches vt holds a meaningful value.
        /// </summary>
        [FieldOffset(0)] public short vt;
        [FieldOffset(8)] public IntPtr p;      // BSTR, IDispatch*
        [FieldOffset(8)] public int i4;
        [FieldOffset(8)] public double r8;
        /// <summary>
        /// One 16-bit field serves both VT_BOOL and VT_I2, since both keep a 16-bit value at the
        /// same offset.
        /// </summary>
        [FieldOffset(8)] public short bval;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPPARAMS
    {
        public IntPtr rgvarg;
        public IntPtr rgdispidNamedArgs;
        public uint cArgs;
        public uint cNamedArgs;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct EXCEPINFO
    {
        public ushort wCode;
        public ushort wReserved;
        [MarshalAs(UnmanagedType.BStr)] public string bstrSource;
        [MarshalAs(UnmanagedType.BStr)] public string bstrDescription;
        [MarshalAs(UnmanagedType.BStr)] public string bstrHelpFile;
        public uint dwHelpContext;
        public IntPtr pvReserved, pfnDeferredFillIn;
        public int scode;
    }

    // Слоты vtable: 0 QueryInterface, 1 AddRef, 2 Release,
    // 3 GetTypeInfoCount, 4 GetTypeInfo, 5 GetIDsOfNames, 6 Invoke.
    private const int SLOT_RELEASE         = 2;
    private const int SLOT_GETIDS_OF_NAMES = 5;
    private const int SLOT_INVOKE          = 6;

    /// <summary>
    /// Reads the object's first pointer-sized word as the vtable address, then reads the entry at
    /// slot * IntPtr.Size; on x64, Invoke at slot 6 is at byte offset 48.
    /// </summary>
    private static T VtblFn<T>(IntPtr pdisp, int slot) where T : Delegate
    {
        var vtbl = Marshal.ReadIntPtr(pdisp);
        var fnPtr = Marshal.ReadIntPtr(vtbl, slot * IntPtr.Size);
        return Marshal.GetDelegateForFunctionPointer<T>(fnPtr);
    }

    /// <summary>
    /// Same lookup as VtblFn, but it returns the bare address for use as an unmanaged function
    /// pointer instead of a delegate.
    /// </summary>
    private static IntPtr VtblPtr(IntPtr pdisp, int slot)
    {
        var vtbl = Marshal.ReadIntPtr(pdisp);
        return Marshal.ReadIntPtr(vtbl, slot * IntPtr.Size);
    }

    #endregion

    private IntPtr _pdisp;

    /// <summary>
    /// Typed stdcall pointers for GetIDsOfNames and Invoke; in both, the first argument is the
    /// interface pointer itself.
    /// </summary>
    private unsafe delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr, uint, int, IntPtr, int> GetIDsOfNamesFn;
    private unsafe delegate* unmanaged[Stdcall]<IntPtr, int, Guid*, int, uint, DISPPARAMS*, VARIANT*, EXCEPINFO*, IntPtr, int> InvokeFn;

    /// <summary>
    /// Stores the pointer as given without calling AddRef.
    /// </summary>
    private ComDispatch(IntPtr pdisp) => _pdisp = pdisp;

    // ── Создание ────────────────────────────────────────────────────────

    /// <summary>Аналог CreateObject(progId). Ошибка создания → null.</summary>
    public static ComDispatch? TryCreate(string progId)
    {
        try
        {
            // An unregistered ProgID throws here and ends in the catch below.
            CLSIDFromProgID(progId, out var clsid);
            var iid = IID_IDispatch;
            CoCreateInstance(ref clsid, IntPtr.Zero, CLSCTX_LOCAL_SERVER | CLSCTX_INPROC_SERVER, ref iid, out var pdisp);
            // A zero pointer counts as failure, so callers only ever get null or a usable wrapper.
            return pdisp == IntPtr.Zero ? null : new ComDispatch(pdisp);
        }
        catch { return null; }
    }

    // ── VARIANT helpers ──────────────────────────────────────────────────

    private static VARIANT ToVariant(object? value)
    {
        var v = new VARIANT();
        switch (value)
        {
            case null:
                v.vt = VT_EMPTY;
                break;
            // StringToBSTR allocates an unmanaged BSTR that the VARIANT points to.
            case string s:
                v.vt = VT_BSTR;
                v.p = Marshal.StringToBSTR(s);
                break;
            case bool b:
                // VARIANT_TRUE is -1 with all bits set, not 1.
                v.vt = VT_BOOL;                // true = -1
                v.bval = (short)(b ? -1 : 0);
                break;
            case int i:
                v.vt = VT_I4;
                v.i4 = i;
                break;
            case double d:
                v.vt = VT_R8;
                v.r8 = d;
                break;
            case DateTime dt:
                v.vt = VT_DATE;
                // OLE Automation dates are a day count as a double, with the time of day as the
                // fraction, so 0.5 means noon.
                v.r8 = dt.ToOADate();
                break;
            case ComDispatch c:
                v.vt = VT_DISPATCH;
                // Passes the wrapped pointer of another ComDispatch as is, without AddRef.
                v.p = c._pdisp;
                break;
            default:
                // Types not listed, such as long, float or decimal, are not narrowed or converted
                // and throw instead.
                throw new NotSupportedException($"VARIANT: неподдерживаемый тип {value.GetType()}");
        }
        return v;
    }

    /// <summary>
    /// VT_I2 is read from the shared 16-bit field and widened to int.
    /// </summary>
    private static object? FromVariant(ref VARIANT v) => v.vt switch
    {
        VT_EMPTY or VT_NULL     => null,
        VT_BSTR                 => v.p == IntPtr.Zero ? "" : TakeBstr(v.p),
        VT_BOOL                 => v.bval != 0,
        VT_I2                   => (int)v.bval,
        VT_I4                   => v.i4,
        VT_R8                   => v.r8,
        VT_DATE                 => DateTime.FromOADate(v.r8),
        VT_DISPATCH             => v.p == IntPtr.Zero ? null : new ComDispatch(v.p),
        _                       => null,
    };

    /// <summary>A BSTR returned in a result VARIANT belongs to the caller: it is copied, then freed.</summary>
    private static string TakeBstr(IntPtr p)
    {
        // The finally frees the BSTR even if copying it throws.
        try { return Marshal.PtrToStringBSTR(p); }
        finally { Marshal.FreeBSTR(p); }
    }

    // ── Публичный API ───────────────────────────────────────────────────

    /// <summary>Получить значение свойства по имени.</summary>
    public object? Get(string name)
    {
        var id = GetDispId(name);
        var res = InvokeRaw(id, DISPATCH_PROPERTYGET, Array.Empty<VARIANT>(), false);
        return FromVariant(ref res);
    }

    /// <summary>Получить свойство по умолчанию (DISPID_VALUE) с аргументами.</summary>
    public object? GetDefault(params object?[] args)
    {
        var va = new VARIANT[args.Length];
        for (int i = 0; i < args.Length; i++) va[i] = ToVariant(args[i]);
        // DISPID 0 is DISPID_VALUE, the object's default member, which is often an indexed
        // accessor taking the arguments given.
        var res = InvokeRaw(0 /* DISPID_VALUE */, DISPATCH_PROPERTYGET, va, false);
        return FromVariant(ref res);
    }

    public void Set(string name, object? value)
    {
        var id = GetDispId(name);
        // Sends exactly one VARIANT as the new value and ignores the result.
        InvokeRaw(id, DISPATCH_PROPERTYPUT, new[] { ToVariant(value) }, true);
    }

    public object? Call(string name, params object?[] args)
    {
        var id = GetDispId(name);
        // Arguments are converted in the order the caller gave them, and an unsupported type
        // throws before any call is made.
        var va = new VARIANT[args.Length];
        for (int i = 0; i < args.Length; i++)
            va[i] = ToVariant(args[i]);
        var res = InvokeRaw(id, DISPATCH_METHOD, va, false);
        return FromVariant(ref res);
    }
}
