/*
 * Declares a COM dispatch event interface, identified by its GUID, whose five callbacks report the
 * before, progress, error, warning and after stages of an action on an object.
 */
namespace Solveto.Data.Dso;

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Calls arrive through IDispatch by DispId, so each DispId below must match the source's
/// numbering.
/// </summary>
[ComImport]
[Guid("E8AC580D-7127-11D2-8A35-00C04FB9898D")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
internal interface _IDatabaseEvents
{
	[DispId(1610809344)]
	void RaiseReportBefore(ref object obj, ref short action, ref bool Skip);

	[DispId(1610809345)]
	void RaiseReportProgress(ref object obj, ref short action, ref long counter, [MarshalAs(UnmanagedType.BStr)] ref string message);

	[DispId(1610809346)]
	void RaiseReportError(ref object obj, ref short action, ref long errorCode, [MarshalAs(UnmanagedType.BStr)] ref string message);

	[DispId(1610809347)]
	void RaiseReportWarning(ref object obj, ref short action, ref long errorCode, [MarshalAs(UnmanagedType.BStr)] ref string message);

	[DispId(1610809348)]
	void RaiseReportAfter(ref object obj, ref short action, ref bool success);
}
