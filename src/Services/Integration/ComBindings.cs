/*
 * Declares managed views of two COM interfaces used in drag-and-drop, and an enum naming the
 * shells a command line can target.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ObnoTra.Services.Integration;

public enum CliShell { PowerShell, Cmd, Posix }

/// <summary>
/// Methods must stay in the native vtable order, because InterfaceIsIUnknown interfaces are called
/// by slot. Reordering or inserting members would call the wrong native method.
/// </summary>
[ComImport, Guid("3D8B0590-F691-11d2-8EA9-006097DF5BD4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDataObjectAsyncCapability
{
    void SetAsyncMode([MarshalAs(UnmanagedType.Bool)] bool fDoOpAsync);
    void GetAsyncMode([MarshalAs(UnmanagedType.Bool)] out bool pfIsOpAsync);
    void StartOperation(IntPtr pbcReserved);
    void InOperation([MarshalAs(UnmanagedType.Bool)] out bool pfInAsyncOp);
    void EndOperation(int hResult, IntPtr pbcReserved, uint dwEffects);
}

[ComImport, Guid("00000121-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IOleDropSource
{
    /// <summary>
    /// PreserveSig returns the HRESULT as an int, so drag status codes reach the caller as values
    /// instead of being thrown as exceptions.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int QueryContinueDrag([MarshalAs(UnmanagedType.Bool)] bool fEscapePressed, uint grfKeyState);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GiveFeedback(uint dwEffect);
}
