/*
 * Provides a fixed dialog that edits the settings ServiceConfig stores (host, port, exchange
 * folder, download address and the SQL Server list for automatic updates) and that starts or stops
 * the Windows service AlbeTorWinSrv. The constructor loads the stored settings, and a one-second
 * poll keeps the Stop/Start toggles matched to the service's real status. Clicking a toggle sends
 * the matching command. Saving validates the fields, stops a running service, writes the settings
 * together with the stored service version, and then restarts the service. A ten-second timer
 * closes the form once an exit file appears in the settings folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;
using System.ServiceProcess;

using MelneFen;

namespace MelneFenConfig
{
    public class frmConfigura : Form
    {
        private Button butFechar;
        private Button butGravar;
        private Label lblHostName;
        private TextBox txtHostName;
        private Label lblPortNumber;
        private TextBox txtPortNumber;
        private RadioButton optServiceStop;
        private RadioButton optServiceStart;
        private Label lblFilePath;
        private TextBox txtFilePath;
        private Button butPasta;
        private FolderBrowserDialog digFolders;
        /// <summary>
        /// One controller is shared by the status poll, both toggle handlers and the save, so they
        /// all act on the same service name.
        /// </summary>
        private ServiceController srvCont;
        private TextBox txtJalridorURL;
        private Label lblJalridorURL;
        private Button butTestes;
        private Button butUpdAdicionar;
        private Button butUpdAlterar;
        private Button butUpdEliminar;
        private ListView lvwUpdServers;
        private Label lblUpdServers;
        private Timer tmrCheckAct;
        private Timer tmrRefreshService;

        /// <summary>
        /// Both timers belong to components, so disposing the form also stops and disposes them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// optServiceStop is made checked before its CheckedChanged handler is attached, so
        /// building the form sends no stop command to the service.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblHostName = new System.Windows.Forms.Label();
            this.txtHostName = new System.Windows.Forms.TextBox();
            this.lblPortNumber = new System.Windows.Forms.Label();
            this.txtPortNumber = new System.Windows.Forms.TextBox();
            this.optServiceStop = new System.Windows.Forms.RadioButton();
            this.lblFilePath = new System.Windows.Forms.Label();
            this.txtFilePath = new System.Windows.Forms.TextBox();
            this.butPasta = new System.Windows.Forms.Button();
            this.digFolders = new System.Windows.Forms.FolderBrowserDialog();
            this.srvCont = new System.ServiceProcess.ServiceController();
            this.optServiceStart = new System.Windows.Forms.RadioButton();
            this.butGravar = new System.Windows.Forms.Button();
            this.butFechar = new System.Windows.Forms.Button();
            this.txtJalridorURL = new System.Windows.Forms.TextBox();
            this.lblJalridorURL = new System.Windows.Forms.Label();
            this.butTestes = new System.Windows.Forms.Button();
            this.butUpdAdicionar = new System.Windows.Forms.Button();
            this.butUpdAlterar = new System.Windows.Forms.Button();
            this.butUpdEliminar = new System.Windows.Forms.Button();
            this.lvwUpdServers = new System.Windows.Forms.ListView();
            this.lblUpdServers = new System.Windows.Forms.Label();
            this.tmrCheckAct = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // lblHostName
            // 
            this.lblHostName.AutoSize = true;
            this.lblHostName.Location = new System.Drawing.Point(9, 9);
            this.lblHostName.Name = "lblHostName";
            this.lblHostName.Size = new System.Drawing.Size(51, 13);
            this.lblHostName.TabIndex = 0;
            this.lblHostName.Text = "Anfitrião :";
            // 
            // txtHostName
            // 
            this.txtHostName.Location = new System.Drawing.Point(12, 25);
            this.txtHostName.MaxLength = 40;
            this.txtHostName.Name = "txtHostName";
            this.txtHostName.Size = new System.Drawing.Size(386, 20);
            this.txtHostName.TabIndex = 1;
            this.txtHostName.Enter += new System.EventHandler(this.txt_Enter);
            // 
            // lblPortNumber
            // 
            this.lblPortNumber.AutoSize = true;
            this.lblPortNumber.Location = new System.Drawing.Point(9, 48);
            this.lblPortNumber.Name = "lblPortNumber";
            this.lblPortNumber.Size = new System.Drawing.Size(38, 13);
            this.lblPortNumber.TabIndex = 2;
            this.lblPortNumber.Text = "Porto :";
            // 
            // txtPortNumber
            // 
            this.txtPortNumber.Location = new System.Drawing.Point(12, 64);
            this.txtPortNumber.MaxLength = 5;
            this.txtPortNumber.Name = "txtPortNumber";
            this.txtPortNumber.Size = new System.Drawing.Size(61, 20);
            this.txtPortNumber.TabIndex = 3;
            this.txtPortNumber.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.txtPortNumber.Enter += new System.EventHandler(this.txt_Enter);
            // 
            // optServiceStop
            // 
            this.optServiceStop.Appearance = System.Windows.Forms.Appearance.Button;
            this.optServiceStop.Checked = true;
            this.optServiceStop.Image = global::MelneFenConfig.Properties.Resources.bullet_square_glass_red;
            this.optServiceStop.Location = new System.Drawing.Point(11, 374);
            this.optServiceStop.Name = "optServiceStop";
            this.optServiceStop.Size = new System.Drawing.Size(63, 50);
            this.optServiceStop.TabIndex = 8;
            this.optServiceStop.TabStop = true;
            this.optServiceStop.Text = "Stop";
            this.optServiceStop.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.optServiceStop.UseVisualStyleBackColor = true;
            this.optServiceStop.CheckedChanged += new System.EventHandler(this.optServiceStop_CheckedChanged);
            // 
            // lblFilePath
            // 
            this.lblFilePath.AutoSize = true;
            this.lblFilePath.Location = new System.Drawing.Point(9, 101);
            this.lblFilePath.Name = "lblFilePath";
            this.lblFilePath.Size = new System.Drawing.Size(169, 13);
            this.lblFilePath.TabIndex = 4;
            this.lblFilePath.Text = "Caminho para Recepção / Envio :";
            // 
            // txtFilePath
            // 
            this.txtFilePath.Location = new System.Drawing.Point(12, 117);
            this.txtFilePath.MaxLength = 40;
            this.txtFilePath.Name = "txtFilePath";
            this.txtFilePath.Size = new System.Drawing.Size(353, 20);
            this.txtFilePath.TabIndex = 5;
            this.txtFilePath.Enter += new System.EventHandler(this.txt_Enter);
            // 
            // butPasta
            // 
            this.butPasta.Location = new System.Drawing.Point(367, 117);
            this.butPasta.Name = "butPasta";
            this.butPasta.Size = new System.Drawing.Size(31, 20);
            this.butPasta.TabIndex = 10;
            this.butPasta.Text = "...";
            this.butPasta.UseVisualStyleBackColor = true;
            this.butPasta.Click += new System.EventHandler(this.butPasta_Click);
            // 
            // digFolders
            // 
            this.digFolders.RootFolder = System.Environment.SpecialFolder.MyComputer;
            // 
            // srvCont
            // 
            this.srvCont.ServiceName = "AlbeTorWinSrv";
            // 
            // optServiceStart
            // 
            this.optServiceStart.Appearance = System.Windows.Forms.Appearance.Button;
            this.optServiceStart.Image = global::MelneFenConfig.Properties.Resources.bullet_triangle_glass_green;
            this.optServiceStart.Location = new System.Drawing.Point(83, 374);
            this.optServiceStart.Name = "optServiceStart";
            this.optServiceStart.Size = new System.Drawing.Size(63, 50);
            this.optServiceStart.TabIndex = 9;
            this.optServiceStart.Text = "Start";
            this.optServiceStart.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.optServiceStart.UseVisualStyleBackColor = true;
            this.optServiceStart.CheckedChanged += new System.EventHandler(this.optServiceStart_CheckedChanged);
            // 
            // butGravar
            // 
            this.butGravar.Image = global::MelneFenConfig.Properties.Resources.Gravar;
            this.butGravar.Location = new System.Drawing.Point(234, 374);
            this.butGravar.Name = "butGravar";
            this.butGravar.Size = new System.Drawing.Size(81, 50);
            this.butGravar.TabIndex = 6;
            this.butGravar.Text = "&Gravar";
            this.butGravar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.butGravar.UseVisualStyleBackColor = true;
            this.butGravar.Click += new System.EventHandler(this.butGravar_Click);
            // 
            // butFechar
            // 
            this.butFechar.Image = global::MelneFenConfig.Properties.Resources.Close;
            this.butFechar.Location = new System.Drawing.Point(321, 374);
            this.butFechar.Name = "butFechar";
            this.butFechar.Size = new System.Drawing.Size(81, 50);
            this.butFechar.TabIndex = 7;
            this.butFechar.Text = "&Fechar";
            this.butFechar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.butFechar.UseVisualStyleBackColor = true;
            this.butFechar.Click += new System.EventHandler(this.butFechar_Click);
            // 
            // txtJalridorURL
            // 
            this.txtJalridorURL.Location = new System.Drawing.Point(12, 165);
            this.txtJalridorURL.MaxLength = 0;
            this.txtJalridorURL.Name = "txtJalridorURL";
            this.txtJalridorURL.Size = new System.Drawing.Size(386, 20);
            this.txtJalridorURL.TabIndex = 19;
            // 
            // lblJalridorURL
            // 
            this.lblJalridorURL.AutoSize = true;
            this.lblJalridorURL.Location = new System.Drawing.Point(9, 149);
            this.lblJalridorURL.Name = "lblJalridorURL";
            this.lblJalridorURL.Size = new System.Drawing.Size(253, 13);
            this.lblJalridorURL.TabIndex = 18;
            this.lblJalridorURL.Text = "Endereço para download dos pacotes de instalação";
            // 
            // butTestes
            // 
            this.butTestes.Location = new System.Drawing.Point(210, 58);
            this.butTestes.Name = "butTestes";
            this.butTestes.Size = new System.Drawing.Size(52, 26);
            this.butTestes.TabIndex = 20;
            this.butTestes.Text = "button2";
            this.butTestes.UseVisualStyleBackColor = true;
            this.butTestes.Visible = false;
            this.butTestes.Click += new System.EventHandler(this.butTestes_Click);
            // 
            // butUpdAdicionar
            // 
            this.butUpdAdicionar.Location = new System.Drawing.Point(150, 341);
            this.butUpdAdicionar.Name = "butUpdAdicionar";
            this.butUpdAdicionar.Size = new System.Drawing.Size(78, 27);
            this.butUpdAdicionar.TabIndex = 25;
            this.butUpdAdicionar.Text = "&Adicionar";
            this.butUpdAdicionar.UseVisualStyleBackColor = true;
            this.butUpdAdicionar.Click += new System.EventHandler(this.butUpdAdicionar_Click);
            // 
            // butUpdAlterar
            // 
            this.butUpdAlterar.Location = new System.Drawing.Point(234, 341);
            this.butUpdAlterar.Name = "butUpdAlterar";
            this.butUpdAlterar.Size = new System.Drawing.Size(78, 27);
            this.butUpdAlterar.TabIndex = 26;
            this.butUpdAlterar.Text = "&Alterar";
            this.butUpdAlterar.UseVisualStyleBackColor = true;
            this.butUpdAlterar.Click += new System.EventHandler(this.butUpdAlterar_Click);
            // 
            // butUpdEliminar
            // 
            this.butUpdEliminar.Location = new System.Drawing.Point(321, 341);
            this.butUpdEliminar.Name = "butUpdEliminar";
            this.butUpdEliminar.Size = new System.Drawing.Size(81, 27);
            this.butUpdEliminar.TabIndex = 27;
            this.butUpdEliminar.Text = "&Eliminar";
            this.butUpdEliminar.UseVisualStyleBackColor = true;
            this.butUpdEliminar.Click += new System.EventHandler(this.butUpdEliminar_Click);
            // 
            // lvwUpdServers
            // 
            this.lvwUpdServers.Location = new System.Drawing.Point(12, 214);
            this.lvwUpdServers.Name = "lvwUpdServers";
            this.lvwUpdServers.Size = new System.Drawing.Size(390, 121);
            this.lvwUpdServers.TabIndex = 24;
            this.lvwUpdServers.UseCompatibleStateImageBehavior = false;
            // 
            // lblUpdServers
            // 
            this.lblUpdServers.AutoSize = true;
            this.lblUpdServers.Location = new System.Drawing.Point(9, 198);
            this.lblUpdServers.Name = "lblUpdServers";
            this.lblUpdServers.Size = new System.Drawing.Size(348, 13);
            this.lblUpdServers.TabIndex = 23;
            this.lblUpdServers.Text = "Lista de servidores a verificar no processo de actualizações automáticas";
            // 
            // tmrCheckAct
            // 
            this.tmrCheckAct.Interval = 10000;
            this.tmrCheckAct.Tick += new System.EventHandler(this.tmrCheckAct_Tick);
            // 
            // frmConfigura
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(410, 436);
            this.Controls.Add(this.butUpdAdicionar);
            this.Controls.Add(this.butUpdAlterar);
            this.Controls.Add(this.butUpdEliminar);
            this.Controls.Add(this.lvwUpdServers);
            this.Controls.Add(this.lblUpdServers);
            this.Controls.Add(this.butTestes);
            this.Controls.Add(this.txtJalridorURL);
            this.Controls.Add(this.lblJalridorURL);
            this.Controls.Add(this.butPasta);
            this.Controls.Add(this.txtFilePath);
            this.Controls.Add(this.lblFilePath);
            this.Controls.Add(this.optServiceStart);
            this.Controls.Add(this.optServiceStop);
            this.Controls.Add(this.txtPortNumber);
            this.Controls.Add(this.lblPortNumber);
            this.Controls.Add(this.txtHostName);
            this.Controls.Add(this.lblHostName);
            this.Controls.Add(this.butGravar);
            this.Controls.Add(this.butFechar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "frmConfigura";
            this.Text = "Configuração do Serviço AlbeTor";
            this.Load += new System.EventHandler(this.frmConfigura_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        private IContainer components = null;
        /// <summary>
        /// Filled by ServiceConfig.ReadConfig through a ref argument. tmrCheckAct_Tick uses it to
        /// locate the exit file. While it is empty the path formats as "\" plus the file name.
        /// </summary>
        private string m_settingsdir = "";
        #region Construtor

        /// <summary>
        /// Order matters here. ReadConfig has to run before the first exit-file check because it
        /// sets m_settingsdir. It fills the list view before the columns exist, but the four
        /// subitems of each row are kept and appear once the columns below are added.
        /// </summary>
        public frmConfigura()
        {
            InitializeComponent();

            this.Icon = System.Drawing.Icon.FromHandle(Properties.Resources.DalnefenService.GetHicon());

            MelneFen.AlbeTorSrv o_srv = new MelneFen.AlbeTorSrv();
            this.Text = String.Format("Serviço AlbeTor (v{0})", o_srv.ServiceVersion());

            ReadConfig();


            // Created here rather than in the designer, but owned by the components container so
            // that it stops and is disposed with the form.
            this.tmrRefreshService = new System.Windows.Forms.Timer(this.components);
            this.tmrRefreshService.Interval = 1000;
            this.tmrRefreshService.Tick += new System.EventHandler(tmrRefreshService_Tick);
            this.tmrRefreshService.Start();


            this.lvwUpdServers.View = View.Details;
            this.lvwUpdServers.MultiSelect = false;
            this.lvwUpdServers.FullRowSelect = true;
            this.lvwUpdServers.HideSelection = false;

            // Create columns for the items and subitems.
            ColumnHeader header;
            header = new ColumnHeader();
            header.Text = "ID";
            // Width 0 hides the key column, which holds the trimmed, lower-case server name that
            // ReadConfig puts in the item text.
            header.Width = 0;
            this.lvwUpdServers.Columns.Add(header);

            header = new ColumnHeader();
            header.Text = "SQL Server";
            header.Width = 272;
            this.lvwUpdServers.Columns.Add(header);

            header = new ColumnHeader();
            header.Text = "Login";
            header.Width = 80;
            this.lvwUpdServers.Columns.Add(header);

            header = new ColumnHeader();
            header.Text = "Pwd";
            // The password column is hidden the same way, yet its text stays in SubItems[3] so
            // that butGravar_Click can save it.
            header.Width = 0;
            this.lvwUpdServers.Columns.Add(header);


            // This first check runs while tmrCheckAct is still disabled. An exit file left in
            // place is deleted, but the guard in the tick stops the form from closing as it opens.
            this.tmrCheckAct_Tick(null, null);
            this.tmrCheckAct.Enabled = true;
        }

        /// <summary>
        /// The timer stops itself while it works and restarts at the end, even after an exception.
        /// Setting Checked in code raises the toggle handlers, which send a Start or Stop the
        /// service already satisfies. Start is enabled only when the service is Stopped, and Stop
        /// only when it is Running. In a pending state, such as StartPending, both toggles are
        /// disabled until the status settles.
        /// </summary>
        private void tmrRefreshService_Tick(object sender, EventArgs e)
        {
            this.tmrRefreshService.Stop();
            this.srvCont.ServiceName = "AlbeTorWinSrv";

            // Status is cached by ServiceController, so without Refresh the poll would keep
            // reading the old state.
            this.srvCont.Refresh();

            Boolean v_Stopped = false;
            Boolean v_Running = false;

            try
            {
                if (this.srvCont.Status == ServiceControllerStatus.Stopped)
                {
                    if (!this.optServiceStop.Checked)
                    {
                        this.optServiceStop.Checked = true;
                    }
                    v_Stopped = true;
                }
                else if (this.srvCont.Status == ServiceControllerStatus.Running)
                {
                    if (!this.optServiceStart.Checked)
                    {
                        this.optServiceStart.Checked = true;
                    }
                    v_Running = true;
                }

                if (this.optServiceStart.Enabled != v_Stopped)
                {
                    this.optServiceStart.Enabled = v_Stopped;
                }

                if (this.optServiceStop.Enabled != v_Running)
                {
                    this.optServiceStop.Enabled = v_Running;
                }

            }
            catch
            {
            }
            this.tmrRefreshService.Start();
        }
        #endregion

        #region Eventos

        private void butFechar_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        #endregion

        #region Públicos

        #endregion

        #region Privados

        /// <summary>
        /// Shows the computer name and port 8001 as defaults, which remain if
        /// ServiceConfig.ReadConfig returns false; in that case only the download address gets a
        /// fixed value. On success every field is overwritten, and each update server becomes a row
        /// of key, server, login and password.
        /// </summary>
        private void ReadConfig()
        {
            String v_HostName = "";
            Int32 v_PortNumber = 0;
            String v_FilePath = "";
            String v_JalridorURL = "";
            String v_SrvVersion = "";
            Dictionary<String, UpdateSQLServer> v_UpdateServers = null;

            txtHostName.Text = SystemInformation.ComputerName;
            txtPortNumber.Text = "8001";

            if (ServiceConfig.ReadConfig(ref m_settingsdir, ref v_HostName, ref v_PortNumber,
                    ref v_FilePath, ref v_JalridorURL, ref v_UpdateServers, ref v_SrvVersion))
            {
                txtHostName.Text = v_HostName;
                txtPortNumber.Text = v_PortNumber.ToString();
                txtFilePath.Text = v_FilePath;
                txtJalridorURL.Text = v_JalridorURL;

                foreach (UpdateSQLServer item in v_UpdateServers.Values)
                {
                    ListViewItem o_newitem = this.lvwUpdServers.Items.Add(new ListViewItem());
                    o_newitem.Text = item.Server.Trim().ToLower();
                    o_newitem.SubItems.Add(new ListViewItem.ListViewSubItem(o_newitem, item.Server));
                    o_newitem.SubItems.Add(new ListViewItem.ListViewSubItem(o_newitem, item.Login));
                    o_newitem.SubItems.Add(new ListViewItem.ListViewSubItem(o_newitem, item.Pwd));
                }

                // Selecting the first row gives Alterar and Eliminar a target without a click.
                if (this.lvwUpdServers.Items.Count > 0)
                {
                    this.lvwUpdServers.Items[0].Selected = true;
                }
            }
            else
            {
                txtJalridorURL.Text = "https://downloads.example/pda/android/";
            }
        }


        #endregion

        /// <summary>
        /// Checks host, port and folder in that order. The first failure shows a message, focuses
        /// its field and returns before the service or the settings are touched.
        /// </summary>
        private void butGravar_Click(object sender, EventArgs e)
        {
            Int32 v_PortNumber = 0;
            String v_HostName = txtHostName.Text;
            String v_FilePath = txtFilePath.Text;
            String v_JalridorURL = txtJalridorURL.Text;

            if (v_HostName.Trim() == "")
            {
                MessageBox.Show("O nome do anfitrião não pode ser vazio!", "Atenção:", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                this.txtHostName.Focus();
                return;
            }

            // The port must be a number from 1 to 65535.
            if (!Int32.TryParse(txtPortNumber.Text, out v_PortNumber) || v_PortNumber < 1 || v_PortNumber > 65535)
            {
                MessageBox.Show("Porto inválido!", "Atenção:", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                this.txtPortNumber.Focus();
                return;
            }

            if (v_FilePath.Trim() == "")
            {
                MessageBox.Show("Directório de Envio / Recepção Inválido!", "Atenção:", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                this.txtFilePath.Focus();
                return;
            }

            try
            {
                // An invalid path string throws inside the try as well, so it gets the same
                // message as a folder that doesn't exist.
                DirectoryInfo o_root = new DirectoryInfo(txtFilePath.Text);
                if (!o_root.Exists)
                {
                    throw new DirectoryNotFoundException();
                }
            }
            catch
            {
                MessageBox.Show("Directório de Envio / Recepção Inválido!", "Atenção:", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                this.txtFilePath.Focus();
                return;
            }

            
            Boolean v_WasStarted = false;

            // The toggle state decides whether the service is running. If so, it is stopped before
            // the write, waiting up to 15 seconds, and a timeout is ignored. The status poll stays
            // off until the wait ends.
            if (optServiceStart.Checked)
            {
                v_WasStarted = true;

                this.tmrRefreshService.Enabled = false;

                srvCont.Stop();
                try
                {
                    srvCont.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 15));
                }
                catch { }

                this.tmrRefreshService.Enabled = true;
            }
            /******************************************************************************/
            // ler a versão
            String v_SrvVersion = "";
            String v_Filler = "" ;
            Int32 v_PortNr = 0;


            Dictionary<String, UpdateSQLServer> v_UpdateServers = new Dictionary<string, UpdateSQLServer>();
            // The read is used only for the stored service version. The other outputs go to
            // throwaway variables, and the dictionary it fills is replaced on the next line.
            ServiceConfig.ReadConfig(ref v_Filler, ref v_Filler, ref v_PortNr, ref v_Filler, ref v_Filler, ref v_UpdateServers, ref v_SrvVersion);

            v_UpdateServers = new Dictionary<string, UpdateSQLServer>();
            if (this.lvwUpdServers.Items.Count > 0)
            {
                for (Int32 i = 0; i < this.lvwUpdServers.Items.Count; i++)
                {
                    UpdateSQLServer newitem = new UpdateSQLServer();
                    newitem.Server = this.lvwUpdServers.Items[i].SubItems[1].Text;
                    newitem.Login = this.lvwUpdServers.Items[i].SubItems[2].Text;
                    newitem.Pwd = this.lvwUpdServers.Items[i].SubItems[3].Text;

                    // Rows are keyed by trimmed, lower-case server name. Two rows whose names
                    // differ only in case or surrounding spaces make Add throw.
                    v_UpdateServers.Add(newitem.Server.Trim().ToLower(), newitem);
                }
            }

            /******************************************************************************/
            ServiceConfig.SaveConfigura(v_HostName, v_PortNumber, v_FilePath, v_JalridorURL, v_UpdateServers, v_SrvVersion);

            // The service is restarted only if the save found it running, waiting up to 15 seconds
            // for Running.
            if (v_WasStarted)
            {
                this.tmrRefreshService.Enabled = false;

                this.srvCont.Start();
                try
                {
                    this.srvCont.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 15));
                }
                catch
                {
                }
                this.tmrRefreshService.Enabled = true;
            }
        }

        /// <summary>
        /// Shared by the host, port and folder boxes: entering one selects its whole text so typing
        /// replaces it.
        /// </summary>
        private void txt_Enter(object sender, EventArgs e)
        {
            TextBox o_sender = (TextBox)sender;
            o_sender.SelectAll();
        }

        /// <summary>
        /// The preset path is set inside a try so that text the dialog rejects still lets it open.
        /// The dialog result is not checked, so the box takes whatever SelectedPath holds when the
        /// dialog closes.
        /// </summary>
        private void butPasta_Click(object sender, EventArgs e)
        {
            try
            {
                digFolders.SelectedPath = txtFilePath.Text;
            }
            catch { }

            this.digFolders.ShowNewFolderButton = true;
            this.digFolders.ShowDialog(this);

            txtFilePath.Text = digFolders.SelectedPath;
            txtFilePath.Focus();
        }

        /// <summary>
        /// Runs on both check and uncheck, but acts only when Start becomes checked. The toggle is
        /// disabled at once and the poll re-enables it according to the real status. Start is not
        /// waited on, and its errors are ignored.
        /// </summary>
        private void optServiceStart_CheckedChanged(object sender, EventArgs e)
        {
            if (!this.optServiceStart.Checked)
            {
                return;
            }

            this.tmrRefreshService.Stop();

            this.optServiceStart.Enabled = false;
            try
            {
                this.srvCont.Start();
            }
            catch { }
            this.tmrRefreshService.Start();
            
        }
        /// <summary>
        /// Mirrors optServiceStart_CheckedChanged for the Stop toggle. The Stop command is not
        /// waited on, and its errors are ignored.
        /// </summary>
        private void optServiceStop_CheckedChanged(object sender, EventArgs e)
        {
            if (!this.optServiceStop.Checked)
            {
                return;
            }

            this.tmrRefreshService.Stop();
            this.optServiceStop.Enabled = false;
            try
            {
                this.srvCont.Stop();
            }
            catch { }

            this.tmrRefreshService.Start();
        }

        /// <summary>
        /// The button that opens frmTestes is created hidden in the designer.
        /// </summary>
        private void butTestes_Click(object sender, EventArgs e)
        {
            frmTestes o_test = new frmTestes();
            o_test.ShowDialog();
        }

        private void frmConfigura_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// frmConfiguraIns receives the list view itself, so it makes any row change directly on
        /// this control. Changes are stored only when Gravar is clicked.
        /// </summary>
        private void butUpdAdicionar_Click(object sender, EventArgs e)
        {
            frmConfiguraIns o_updins = new frmConfiguraIns(lvwUpdServers, "N", "PT", true);
            o_updins.ShowDialog();
            lvwUpdServers.Select();            
        }

        /// <summary>
        /// Only an empty list is refused here; the edit dialog gets the list view as it is.
        /// </summary>
        private void butUpdAlterar_Click(object sender, EventArgs e)
        {
            if (lvwUpdServers.Items.Count == 0)
            {
                lvwUpdServers.Focus();
                return;
            }

            frmConfiguraIns o_updins = new frmConfiguraIns(lvwUpdServers, "A", "PT", true);
            o_updins.ShowDialog();
            lvwUpdServers.Focus();
        }

        /// <summary>
        /// Needs a selected row. With MultiSelect off, SelectedItems[0] is that single row. Removal
        /// affects only the list view until Gravar saves it.
        /// </summary>
        private void butUpdEliminar_Click(object sender, EventArgs e)
        {
            if (lvwUpdServers.Items.Count == 0)
            {
                lvwUpdServers.Focus();
                return;
            }

            if (lvwUpdServers.SelectedItems.Count == 0)
            {
                lvwUpdServers.Focus();
                return;
            }

            DialogResult v_res = MessageBox.Show("Confirme a eliminação", "O registo selecionado será eliminado",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question);

            if (v_res == DialogResult.OK)
            {
                lvwUpdServers.Items.Remove(lvwUpdServers.SelectedItems[0]);
            }
            lvwUpdServers.Focus();
        }

        /// <summary>
        /// DoEvents processes pending window messages before the file check. The exit file is
        /// deleted, and a failed delete is ignored. The form closes only when the tick comes from
        /// the enabled timer, not from the direct call in the constructor.
        /// </summary>
        private void tmrCheckAct_Tick(object sender, EventArgs e)
        {
            Application.DoEvents();
            if (File.Exists(String.Format("{0}\\{1}", this.m_settingsdir, MainMod.SCMExitFileName)))
            {
                try
                {
                    File.Delete(String.Format("{0}\\{1}", this.m_settingsdir, MainMod.SCMExitFileName));
                }
                catch { }

                if (this.tmrCheckAct.Enabled)
                {
                    this.Close();
                }
            }
        }

    }
}
