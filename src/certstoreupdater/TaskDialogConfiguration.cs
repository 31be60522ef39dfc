/*
 * Mirrors the native TASKDIALOGCONFIG field for field so that the marshaler can pass it by
 * reference. Strings marshal as UTF-16 pointers, and Pack = 1 removes padding, matching the packed
 * native declaration. Fields must stay in this order, and cbSize must hold the marshaled size
 * before the call.
 */
using System;
using System.Runtime.InteropServices;

namespace certstoreupdater
{
    /// <summary>
    /// TASKDIALOGCONFIG of comctl32, passed by reference to TaskDialogIndirect.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    internal class TaskDialogConfiguration
    {
        public uint cbSize;
        public IntPtr hwndParent;
        public IntPtr hInstance;
        public uint dwFlags;
        public uint dwCommonButtons;
        public string pszWindowTitle;
        public IconUnion mainIcon;
        public string pszMainInstruction;
        public string pszContent;
        public uint cButtons;
        public IntPtr pButtons;
        public int nDefaultButton;
        public uint cRadioButtons;
        public IntPtr pRadioButtons;
        public int nDefaultRadioButton;
        public string pszVerificationText;
        public string pszExpandedInformation;
        public string pszExpandedControlText;
        public string pszCollapsedControlText;
        public IconUnion footerIcon;
        public string pszFooter;
        public TaskDialogCallback pfCallback;
        public IntPtr lpCallbackData;
        public uint cxWidth;
    }
}
