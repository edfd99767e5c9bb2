// Stand-in for the Windows certificate picker: Mono's System.Security has X509Certificate2UI, but its
// SelectFromCollection throws NotImplementedException. Compiled into Ixsator.Practices.Pki only where the
// build is not on Windows; there the real class stays.
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
	public static class X509Certificate2UI
	{
		/// <summary>Lists the certificates (subject and serial) in a dialog; returns the chosen ones, none on Cancel.</summary>
		public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title,
			string message, X509SelectionFlag selectionFlag)
		{
			var list = new ListView
			{
				View = View.Details, FullRowSelect = true, HideSelection = false, Dock = DockStyle.Fill,
				MultiSelect = selectionFlag == X509SelectionFlag.MultiSelection
			};
			list.Columns.Add("Subject", 330);
			list.Columns.Add("Serial", 300);
			foreach (X509Certificate2 certificate in certificates)
				list.Items.Add(new ListViewItem(new[] { certificate.Subject, certificate.SerialNumber }) { Tag = certificate });

			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
			buttons.Controls.AddRange(new Control[] { cancel, ok });

			var result = new X509Certificate2Collection();
			using (var form = new Form { Text = title, AcceptButton = ok, CancelButton = cancel, Width = 660, Height = 320, StartPosition = FormStartPosition.CenterScreen })
			{
				form.Controls.Add(list);
				form.Controls.Add(new Label { Text = message, Dock = DockStyle.Top });
				form.Controls.Add(buttons);
				if (form.ShowDialog() == DialogResult.OK)
					foreach (ListViewItem item in list.SelectedItems)
						result.Add((X509Certificate2)item.Tag);
			}
			return result;
		}
	}
}
