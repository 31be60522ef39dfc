// Stand-in for the Windows certificate dialog: X509Certificate2UI does not exist in Mono. Compiled
// into vsc only when not building on Windows. DisplayCertificate shows the certificate's subject,
// issuer, serial, validity and thumbprint in a plain dialog.
using System.Drawing;
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    internal static class X509Certificate2UI
    {
        public static void DisplayCertificate(X509Certificate2 certificate, IntPtr hwndParent)
        {
            using (Form form = new Form())
            {
                TextBox text = new TextBox();
                text.Multiline = true;
                text.ReadOnly = true;
                text.Dock = DockStyle.Fill;
                text.Text = "Subject: " + certificate.Subject + "\r\nIssuer: " + certificate.Issuer
                    + "\r\nSerial number: " + certificate.SerialNumber + "\r\nValid from: " + certificate.NotBefore
                    + "\r\nValid to: " + certificate.NotAfter + "\r\nThumbprint: " + certificate.Thumbprint;
                form.Text = "Certificate";
                form.ClientSize = new Size(520, 140);
                form.StartPosition = FormStartPosition.CenterScreen;
                Button close = new Button();
                close.Text = "Close";
                close.Dock = DockStyle.Bottom;
                close.DialogResult = DialogResult.OK;
                form.CancelButton = close;
                form.Controls.Add(text);
                form.Controls.Add(close);
                form.ShowDialog();
            }
        }
    }
}
