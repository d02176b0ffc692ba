/*
 * Log-on dialog built by designer code. The controls are created and laid out through the
 * properties, and the btnOK property wires the OK handler. Enter and Esc act as OK and Avbryt
 * through AcceptButton and CancelButton.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace elbeRen
{
	/// <summary>
	/// Log-on dialog: asks for server, user ID and password. OK stores them in globals.Logininfo[0],
	/// [1] and [2]; Avbryt closes with DialogResult.Cancel and leaves Logininfo as it was.
	/// </summary>
	public class LogonForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label _lblServer;
		private System.Windows.Forms.TextBox _txtServer;
		private System.Windows.Forms.Label _lblUserId;
		private System.Windows.Forms.TextBox _txtUserId;
		private System.Windows.Forms.Label _lblPassword;
		private System.Windows.Forms.TextBox _txtPassword;
		private System.Windows.Forms.Button _btnOK;
		private System.Windows.Forms.Button _btnCancel;

		/// <summary>
		/// The Synchronized setters lock on the form instance for each assignment.
		/// </summary>
		internal virtual System.Windows.Forms.Label lblServer
		{
			get { return _lblServer; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set { _lblServer = value; }
		}

		internal virtual System.Windows.Forms.TextBox txtServer
		{
			get { return _txtServer; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set { _txtServer = value; }
		}

		internal virtual System.Windows.Forms.Label lblUserId
		{
			get { return _lblUserId; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set { _lblUserId = value; }
		}

		internal virtual System.Windows.Forms.TextBox txtUserId
		{
			get { return _txtUserId; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set { _txtUserId = value; }
		}

		internal virtual System.Windows.Forms.Label lblPassword
		{
			get { return _lblPassword; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set { _lblPassword = value; }
		}

		internal virtual System.Windows.Forms.TextBox txtPassword
		{
			get { return _txtPassword; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set { _txtPassword = value; }
		}

		internal virtual System.Windows.Forms.Button btnOK
		{
			get
			{
				return _btnOK;
			}
			// Detaching from the old button before attaching to the new one keeps btnOK_Click
			// wired once, and only to the current button.
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_btnOK != null)
				{
					_btnOK.Click -= new EventHandler(btnOK_Click);
				}
				_btnOK = value;
				if (_btnOK != null)
				{
					_btnOK.Click += new EventHandler(btnOK_Click);
				}
			}
		}

		internal virtual System.Windows.Forms.Button btnCancel
		{
			get { return _btnCancel; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set { _btnCancel = value; }
		}

		public LogonForm()
		{
			InitializeComponent();
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Assignments go through the properties, so setting btnOK here is what hooks up
		/// btnOK_Click.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough()]
		private void InitializeComponent()
		{
			this.lblServer = new System.Windows.Forms.Label();
			this.txtServer = new System.Windows.Forms.TextBox();
			this.lblUserId = new System.Windows.Forms.Label();
			this.txtUserId = new System.Windows.Forms.TextBox();
			this.lblPassword = new System.Windows.Forms.Label();
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblServer
			// 
			this.lblServer.Location = new System.Drawing.Point(16, 16);
			this.lblServer.Name = "lblServer";
			this.lblServer.Size = new System.Drawing.Size(88, 16);
			this.lblServer.TabIndex = 0;
			this.lblServer.Text = "Server:";
			// 
			// txtServer
			// 
			this.txtServer.Location = new System.Drawing.Point(112, 14);
			this.txtServer.Name = "txtServer";
			this.txtServer.Size = new System.Drawing.Size(144, 20);
			this.txtServer.TabIndex = 1;
			// 
			// lblUserId
			// 
			this.lblUserId.Location = new System.Drawing.Point(16, 48);
			this.lblUserId.Name = "lblUserId";
			this.lblUserId.Size = new System.Drawing.Size(88, 16);
			this.lblUserId.TabIndex = 2;
			this.lblUserId.Text = "Användar-ID:";
			// 
			// txtUserId
			// 
			this.txtUserId.Location = new System.Drawing.Point(112, 46);
			this.txtUserId.Name = "txtUserId";
			this.txtUserId.Size = new System.Drawing.Size(144, 20);
			this.txtUserId.TabIndex = 3;
			// 
			// lblPassword
			// 
			this.lblPassword.Location = new System.Drawing.Point(16, 80);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new System.Drawing.Size(88, 16);
			this.lblPassword.TabIndex = 4;
			this.lblPassword.Text = "Lösenord:";
			// 
			// txtPassword
			// 
			this.txtPassword.Location = new System.Drawing.Point(112, 78);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.PasswordChar = '*';
			this.txtPassword.Size = new System.Drawing.Size(144, 20);
			this.txtPassword.TabIndex = 5;
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(104, 112);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(72, 24);
			this.btnOK.TabIndex = 6;
			this.btnOK.Text = "OK";
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(184, 112);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(72, 24);
			this.btnCancel.TabIndex = 7;
			this.btnCancel.Text = "Avbryt";
			// 
			// LogonForm
			// 
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(272, 152);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.txtPassword);
			this.Controls.Add(this.lblPassword);
			this.Controls.Add(this.txtUserId);
			this.Controls.Add(this.lblUserId);
			this.Controls.Add(this.txtServer);
			this.Controls.Add(this.lblServer);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "LogonForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Logga på";
			this.ResumeLayout(false);
		}
		#endregion

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			// Server, user ID and password, in the order btnLogin_Click reads them.
			globals.Logininfo[0] = txtServer.Text;
			globals.Logininfo[1] = txtUserId.Text;
			globals.Logininfo[2] = txtPassword.Text;
			// btnOK has no DialogResult of its own, so this line is what closes a ShowDialog call
			// with OK.
			this.DialogResult = DialogResult.OK;
		}
	}
}
