namespace MelneFen
{
    partial class cSIBSGateway_Payment
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(cSIBSGateway_Payment));
            this.butCancelar = new System.Windows.Forms.Button();
            this.panMBWAY = new System.Windows.Forms.Panel();
            this.butContinuar_MBWAY = new System.Windows.Forms.Button();
            this.txtTelemovel = new System.Windows.Forms.MaskedTextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.panCCredito = new System.Windows.Forms.Panel();
            this.txtLog = new System.Windows.Forms.TextBox();
            this.lblValor = new System.Windows.Forms.Label();
            this.butFechar = new System.Windows.Forms.Button();
            this.panMBWAY.SuspendLayout();
            this.SuspendLayout();
            // 
            // butCancelar
            // 
            this.butCancelar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butCancelar.Image = ((System.Drawing.Image)(resources.GetObject("butCancelar.Image")));
            this.butCancelar.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.butCancelar.Location = new System.Drawing.Point(306, 5);
            this.butCancelar.Margin = new System.Windows.Forms.Padding(5);
            this.butCancelar.Name = "butCancelar";
            this.butCancelar.Size = new System.Drawing.Size(82, 54);
            this.butCancelar.TabIndex = 7;
            this.butCancelar.Text = "&Cancelar";
            this.butCancelar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.butCancelar.UseVisualStyleBackColor = true;
            this.butCancelar.Click += new System.EventHandler(this.butCancelar_Click);
            // 
            // panMBWAY
            // 
            this.panMBWAY.Controls.Add(this.butContinuar_MBWAY);
            this.panMBWAY.Controls.Add(this.txtTelemovel);
            this.panMBWAY.Controls.Add(this.label1);
            this.panMBWAY.Controls.Add(this.butCancelar);
            this.panMBWAY.Location = new System.Drawing.Point(4, 41);
            this.panMBWAY.Name = "panMBWAY";
            this.panMBWAY.Size = new System.Drawing.Size(392, 63);
            this.panMBWAY.TabIndex = 1;
            // 
            // butContinuar_MBWAY
            // 
            this.butContinuar_MBWAY.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butContinuar_MBWAY.Image = global::MelneFen.Properties.Resources.check_24;
            this.butContinuar_MBWAY.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.butContinuar_MBWAY.Location = new System.Drawing.Point(219, 4);
            this.butContinuar_MBWAY.Margin = new System.Windows.Forms.Padding(4);
            this.butContinuar_MBWAY.Name = "butContinuar_MBWAY";
            this.butContinuar_MBWAY.Size = new System.Drawing.Size(81, 54);
            this.butContinuar_MBWAY.TabIndex = 2;
            this.butContinuar_MBWAY.Text = "Continuar";
            this.butContinuar_MBWAY.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.butContinuar_MBWAY.UseVisualStyleBackColor = true;
            this.butContinuar_MBWAY.Click += new System.EventHandler(this.butContinuar_MBWAY_Click);
            // 
            // txtTelemovel
            // 
            this.txtTelemovel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtTelemovel.Location = new System.Drawing.Point(3, 32);
            this.txtTelemovel.Mask = "999999999";
            this.txtTelemovel.Name = "txtTelemovel";
            this.txtTelemovel.Size = new System.Drawing.Size(194, 26);
            this.txtTelemovel.TabIndex = 1;
            this.txtTelemovel.Text = "912345678";
            this.txtTelemovel.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtTelemovel.Enter += new System.EventHandler(this.txtTelemovel_Enter);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(0, 5);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(143, 16);
            this.label1.TabIndex = 0;
            this.label1.Text = "Número de telemóvel :";
            // 
            // panCCredito
            // 
            this.panCCredito.Location = new System.Drawing.Point(516, 63);
            this.panCCredito.Name = "panCCredito";
            this.panCCredito.Size = new System.Drawing.Size(490, 100);
            this.panCCredito.TabIndex = 5;
            this.panCCredito.Visible = false;
            // 
            // txtLog
            // 
            this.txtLog.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtLog.Location = new System.Drawing.Point(6, 111);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtLog.Size = new System.Drawing.Size(386, 119);
            this.txtLog.TabIndex = 6;
            this.txtLog.TabStop = false;
            // 
            // lblValor
            // 
            this.lblValor.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblValor.Location = new System.Drawing.Point(4, 10);
            this.lblValor.Name = "lblValor";
            this.lblValor.Size = new System.Drawing.Size(388, 20);
            this.lblValor.TabIndex = 9;
            this.lblValor.Text = "0.00";
            this.lblValor.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // butFechar
            // 
            this.butFechar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butFechar.Image = ((System.Drawing.Image)(resources.GetObject("butFechar.Image")));
            this.butFechar.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.butFechar.Location = new System.Drawing.Point(158, 179);
            this.butFechar.Margin = new System.Windows.Forms.Padding(5);
            this.butFechar.Name = "butFechar";
            this.butFechar.Size = new System.Drawing.Size(82, 54);
            this.butFechar.TabIndex = 16;
            this.butFechar.Text = "&Fechar";
            this.butFechar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.butFechar.UseVisualStyleBackColor = true;
            this.butFechar.Visible = false;
            this.butFechar.Click += new System.EventHandler(this.butFechar_Click);
            // 
            // cSIBSGateway_Payment
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(399, 238);
            this.ControlBox = false;
            this.Controls.Add(this.butFechar);
            this.Controls.Add(this.lblValor);
            this.Controls.Add(this.panMBWAY);
            this.Controls.Add(this.txtLog);
            this.Controls.Add(this.panCCredito);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "cSIBSGateway_Payment";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SIBS Gateway Pagamentos MBWAY";
            this.Load += new System.EventHandler(this.cSIBSGateway_Payment_Load);
            this.Shown += new System.EventHandler(this.cSIBSGateway_Payment_Shown);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.cSIBSGateway_Payment_KeyPress);
            this.panMBWAY.ResumeLayout(false);
            this.panMBWAY.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.Button butCancelar;
        private System.Windows.Forms.Panel panMBWAY;
        private System.Windows.Forms.Panel panCCredito;
        private System.Windows.Forms.TextBox txtLog;
        private System.Windows.Forms.MaskedTextBox txtTelemovel;
        private System.Windows.Forms.Label label1;
        public System.Windows.Forms.Button butContinuar_MBWAY;
        private System.Windows.Forms.Label lblValor;
        private System.Windows.Forms.Button butFechar;
    }
}
