using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using MiteRex.Data.SpUtility;
using Xunit;

namespace elbeRen.Tests
{
    /// <summary>
    /// elbeRen's jobs through its own form and handlers, as a user drives them, against the SQL
    /// Server stand-in. The modal dialogs (LogonForm, MessageBox, the save dialog) are answered
    /// from a timer, which their modal loops keep running.
    /// </summary>
    public sealed class ElbeRenFormTests : IClassFixture<SqlServerStandIn>, IDisposable
    {
        /// <summary>
        /// Flags for reading private fields and properties by reflection in Answer.
        /// </summary>
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly SqlServerStandIn sqlServer;
        private readonly elbeRenForm form = new elbeRenForm();
        private readonly List<string> messages = new List<string>();
        /// <summary>
        /// What Answer types into the logon form; a test changes it so that the next logon fails.
        /// </summary>
        private string password = "elbe-2024";
        /// <summary>
        /// The path typed into the save dialog; set by the saving test before it clicks.
        /// </summary>
        private string saveAs;

        public ElbeRenFormTests(SqlServerStandIn sqlServer)
        {
            this.sqlServer = sqlServer;
            // Shown so its controls exist and it is an open form that Act can tell apart from
            // dialogs.
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
        }

        [Fact]
        public void LogOn_ListsTheDatabasesOfTheServer()
        {
            Click("btnLogin");

            Assert.Empty(messages);
            Assert.Equal(new[] { "master", "Kunder", "Lager" }, Texts(Get<ComboBox>("cboDatabases").Items));
        }

        [Fact]
        public void LogOn_WithAWrongPassword_ShowsTheErrorAndEmptiesTheList()
        {
            Click("btnLogin");
            // The first logon fills the list; the second, with a wrong password, must empty it
            // again.
            password = "fel";
            Click("btnLogin");

            // Mono's SqlException repeats the server's text in its Message.
            Assert.StartsWith("Login failed for user 'elbe'.", Assert.Single(messages));
            Assert.Empty(Get<ComboBox>("cboDatabases").Items);
        }

        [Fact]
        public void ChoosingADatabase_ListsItsProceduresButNotTheDtOnes()
        {
            Choose("Kunder");
            Assert.Equal(new[] { "spKundHamta", "spKundSpara" }, Texts(Get<ListBox>("lstProcedures").Items));

            Choose("Lager");
            Assert.Equal(new[] { "spArtikelLista", "spLagerSaldo" }, Texts(Get<ListBox>("lstProcedures").Items));
            Assert.Empty(messages);
        }

        [Fact]
        public void Visa_ShowsTheSelectedProceduresWithTheirParameters()
        {
            Choose("Kunder", "spKundHamta", "spKundSpara");
            Click("btnShow");

            TreeNode root = Get<TreeView>("Tree").Nodes.Cast<TreeNode>().Single();
            Assert.Equal("Procedurer", root.Text);
            // An nvarchar parameter comes once, though the catalog's join also types it sysname.
            // Mono's DataTable.Select orders the rows by its filter's columns, so names are sorted.
            Assert.Equal(new[] { "spKundHamta: @KundId @Namn", "spKundSpara: @Aktiv @Kredit @KundId @Land @Namn @Rabatt" },
                root.Nodes.Cast<TreeNode>().Select(n => n.Text + ": " + string.Join(" ", Texts(n.Nodes).OrderBy(t => t, StringComparer.Ordinal))));

            // Selecting a parameter node is what puts its Parameter object into the property grid.
            Get<TreeView>("Tree").SelectedNode = root.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "@Namn");
            var shown = Assert.IsType<Parameter>(Get<PropertyGrid>("PropertyGrid1").SelectedObject);
            Assert.Equal("spKundHamta @Namn nvarchar 100 0 0 True True",
                string.Join(" ", shown.SpName, shown.Name, shown.Type, shown.Size, shown.Precision, shown.Scale, shown.Nullable, shown.OutParam));
        }

        [Fact]
        public void Visa_WithNoProcedureSelected_ShowsTheServersError()
        {
            Choose("Kunder");
            Click("btnShow");

            Assert.StartsWith("Incorrect syntax near ')'.", Assert.Single(messages));
            Assert.Empty(Get<TreeView>("Tree").Nodes);
        }

