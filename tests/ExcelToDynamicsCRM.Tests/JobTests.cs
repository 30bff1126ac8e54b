/*
 * Drives the main form the way a user would and checks the grids, toolbar, files and the
 * organization's records afterwards. Each test starts a TestApp, loads a workbook built in memory,
 * then calls the form's handlers and private methods by name. The static ids are records the
 * sample organization is expected to hold, and AccountWorkbook puts a fixed account header above
 * the given rows. Order matters inside a test. Loading is expected to run the analysis, and only a
 * clean analysis enables the update. BackupTabs runs before SaveDataGridToCRM so that the backup
 * captures the records before they change.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CRMHelpers;
using McTools.Xrm.Connection;
using Microsoft.Xrm.Sdk;
using OfficeOpenXml;
using Xunit;
using static ExcelToDynamicsCRM.Tests.TestApp;

namespace ExcelToDynamicsCRM.Tests
{
    /// <summary>
    /// One test for each job of the program, run as the program runs it.
    /// </summary>
    public class JobTests
    {
        static readonly Guid Fabrikam = new Guid("acc00000-0000-0000-0000-000000000003");
        static readonly Guid JohnSmithOfFabrikam = new Guid("c0000000-0000-0000-0000-000000000002");
        static readonly Guid MariaGarcia = new Guid("c0000000-0000-0000-0000-000000000003");
        static readonly Guid SamTaylor = new Guid("5e000000-0000-0000-0000-000000000002");
        static readonly Guid SalesTeam = new Guid("7ea00000-0000-0000-0000-000000000001");

        /// <summary>
        /// Display names of ten account fields, in the column order that rows given to
        /// AccountWorkbook must follow; a shorter row leaves its last columns empty.
        /// </summary>
        static readonly object[] AccountHeader = { "Account Number", "Account Name", "Industry", "Do not allow Emails", "Status Reason", "Last Date Included in Campaign", "Primary Contact", "Owner", "Process", "Parent Account" };

        static string AccountWorkbook(params object[][] rows)
        {
            // The header goes first, so the given rows land at sheet rows two onwards of the
            // single sheet named account.
            return Workbook(Sheet("account", new[] { AccountHeader }.Concat(rows).ToArray()));
        }

        /// <summary>
        /// Clicks an item of the grid's context menu, opened on the grid as a right-click opens it.
        /// </summary>
        static void Menu(TestApp app, DataGridView grid, string item)
        {
            var menu = app.Get<ContextMenuStrip>("contextMenuStrip1");
            // Sets the menu's SourceControl through its non-public setter, so the menu reports
            // this grid as its source just as after a right-click on it.
            typeof(ContextMenuStrip).GetMethod("SetSourceControl", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(menu, new object[] { grid });
            // First throws when no item has exactly this text, so a renamed menu item fails the
            // test here.
            menu.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();
        }

        [Fact]
        public void Start_OpensTheMainWindowWithItsToolbarConsoleTabsAndStatusBar()
        {
            // With null no organization is connected, so every toolbar button but About is
            // expected to be disabled.
            using (var app = new TestApp(null))
            {
                Assert.Matches(@"^Excel to MS Dynamics CRM \(\d+\.\d+\.\d+\.\d+\)$", app.Form.Text);
                Assert.False(app.Get<ToolStripLabel>("LoadFileLabel").Enabled);
                Assert.False(app.Get<ToolStripLabel>("AnalyseFileLabel").Enabled);
                Assert.False(app.Get<ToolStripLabel>("UpdateCRMDataLabel").Enabled);
                Assert.False(app.Get<ToolStripLabel>("ExportToExcelLabel").Enabled);
                Assert.True(app.Get<ToolStripLabel>("AboutLabel").Enabled);
                Assert.True(app.Get<TextBox>("ConsoleBox").Visible);
                Assert.True(app.Get<TabControl>("tabControl").Visible);
                var statusBar = app.Form.Controls.OfType<CrmConnectionStatusBar>().Single();
                // The status bar fills this drop-down from connections.xml beside the program when
                // it is built, so that file must hold a connection with this name.
                Assert.Contains(statusBar.Items.OfType<ToolStripDropDownButton>().Single().DropDownItems.Cast<ToolStripItem>(), i => i.Text == "Sample organization");
            }
        }

        [Fact]
        public void Connect_ShowsTheUserAndEnablesLoadFile()
        {
            using (var app = new TestApp())
            {
                // Once connected, the user's full name follows the version, three spaces after the
                // closing parenthesis.
                Assert.EndsWith(")   Alex Martin", app.Form.Text);
                // 1033, English, is the language code the form is expected to hold after
                // connecting to the sample organization.
                Assert.Equal(1033, app.Get<int>("_defaultLanguage"));
                Assert.True(app.Get<ToolStripLabel>("LoadFileLabel").Enabled);
                // The status button reads Connected to plus the connection's name, as
                // SetConnectionStatus builds it.
                Assert.Contains(app.Form.Controls.OfType<CrmConnectionStatusBar>().Single().Items.Cast<ToolStripItem>(), i => i.Text == "Connected to Sample");
            }
        }

        [Fact]
        public void LoadFile_MakesATabOfEachSheetWithItsColumnsRowsAndDates()
        {
            using (var app = new TestApp())
            {
                // Two sheets in one workbook; the first keeps its capital letter in its name and
                // holds a real date cell.
                app.Load(Workbook(
                    Sheet("Account", new object[] { "Account Name", "Last Date Included in Campaign" }, new object[] { "Fabrikam", new DateTime(2025, 3, 1) }),
                    Sheet("contact", new object[] { "Full Name" }, new object[] { "Maria Garcia" }, new object[] { "John Doe" })));

                // Tabs follow the sheet order and keep each sheet's name exactly as written.
                Assert.Equal(new[] { "Account", "contact" }, app.Get<TabControl>("tabControl").TabPages.Cast<TabPage>().Select(p => p.Text));
                var accounts = app.Grid("Account");
                Assert.Equal(new[] { "Account Name", "Last Date Included in Campaign" }, accounts.Columns.Cast<DataGridViewColumn>().Select(c => c.Name));
                // The date cell keeps a DateTime value rather than text or an Excel serial number.
                Assert.Equal(new DateTime(2025, 3, 1), accounts.Rows[0].Cells[1].Value);
                Assert.Equal(2, app.Grid("contact").Rows.Count);
                Assert.True(app.Get<ToolStripLabel>("UpdateCRMDataLabel").Enabled);
            }
        }

        [Fact]
        public void Analyze_MarksUnknownColumnsAndWrongValues()
        {
            using (var app = new TestApp())
            {
                // Colour matches no account field and Farming is not an Industry option, so
                // loading alone is expected to flag both.
                app.Load(Workbook(Sheet("account", new object[] { "Account Name", "Industry", "Colour" }, new object[] { "Fabrikam", "Farming", "Blue" })));

                var grid = app.Grid("account");
                Assert.Equal(Color.Red, grid.Columns["Colour"].HeaderCell.Style.BackColor);
                Assert.Contains("No field Colour on the object account", grid.Columns["Colour"].HeaderCell.ToolTipText);
                Assert.Equal(Color.Red, grid.Rows[0].Cells[1].Style.BackColor);
                Assert.Contains("Column Industry on line 0 isn't a correct option", grid.Rows[0].Cells[1].ToolTipText);
                Assert.Contains("Column Industry on line 0 isn't a correct option", app.Console);
                // Any flagged cell or column keeps the update button disabled.
                Assert.False(app.Get<ToolStripLabel>("UpdateCRMDataLabel").Enabled);
            }
        }

        [Fact]
        public void UpdateCRM_BacksUpThenUpdatesOrCreatesEachRowAndShowsTheResult()
        {
            using (var app = new TestApp())
            {
                // A random id that the Process column is expected to save unchanged.
                var process = Guid.NewGuid();
                // An extra account whose name equals a contact's name, so the test can check that
                // Parent Account resolves to this account and not to the contact.
                var mariaGarciaAccount = app.Service.Create(new Entity("account") { ["name"] = "Maria Garcia" });
                // The first row's Account Number matches an existing record, so that record is
                // updated; the second row's matches none, so a record is created. The second row
                // has nine values, leaving Parent Account empty, and gives its Primary Contact as
                // an id string instead of a name.
                var file = AccountWorkbook(
                    new object[] { "F-001", "Fabrikam Ltd", "Consulting", "Do Not Allow", "Inactive", new DateTime(2025, 3, 1), "Maria Garcia", "Sam Taylor", process.ToString(), "Maria Garcia" },
                    new object[] { "N-001", "Northwind", "Accounting", "Allow", "Active", null, JohnSmithOfFabrikam.ToString(), "Sales Team", null });
                app.Load(file);
                Assert.True(app.Get<ToolStripLabel>("UpdateCRMDataLabel").Enabled);

                // Runs before the save so the backup holds the matched records as they were before
                // the update.
                app.Call("BackupTabs");
                // True means every row was saved; a single failed row makes it false.
                Assert.True((bool)app.Call("SaveDataGridToCRM", "account", app.Grid("account")));

                // Exactly one backup is expected, written beside the loaded workbook under a name
                // starting with ImportBackup.
                var backup = Directory.GetFiles(Path.GetDirectoryName(file), "ImportBackup*.xlsx").Single();
                using (var package = new ExcelPackage(new FileInfo(backup)))
                {
                    var sheet = package.Workbook.Worksheets["account"];
                    // The backup uses logical names as headers and puts the record id first, so
                    // its columns sit one to the right of the input's: column 3 holds name and
                    // column 4 industrycode.
                    Assert.Equal("accountid", sheet.Cells[1, 1].Text);
                    Assert.Equal(Fabrikam.ToString(), sheet.Cells[2, 1].Text);
                    Assert.Equal("Fabrikam", sheet.Cells[2, 3].Text);
                    // The backed-up Industry is the label of the value held before the update, not
                    // the new one.
                    Assert.Equal("Manufacturing", sheet.Cells[2, 4].Text);
                }

                var updated = app.Service.Retrieve("account", Fabrikam, new Microsoft.Xrm.Sdk.Query.ColumnSet(true));
                Assert.Equal("Fabrikam Ltd", updated["name"]);
                // Labels become values: Consulting is option 2, Do Not Allow is true and the
                // Inactive status reason is 2.
                Assert.Equal(2, updated.GetAttributeValue<OptionSetValue>("industrycode").Value);
                Assert.True(updated.GetAttributeValue<bool>("donotemail"));
                Assert.Equal(2, updated.GetAttributeValue<OptionSetValue>("statuscode").Value);
                Assert.Equal(new DateTime(2025, 3, 1), updated["lastusedincampaign"]);
                Assert.Equal(MariaGarcia, updated.GetAttributeValue<EntityReference>("primarycontactid").Id);
                // Parent Account resolves by name to the account created above, and the result is
                // compared as an EntityReference by entity name and id.
                Assert.Equal(new EntityReference("account", mariaGarciaAccount), updated["parentaccountid"]);
                // An owner name resolves to a user here and to a team in the created row, and
                // ownerid keeps which of the two it is.
                Assert.Equal(new EntityReference("systemuser", SamTaylor), updated["ownerid"]);
                // Process is stored as a bare Guid, not as a reference.
                Assert.Equal(process, updated["processid"]);

                // The new record is found by its account number, which shows that the second row
                // was created rather than matched.
                var created = app.Records("account", "accountnumber", "N-001").Single();
                Assert.Equal("Northwind", created["name"]);
                Assert.Equal(JohnSmithOfFabrikam, created.GetAttributeValue<EntityReference>("primarycontactid").Id);
                Assert.Equal(new EntityReference("team", SalesTeam), created["ownerid"]);

                var grid = app.Grid("account");
                // Results go into two columns appended to the grid: the outcome, green on success,
                // and a link to the record.
                Assert.Equal("Success", grid.Rows[1].Cells["Result CRM Upsert"].Value);
                Assert.Equal(Color.Green, grid.Rows[1].Cells["Result CRM Upsert"].Style.BackColor);
                // The link holds the server address, the entity name and the id wrapped in
                // URL-encoded braces, %7b and %7d.
                Assert.Equal("http://localhost:5555/main.aspx?etn=account&id=%7b" + created.Id + "%7d&rof=false&pagetype=entityrecord",
                    ((Uri)grid.Rows[1].Cells["Direct Link to entity"].Value).AbsoluteUri);
            }
        }

        [Fact]
        public void ExportToExcel_SavesEveryTabWithAStyledHeaderDatesAndAFilter()
        {
            using (var app = new TestApp())
            {
                app.Load(Workbook(
                    Sheet("account", new object[] { "Account Name", "Last Date Included in Campaign" }, new object[] { "Fabrikam", new DateTime(2025, 3, 1) }),
                    Sheet("contact", new object[] { "Full Name" }, new object[] { "Maria Garcia" })));

                // The worksheet ExportDataGrid returns for each tab is copied into a fresh package
                // under its own name, because EPPlus's Add with a source sheet makes a copy. That
                // package is then saved to a temporary file and read back.
                var export = new ExcelPackage();
                foreach (var tab in new[] { "account", "contact" })
                {
                    var worksheet = (ExcelWorksheet)app.Call("ExportDataGrid", tab, app.Grid(tab));
                    export.Workbook.Worksheets.Add(worksheet.Name, worksheet);
                }
                var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
                export.SaveAs(new FileInfo(file));

                using (var package = new ExcelPackage(new FileInfo(file)))
                {
                    var sheet = package.Workbook.Worksheets["account"];
                    Assert.Equal("Account Name", sheet.Cells[1, 1].Text);
                    Assert.True(sheet.Cells[1, 1].Style.Font.Bold);
                    // The date comes back as a DateTime, and its number format is only checked for
                    // a year part.
                    Assert.Equal(new DateTime(2025, 3, 1), sheet.Cells[2, 2].GetValue<DateTime>());
                    Assert.Contains("yy", sheet.Cells[2, 2].Style.Numberformat.Format);
                    // The filter covers the header and all data: two columns and one data row give
                    // A1:B2.
                    Assert.Equal("A1:B2", sheet.AutoFilterAddress.Address);
                    Assert.Equal("Maria Garcia", package.Workbook.Worksheets["contact"].Cells[2, 1].Text);
                }
            }
        }

        [Fact]
        public void CutCopyPaste_MoveTabSeparatedValuesBetweenCells()
        {
            using (var app = new TestApp())
            {
                // Two rows of two columns, between which copy, paste, cut and the menu actions
                // move values.
                app.Load(Workbook(Sheet("contact", new object[] { "Full Name", "Email" }, new object[] { "Maria Garcia", "maria@example.com" }, new object[] { "John Doe", "john@example.com" })));
                var grid = app.Grid("contact");

                grid.ClearSelection();
                grid.Rows[0].Cells[0].Selected = true;
                grid.Rows[0].Cells[1].Selected = true;
                // Ctrl+C goes through the grid's KeyDown handler, called by name, and copies the
                // two selected cells as one tab-separated line.
                app.Call("dataGridView1_KeyDown", grid, new KeyEventArgs(Keys.Control | Keys.C));
                // TrimEnd drops whatever the copy appends at the end, such as a line break.
                Assert.Equal("Maria Garcia\tmaria@example.com", Clipboard.GetText().TrimEnd());

                grid.ClearSelection();
                grid.Rows[1].Cells[0].Selected = true;
                grid.Rows[1].Cells[1].Selected = true;
                // Ctrl+V spreads the tab-separated text over the two selected cells of row 1, from
                // left to right.
                app.Call("dataGridView1_KeyDown", grid, new KeyEventArgs(Keys.Control | Keys.V));
                Assert.Equal("Maria Garcia", grid.Rows[1].Cells[0].Value);
                // The last pasted value may keep a trailing line break, so it is trimmed before
                // comparing.
                Assert.Equal("maria@example.com", grid.Rows[1].Cells[1].Value.ToString().TrimEnd());

                grid.ClearSelection();
                grid.Rows[0].Cells[1].Selected = true;
                // Cut leaves an empty string in the cell, not null, and the following Copy of that
                // empty cell puts blank text on the clipboard.
                Menu(app, grid, "Cut");
                Assert.Equal("", grid.Rows[0].Cells[1].Value);
                Menu(app, grid, "Copy");
                Assert.Equal("", Clipboard.GetText().Trim());
                // Paste also takes plain text set on the clipboard from outside the grid.
                Clipboard.SetText("Jane Roe");
                grid.ClearSelection();
                grid.Rows[1].Cells[0].Selected = true;
                Menu(app, grid, "Paste");
                Assert.Equal("Jane Roe", grid.Rows[1].Cells[0].Value);

                foreach (var row in new[] { 0, -1 })
                {
                    // Row 0 is a data cell and row -1 the column header. A right-click on the cell
                    // makes it current, and one on the header leaves the current cell where it
                    // was.
                    app.Call("dataGridView_CellRightClick", grid, new DataGridViewCellMouseEventArgs(1, row, 0, 0, new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0)));
                    Assert.Same(grid.Rows[0].Cells[1], grid.CurrentCell);
                }
            }
        }

        [Fact]
        public void OpenInCRM_OpensALinkTheRecordOfTheKeyOrOfALookup()
        {
            // Collects the links the program opens, which Opened reads back.
            var opened = CaptureBrowser();
            using (var app = new TestApp())
            {
                app.Load(Workbook(Sheet("account", new object[] { "Account Number", "Primary Contact", "Website" },
                    new object[] { "F-001", "Maria Garcia", "https://www.example.com/" })));
                var grid = app.Grid("account");
                // Column 0 is the key, Account Number, column 1 the Primary Contact lookup and
                // column 2 a plain web address.
                foreach (var column in new[] { 0, 1, 2 })
                {
                    grid.ClearSelection();
                    grid.CurrentCell = grid.Rows[0].Cells[column];
                    Menu(app, grid, "Open In CRM");
                    // Opened is asked for the count expected so far: one more link after each
                    // click.
                    Opened(opened, column + 1);
                }
                // The key opens the account matched by its number, and the lookup opens the
                // contact matched by name. A cell of any other column opens its own text as an
                // address.
                Assert.Equal(new[]
                {
                    "http://localhost:5555/main.aspx?etn=account&id=%7b" + Fabrikam + "%7d&rof=false&pagetype=entityrecord",
                    "http://localhost:5555/main.aspx?etn=contact&id=%7b" + MariaGarcia + "%7d&rof=false&pagetype=entityrecord",
                    "https://www.example.com/"
                }, Opened(opened, 3));
                // A click on the website cell's content opens its address again, so the fourth
                // link equals the third.
                typeof(DataGridView).GetMethod("OnCellContentClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(grid, new object[] { new DataGridViewCellEventArgs(2, 0) });
                Assert.Equal(new[] { "https://www.example.com/", "https://www.example.com/" }, Opened(opened, 4).Skip(2));
            }
        }

        [Fact]
        public void GetPossibleValues_ListsTheChoicesAndWritesThePickedOneIntoTheCell()
        {
            using (var app = new TestApp())
            {
                app.Load(Workbook(Sheet("account", new object[] { "Account Name", "Industry", "Primary Contact" }, new object[] { "Fabrikam", "Farming", "John Smith" })));
                var grid = app.Grid("account");

                grid.CurrentCell = grid.Rows[0].Cells[1];
                // On an option column the search window lists the field's option labels.
                Menu(app, grid, "Get Possible Values from CRM");
                var options = Application.OpenForms.OfType<SearchForm>().Single();
                var optionGrid = options.Controls.OfType<TabControl>().Single().TabPages[0].Controls.OfType<DataGridView>().Single();
                Assert.Equal(new[] { "Accounting", "Consulting", "Manufacturing" }, optionGrid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value));
                // Choosing the second row and pressing the window's only button writes that label
                // into the grid cell.
                optionGrid.CurrentCell = optionGrid.Rows[1].Cells[0];
                options.Controls.OfType<Button>().Single().PerformClick();
                Assert.Equal("Consulting", grid.Rows[0].Cells[1].Value);

                // On a lookup column the window lists matching records instead, with id, name,
                // type, state, creation date and a link.
                grid.CurrentCell = grid.Rows[0].Cells[2];
                Menu(app, grid, "Get Possible Values from CRM");
                var candidates = Application.OpenForms.OfType<SearchForm>().Single();
                var candidateGrid = candidates.Controls.OfType<TabControl>().Single().TabPages[0].Controls.OfType<DataGridView>().Single();
                Assert.Equal(new[] { "ID", "Name", "Type", "State", "CreatedOn", "Link" }, candidateGrid.Columns.Cast<DataGridViewColumn>().Select(c => c.Name));
                // The name matches two contacts, so both are listed and none is chosen for the
                // user.
                Assert.Equal(2, candidateGrid.Rows.Count);
                Assert.Equal(new object[] { JohnSmithOfFabrikam, "John Smith", "contact", "Active", new DateTime(2024, 2, 21, 9, 0, 0, DateTimeKind.Utc) },
                    candidateGrid.Rows[1].Cells.Cast<DataGridViewCell>().Take(5).Select(c => c.Value));
                var opened = CaptureBrowser();
                // SearchForm's private handlers are invoked by reflection, as a click in column 5,
                // Link, and a double-click on row 1 would invoke them.
                typeof(SearchForm).GetMethod("dataGridView_CellContentClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(candidates, new object[] { candidateGrid, new DataGridViewCellEventArgs(5, 1) });
                // This link writes its braces in upper case, %7B and %7D, unlike the links the
                // main form builds.
                Assert.Equal(new[] { "http://localhost:5555/main.aspx?etn=contact&id=%7B" + JohnSmithOfFabrikam + "%7D&rof=false&pagetype=entityrecord" }, Opened(opened, 1));
                candidateGrid.CurrentCell = candidateGrid.Rows[1].Cells[1];
                typeof(SearchForm).GetMethod("dataGridView_CellDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(candidates, new object[] { candidateGrid, new DataGridViewCellEventArgs(1, 1) });
                // A double-click writes the chosen record's id, a Guid, into the cell, not its
                // name.
                Assert.Equal(JohnSmithOfFabrikam, grid.Rows[0].Cells[2].Value);

                // A new analysis accepts the Guid in the lookup column, so the update is enabled
                // again and the save sets exactly that contact.
                app.Call("AnalyseTabs");
                Assert.True(app.Get<ToolStripLabel>("UpdateCRMDataLabel").Enabled);
                Assert.True((bool)app.Call("SaveDataGridToCRM", "account", grid));
                Assert.Equal(JohnSmithOfFabrikam, app.Service.Retrieve("account", Fabrikam, new Microsoft.Xrm.Sdk.Query.ColumnSet(true)).GetAttributeValue<EntityReference>("primarycontactid").Id);

                grid.Rows[0].Cells[2].Value = "Maria Garcia";
                Menu(app, grid, "Get Possible Values from CRM");
                var single = Application.OpenForms.OfType<SearchForm>().Single();
                // A name matching one record still opens the window, now with a single row that
                // holds the record's id.
                Assert.Equal(MariaGarcia, single.Controls.OfType<TabControl>().Single().TabPages[0].Controls.OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Single().Cells[0].Value);
                single.Controls.OfType<Button>().Single().PerformClick();
                // The button writes the id even though the cell held a name.
                Assert.Equal(MariaGarcia, grid.Rows[0].Cells[2].Value);
            }
        }

        [Fact]
        public void About_OpensTheAboutWindowAtTheCursor()
        {
            // The About window needs no connection.
            using (var app = new TestApp(null))
            {
                app.Call("AboutLabel_Click", app.Form, EventArgs.Empty);
                var about = Application.OpenForms.OfType<AboutForm>().Single();
                // The window opens with its top-left corner at the mouse pointer.
                Assert.Equal(Cursor.Position, about.Location);
                Assert.Contains(about.Controls.OfType<System.Windows.Forms.Label>(), l => l.Text == "Version " + typeof(MainForm).Assembly.GetName().Version);
                // Its only button closes it.
                about.Controls.OfType<Button>().Single().PerformClick();
                Assert.Empty(Application.OpenForms.OfType<AboutForm>());
            }
        }

        [Fact]
        public void Logs_ShowDebugLinesAndWriteEveryLineToTheLogFile()
        {
            using (var app = new TestApp())
            {
                app.Load(Workbook(Sheet("account", new object[] { "Account Name", "Industry" }, new object[] { "Fabrikam", "Farming" })));

                // Debug-level lines appear in the console with their level between spaces.
                Assert.Contains(" Debug ", app.Console);
                Assert.Contains("AnalyseDataGrid tab: account", app.Console);
                // The log file's path comes from the filelog setting, and that file receives the
                // analysis lines and the errors alike.
                var log = File.ReadAllText(ConfigurationManager.AppSettings["filelog"]);
                Assert.Contains("AnalyseDataGrid tab: account", log);
                Assert.Contains("Column Industry on line 0 isn't a correct option", log);
            }
        }

        [Fact]
        public void LabelHelper_GivesLabelsInTheUsersLanguageAndValuesOfLabels()
        {
            using (var app = new TestApp())
            {
                // 1036 is French, so labels come in French wherever the metadata has one.
                var labels = new LabelHelper(1036, app.Service);
                Assert.Equal("Nom du compte", labels.GetLabelOfField("account", "name"));
                Assert.Equal("Description", labels.GetLabelOfField("account", "description"));
                // Value 2 yields the default language label even though the helper was made for
                // French.
                Assert.Equal("Consulting", labels.GetValueofOptionorPicklistInDefaultlanguage("account", "industrycode", 2));
                Assert.Equal(2, labels.GetValueofPicklistLabelinUserorDefaultLanguage("account", "industrycode", "Consulting"));
                Assert.Equal("Inactive", labels.GetValueofStatusInDefaultLanguage("account", "statuscode", 2));
                // State labels map back to state codes, where Inactive is 1, apart from status
                // reasons, where Inactive is 2.
                Assert.Equal(1, labels.GetValueofStateLabelinUserorDefaultLanguage("account", "statecode", "Inactive"));
            }
        }
    }
}
