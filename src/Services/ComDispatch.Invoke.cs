/*
 * Calls an IDispatch object through raw function pointers read from its vtable. EnsureVtbl caches
 * the GetIDsOfNames and Invoke pointers on first use, GetDispId turns a member name into a DISPID,
 * InvokeRaw packs the arguments into DISPPARAMS and calls Invoke, and Dispose calls Release and
 * clears the interface pointer. GetDispId and InvokeRaw check that pointer first, so calling them
 * after Dispose throws ObjectDisposedException.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalviVik.Services;

// IDispatch::GetIDsOfNames / Invoke / Release по слотам vtable (см. ComDispatch.cs).
public sealed partial class ComDispatch
{
    private unsafe void EnsureVtbl()
    {
        // The pointers are read once and then reused for every later call on this object.
        if (GetIDsOfNamesFn == null)
            GetIDsOfNamesFn = (delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr, uint, int, IntPtr, int>)VtblPtr(_pdisp, SLOT_GETIDS_OF_NAMES);
        if (InvokeFn == null)
            InvokeFn = (delegate* unmanaged[Stdcall]<IntPtr, int, Guid*, int, uint, DISPPARAMS*, VARIANT*, EXCEPINFO*, IntPtr, int>)VtblPtr(_pdisp, SLOT_INVOKE);
    }

    private unsafe int GetDispId(string name)
    {
        ObjectDisposedException.ThrowIf(_pdisp == IntPtr.Zero, this);
        EnsureVtbl();
        var iidNull = Guid.Empty;
        var pName = Marshal.StringToCoTaskMemUni(name);
        try
        {
            int dispId = 0;
            // One name is resolved per call. The address of the local string pointer serves as a
            // one-element name array, and the DISPID is written into the local dispId.
            var hr = GetIDsOfNamesFn(_pdisp, &iidNull, (IntPtr)(&pName), 1, 0, (IntPtr)(&dispId));
            if (hr < 0) throw new COMException($"COM: член «{name}» не найден", hr);
            return dispId;
        }
        finally { Marshal.FreeCoTaskMem(pName); }
    }

    private unsafe VARIANT InvokeRaw(int dispId, int flags, VARIANT[] args, bool propPut)
    {
        ObjectDisposedException.ThrowIf(_pdisp == IntPtr.Zero, this);
        EnsureVtbl();
        // DISPPARAMS takes the arguments in reverse order.
        var rev = new VARIANT[args.Length];
        // DISPPARAMS wants the last argument first, so (a, b, c) is passed as (c, b, a).
        for (int i = 0; i < args.Length; i++) rev[i] = args[args.Length - 1 - i];
        var iidNull = Guid.Empty;
        // For a property put, Invoke must get exactly one named argument, DISPID_PROPERTYPUT, so
        // the server takes the value as the new property value.
        int namedPut = DISPID_PROPERTYPUT;
        var result = new VARIANT();
        var excep = Marshal.AllocCoTaskMem(Marshal.SizeOf<EXCEPINFO>());
        // The buffer is zeroed so that any EXCEPINFO fields the server leaves unset read as empty
        // or zero when an error is reported.
        new Span<byte>((void*)excep, Marshal.SizeOf<EXCEPINFO>()).Clear();
        try
        {
            fixed (VARIANT* pArgs = rev)
            {
                var dp = new DISPPARAMS
                {
                    rgvarg = (IntPtr)pArgs,
                    cArgs = (uint)rev.Length,
                    rgdispidNamedArgs = propPut ? (IntPtr)(&namedPut) : IntPtr.Zero,
                    cNamedArgs = propPut ? 1u : 0u
                };
                uint argErr = 0;
                var hr = InvokeFn(_pdisp, dispId, &iidNull, 0, (uint)flags, &dp, &result, (EXCEPINFO*)excep, (IntPtr)(&argErr));
                if (hr < 0)
                {
                    var ei = Marshal.PtrToStructure<EXCEPINFO>(excep);
                    // Frees the strings the server placed in EXCEPINFO once they have been copied
                    // into ei.
                    Marshal.DestroyStructure<EXCEPINFO>(excep);
                    var msg = string.IsNullOrEmpty(ei.bstrDescription) ? $"COM: вызов завершился ошибкой 0x{hr:X8}" : ei.bstrDescription;
                    // The server's scode is used when it is non-zero; otherwise the HRESULT from
                    // Invoke becomes the error code.
                    throw new COMException(msg, ei.scode != 0 ? ei.scode : hr);
                }
            }
            return result;
        }
        finally
        {
            Marshal.FreeCoTaskMem(excep);
            // Every BSTR argument is freed here, whether or not the call succeeded, so InvokeRaw
            // owns any BSTR in args and callers must not free them again.
            foreach (var a in args)
                if (a.vt == VT_BSTR && a.p != IntPtr.Zero) Marshal.FreeBSTR(a.p);
        }
    }

    public unsafe void Dispose()
    {
        if (_pdisp == IntPtr.Zero) return;
        var release = (delegate* unmanaged[Stdcall]<IntPtr, uint>)VtblPtr(_pdisp, SLOT_RELEASE);
        release(_pdisp);
        // Zeroing the pointer makes a second Dispose do nothing.
        _pdisp = IntPtr.Zero;
    }
}
