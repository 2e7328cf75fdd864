/*
 * Adds or edits one SQL Server connection row in a ListView owned by the caller. The constructor
 * fills the fields from the selected row in mode "A". OK validates the input, test-opens a
 * connection to the master database, rejects duplicates among the other rows, then rewrites the
 * selected row or appends a new one. Row layout: Text holds a key, subitem 1 the server, 2 the
 * login, 3 the encrypted password, and 4 and 5 the company code and seller, which are used only
 * while the company panel is shown.
 */
namespace MelneFenConfig
{
    public partial class frmConfiguraIns : System.Windows.Forms.Form
    {

        /// <summary>
        /// Modo is upper-cased, so "a" and "A" both mean edit; any other value adds a row. In edit
        /// mode the parent must have a selected item, or SelectedItems[0] throws.
        /// </summary>
        public frmConfiguraIns(System.Windows.Forms.ListView iLvwParent, string Modo, string Lang, bool updates)
        {
            this.InitializeComponent();
            lvwparent = iLvwParent;
            modo = Modo.ToUpper();
            // From here on, butOk_Click reads the panel's visibility rather than the updates
            // argument.
            panGARRITIX.Visible = !updates;

            if (updates)
                this.Text = "Servidores com bases de dados Jalridor";

            if (modo.Equals("A"))
            {
                System.Windows.Forms.ListViewItem Iv;

                Iv = lvwparent.SelectedItems[0];
                txtSQLServer.Text = Iv.SubItems[1].Text;
                txtLogin.Text = Iv.SubItems[2].Text;
                // Subitem 3 holds the password encrypted with the shared key, so it is decrypted
                // for display and re-encrypted on save.
                txtPassword.Text = MelneFen.MainMod.DecryptData(Iv.SubItems[3].Text, MelneFen.MainMod.ChavePasswords);

                // Subitems 4 and 5 are read only when the panel is shown, so rows kept in updates
                // mode need just four columns.
                if (!updates)
                {
                    txtCodEmpresa.Text = Iv.SubItems[4].Text;
                    txtVendedor.Text = Iv.SubItems[5].Text;
                }
            }

            // Only the panel labels and the Cancel button are translated; the other labels and all
            // messages stay in Portuguese. The match is case-sensitive, so "EN-GB" matches but
            // "en" does not.
            if (Lang.StartsWith("EN"))
            {
                lblCodEmpresa.Text = "Database Code";
                lblVendedor.Text = "Seller Code for Configuration Reading";
                butCancelar.Text = "&Cancel";
            }
        }

        /// <summary>
        /// Selecting all on entry lets typing replace the whole value.
        /// </summary>
        private void txt_Enter(object sender, System.EventArgs e)
        {
            System.Windows.Forms.TextBox Txt = (System.Windows.Forms.TextBox)sender;
            Txt.SelectAll();
        }

