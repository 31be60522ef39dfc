/*
 * Declares the delegates and interop definitions for calling the Windows TaskDialogIndirect
 * function, along with the flag, button and icon constants it uses.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;

namespace certstoreupdater {
	/// <summary>
	/// Callback delegate that receives notifications from the operation.
	/// </summary>
	delegate void AsyncNotification();

	internal delegate int TaskDialogCallback(IntPtr hwnd, uint message, IntPtr wparam, IntPtr lparam, IntPtr referenceData);

	/// <summary>
	/// Both fields share offset zero, so this struct works like a native union that holds either an
	/// icon string pointer or an icon handle.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, CharSet=CharSet.Auto, Pack=16)]
	internal struct IconUnion {
		[FieldOffset(0)]
		public unsafe char* pszIcon;
		[FieldOffset(0)] [ SuppressMessage( "Microsoft.Performance",
                                            "CA1823:AvoidUnusedPrivateFields") ]
		public IntPtr hIcon;
	}

	internal struct NativeCalls {
		public const uint TDF_ALLOW_DIALOG_CANCELLATION = 0x8;
		public const uint TDCBF_CLOSE_BUTTON = 0x20;
		/// <summary>MAKEINTRESOURCE(-2).</summary>
		public unsafe static readonly char* TD_ERROR_ICON = (char*)0xFFFE;
		public const int IDCLOSE = 8;

		/// <summary>
		/// The three pointer arguments receive the pressed button, the chosen radio button and the
		/// verification state; SetLastError keeps the Win32 error code for
		/// Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport( "Comctl32.dll",
		            EntryPoint = "TaskDialogIndirect",
		            SetLastError = true )]
		public unsafe static extern int TaskDialogIndirect(
			TaskDialogConfiguration taskConfig,
			int* button, int* radioButton,
			int* verificationFlagChecked);
	}

}
