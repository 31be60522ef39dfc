/*
 * Reports an error to the user under a localized title and a heading chosen by ErrorContext. On
 * Windows major version 6 or later it builds a task dialog whose body is the error text and whose
 * expandable section holds the details. When no activation context is acquired, or on older
 * Windows, it falls back to a plain message box that shows the heading and the error but drops the
 * details. Both dialogs are modal, so each call returns only after the dialog closes.
 */
using System;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace certstoreupdater
{

	public class ErrorDialog
	{
		/// <summary>
		/// Owner window for the task dialog only; the message box fallback is shown without an
		/// owner.
		/// </summary>
		private IntPtr m_parent;

		private ResourceManager m_stringResources;

		public ErrorDialog(IntPtr parent, ResourceManager stringResources)
		{
			m_parent = parent;
			m_stringResources = stringResources;
		}

		public void show(ErrorContext.Value context, string error, string details)
		{
			if (Environment.OSVersion.Version.Major >= 6)
			{
				showTaskDialog(context, error, details);
				return;
			}
			showMessageBox(context, error);
		}

		public void show(ErrorContext.Value context, string error)
		{
			if (Environment.OSVersion.Version.Major >= 6)
			{
				showTaskDialog(context, error, null);
				return;
			}
			showMessageBox(context, error);
		}

		/// <summary>
		/// The details are Exception.ToString, which adds the type name, inner exceptions and stack
		/// trace to the message.
		/// </summary>
		public void show(ErrorContext.Value context, Exception error)
		{
			if (Environment.OSVersion.Version.Major >= 6)
			{
				showTaskDialog(context, error.Message, error.ToString());
				return;
			}
			showMessageBox(context, error.Message);
		}

		private unsafe void showTaskDialog(ErrorContext.Value context, String error, String details)
        {
            // Declared outside the try so the finally can dispose it. If the constructor throws,
            // the variable stays null and the check skips Dispose.
            ActivationContextScope activationContextScope = null;
            try
            {
                activationContextScope = new ActivationContextScope();
                // Without the acquired context the task dialog is not used, and the same error
                // goes to the message box instead.
                if (!activationContextScope.adquired())
                {
                    showMessageBox(context, error);
                    return;
                }
                TaskDialogConfiguration taskDialogConfiguration 
                    = new TaskDialogConfiguration();
                taskDialogConfiguration.cbSize = 160u;
                taskDialogConfiguration.hwndParent = m_parent;
                IntPtr hInstance = Marshal.GetHINSTANCE(
                          taskDialogConfiguration.GetType().Module);
                taskDialogConfiguration.hInstance = hInstance;
                taskDialogConfiguration.dwFlags = NativeCalls.TDF_ALLOW_DIALOG_CANCELLATION;
                taskDialogConfiguration.dwCommonButtons = NativeCalls.TDCBF_CLOSE_BUTTON;
                taskDialogConfiguration.pszWindowTitle = m_stringResources.GetString(ResourceTitle);
                unsafe
                {
                    taskDialogConfiguration.mainIcon.pszIcon = NativeCalls.TD_ERROR_ICON;
                }
                // A key that is missing from the resources yields null here, which leaves the
                // dialog without a heading.
                taskDialogConfiguration.pszMainInstruction = m_stringResources.GetString(context.GetText());
                taskDialogConfiguration.pszContent = error;
                taskDialogConfiguration.cButtons = 0;
                taskDialogConfiguration.pButtons = IntPtr.Zero;
                taskDialogConfiguration.nDefaultButton = NativeCalls.IDCLOSE;
                taskDialogConfiguration.cRadioButtons = 0;
                taskDialogConfiguration.pRadioButtons = IntPtr.Zero;
                taskDialogConfiguration.nDefaultRadioButton = NativeCalls.IDCLOSE;
                taskDialogConfiguration.pszVerificationText = null;
                // A null details value, as passed by the two-argument show, leaves the dialog with
                // no expandable section.
                taskDialogConfiguration.pszExpandedInformation = details;
                taskDialogConfiguration.pszExpandedControlText = m_stringResources.GetString(ResourceExpandedControl);
                taskDialogConfiguration.pszCollapsedControlText = m_stringResources.GetString(ResourceCollapsedControl);
                unsafe
                {
                    taskDialogConfiguration.footerIcon.pszIcon = null;
                }
                taskDialogConfiguration.pszFooter = null;
                taskDialogConfiguration.pfCallback = null;
                taskDialogConfiguration.lpCallbackData = System.IntPtr.Zero;
                unsafe
                {
                    taskDialogConfiguration.cxWidth = 0;
                }
                // The pressed button, the radio choice and the verification state are not needed,
                // so their outputs are passed as null.
                NativeCalls.TaskDialogIndirect(taskDialogConfiguration, null, null, null);
            }
            finally
            {
                if (((activationContextScope != null)))
                {
                    activationContextScope.Dispose();
                }
            }
        }

		private void showMessageBox(ErrorContext.Value context, string error)
		{
			// Example: heading "Cannot open session" and error "PIN locked" give "Cannot open
			// session", a blank line, then "PIN locked".
			MessageBox.Show(m_stringResources.GetString(context.GetText()) + "\n\n" + error, m_stringResources.GetString(ResourceTitle), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
		}

		/// <summary>
		/// Resource keys for the dialog text. The title is used by both dialog kinds; the collapsed
		/// and expanded labels are used only by the task dialog.
		/// </summary>
		static string ResourceTitle = "error.dialog.title";

		static string ResourceCollapsedControl = "error.dialog.collapsedcontrol";

		static string ResourceExpandedControl = "error.dialog.expandedcontrol";
	}
}