        /// <summary>
        /// Each failed check shows a message and returns, leaving the dialog open and the list
        /// unchanged. Checks run in this order: required fields, then the connection test, then
        /// duplicates.
        /// </summary>
        private void butOk_Click(object sender, System.EventArgs e)
        {
            string Server = txtSQLServer.Text.Trim();
            string CodEmpresa = txtCodEmpresa.Text.Trim();
            string Login = txtLogin.Text.Trim();
            // The untrimmed text is encrypted, while the emptiness check below trims it, so a
            // password of only spaces is rejected.
            string Password = MelneFen.MainMod.EncryptData(txtPassword.Text, MelneFen.MainMod.ChavePasswords);
            string Vendedor = txtVendedor.Text.Trim();

            if (Server.Length == 0)
            {
                System.Windows.Forms.MessageBox.Show("Não pode gravar sem indicar o SQL Server!", "Atenção", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }
            if (Login.Length == 0)
            {
                System.Windows.Forms.MessageBox.Show("Não pode gravar sem indicar o Login!", "Atenção", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }
            if (txtPassword.Text.Trim().Length == 0)
            {
                System.Windows.Forms.MessageBox.Show("Não pode gravar sem indicar a Password!", "Atenção", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }
            // The company code and seller are required only when the panel is visible.
            if (panGARRITIX.Visible)
            {
                if (CodEmpresa.Length == 0)
                {
                    System.Windows.Forms.MessageBox.Show("Não pode gravar sem indicar o Código da Empresa!", "Atenção", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    return;
                }
                if (Vendedor.Length == 0)
                {
                    System.Windows.Forms.MessageBox.Show("Não pode gravar sem indicar o Vendedor!", "Atenção", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    return;
                }
            }
            // Test the connection
            try
            {
                // The test uses the raw textbox values rather than the trimmed locals, and
                // connects to the master database. On failure, focus moves to the login box.
                System.Data.SqlClient.SqlConnection ConTest = new System.Data.SqlClient.SqlConnection(MelneFen.MainMod.ConnStrManual(txtSQLServer.Text, "master", txtLogin.Text, txtPassword.Text));
                try
                {
                    ConTest.Open();
                    ConTest.Close();
                }
                finally
                {
                    ConTest.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(string.Format("Não foi possível estabelecer a ligação ao servidor indicado!\r\n{0}", ex.Message), "Atenção", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                txtLogin.Focus();
                return;
            }
            // In edit mode the selected row is skipped so it cannot clash with itself. With the
            // panel shown, a duplicate means the same server, compared case-insensitively, and the
            // same company code, compared exactly. For example, an existing "SRV1"/"01" rejects
            // "srv1"/"01" but accepts "srv1"/"02". Without the panel, the server alone decides.
            foreach (System.Windows.Forms.ListViewItem Iv in lvwparent.Items)
            {
                bool Check = true;
                
                if (modo.Equals("A"))
                    if (Iv == lvwparent.SelectedItems[0])
                        Check = false;
                if (Check)
                {
                    if (panGARRITIX.Visible)
                    {
                        if (Iv.SubItems[1].Text.ToLower().Equals(Server.ToLower()) && Iv.SubItems[4].Text.Equals(CodEmpresa))
                        {
                            System.Windows.Forms.MessageBox.Show("Já existe uma configuração para este servidor / Código da empresa!", "Atenção", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                            txtSQLServer.Focus();
                            return;
                        }
                    }
                    else
                    {
                        if (Iv.SubItems[1].Text.ToLower().Equals(Server.ToLower()))
                        {
                            System.Windows.Forms.MessageBox.Show("Já existe uma configuração para este servidor!", "Atenção", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                            txtSQLServer.Focus();
                            return;
                        }
                    }
                }
            }
            if (modo.Equals("A"))
            {
                System.Windows.Forms.ListViewItem Iv;

                Iv = lvwparent.SelectedItems[0];
                Iv.SubItems[1].Text = Server;
                Iv.SubItems[2].Text = Login;
                Iv.SubItems[3].Text = Password;
                if (panGARRITIX.Visible)
                {
                    Iv.SubItems[4].Text = CodEmpresa;
                    Iv.SubItems[5].Text = Vendedor;
                }
                else
                {
                    // Without the company panel the key follows the server name, as for a new row.
                    Iv.Text = Server.Trim().ToLower();
                }
            }
            else
            {
                System.Windows.Forms.ListViewItem Iv;

                // With the panel shown, one server may hold several company codes, so a
                // server-based key could repeat; a GUID keeps each key distinct.
                Iv = lvwparent.Items.Add(new System.Windows.Forms.ListViewItem());
                if (panGARRITIX.Visible)
                    Iv.Text = System.Guid.NewGuid().ToString();
                else
                    Iv.Text = Server.Trim().ToLower();
                // The subitems are appended in positions 1 to 5 after the Text column, which match
                // the indexes the constructor and the duplicate scan read.
                Iv.SubItems.Add(new System.Windows.Forms.ListViewItem.ListViewSubItem(Iv, Server));
                Iv.SubItems.Add(new System.Windows.Forms.ListViewItem.ListViewSubItem(Iv, Login));
                Iv.SubItems.Add(new System.Windows.Forms.ListViewItem.ListViewSubItem(Iv, Password));
                if (panGARRITIX.Visible)
                {
                    Iv.SubItems.Add(new System.Windows.Forms.ListViewItem.ListViewSubItem(Iv, CodEmpresa));
                    Iv.SubItems.Add(new System.Windows.Forms.ListViewItem.ListViewSubItem(Iv, Vendedor));
                }
            }
            // The dialog closes only after the list has been updated.
            Close();
        }

        /// <summary>
        /// Cancel closes without touching the list.
        /// </summary>
        private void butCancelar_Click(object sender, System.EventArgs e)
        {
            Close();
        }

    }
}
