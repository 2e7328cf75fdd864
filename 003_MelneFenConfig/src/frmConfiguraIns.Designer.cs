namespace MelneFenConfig
{
    partial class frmConfiguraIns
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtSQLServer = new System.Windows.Forms.TextBox();
            this.lblSqlserver = new System.Windows.Forms.Label();
            this.txtLogin = new System.Windows.Forms.TextBox();
            this.lblSqlLogin = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.lblSqlPassword = new System.Windows.Forms.Label();
            this.txtCodEmpresa = new System.Windows.Forms.TextBox();
            this.lblCodEmpresa = new System.Windows.Forms.Label();
            this.txtVendedor = new System.Windows.Forms.TextBox();
            this.lblVendedor = new System.Windows.Forms.Label();
            this.butCancelar = new System.Windows.Forms.Button();
            this.panGARRITIX = new System.Windows.Forms.Panel();
            this.butOk = new System.Windows.Forms.Button();
            this.panGARRITIX.SuspendLayout();
            this.SuspendLayout();
            // 
            // txtSQLServer
            // 
            this.txtSQLServer.Location = new System.Drawing.Point(22, 30);
            this.txtSQLServer.MaxLength = 40;
            this.txtSQLServer.Name = "txtSQLServer";
            this.txtSQLServer.Size = new System.Drawing.Size(407, 20);
            this.txtSQLServer.TabIndex = 1;
            this.txtSQLServer.Enter += new System.EventHandler(this.txt_Enter);
            // 
            // lblSqlserver
            // 
            this.lblSqlserver.AutoSize = true;
            this.lblSqlserver.Location = new System.Drawing.Point(9, 14);
            this.lblSqlserver.Name = "lblSqlserver";
            this.lblSqlserver.Size = new System.Drawing.Size(62, 13);
            this.lblSqlserver.TabIndex = 0;
            this.lblSqlserver.Text = "SQL Server";
            // 
            // txtLogin
            // 
            this.txtLogin.Location = new System.Drawing.Point(22, 71);
            this.txtLogin.MaxLength = 40;
            this.txtLogin.Name = "txtLogin";
            this.txtLogin.Size = new System.Drawing.Size(407, 20);
            this.txtLogin.TabIndex = 3;
            this.txtLogin.Enter += new System.EventHandler(this.txt_Enter);
            // 
            // lblSqlLogin
            // 
            this.lblSqlLogin.AutoSize = true;
            this.lblSqlLogin.Location = new System.Drawing.Point(9, 55);
            this.lblSqlLogin.Name = "lblSqlLogin";
            this.lblSqlLogin.Size = new System.Drawing.Size(57, 13);
            this.lblSqlLogin.TabIndex = 2;
            this.lblSqlLogin.Text = "SQL Login";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(22, 107);
            this.txtPassword.MaxLength = 40;
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(407, 20);
            this.txtPassword.TabIndex = 5;
            this.txtPassword.UseSystemPasswordChar = true;
            this.txtPassword.Enter += new System.EventHandler(this.txt_Enter);
            // 
            // lblSqlPassword
            // 
            this.lblSqlPassword.AutoSize = true;
            this.lblSqlPassword.Location = new System.Drawing.Point(9, 91);
            this.lblSqlPassword.Name = "lblSqlPassword";
            this.lblSqlPassword.Size = new System.Drawing.Size(77, 13);
            this.lblSqlPassword.TabIndex = 4;
            this.lblSqlPassword.Text = "SQL Password";
            // 
            // txtCodEmpresa
            // 
            this.txtCodEmpresa.Location = new System.Drawing.Point(14, 19);
            this.txtCodEmpresa.MaxLength = 40;
            this.txtCodEmpresa.Name = "txtCodEmpresa";
            this.txtCodEmpresa.Size = new System.Drawing.Size(64, 20);
            this.txtCodEmpresa.TabIndex = 1;
            this.txtCodEmpresa.Enter += new System.EventHandler(this.txt_Enter);
            // 
            // lblCodEmpresa
            // 
            this.lblCodEmpresa.AutoSize = true;
            this.lblCodEmpresa.Location = new System.Drawing.Point(1, 3);
            this.lblCodEmpresa.Name = "lblCodEmpresa";
            this.lblCodEmpresa.Size = new System.Drawing.Size(99, 13);
            this.lblCodEmpresa.TabIndex = 0;
            this.lblCodEmpresa.Text = "Código da Empresa";
            // 
            // txtVendedor
            // 
            this.txtVendedor.Location = new System.Drawing.Point(129, 19);
            this.txtVendedor.MaxLength = 2;
            this.txtVendedor.Name = "txtVendedor";
            this.txtVendedor.Size = new System.Drawing.Size(44, 20);
            this.txtVendedor.TabIndex = 3;
            this.txtVendedor.Enter += new System.EventHandler(this.txt_Enter);
            // 
            // lblVendedor
            // 
            this.lblVendedor.AutoSize = true;
            this.lblVendedor.Location = new System.Drawing.Point(116, 3);
            this.lblVendedor.Name = "lblVendedor";
            this.lblVendedor.Size = new System.Drawing.Size(198, 13);
            this.lblVendedor.TabIndex = 2;
            this.lblVendedor.Text = "Vendedor para Leitura de Configurações";
            // 
            // butCancelar
            // 
            this.butCancelar.Image = global::MelneFenConfig.Properties.Resources.Cancelar;
            this.butCancelar.Location = new System.Drawing.Point(348, 183);
            this.butCancelar.Name = "butCancelar";
            this.butCancelar.Size = new System.Drawing.Size(81, 58);
            this.butCancelar.TabIndex = 8;
            this.butCancelar.Text = "&Cancelar";
            this.butCancelar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.butCancelar.UseVisualStyleBackColor = true;
            this.butCancelar.Click += new System.EventHandler(this.butCancelar_Click);
            // 
            // panGARRITIX
            // 
            this.panGARRITIX.Controls.Add(this.txtVendedor);
            this.panGARRITIX.Controls.Add(this.lblCodEmpresa);
            this.panGARRITIX.Controls.Add(this.txtCodEmpresa);
            this.panGARRITIX.Controls.Add(this.lblVendedor);
            this.panGARRITIX.Location = new System.Drawing.Point(12, 133);
            this.panGARRITIX.Name = "panGARRITIX";
            this.panGARRITIX.Size = new System.Drawing.Size(417, 42);
            this.panGARRITIX.TabIndex = 6;
            // 
            // butOk
            // 
            this.butOk.Image = global::MelneFenConfig.Properties.Resources.Ok;
            this.butOk.Location = new System.Drawing.Point(261, 183);
            this.butOk.Name = "butOk";
            this.butOk.Size = new System.Drawing.Size(81, 58);
            this.butOk.TabIndex = 7;
            this.butOk.Text = "&Ok";
            this.butOk.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.butOk.UseVisualStyleBackColor = true;
            this.butOk.Click += new System.EventHandler(this.butOk_Click);
            // 
            // frmConfiguraIns
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(441, 253);
            this.ControlBox = false;
            this.Controls.Add(this.panGARRITIX);
            this.Controls.Add(this.butOk);
            this.Controls.Add(this.butCancelar);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.lblSqlPassword);
            this.Controls.Add(this.txtLogin);
            this.Controls.Add(this.lblSqlLogin);
            this.Controls.Add(this.txtSQLServer);
            this.Controls.Add(this.lblSqlserver);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "frmConfiguraIns";
            this.Text = "Configuração de Encomendas da Verb@";
            this.panGARRITIX.ResumeLayout(false);
            this.panGARRITIX.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox txtSQLServer;
        private System.Windows.Forms.Label lblSqlserver;
        private System.Windows.Forms.TextBox txtLogin;
        private System.Windows.Forms.Label lblSqlLogin;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Label lblSqlPassword;
        private System.Windows.Forms.TextBox txtCodEmpresa;
        private System.Windows.Forms.Label lblCodEmpresa;
        private System.Windows.Forms.TextBox txtVendedor;
        private System.Windows.Forms.Label lblVendedor;
        private System.Windows.Forms.Button butOk;
        private System.Windows.Forms.Button butCancelar;
        private System.Windows.Forms.Panel panGARRITIX;
        private System.Windows.Forms.ListView lvwparent;
        private string modo;
    }
}
