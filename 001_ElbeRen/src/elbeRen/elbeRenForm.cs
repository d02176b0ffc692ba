/*
 * Builds an XML configuration file describing the parameters of SQL Server stored procedures the
 * user picks, and previews those parameters in a tree and a property grid. Logging in stores
 * connStr against master and fills the database list. Choosing a database fills the procedure
 * list, and changing the procedure selection sets selectionChanged. GetParams reads the selected
 * procedures' parameters from the system tables into the shared ds field. FillTree (through Show)
 * and CreateConfigFile (through OK and the save dialog) both read that field, and OK refetches
 * only when the selection has changed since the last successful fetch.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.Data;
using System.IO;
using System.Data.SqlClient;
using System.Text;
using System.Runtime.CompilerServices;

namespace elbeRen
{
	public class elbeRenForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.PictureBox _PictureBox1;
		private System.Windows.Forms.Button _btnOK;
		private System.Windows.Forms.SaveFileDialog _dlgSave;
		private System.Windows.Forms.Label _Label1;
		private System.Windows.Forms.Button _btnLogin;
		private System.Windows.Forms.Label _Label2;
		private System.Windows.Forms.ComboBox _cboDatabases;
		private System.Windows.Forms.Label _Label3;
		private System.Windows.Forms.ListBox _lstProcedures;
		private System.Windows.Forms.Button _btnShow;
		private System.Windows.Forms.TreeView _Tree;
		private System.Windows.Forms.PropertyGrid _PropertyGrid1;
		/// <summary>
		/// Built at login with Initial Catalog=master. Every later query opens a new connection
		/// from it and switches to the chosen database with ChangeDatabase.
		/// </summary>
		private string connStr;
		/// <summary>
		/// Holds the result of the last successful GetParams, or null until one succeeds. Its first
		/// table has one row per procedure column (SpName, Name, Nullable, Type, Size, OutParam,
		/// Precision, Scale), ordered by procedure name and then column order.
		/// </summary>
		private DataSet ds;
		/// <summary>
		/// Set on any change in the procedure list and cleared only after GetParams succeeds. It
		/// tells btnOK_Click whether ds may no longer match the selection.
		/// </summary>
		private bool selectionChanged;
		internal virtual System.Windows.Forms.PictureBox PictureBox1
		{
			get
			{
				return _PictureBox1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
			
				_PictureBox1 = value;
			}
		}

		internal virtual System.Windows.Forms.Button btnOK
		{
			get
			{
				return _btnOK;
			}
			// Synchronized locks on the form instance while the control is swapped.
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				// Moves the Click handler from the old button to the new one, so a replaced
				// control is never left unwired and never leaves a stale subscription.
				// InitializeComponent assigns every control through these properties, which is how
				// all the handlers in this form get attached.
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

		internal virtual System.Windows.Forms.SaveFileDialog dlgSave
		{
			get
			{
				return _dlgSave;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
			
				_dlgSave = value;
			}
		}

		internal virtual System.Windows.Forms.Label Label1
		{
			get
			{
				return _Label1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
			
				_Label1 = value;
			}
		}

		internal virtual System.Windows.Forms.Button btnLogin
		{
			get
			{
				return _btnLogin;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_btnLogin != null)
				{
					_btnLogin.Click -= new EventHandler(btnLogin_Click);
				}
				_btnLogin = value;
				if (_btnLogin != null)
				{
					_btnLogin.Click += new EventHandler(btnLogin_Click);
				}
			}
		}

		internal virtual System.Windows.Forms.Label Label2
		{
			get
			{
				return _Label2;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
			
				_Label2 = value;
			}
		}

		internal virtual System.Windows.Forms.ComboBox cboDatabases
		{
			get
			{
				return _cboDatabases;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_cboDatabases != null)
				{
					_cboDatabases.SelectedIndexChanged -= new EventHandler(cboDatabases_SelectedIndexChanged);
				}
				_cboDatabases = value;
				if (_cboDatabases != null)
				{
					_cboDatabases.SelectedIndexChanged += new EventHandler(cboDatabases_SelectedIndexChanged);
				}
			}
		}

		internal virtual System.Windows.Forms.Label Label3
		{
			get
			{
				return _Label3;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
			
				_Label3 = value;
			}
		}

		internal virtual System.Windows.Forms.ListBox lstProcedures
		{
			get
			{
				return _lstProcedures;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_lstProcedures != null)
				{
					_lstProcedures.SelectedIndexChanged -= new EventHandler(lstProcedures_SelectedIndexChanged);
				}
				_lstProcedures = value;
				if (_lstProcedures != null)
				{
					_lstProcedures.SelectedIndexChanged += new EventHandler(lstProcedures_SelectedIndexChanged);
				}
			}
		}

		internal virtual System.Windows.Forms.Button btnShow
		{
			get
			{
				return _btnShow;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_btnShow != null)
				{
					_btnShow.Click -= new EventHandler(btnShow_Click);
				}
				_btnShow = value;
				if (_btnShow != null)
				{
					_btnShow.Click += new EventHandler(btnShow_Click);
				}
			}
		}

		internal virtual System.Windows.Forms.TreeView Tree
		{
			get
			{
				return _Tree;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_Tree != null)
				{
					_Tree.AfterSelect -= new TreeViewEventHandler(Tree_AfterSelect);
				}
				_Tree = value;
				if (_Tree != null)
				{
					_Tree.AfterSelect += new TreeViewEventHandler(Tree_AfterSelect);
				}
			}
		}

		internal virtual System.Windows.Forms.PropertyGrid PropertyGrid1
		{
			get
			{
				return _PropertyGrid1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
			
				_PropertyGrid1 = value;
			}
		}

		/// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        [STAThread]
		public static void Main() 
        {
            System.Windows.Forms.Application.Run(new elbeRenForm());
        }

		public elbeRenForm()
		{
			// Load is hooked before InitializeComponent runs; the handler itself does nothing.
			this.Load += new System.EventHandler(this.elbeRenForm_Load);
			InitializeComponent();
		}

		/// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough()]
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(elbeRenForm));
			this.PictureBox1 = new System.Windows.Forms.PictureBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.dlgSave = new System.Windows.Forms.SaveFileDialog();
			this.Label1 = new System.Windows.Forms.Label();
			this.btnLogin = new System.Windows.Forms.Button();
			this.Label2 = new System.Windows.Forms.Label();
			this.cboDatabases = new System.Windows.Forms.ComboBox();
			this.Label3 = new System.Windows.Forms.Label();
			this.lstProcedures = new System.Windows.Forms.ListBox();
			this.btnShow = new System.Windows.Forms.Button();
			this.Tree = new System.Windows.Forms.TreeView();
			this.PropertyGrid1 = new System.Windows.Forms.PropertyGrid();
			this.SuspendLayout();
			// 
			// PictureBox1
			// 
			this.PictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("PictureBox1.Image")));
			this.PictureBox1.Location = new System.Drawing.Point(32, 16);
			this.PictureBox1.Name = "PictureBox1";
			this.PictureBox1.Size = new System.Drawing.Size(96, 80);
			this.PictureBox1.TabIndex = 0;
			this.PictureBox1.TabStop = false;
			// 
			// btnOK
			// 
			this.btnOK.BackColor = System.Drawing.SystemColors.Control;
			this.btnOK.Location = new System.Drawing.Point(360, 224);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(72, 32);
			this.btnOK.TabIndex = 6;
			this.btnOK.Text = "Generera";
			// 
			// dlgSave
			// 
			this.dlgSave.DefaultExt = "config";
			this.dlgSave.FileName = "params";
			this.dlgSave.Filter = "Config files (*.config)|*.config";
			// 
			// Label1
			// 
			this.Label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((Byte)(0)));
			this.Label1.ForeColor = System.Drawing.Color.Maroon;
			this.Label1.Location = new System.Drawing.Point(160, 16);
			this.Label1.Name = "Label1";
			this.Label1.Size = new System.Drawing.Size(224, 80);
			this.Label1.TabIndex = 4;
			this.Label1.Text = "Skapa konfigurationsfil utifrån lagrade procedurer";
			this.Label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// btnLogin
			// 
			this.btnLogin.BackColor = System.Drawing.SystemColors.Control;
			this.btnLogin.Location = new System.Drawing.Point(280, 112);
			this.btnLogin.Name = "btnLogin";
			this.btnLogin.Size = new System.Drawing.Size(64, 24);
			this.btnLogin.TabIndex = 1;
			this.btnLogin.Text = "Logga på";
			// 
			// Label2
			// 
			this.Label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((Byte)(0)));
			this.Label2.Location = new System.Drawing.Point(24, 112);
			this.Label2.Name = "Label2";
			this.Label2.Size = new System.Drawing.Size(72, 16);
			this.Label2.TabIndex = 6;
			this.Label2.Text = "Databaser:";
			// 
			// cboDatabases
			// 
			this.cboDatabases.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboDatabases.Location = new System.Drawing.Point(104, 112);
			this.cboDatabases.Name = "cboDatabases";
			this.cboDatabases.Size = new System.Drawing.Size(128, 21);
			this.cboDatabases.TabIndex = 2;
			// 
			// Label3
			// 
			this.Label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((Byte)(0)));
			this.Label3.Location = new System.Drawing.Point(24, 144);
			this.Label3.Name = "Label3";
			this.Label3.Size = new System.Drawing.Size(128, 16);
			this.Label3.TabIndex = 9;
			this.Label3.Text = "Lagrade procedurer";
			// 
			// lstProcedures
			// 
			this.lstProcedures.Location = new System.Drawing.Point(24, 160);
			this.lstProcedures.Name = "lstProcedures";
			this.lstProcedures.SelectionMode = System.Windows.Forms.SelectionMode.MultiSimple;
			this.lstProcedures.Size = new System.Drawing.Size(240, 95);
			this.lstProcedures.TabIndex = 3;
			// 
			// btnShow
			// 
			this.btnShow.BackColor = System.Drawing.SystemColors.Control;
			this.btnShow.Location = new System.Drawing.Point(280, 224);
			this.btnShow.Name = "btnShow";
			this.btnShow.Size = new System.Drawing.Size(72, 32);
			this.btnShow.TabIndex = 5;
			this.btnShow.Text = "Visa";
			// 
			// Tree
			// 
			this.Tree.ImageIndex = -1;
			this.Tree.Location = new System.Drawing.Point(24, 264);
			this.Tree.Name = "Tree";
			this.Tree.SelectedImageIndex = -1;
			this.Tree.Size = new System.Drawing.Size(192, 200);
			this.Tree.TabIndex = 10;
			// 
			// PropertyGrid1
			// 
			this.PropertyGrid1.CommandsBackColor = System.Drawing.SystemColors.ActiveCaptionText;
			this.PropertyGrid1.CommandsVisibleIfAvailable = true;
			this.PropertyGrid1.LargeButtons = false;
			this.PropertyGrid1.LineColor = System.Drawing.SystemColors.ScrollBar;
			this.PropertyGrid1.Location = new System.Drawing.Point(216, 264);
			this.PropertyGrid1.Name = "PropertyGrid1";
			this.PropertyGrid1.Size = new System.Drawing.Size(224, 200);
			this.PropertyGrid1.TabIndex = 11;
			this.PropertyGrid1.Text = "PropertyGrid1";
			this.PropertyGrid1.ToolbarVisible = false;
			this.PropertyGrid1.ViewBackColor = System.Drawing.SystemColors.Window;
			this.PropertyGrid1.ViewForeColor = System.Drawing.SystemColors.WindowText;
			// 
			// elbeRenForm
			// 
			this.AcceptButton = this.btnLogin;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.SystemColors.ActiveCaptionText;
			this.ClientSize = new System.Drawing.Size(464, 469);
			this.Controls.Add(this.PropertyGrid1);
			this.Controls.Add(this.Tree);
			this.Controls.Add(this.btnShow);
			this.Controls.Add(this.lstProcedures);
			this.Controls.Add(this.Label3);
			this.Controls.Add(this.cboDatabases);
			this.Controls.Add(this.Label2);
			this.Controls.Add(this.btnLogin);
			this.Controls.Add(this.Label1);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.PictureBox1);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "elbeRenForm";
			this.Text = "elbeRen";
			this.ResumeLayout(false);
		}
		#endregion

		private void elbeRenForm_Load(object sender, System.EventArgs e)
		{
		
		}

		/// <summary>
		/// Writes the config file from ds and the current list selection, replacing any existing
		/// file. It relies on ds already holding rows for the selected procedures, so callers run
		/// GetParams first when the selection has changed.
		/// </summary>
		private void CreateConfigFile(string sFile)
		{
			System.Collections.ICollection colls;
			bool pParams;

			//create a new document (overwrite existing one)
			XmlTextWriter outWriter= new XmlTextWriter(sFile, System.Text.Encoding.UTF8);
            // Takes the live selection, so procedures selected after the last fetch have no rows
            // in ds and produce no sproc element.
            colls = lstProcedures.SelectedItems;

			outWriter.Formatting = Formatting.Indented;
			// Skriver XML deklarationen med dubbelfnuttar ( i stället för s k enkelfnuttar )
			outWriter.WriteStartDocument();

			// start tag for root>
			outWriter.WriteStartElement("databases");

			// The nesting is databases > database(name) > sproc(name) > param, with a single
			// database element per file.
			outWriter.WriteStartElement("database");
			outWriter.WriteAttributeString("name", this.cboDatabases.Text);

            foreach (Object col in colls)
            {
                // Column names in the filter and the row indexers are matched case-insensitively
                // against the SpName, Type and similar aliases from the query.
                DataRow[] drs = ds.Tables[0].Select("spname='" + col.ToString() + "'");
                if (drs.Length > 0)
                {
                    // The sproc element is opened only when the procedure has rows, and pParams
                    // records this so the matching end tag is written only in that case.
                    pParams = true;
                    outWriter.WriteStartElement("sproc");
                    outWriter.WriteAttributeString("name", col.ToString());
                }
                else
                {
                    pParams = false;
                }

                for (int i = 0; i < drs.Length; i++)
                {
                    DataRow dr = drs[i];

                    // Skips rows typed sysname. Joining systypes on xtype alone also matches the
                    // sysname alias of nvarchar, which would otherwise give nvarchar parameters a
                    // duplicate row.
                    if (String.Compare(dr["type"].ToString().ToUpper(), "SYSNAME", false) != 0)
                    {
                        outWriter.WriteStartElement("param");
                        outWriter.WriteAttributeString("name", Convert.ToString(dr["name"]));

                        outWriter.WriteAttributeString("SqlDbType", Convert.ToString(dr["type"]));
                        if (String.Compare(dr["type"].ToString().ToLower(), "nvarchar", false) == 0 | String.Compare(dr["type"].ToString().ToLower(), "nchar", false) == 0)
                        {
                            // syscolumns length is in bytes and these Unicode types use two bytes
                            // per character. For example, an nvarchar(50) parameter has length 100
                            // and is written as size 50.
                            outWriter.WriteAttributeString("size", Convert.ToString(Convert.ToDouble(dr["size"]) / 2));
                        }
                        else
                        {
                            outWriter.WriteAttributeString("size", Convert.ToString(dr["size"]));
                        }
                        // Om OutParam blir "Output" om outparam=1  och "Input" om outparam=0
                        if (Convert.ToBoolean(dr["outparam"]) == true)
                        {
                            outWriter.WriteAttributeString("direction", "Output");
                        }
                        else
                        {
                            outWriter.WriteAttributeString("direction", "Input");
                        }

                        // Precision above 38, the highest SQL Server decimal precision, is written
                        // as 38. Lower values pass through unchanged.
                        if (int.Parse(dr["precision"].ToString()) > 38)
                        {
                            outWriter.WriteAttributeString("precision", "38");
                        }
                        else
                        {
                            outWriter.WriteAttributeString("precision", Convert.ToString(dr["precision"]));
                        }
                        outWriter.WriteAttributeString("scale", Convert.ToString(dr["scale"]));

                        if (Convert.ToBoolean(dr["nullable"]) == true)
                        {
                            outWriter.WriteAttributeString("isnullable", "True");
                        }
                        else
                        {
                            outWriter.WriteAttributeString("isnullable", "False");
                        }

                        // Drops the first character of the parameter name, so @CustomerId becomes
                        // CustomerId.
                        outWriter.WriteAttributeString("sourcecolumn", dr["name"].ToString().Substring(1));
                        outWriter.WriteAttributeString("sourceversion", "Current");

                        outWriter.WriteEndElement();
                    }
                }
                if (pParams)
                {
                    outWriter.WriteEndElement();
                }
            }
			outWriter.WriteEndElement();

			// ending tag of the root element
			outWriter.WriteEndElement();
			// Flush and Close run only if no exception occurs earlier; the writer is not released
			// on failure.
			outWriter.Flush();
			outWriter.Close();
		}

		/// <summary>
		/// Lets the user pick a target file, starting in the current directory, then generates it.
		/// </summary>
		private void btnOK_Click(object sender, System.EventArgs e)
		{
			System.Windows.Forms.DialogResult result;

			//set the initial directory
			dlgSave.InitialDirectory = Directory.GetCurrentDirectory();
			result = this.dlgSave.ShowDialog();
			// Skapa konfigurationsfilen utifrån den genererade tabellen
			if (result == DialogResult.OK)
			{
				// Reuses ds from the last Show or OK when the selection is unchanged, which avoids
				// a second query. If GetParams fails, the old ds is still used to write the file.
				if (selectionChanged)
				{
					GetParams();
				}
				CreateConfigFile(dlgSave.FileName);
			}
		}

		/// <summary>
		/// LogonForm is expected to fill globals.Logininfo, whose items 0, 1 and 2 become the
		/// server, user and password in the connection string.
		/// </summary>
		private void btnLogin_Click(object sender, System.EventArgs e)
		{
			DialogResult result;
			LogonForm frmLogon = new LogonForm();

			result = frmLogon.ShowDialog();
			if (result == DialogResult.OK)
			{
				// connStr is stored even if the database query below fails, so later handlers use
				// these credentials.
				connStr = "Data Source=" + globals.Logininfo[0] + ";User ID=" + globals.Logininfo[1] + ";Password=" + globals.Logininfo[2] + ";Initial Catalog=master;";
				SqlConnection conn = new SqlConnection(connStr);
				SqlCommand cmd = new SqlCommand("SELECT name FROM sysdatabases", conn);
				this.cboDatabases.Items.Clear();
				SqlDataReader reader = null;
				try
				{
					conn.Open();
					// CloseConnection makes reader.Close in the finally block close conn as well.
					// If Open throws, no reader exists and the connection was never opened.
					reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
					while (reader.Read())
					{
						this.cboDatabases.Items.Add(reader.GetValue(0));
					}
				}
				catch (Exception exp)
				{
					MessageBox.Show(exp.Message);
				}
				finally
				{
					if ((reader != null))
					{
						reader.Close();
					}
				}
			}
		}

		/// <summary>
		/// Lists the procedures of the newly chosen database. Names starting with dt are excluded
		/// by the LIKE filter.
		/// </summary>
		private void cboDatabases_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			SqlConnection conn = new SqlConnection(connStr);
			SqlCommand cmd = new SqlCommand("SELECT specific_name FROM information_schema.routines " + "WHERE routine_type = 'PROCEDURE' AND specific_name NOT LIKE 'dt%'", conn);

			// Clear list of procedures
			this.lstProcedures.Items.Clear();
			SqlDataReader reader = null;

			try
			{
				conn.Open();
				// The connection string points at master, so the routines query only sees the
				// chosen database after this switch.
				conn.ChangeDatabase(cboDatabases.Text);
				reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
				while (reader.Read())
				{
					lstProcedures.Items.Add(reader.GetValue(0));
				}
			}
			catch (Exception exp)
			{
				MessageBox.Show(exp.Message);
			}
			finally
			{
				if ((reader != null))
				{
					reader.Close();
				}
				// Closes the connection too when ChangeDatabase or the query failed before a
				// reader took it over.
				conn.Close();
			}
		}

		private void lstProcedures_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Any change, including deselection, marks ds as stale for the next OK.
			selectionChanged = true;
		}

		/// <summary>
		/// Builds an empty DataTable named sp with a single string column, spname.
		/// </summary>
		private DataTable CreateTable()
		{
			DataTable tbl;
			tbl = new DataTable("sp");
			tbl.Columns.Add(new DataColumn("spname", System.Type.GetType("System.String")));
			return tbl;			
		}

		/// <summary>
		/// Fetches parameter metadata for every selected procedure into ds in a single query. The
		/// procedure names are passed as SQL parameters rather than spliced into the text.
		/// </summary>
		private void GetParams()
		{
			SqlConnection conn = new SqlConnection(connStr);
			SqlDataAdapter da = new SqlDataAdapter();
			System.Collections.ICollection colls;
			int c = 0;
			StringBuilder paramNames = new StringBuilder();
			SqlCommand cmd = new SqlCommand();

			colls = lstProcedures.SelectedItems;
			foreach (Object col in colls)
			{
				// Each selected name gets its own parameter. With three selections, paramNames
				// becomes "@p0, @p1, @p2"; the count check keeps a comma off the last one.
				string pName = "@p" + c.ToString();
				c++;
				cmd.Parameters.AddWithValue(pName, col.ToString());
				// Om sista index i samlingen byggs en sträng av parameternamn med kommatecken mellan elementen
				if (c == colls.Count)
				{
					paramNames.Append(pName);
				}
				else
				{
					paramNames.Append(pName + ", ");
				}
			}

			// Returns one row per parameter, cast to bit for Nullable and OutParam so that
			// Convert.ToBoolean works on them later.
			string selectCommand = "SELECT o.name AS SpName, c.name AS Name, CAST(c.isnullable AS bit) AS Nullable, " + "t.name AS Type, c.length AS Size, CAST(c.isoutparam AS bit) AS OutParam, c.xprec AS 'Precision', c.xscale AS Scale FROM sysobjects o INNER JOIN syscolumns c ON o.id = c.id INNER JOIN systypes t " + "ON c.xtype = t.xtype WHERE o.name IN (" + paramNames.ToString() + ") ORDER BY o.name, c.colorder";

			try
			{
				conn.Open();
				conn.ChangeDatabase(this.cboDatabases.Text);
				cmd.CommandText = selectCommand;
				cmd.Connection = conn;
				da.SelectCommand = cmd;
				DataSet filled = new DataSet();
				da.Fill(filled);
				// ds and selectionChanged change only on a successful fill. On failure both keep
				// their old values, so the next OK fetches again.
				ds = filled;
				selectionChanged = false;
			}
			catch (Exception exp)
			{
				MessageBox.Show(exp.Message);
			}
			finally
			{
				if ((conn != null))
				{
					conn.Close();
				}
			}
		}

		/// <summary>
		/// Rebuilds the tree with a single root, then one node per selected procedure and one child
		/// per non-sysname parameter found in tbl.
		/// </summary>
		private void FillTree(System.Data.DataTable tbl)
		{
			Tree.Nodes.Clear();
			System.Collections.ICollection colls;
			System.Windows.Forms.TreeNode node;
			TreeNode tn = new System.Windows.Forms.TreeNode("Procedurer");
			colls = lstProcedures.SelectedItems;
			TreeNode nd;

			foreach (Object col in colls)
			{
				node = new System.Windows.Forms.TreeNode(col.ToString());
				// The sysname rows are left out here for the same reason CreateConfigFile skips
				// them.
				DataRow[] drs = tbl.Select("type <> 'sysname' AND spname='" + col.ToString() + "'");
				foreach (DataRow dr in drs)
				{
					nd = new System.Windows.Forms.TreeNode(Convert.ToString(dr["Name"]));
					// Each parameter node carries its row wrapped in a Parameter object, which
					// Tree_AfterSelect hands to the property grid.
					nd.Tag = new Parameter(dr);

					node.Nodes.Add(nd);
				}
				tn.Nodes.Add(node);
			}
			Tree.Nodes.Add(tn);
		}

		private void btnShow_Click(object sender, System.EventArgs e)
		{
			GetParams();
			// If GetParams failed before any fetch had ever succeeded, ds is still null and the
			// tree is left as it was. After a failure that follows an earlier success, the tree is
			// rebuilt from the older ds.
			if ((ds != null))
			{
				FillTree(ds.Tables[0]);
			}
		}

		private void Tree_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			// Root and procedure nodes have no Tag, so selecting them leaves the grid showing the
			// previously selected parameter.
			if (e.Node.Tag != null)
			{
				PropertyGrid1.SelectedObject = e.Node.Tag;
			}
		}
	}
}