        [Fact]
        public void Generera_WritesTheParametersThatSpUtilBuildsItsCommandFrom()
        {
            Choose("Kunder", "spKundHamta", "spKundSpara");
            // A unique temp file so runs cannot collide; the finally block deletes it even when an
            // assertion fails.
            saveAs = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".config");
            try
            {
                // OK opens the save dialog, and Answer fills it with saveAs.
                Click("btnOK");

                XElement database = XDocument.Load(saveAs).Root.Element("database");
                Assert.Equal("Kunder", (string)database.Attribute("name"));
                Assert.Equal(new[]
                {
                    "spKundHamta @KundId int 4 Input 10 0 True KundId Current",
                    "spKundHamta @Namn nvarchar 50 Output 0 0 True Namn Current",
                    "spKundSpara @KundId int 4 Input 10 0 True KundId Current",
                    "spKundSpara @Namn nvarchar 50 Input 0 0 True Namn Current",
                    "spKundSpara @Land nchar 2 Input 0 0 True Land Current",
                    "spKundSpara @Rabatt decimal 5 Input 5 2 True Rabatt Current",
                    "spKundSpara @Aktiv bit 1 Input 1 0 True Aktiv Current",
                    "spKundSpara @Kredit float 8 Input 38 0 True Kredit Current",
                }, database.Elements("sproc").SelectMany(sproc => sproc.Elements("param").Select(p =>
                    (string)sproc.Attribute("name") + " " + string.Join(" ", p.Attributes().Select(a => a.Value)))));

                // spUtil reads the file back: each procedure's command has the parameters written.
                var util = new spUtil(saveAs, "Kunder");
                // For each procedure, name, type, direction, size, precision and scale from the
                // file must match the SqlParameter that spUtil builds, with the enum lower-cased
                // to match the file.
                foreach (XElement sproc in database.Elements("sproc"))
                    Assert.Equal(sproc.Elements("param").Select(p => string.Join(" ", new[] { "name", "SqlDbType", "direction", "size", "precision", "scale" }
                            .Select(a => (string)p.Attribute(a)))),
                        util.GenerateCmd((string)sproc.Attribute("name")).Parameters.Cast<SqlParameter>().Select(p =>
                            string.Join(" ", p.ParameterName, p.SqlDbType.ToString().ToLowerInvariant(), p.Direction, p.Size, p.Precision, p.Scale)));
            }
            finally
            {
                File.Delete(saveAs);
            }
        }

        private T Get<T>(string name) where T : Control
        {
            // Only top-level controls are searched; a wrong name gives null, and the cast passes
            // the null through.
            return (T)form.Controls[name];
        }

        private static string[] Texts(IEnumerable items)
        {
            // TreeNode.ToString adds a prefix, so a node's Text is used instead; other items go
            // through ToString.
            return items.Cast<object>().Select(i => i is TreeNode ? ((TreeNode)i).Text : i.ToString()).ToArray();
        }

        /// <summary>Logs on, chooses the database and selects the procedures in the list.</summary>
        private void Choose(string database, params string[] procedures)
        {
            // Logs on only while the list is still empty, so a second Choose in the same test
            // reuses the session.
            if (Get<ComboBox>("cboDatabases").Items.Count == 0)
                Click("btnLogin");
            // Setting SelectedItem runs the form's change handler, which may open dialogs, so it
            // goes through Act.
            Act(() => Get<ComboBox>("cboDatabases").SelectedItem = database);
            ListBox list = Get<ListBox>("lstProcedures");
            foreach (string procedure in procedures)
                list.SetSelected(list.Items.IndexOf(procedure), true);
        }

        private void Click(string button)
        {
            Act(() => Get<Button>(button).PerformClick());
        }

        /// <summary>
        /// Does what a user does; answers each dialog that it opens. A dialog that cannot be
        /// answered, or is still open after 20 seconds, is closed and fails the test.
        /// </summary>
        private void Act(Action action)
        {
            // Keeps the first failure the timer sees; later ones are dropped.
            Exception failure = null;
            DateTime giveUp = DateTime.UtcNow.AddSeconds(20);
            // A WinForms timer ticks on this UI thread, inside whatever modal loop the action has
            // opened.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    // ToList snapshots the open forms because answering or closing a dialog
                    // changes Application.OpenForms during the loop; the main form and hidden
                    // forms are skipped.
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToList())
                    {
                        try
                        {
                            // Checked on each tick, so a dialog that Answer leaves open is closed
                            // once the deadline passes.
                            if (DateTime.UtcNow > giveUp)
                                throw new TimeoutException(dialog.GetType().Name + " stayed open.");
                            Answer(dialog);
                        }
                        catch (Exception e)
                        {
                            failure = failure ?? e;
                            // Closing ends the dialog's modal loop so that action can return and
                            // the failure is rethrown after it.
                            dialog.Close();
                        }
                    }
                };
                timer.Start();
                // Blocks while dialogs are open; the timer keeps answering them in the meantime.
                action();
            }
            if (failure != null)
                throw new InvalidOperationException("A dialog could not be answered.", failure);
        }

        private void Answer(Form dialog)
        {
            if (dialog is LogonForm)
            {
                // Find searches nested controls too; taking [0] assumes each named control exists.
                dialog.Controls.Find("txtServer", true)[0].Text = sqlServer.Server;
                dialog.Controls.Find("txtUserId", true)[0].Text = "elbe";
                dialog.Controls.Find("txtPassword", true)[0].Text = password;
                ((Button)dialog.Controls.Find("btnOK", true)[0]).PerformClick();
            }
            else if (dialog.GetType().Name == "MessageBoxForm")
            {
                // Mono's MessageBox is a form that keeps its text in this field.
                messages.Add((string)dialog.GetType().GetField("msgbox_text", Hidden).GetValue(dialog));
                // Closing returns control to the handler that showed the message.
                dialog.Close();
            }
            else
            {
                // Mono's SaveFileDialog is a form too: type the file name, press Save.
                object dlgSave = typeof(elbeRenForm).GetProperty("dlgSave", Hidden).GetValue(form, null);
                ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Hidden).GetValue(dlgSave)).Text = saveAs;
                ((Button)typeof(FileDialog).GetField("openSaveButton", Hidden).GetValue(dlgSave)).PerformClick();
            }
        }
    }
}
