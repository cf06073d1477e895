// Example host: the restore dialog that shows a Restorer's selection grid and restores the
// ticked rows.
using System;
using System.Windows.Forms;
using IxleVio;

namespace RestoreDialog
{
    public class RestoreForm : Form
    {
        /// <summary>
        /// AutoGenerateColumns is off, so the grid shows only the two columns added in the
        /// constructor. AllowUserToAddRows is off, so no empty new row appears below the bound
        /// contacts.
        /// </summary>
        private readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill, AutoGenerateColumns = false, AllowUserToAddRows = false };
        /// <summary>
        /// Stays null until Open succeeds, and Restore does nothing while it is null.
        /// </summary>
        private Restorer _restorer;

        public RestoreForm()
        {
            Text = "Restore contacts";
            Width = 480;
            Height = 360;
            // DataPropertyName binds each column to the GridContact property of that name: the
            // tick box to CbColumn and the label to ContactColumn.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "CbColumn", HeaderText = "Restore", Width = 60 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "ContactColumn", HeaderText = "Contact", ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            Button restore = new Button { Text = "Restore", Dock = DockStyle.Bottom };
            restore.Click += (sender, e) => Restore();
            Controls.Add(_grid);
            Controls.Add(restore);
            // Open runs on Load, once the form has a window, so any error box it shows has the
            // form as its owner.
            Load += (sender, e) => Open();
        }

        private void Open()
        {
            try
            {
                // If this constructor throws, for example on a failed sign-in or a missing backup
                // folder, _restorer stays null and Restore becomes a no-op.
                _restorer = new Restorer(this);
                _grid.DataSource = _restorer.GridContacts;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Cannot open the backups", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void Restore()
        {
            if (_restorer == null)
            {
                return;
            }
            // Commits a tick the user has just clicked; without this, that cell can still be in
            // edit mode and its row's CbColumn would not yet hold the new value.
            _grid.EndEdit();
            int count = 0;
            try
            {
                // Rows are restored one at a time, so an exception stops the loop and leaves the
                // earlier rows restored.
                foreach (GridContact row in _restorer.GridContacts)
                {
                    if (row.CbColumn)
                    {
                        _restorer.RestoreContact(row.Path);
                        count++;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Restore failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // This also runs after the error box, so it reports how many rows got through before
            // the failure.
            MessageBox.Show(this, count + " contact(s) restored.", "Restore contacts");
        }

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new RestoreForm());
        }
    }
}
