/*
 * Loads an Excel workbook, ties each worksheet to a CRM entity and each header cell to an
 * attribute display label, shows every sheet as an editable grid, checks the cell values against
 * CRM metadata, and then backs up and creates or updates the matching CRM records. Nothing can be
 * loaded until ConnectionSucceed has set the service, the context and the two helpers and has
 * passed the role check. Loading fills three hashtables keyed by worksheet name, which every later
 * step reads through the tab text. It then builds one tab per sheet and runs the analysis, which
 * enables the update button only when every grid passes. An update writes a timestamped backup of
 * the current CRM values, upserts each row using its first column as the matching key, and records
 * the outcome in two columns it adds to the grid. Export, clipboard keys, link opening and a value
 * search work on the grids through a shared context menu.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using McTools.Xrm.Connection;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Client.Services;
using Microsoft.Xrm.Client;
using CRMHelpers;
using WaitingBox;

namespace ExcelToDynamicsCRM
{
    public partial class MainForm : Form
    {
        // Specific for Debug
        private string displayDebuglog = "";
        /// <summary>
        /// Path of a log file; when it is non-empty, both WriteLog and DebugLog append each message
        /// to it, opening and closing the file once per message. An empty value turns file logging
        /// off.
        /// </summary>
        private string filelog = "";
        #region variable
        /// <summary>
        /// Raises the step, failure and success events wired in the constructor; service,
        /// crmContext and the helpers stay null until the success event has run.
        /// </summary>
        ConnectionManager cManager;
        /// <summary>
        /// Status bar built on the same manager; the step and failure handlers write their text to
        /// it and the success handler marks it as connected.
        /// </summary>
        CrmConnectionStatusBar ccsb;
        /// <summary>
        /// Raw organization service, used directly only in ConnectionSucceed for the user,
        /// organization and role queries.
        /// </summary>
        IOrganizationService service;
        /// <summary>
        /// Context built over the service; it does every Retrieve, Create, Update and Execute of
        /// the load, backup and save paths, and it is passed to both helpers and to SearchForm.
        /// </summary>
        CrmOrganizationServiceContext crmContext;
        /// <summary>
        /// Workbook read by LoadFileLabel_Click; it is the source of the hashtables and the grids,
        /// and it is not written back.
        /// </summary>
        private ExcelPackage pck;
        /// <summary>
        /// Rebuilt by BackupTabs and again by ExportTabs, so it holds the package of whichever ran
        /// last.
        /// </summary>
        private ExcelPackage pckbackup;
        //CrmHelpers
        private LabelHelper lbhelp;
        /// <summary>
        /// Created, together with lbhelp, in ConnectionSucceed, so every method that calls a helper
        /// needs a successful connection first.
        /// </summary>
        private EntityHelper ethelp;
        /// <summary>
        /// Stays 1033 until ConnectionSucceed replaces it with the organization's localeid; it
        /// picks which localized label becomes a header key, and it is passed to LabelHelper.
        /// </summary>
        private int _defaultLanguage = 1033;

        /// <summary>
        /// Base address of the connected server, built in ConnectionSucceed; record links are
        /// formed by appending the main.aspx query to it.
        /// </summary>
        private string crmurl;

        /// <summary>
        /// Keyed by worksheet name and holding the resolved entity metadata; in this file it is
        /// only filled and handed on to SearchForm.
        /// </summary>
        private Hashtable EntityMetadataAttributesListinExcelPackage = new Hashtable();
        /// <summary>
        /// Keyed by worksheet name and holding the helper's relationship result, which every reader
        /// casts to EntityMetadata. A key is present only for sheets that resolved to an entity, so
        /// analysis, backup, save and the link helpers all use it as the "sheet is valid" test.
        /// EntityColumnsListinExcelPackage, below, is keyed the same way and maps each display
        /// label to its AttributeMetadata.
        /// </summary>
        private Hashtable EntityMetadataRelationShipListinExcelPackage = new Hashtable();

        // Labels|Fieldsnames
        private Hashtable EntityColumnsListinExcelPackage = new Hashtable();

        // Backup filename
        private string Filename;
        #endregion
        #region Main

        /// <summary>
        /// Runs InitializeComponent before anything else, because the title and the Controls
        /// collection it extends come from there. Any exception while reading settings or building
        /// the connection manager is reported in a box, and the form still opens, without a manager
        /// or status bar.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            // Specific for Debug
            try
            {
                // Missing settings leave both strings empty, which turns off on-screen debug
                // output and file logging; displayDebuglog is compared with "true"
                // case-insensitively in DebugLog.
                if (System.Configuration.ConfigurationManager.AppSettings["displayDebuglog"] != null)
                {
                    displayDebuglog = System.Configuration.ConfigurationManager.AppSettings["displayDebuglog"];
                }
                if (System.Configuration.ConfigurationManager.AppSettings["filelog"] != null)
                {
                    filelog = System.Configuration.ConfigurationManager.AppSettings["filelog"];
                }

                // Appends the assembly version in parentheses; ConnectionSucceed later appends the
                // user's full name after it.
                this.Text = this.Text + " (" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")";
                // The form is passed to the manager as its owner; the three handlers are attached
                // once here, and the success handler is the only way the rest of the form becomes
                // usable.
                cManager = new ConnectionManager(this);
                cManager.ConnectionSucceed += cManager_ConnectionSucceed;
                cManager.ConnectionFailed += cManager_ConnectionFailed;
                cManager.StepChanged += cManager_StepChanged;

                // The status bar listens to the same manager and is added after the designer
                // controls.
                ccsb = new CrmConnectionStatusBar(cManager);
                Controls.Add(ccsb);
            }
            catch (Exception error)
            {
                // The application keeps running after this box, but without a connection manager
                // no connection can enable Load.
                MessageBox.Show(this, "Error while intializing application: " + error.Message, "Error",
                    MessageBoxButtons.OK,
                   MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Updates the text of status message box depending on status of
        /// CRM attempt to connect
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="e">Connection status</param>
        private void cManager_StepChanged(object sender, StepChangedEventArgs e)
        {
            // Passes the manager's current step text to the status bar as the connection
            // progresses.
            ccsb.SetMessage(e.CurrentStep);
        }

        /// <summary>
        /// Displays connection failure if any
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="e">Connection's error message</param>
        private void cManager_ConnectionFailed(object sender, ConnectionFailedEventArgs e)
        {
            // A failed connection shows its reason on the status bar and in a box, and it switches
            // Load off again, so no workbook can be loaded without a live connection.
            ccsb.SetMessage(e.FailureReason);
            LoadFileLabel.Enabled = false;
            MessageBox.Show(e.FailureReason, "Error",
                   MessageBoxButtons.OK,
                  MessageBoxIcon.Error);
        }

        /// <summary>
        /// Connects to the CRM if connection parameters are correct
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="e">Contains Organization service proxy</param>
        private void cManager_ConnectionSucceed(object sender, ConnectionSucceedEventArgs e)
        {
            // Organization service
            service = e.OrganizationService;
            //Context
            crmContext = new CrmOrganizationServiceContext(service);
            // Marks the status bar as connected with these connection details before the user and
            // role queries run.
            ccsb.SetConnectionStatus(true, e.ConnectionDetail);
            // The base address is the scheme, then the server name, then a colon and the port only
            // when a port is set; an empty port adds no trailing colon.
            crmurl = e.ConnectionDetail.UseSsl ? "https://" : "http://";
            crmurl += e.ConnectionDetail.ServerName;
            crmurl += String.IsNullOrEmpty(e.ConnectionDetail.ServerPort) ? "" : ":" + e.ConnectionDetail.ServerPort;

            // Check user info
            var whoAmIRequest = new WhoAmIRequest();
            // WhoAmI supplies the user id, used for the name in the title, and the organization
            // id, used for the locale.
            var whoAmIResponse = (WhoAmIResponse)service.Execute(whoAmIRequest);
            // Only fullname is requested, and it is appended to the title after the version.
            var user = service.Retrieve("systemuser", whoAmIResponse.UserId, new ColumnSet("fullname"));
            this.Text = this.Text + "   " + user.GetAttributeValue<string>("fullname");

            // Check Right 
            var organizationid = whoAmIResponse.OrganizationId;
            // Retrieves every column of the organization, though only localeid is read from it
            // below.
            var organization = service.Retrieve("organization", organizationid, new ColumnSet(true));
            // Looks for roles whose name matches "ExcelToCRMImport" with the Like operator; their
            // presence decides whether the tool is restricted.
            var queryrole = new QueryExpression
            {
                EntityName = "role",
                ColumnSet = new ColumnSet(new string[] { "roleid", "name" }),
                Criteria = new FilterExpression
                {
                    Conditions = {
                                    new ConditionExpression {
                                         AttributeName = "name",
                                         Operator = ConditionOperator.Like,
                                         Values = {"ExcelToCRMImport"} 
                                         }
                                    }
                }
            };
            // Access rule: when no such role exists, every connected user may use the tool; when
            // one or more exist, the user must hold at least one of them.
            var collectionrole = service.RetrieveMultiple(queryrole);
            // Starts as allowed, for the case where no gating role is defined.
            var testaccesrole = true;
            if (collectionrole.Entities.Count() > 0)
            {
                // Gating roles exist, so access is denied unless one of the checks below finds a
                // matching assignment.
                testaccesrole = false;
                foreach (var role in collectionrole.Entities)
                {
                    // Asks systemuserroles for a link between this role and the calling user;
                    // EqualUserId compares systemuserid with the user running the query.
                    var querycheckrole = new QueryExpression
                    {
                        EntityName = "systemuserroles",
                        ColumnSet = new ColumnSet(new string[] { "roleid", "systemuserid" }),
                        Criteria = new FilterExpression
                        {
                            FilterOperator = LogicalOperator.And,
                            Conditions = {
                                            new ConditionExpression {
                                                 AttributeName = "roleid",
                                                 Operator = ConditionOperator.Equal,
                                                 Values = {role.Id}
                                                 },
                                            new ConditionExpression {
                                                 AttributeName = "systemuserid",
                                                 Operator = ConditionOperator.EqualUserId
                                                 }
                                            }
                        }
                    };
                    var checkrole = service.RetrieveMultiple(querycheckrole);
                    // One matching row is enough; the loop still visits the remaining roles, but
                    // it can only set the flag to true.
                    if (checkrole.Entities.Count() > 0)
                    {
                        testaccesrole = true;
                    }
                }
            }
            // The organization locale becomes the label language, and both helpers are built with
            // it whether or not the access check passed.
            _defaultLanguage = organization.GetAttributeValue<int>("localeid");
            lbhelp = new LabelHelper(_defaultLanguage, crmContext);
            ethelp = new EntityHelper(crmContext);
            // Only a user who passes the role check gets Load enabled; otherwise Load stays off
            // and a box explains why.
            if (testaccesrole)
            {
                LoadFileLabel.Enabled = true;

            }
            else
            {
                LoadFileLabel.Enabled = false;
                MessageBox.Show("You haven't the permissions to use this tool, please contact your CRM Administrator", "Error",
                   MessageBoxButtons.OK,
                  MessageBoxIcon.Error);
            }
        }
        #endregion


        #region Intelligence of the Tool
        /// <summary>
        /// Load your CRM data in Excel pakage
        /// </summary>
        /// <param name="currentpackage">The current excel package</param>
        private void LoadHashtableFromExcel(ExcelPackage currentpackage)
        {
            // Each worksheet name becomes the key in all three hashtables, and it later becomes
            // the tab text that analysis and save use to find them again.
            foreach (ExcelWorksheet worksheet in currentpackage.Workbook.Worksheets)
            {
                // Clear if already add
                if (EntityMetadataAttributesListinExcelPackage.ContainsKey(worksheet.Name))
                {
                    EntityMetadataAttributesListinExcelPackage.Remove(worksheet.Name);
                }
                if (EntityColumnsListinExcelPackage.ContainsKey(worksheet.Name))
                {
                    EntityColumnsListinExcelPackage.Remove(worksheet.Name);
                }
                if (EntityMetadataRelationShipListinExcelPackage.ContainsKey(worksheet.Name))
                {
                    EntityMetadataRelationShipListinExcelPackage.Remove(worksheet.Name);
                }
                // Load Entity information
                EntityMetadata entityMetadataAttributes;
                // A sheet can be named either by the entity's logical name or by its display name;
                // the logical name is tried first and the display name is used only when that
                // fails.
                if (ethelp.DoesEntityExistsbyLogicalName(worksheet.Name))
                {
                    entityMetadataAttributes = ethelp.GetEntityAttributesByLogicalName(worksheet.Name);
                }
                else
                {
                    entityMetadataAttributes = ethelp.GetEntityByDisplayName(worksheet.Name);
                }

                // A sheet that matches no entity gets no entries at all, which AnalyseDataGrid
                // reports as an invalid object name and which backup and save skip.
                if (entityMetadataAttributes != null)
                {
                    // The relationship lookup always uses the resolved logical name, even when the
                    // sheet was named by the display name.
                    var entityMetadataRelationShip = ethelp.GetEntityRelationShipByLogicalName(entityMetadataAttributes.LogicalName);
                    EntityMetadataAttributesListinExcelPackage.Add(worksheet.Name, entityMetadataAttributes);
                    EntityMetadataRelationShipListinExcelPackage.Add(worksheet.Name, entityMetadataRelationShip);

                    // Maps the attribute display label in _defaultLanguage to its metadata; the
                    // header row of the sheet must use these labels.
                    var hashtable = new Hashtable();
                    foreach (var entityAttribute in entityMetadataAttributes.Attributes)
                    {
                        try
                        {
                            if (entityAttribute != null && entityAttribute.DisplayName != null && entityAttribute.DisplayName.LocalizedLabels != null)
                            {
                                // If no label exists in _defaultLanguage, FirstOrDefault gives
                                // null and reading Label throws; the empty catch then leaves that
                                // attribute out. A second attribute with the same label also
                                // throws on Add, so only the first attribute carrying a label such
                                // as "Name" is kept.
                                var displayName = entityAttribute.DisplayName.LocalizedLabels.FirstOrDefault(l => l.LanguageCode == _defaultLanguage).Label;
                                hashtable.Add(displayName, entityAttribute);
                            }
                        }
                        catch (Exception e)
                        {
                        }
                    }
                    // Added even when empty, so every resolved sheet has a label table, and an
                    // empty one makes every header unknown.
                    EntityColumnsListinExcelPackage.Add(worksheet.Name, hashtable);
                }
            }
        }
        /// <summary>
        /// Load your CRM data in your datagridview
        /// </summary>
        /// <param name="currentpackage">The current excel package</param>
        private void LoadDataFromExcel(ExcelPackage currentpackage)
        {
            //Clear
            foreach (TabPage page in tabControl.TabPages.OfType<TabPage>().ToList())
            {
                // The tabs are iterated from a ToList copy so that removing them does not disturb
                // the enumeration; all tabs and grids from an earlier load are discarded.
                tabControl.TabPages.Remove(page);
            }

            // One tab per worksheet, in workbook order, with the tab text equal to the sheet name
            // that keys the hashtables.
            foreach (ExcelWorksheet worksheet in currentpackage.Workbook.Worksheets)
            {
                // Add a tabs to tabcontrol
                var newTabPage = new TabPage(worksheet.Name);
                newTabPage.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                // The tab is added before its grid so that the grid can later be sized to the tab.
                tabControl.TabPages.Add(newTabPage);

                var dataGridView = new DataGridView();
                dataGridView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                // Rows cannot be added or deleted, so grid row i always holds sheet row i + 2;
                // grid row 0 is sheet row 2, under the header.
                dataGridView.AllowUserToAddRows = false;
                dataGridView.AllowDrop = false;
                dataGridView.AllowUserToDeleteRows = false;
                // Columns cannot be reordered, so column 0 always stays the key column that
                // analysis, backup and save match records on.
                dataGridView.AllowUserToOrderColumns = false;
                dataGridView.AllowUserToResizeColumns = true;
                dataGridView.AllowUserToResizeRows = true;
                dataGridView.EnableHeadersVisualStyles = false;
                dataGridView.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.AutoSizeToDisplayedHeaders;
                dataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
                // Cells stay editable so that values flagged by the analysis can be corrected and
                // then checked again with Analyze.
                dataGridView.ReadOnly = false;

                //Menu
                dataGridView.CellMouseDown += new DataGridViewCellMouseEventHandler(dataGridView_CellRightClick);
                // A content click tries to open a link for the cell; the CellMouseDown handler
                // above makes a right-clicked cell current before the menu shows.
                dataGridView.CellContentClick += new DataGridViewCellEventHandler(dataGridView_CellContentClick);
                // Every grid shares one context menu; its handlers recover the right grid through
                // the menu's SourceControl.
                dataGridView.ContextMenuStrip = this.contextMenuStrip1;

                //key
                dataGridView.KeyDown += new KeyEventHandler(dataGridView1_KeyDown);

                // Dimension is the used range: headers in A to D with data down to row 11 give
                // colCount 4 and rowCount 11, so the grid gets 4 columns and 10 rows. A sheet with
                // no cells has no Dimension, and the exception reaches the catch in
                // LoadFileLabel_Click.
                int colCount = worksheet.Dimension.End.Column;  //get Column Count
                int rowCount = worksheet.Dimension.End.Row;     //get row count

                //Add DataGridView Column from Excel
                for (int col = 1; col <= colCount; col++)
                {
                    // The header text is both the column Name and its header; Name is the key
                    // later looked up in the label table.
                    dataGridView.Columns.Add(worksheet.Cells[1, col].GetValue<string>(), worksheet.Cells[1, col].GetValue<string>());
                }

                // Row 1 holds the headers, so data starts at row 2.
                for (int row = 2; row <= rowCount; row++)
                {
                    // Sheet columns are 1-based and grid cells are 0-based, hence col - 1.
                    object[] rowdata = new object[colCount];
                    for (int col = 1; col <= colCount; col++)
                    {
                        try
                        {
                            // Cells without a style or number format keep their raw value; only
                            // formatted cells are considered for date conversion.
                            if (worksheet.Cells[row, col].Style != null && worksheet.Cells[row, col].Style.Numberformat != null && worksheet.Cells[row, col].Style.Numberformat.Format != null)
                            {
                                // A numeric cell that has a number format may be a date. It is
                                // shown as DateTime when its format, bracketed parts such as
                                // [Red] aside, names a year or a day.
                                if (worksheet.Cells[row, col].Value is double)
                                {
                                    // The DateTime conversion runs before the format test; if it
                                    // throws, the outer catch stores the raw cell value instead.
                                    var dateonexcel = worksheet.Cells[row, col].GetValue<DateTime>();
                                    var format = worksheet.Cells[row, col].Style.Numberformat.Format;
                                    // For a format "[Red]0.00" the bracket removal leaves "0.00",
                                    // which has no y or d, so the double stays a number; for
                                    // "dd/mm/yyyy" the letters match and the cell becomes a
                                    // DateTime that the date checks later accept.
                                    if (System.Text.RegularExpressions.Regex.IsMatch(System.Text.RegularExpressions.Regex.Replace(format, @"\[[^\]]*\]", ""), "[yYdD]"))
                                    {
                                        rowdata[col - 1] = dateonexcel;
                                    }
                                    else
                                    {
                                        rowdata[col - 1] = worksheet.Cells[row, col].Value;
                                    }
                                }
                                else
                                {
                                    rowdata[col - 1] = worksheet.Cells[row, col].Value;
                                }
                            }
                            else
                            {
                                rowdata[col - 1] = worksheet.Cells[row, col].Value;
                            }
                        }
                        catch
                        {
                            // Any failure while reading style or value falls back to the cell's
                            // raw value, so a bad format never drops a cell.
                            rowdata[col - 1] = worksheet.Cells[row, col].Value;
                        }
                    }
                    // Adds the whole row at once, with values in sheet column order.
                    dataGridView.Rows.Add(rowdata);

                }

                // Add ro tabpage
                newTabPage.Controls.Add(dataGridView);
                // Sizes the grid to the tab page that now contains it; the anchors keep it filling
                // the tab when the window is resized.
                var tabsize = dataGridView.Size;
                tabsize.Width = dataGridView.Parent.Size.Width;
                tabsize.Height = dataGridView.Parent.Size.Height;
                dataGridView.Size = tabsize;

            }
        }
        /// <summary>
        /// Analyse the value of the datagridview
        /// </summary>
        private void AnalyseTabs()
        {
            // Starts as passed; any grid that fails turns it off, and a workbook with no tabs
            // leaves the update button enabled.
            var ResultAnalyseTab = true;
            foreach (TabPage page in tabControl.TabPages)
            {
                // Each tab holds the single grid that LoadDataFromExcel built, and the tab text is
                // the key into the hashtables.
                foreach (DataGridView dataGridView in page.Controls.OfType<DataGridView>())
                {
                    DebugLog("AnalyseDataGrid tab: " + page.Text);
                    // Every grid is analysed even after one has failed, so all errors are marked
                    // and logged in a single run.
                    if (!AnalyseDataGrid(page.Text, dataGridView))
                    {
                        ResultAnalyseTab = false;
                    }
                    DebugLog("End AnalyseDataGrid tab: " + page.Text);
                }
            }
            // Update stays available only while the last analysis of every grid passed; running
            // Analyze again after editing re-evaluates this.
            UpdateCRMDataLabel.Enabled = ResultAnalyseTab;
        }
        /// <summary>
        /// Analyse the value of the datagridview
        /// </summary>
        /// <param name="CurrentEntitieName">The current EntitieName</param>
        /// <param name="CurrentdataGridView">The current datagridview object</param>
        private bool AnalyseDataGrid(string CurrentEntitieName, DataGridView CurrentdataGridView)
        {
            // Variable Init
            var ResultAnalyseCurrentDataGrid = true;
            // Test if Entitie Name is up to date
            if (!EntityMetadataRelationShipListinExcelPackage.ContainsKey(CurrentEntitieName))
            {
                // The sheet never resolved to an entity, so the grid fails at once and none of its
                // cells are checked.
                var errorMessage = "The " + CurrentEntitieName + " isn't a valid object name on CRM, modify your excel file and try again";
                WriteLog(errorMessage);
                MessageBox.Show(errorMessage, "Error",
                     MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return false;
            }

            // Load Entitiemetadata
            var CurrentEntityMetaData = (EntityMetadata)EntityMetadataRelationShipListinExcelPackage[CurrentEntitieName];
            // Maps each header label to its attribute metadata for this sheet.
            var CurrentCorrespondance = (Hashtable)EntityColumnsListinExcelPackage[CurrentEntitieName];

            // Test if Fieldsnames is up to date
            foreach (DataGridViewColumn currentcolumn in CurrentdataGridView.Columns)
            {
                // The two exempt names are the result columns that SaveDataGridToCRM appends, so
                // analysing again after an update does not flag them. Every unknown header is
                // marked red and bold with a tooltip, and the loop goes on so that all unknown
                // headers are reported.
                if (!CurrentCorrespondance.ContainsKey(currentcolumn.Name) && currentcolumn.Name != "Direct Link to entity" && currentcolumn.Name != "Result CRM Upsert")
                {
                    currentcolumn.HeaderCell.Style.BackColor = Color.Red;
                    currentcolumn.HeaderCell.Style.Font = new Font(CurrentdataGridView.DefaultCellStyle.Font, FontStyle.Bold);
                    var errorMessage = "No field " + currentcolumn.Name + " on the object " + CurrentEntitieName + " in CRM, modify your excel file and try again";
                    currentcolumn.HeaderCell.ToolTipText = errorMessage;
                    WriteLog(errorMessage);
                    ResultAnalyseCurrentDataGrid = false;
                }
            }

            // Test CurrentAttributemetadata
            foreach (DataGridViewRow currentRow in CurrentdataGridView.Rows)
            {
                // If the 1st Cell is always correct, wthitout it, tests will be done because the related id is currently empty
                if (CurrentdataGridView.Rows[currentRow.Index].Cells[0].Value != null && !String.IsNullOrEmpty(CurrentdataGridView.Rows[currentRow.Index].Cells[0].Value.ToString()))
                {
                    // The first column's attribute is the matching key, and the key text is
                    // searched for on the sheet's entity through that attribute.
                    var logicalname = ((AttributeMetadata)CurrentCorrespondance[CurrentdataGridView.Columns[0].Name]).LogicalName;
                    var relatedids = ethelp.getRelatedEntity(CurrentEntityMetaData, CurrentdataGridView.Rows[currentRow.Index].Cells[0].Value.ToString(), logicalname);
                    // Zero matches means the row will be created and one means it will be updated;
                    // more than one fails, because the save updates only the first match. This
                    // error is logged but no cell is coloured.
                    if (relatedids != null && relatedids.Count > 1)
                    {
                        var ErrorMessage = "The value " + CurrentdataGridView.Rows[currentRow.Index].Cells[0].Value.ToString() + " return more one records for the entity " + CurrentEntityMetaData.LogicalName
                            + ". You can maybe use the id to match an unique record. ";
                        WriteLog(ErrorMessage);
                        ResultAnalyseCurrentDataGrid = false;
                    }
                }
            }
            // For better performance ony one request by field for the picklist fields
            foreach (DataGridViewColumn currentcolumn in CurrentdataGridView.Columns)
            {
                // Columns whose header is not in the label table were reported above and are
                // skipped here.
                DebugLog("Analyse " + currentcolumn.Name);

                if (CurrentCorrespondance.ContainsKey(currentcolumn.Name))
                {
                    // Fresh attribute metadata is fetched once per column and then tested against
                    // every row.
                    var currentAttributemetadata = ethelp.getAttribute(CurrentEntityMetaData.LogicalName, ((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName);
                    // Option sets are loaded once per column before the row loop, so a column with
                    // many rows makes a single metadata request.
                    PicklistAttributeMetadata currentpicklist = null;
                    BooleanAttributeMetadata currentbooleanlist = null;
                    StatusAttributeMetadata currentstatuslist = null;

                    // The lookup cache is per column and keyed by cell text, so repeated names in
                    // one column are searched only once.
                    var RelatedEntityhashtable = new Hashtable();

                    if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Picklist)
                    {
                        currentpicklist = ethelp.GetPicklistofField(CurrentEntityMetaData.LogicalName, ((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName);
                    }
                    if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Boolean)
                    {
                        currentbooleanlist = ethelp.GetBooleanlistofField(CurrentEntityMetaData.LogicalName, ((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName);
                    }
                    if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Status)
                    {
                        currentstatuslist = ethelp.GetStatustofField(CurrentEntityMetaData.LogicalName, ((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName);
                    }

                    // Test each row for the current column
                    foreach (DataGridViewRow currentRow in CurrentdataGridView.Rows)
                    {
                        // Empty cells are neither checked nor cleared, so a cell that was emptied
                        // keeps any red mark from an earlier analysis.
                        if (CurrentdataGridView.Rows[currentRow.Index].Cells[currentcolumn.Index].Value != null && !String.IsNullOrEmpty(CurrentdataGridView.Rows[currentRow.Index].Cells[currentcolumn.Index].Value.ToString()))
                        {
                            var currentValue = CurrentdataGridView.Rows[currentRow.Index].Cells[currentcolumn.Index].Value;
                            var currentCell = CurrentdataGridView.Rows[currentRow.Index].Cells[currentcolumn.Index];
                            // Clears the previous tooltip and style so that a corrected value
                            // loses its red mark when it is analysed again.
                            currentCell.ToolTipText = null;
                            currentCell.Style = null;

                            // Analyse Lookup Type
                            if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Lookup
                                || currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Customer
                                || currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Owner
                                || currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.PartyList
                                )
                            {
                                // Lookup, Customer, Owner and PartyList cells must name exactly
                                // one related record.
                                try
                                {
                                    var relatedObject = new List<Entity>();

                                    // Add or Get In Hashtable for better performance
                                    if (RelatedEntityhashtable.ContainsKey(currentValue.ToString()))
                                    {
                                        relatedObject = (List<Entity>)RelatedEntityhashtable[currentValue.ToString()];
                                    }
                                    else
                                    {
                                        // Analyse if a record to this value
                                        relatedObject = ethelp.getRelatedObject(CurrentEntityMetaData, ((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName, currentValue.ToString());
                                        RelatedEntityhashtable.Add(currentValue.ToString(), relatedObject);
                                    }

                                    // No match and several matches both mark the cell red; an
                                    // exception from the search marks it red too.
                                    if (relatedObject.Count == 0)
                                    {
                                        var ErrorMessage = "The value for the Column " + currentcolumn.Name + " on line " + currentRow.Index + " isn't  a correct value for the entity " + CurrentEntityMetaData.LogicalName
                                            + ". No data has been find on the lookup entities. ";
                                        ResultAnalyseCurrentDataGrid = LogCellError(currentCell, ErrorMessage);
                                    }
                                    // Analyse if more 1 record to this value
                                    if (relatedObject.Count > 1)
                                    {
                                        var ErrorMessage = "The value "
                                                + " for the Column " + currentcolumn.Name + " on line " + currentRow.Index + " return more one records for the entity " + CurrentEntityMetaData.LogicalName
                                            + ". You can maybe use the id to match an unique record. "
                                                + "You can select the cell and make an right to display the possible list of values. ";
                                        ResultAnalyseCurrentDataGrid = LogCellError(currentCell, ErrorMessage);
                                    }
                                }
                                catch
                                {
                                    var ErrorMessage = "The value for the Column " + currentcolumn.Name + " on line " + currentRow.Index + " isn't a correct option for this field. ";
                                    ResultAnalyseCurrentDataGrid = LogCellError(currentCell, ErrorMessage);
                                }
                            }
                            // Analyse Picklistfield
                            if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Picklist)
                            {
                                try
                                {
                                    // The cell text is matched against the option labels in the
                                    // user's or the default language; a result of 0 means no label
                                    // matched.
                                    var currentlabelvalue = lbhelp.GetValueofPicklistLabelinUserorDefaultLanguage(currentpicklist.OptionSet.Options, currentValue.ToString());
                                    if (currentlabelvalue == 0)
                                    {
                                        var ErrorMessage = "The value for the Column " + currentcolumn.Name + " on line " + currentRow.Index + " isn't a correct option for this field. "
                                            + "You can select the cell and make an right to display the possible list of values. ";
                                        ResultAnalyseCurrentDataGrid = LogCellError(currentCell, ErrorMessage);
                                    }
                                }
                                catch
                                {
                                    var ErrorMessage = "The value for the Column " + currentcolumn.Name + " on line " + currentRow.Index + " isn't a correct option for this field. "
                                            + "You can select the cell and make an right to display the possible list of values.";
                                    ResultAnalyseCurrentDataGrid = LogCellError(currentCell, ErrorMessage);
                                }
                            }
                            // Analyse Booleanfield
                            if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Boolean)
                            {
                                try
                                {
                                    var currentlabelvalue = lbhelp.GetValueofBooleanLabelinUserorDefaultLanguage(currentbooleanlist, currentValue.ToString());
                                    // For two-option fields the helper returns -1 when the text
                                    // matches neither the true nor the false label.
                                    if (currentlabelvalue == -1)
                                    {
                                        var ErrorMessage = "The value for the Column " + currentcolumn.Name + " on line " + currentRow.Index + " isn't a correct option for this field. "
                                            + "You can select the cell and make an right to display the possible list of values. ";
                                        ResultAnalyseCurrentDataGrid = LogCellError(currentCell, ErrorMessage);
                                    }
                                }
                                catch
                                {
                                    var ErrorMessage = "The value for the Column " + currentcolumn.Name + " on line " + currentRow.Index + " isn't a correct option for this field. "
                                            + "You can select the cell and make an right to display the possible list of values.";
                                    ResultAnalyseCurrentDataGrid = LogCellError(currentCell, ErrorMessage);
                                }
                            }
                            // Analyse DateTimefield
                            if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.DateTime)
                            {
                                try
                                {
                                    // This is an unboxing cast, so only cells that
                                    // LoadDataFromExcel turned into DateTime pass; a date typed as
                                    // plain text fails.
                                    var currentvalue = (DateTime)currentValue;
                                }
                                catch
                                {
                                    var ErrorMessage = "The date format  for the Column " + currentcolumn.Name + " on line " + currentRow.Index + " isn't correct. ";
                                    ResultAnalyseCurrentDataGrid = LogCellError(currentCell, ErrorMessage);
                                }
                            }
                            // Analyse Decimalfield
                            if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Money
                                || currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Decimal
                                )
                            {
                                try
                                {
                                    // Convert.ToDecimal accepts both numbers and numeric text
                                    // parsed with the current culture; other text, such as "abc",
                                    // throws.
                                    var currentvalue = Convert.ToDecimal(currentValue);
                                }
                                catch
                                {
                                    var ErrorMessage = "The decimal format the Column " + currentcolumn.Name + " on line " + currentRow.Index + " isn't correct. ";
                                    ResultAnalyseCurrentDataGrid = LogCellError(currentCell, ErrorMessage);
                                }
                            }
                            // Analyse Doublefield
                            if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Double)
                            {
                                try
                                {
                                    // This unboxing cast passes only cells holding a double, which
                                    // is how numeric sheet cells arrive; numeric text such as "12"
                                    // fails.
                                    var currentvalue = (Double)currentValue;
                                }
                                catch
                                {
                                    var ErrorMessage = "The number format the Column " + currentcolumn.Name + " on line " + currentRow.Index + " isn't correct. ";
                                    ResultAnalyseCurrentDataGrid = LogCellError(currentCell, ErrorMessage);
                                }
                            }
                            // Analyse Integerfield
                            if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Integer
                                || currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.BigInt
                                )
                            {
                                try
                                {
                                    // Convert.ToInt64 rounds a double, so 3.7 passes and becomes 4
                                    // on save; non-numeric text and out-of-range values throw.
                                    var currentvalue = Convert.ToInt64(currentValue);
                                }
                                catch
                                {
                                    var ErrorMessage = "The number format the Column " + currentcolumn.Name + " on line " + currentRow.Index + " isn't correct. ";
                                    ResultAnalyseCurrentDataGrid = LogCellError(currentCell, ErrorMessage);
                                }
                            }
                            // Analyse Stringfield
                            if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.String
                                || currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Memo
                                )
                            {
                                try
                                {
                                    // This cast fails for any non-string value, for example a
                                    // number the sheet stored as a double.
                                    var currentvalue = (string)currentValue;
                                }
                                catch
                                {
                                    var ErrorMessage = "The text format the Column " + currentcolumn.Name + " on line " + currentRow.Index + " isn't correct. ";
                                    ResultAnalyseCurrentDataGrid = LogCellError(currentCell, ErrorMessage);
                                }
                            }
                            // Analyse State
                            if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Status)
                            {
                                try
                                {
                                    // Status values use the same label matcher, over the status
                                    // options; 0 again means no label matched.
                                    var currentlabelvalue = lbhelp.GetValueofPicklistLabelinUserorDefaultLanguage(currentstatuslist.OptionSet.Options, currentValue.ToString());
                                    if (currentlabelvalue == 0)
                                    {
                                        var ErrorMessage = "The state value for the Column " + currentcolumn.Name + " on line " + currentRow.Index + " isn't a correct option for this field. "
                                            + "You can select the cell and make an right to display the possible list of values.";
                                        ResultAnalyseCurrentDataGrid = LogCellError(currentCell, ErrorMessage);
                                    }
                                }
                                catch
                                {
                                    var ErrorMessage = "The state value for the Column " + currentcolumn.Name + " on line " + currentRow.Index + " isn't a correct option for this field. "
                                            + "You can select the cell and make an right to display the possible list of values.";
                                    ResultAnalyseCurrentDataGrid = LogCellError(currentCell, ErrorMessage);
                                }
                            }
                            // Analyse GUID
                            if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Uniqueidentifier)
                            {
                                try
                                {
                                    // The value must be text in a Guid format; a numeric cell
                                    // fails the cast and malformed text fails the parse.
                                    var currentvalue = new Guid((string)currentValue);
                                }
                                catch
                                {
                                    var ErrorMessage = "The number format the Column " + currentcolumn.Name + " on line " + currentRow.Index + " isn't correct. ";
                                    ResultAnalyseCurrentDataGrid = LogCellError(currentCell, ErrorMessage);
                                }
                            }
                        }
                    }
                }
            }
            // Only LogCellError or an explicit false ever changes the flag, so one bad cell or
            // header fails the whole grid.
            return ResultAnalyseCurrentDataGrid;
        }

        /// <summary>
        /// Backup the current tabs
        /// </summary>
        private void BackupTabs()
        {
            // Info box
            var WaitingBox = new WaitingBox.ShowWaitingBox();
            // The waiting box is shown while the current CRM values of the matched records are
            // fetched and written to disk.
            WaitingBox.Title = "Please Wait";
            WaitingBox.Text = "Backup of the previous data. Please wait.";
            WaitingBox.Start();

            // A new package is built on each update, so each backup file holds only this run's
            // sheets.
            pckbackup = new ExcelPackage();

            foreach (TabPage page in tabControl.TabPages)
            {
                foreach (DataGridView dataGridView in page.Controls.OfType<DataGridView>())
                {
                    DebugLog("BackupDataGrid tab: " + page.Text);
                    // Tabs whose sheet did not resolve return null and are left out of the backup.
                    var backupworksheet = BackupDataGrid(page.Text, dataGridView);
                    if (backupworksheet != null)
                    {
                        // Copies the worksheet under its entity logical name from the package that
                        // BackupDataGrid built for it.
                        pckbackup.Workbook.Worksheets.Add(backupworksheet.Name, backupworksheet);
                    }
                    DebugLog("End BackupDataGrid tab: " + page.Text);
                }
            }

            // The backup is written next to the loaded workbook, with a timestamp suffix so that
            // each update run keeps its own file.
            var NewPathFile = System.IO.Path.ChangeExtension(Filename, null) + "Backup" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".xlsx";

            // Save excelfile
            var fi = new System.IO.FileInfo(NewPathFile);
            // With Filename ending in accounts.xlsx, ChangeExtension(Filename, null) removes
            // ".xlsx", so the backup is written beside it as accountsBackup, then the
            // yyyy-MM-dd_HHmmss stamp, then ".xlsx".
            var fs = fi.OpenWrite();
            // The whole package is serialized in memory and written in a single call.
            Byte[] bin = pckbackup.GetAsByteArray();
            fs.Write(bin, 0, bin.Length); fs.Close();

            // Close info box
            WaitingBox.Stop();
        }
        /// <summary>
        /// Backup the current datagridview
        /// </summary>
        /// <param name="CurrentEntitieName">The current EntitieName</param>
        /// <param name="CurrentdataGridView">The current datagridview object</param>
        private ExcelWorksheet BackupDataGrid(string CurrentEntitieName, DataGridView CurrentdataGridView)
        {
            // A package made only to host this sheet; BackupTabs copies the sheet into the shared
            // backup package.
            ExcelPackage newpckbackup = new ExcelPackage();
            ExcelWorksheet newworksheet = null;

            // Test if Entitie Name is up to date
            if (EntityMetadataRelationShipListinExcelPackage.ContainsKey(CurrentEntitieName))
            {
                // Load Entitiemetadata
                var CurrentqueryExpression = new ColumnSet();
                var CurrentEntityMetaData = (EntityMetadata)EntityMetadataRelationShipListinExcelPackage[CurrentEntitieName];
                // The backup sheet is named by the entity logical name, not by the tab text.
                newpckbackup.Workbook.Worksheets.Add(CurrentEntityMetaData.LogicalName);
                newworksheet = newpckbackup.Workbook.Worksheets[CurrentEntityMetaData.LogicalName];
                var CurrentCorrespondance = (Hashtable)EntityColumnsListinExcelPackage[CurrentEntitieName];

                var ownEntities = new List<Entity>();

                // Load the column to load
                foreach (DataGridViewColumn currentcolumn in CurrentdataGridView.Columns)
                {
                    // The column set contains only the attributes that have a matching header, so
                    // the backup holds only the fields this workbook can change.
                    if (CurrentCorrespondance.ContainsKey(currentcolumn.Name))
                    {
                        CurrentqueryExpression.AddColumn(((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName);
                    }
                }

                // Load the records
                foreach (DataGridViewRow currentRow in CurrentdataGridView.Rows)
                {
                    // Rows with an empty key are skipped, because they will be created and have no
                    // CRM values to back up.
                    if (CurrentdataGridView.Rows[currentRow.Index].Cells[0].Value != null && !String.IsNullOrEmpty(CurrentdataGridView.Rows[currentRow.Index].Cells[0].Value.ToString()))
                    {
                        var logicalname = ((AttributeMetadata)CurrentCorrespondance[CurrentdataGridView.Columns[0].Name]).LogicalName;
                        // Every record matching the key is retrieved, so an ambiguous key yields
                        // several backup rows.
                        var relatedids = ethelp.getRelatedEntity(CurrentEntityMetaData, CurrentdataGridView.Rows[currentRow.Index].Cells[0].Value.ToString(), logicalname);
                        if (relatedids != null)
                        {
                            foreach (var relatedid in relatedids)
                            {
                                ownEntities.Add(crmContext.Retrieve(CurrentEntityMetaData.LogicalName, relatedid.Id, CurrentqueryExpression));
                            }
                        }
                    }
                }

                // Datatable
                var dtbackup = new DataTable();
                // The primary id always comes first, so each backed-up row can be traced to its
                // record.
                dtbackup.Columns.Add(CurrentEntityMetaData.PrimaryIdAttribute, typeof(Guid));

                //Create Column
                var currentAttributemetadatahash = new Hashtable();
                foreach (DataGridViewColumn currentcolumn in CurrentdataGridView.Columns)
                {
                    if (CurrentCorrespondance.ContainsKey(currentcolumn.Name))
                    {
                        // The metadata is cached by header label so that the row loop below reuses
                        // it without fetching it again.
                        var currentAttributemetadata = ethelp.getAttribute(CurrentEntityMetaData.LogicalName, ((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName);
                        currentAttributemetadatahash.Add(currentcolumn.Name, currentAttributemetadata);
                        // Lookup-like columns are typed Guid and hold the related record id rather
                        // than its name.
                        if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Lookup ||
                            currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Customer ||
                            currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Owner ||
                            currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.PartyList)
                        {
                            dtbackup.Columns.Add(((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName, typeof(Guid));
                        }
                        // Export Picklist as value
                        if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Picklist ||
                            currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Boolean)
                        {
                            // Picklist and two-option columns are typed string, because they are
                            // written as labels.
                            dtbackup.Columns.Add(((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName, typeof(string));
                        }
                        if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.DateTime)
                        {
                            dtbackup.Columns.Add(((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName, typeof(DateTime));
                        }
                        if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Money ||
                            currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Decimal)
                        {
                            dtbackup.Columns.Add(((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName, typeof(Decimal));
                        }
                        if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Double)
                        {
                            dtbackup.Columns.Add(((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName, typeof(Double));
                        }
                        if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Integer ||
                            currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.BigInt)
                        {
                            dtbackup.Columns.Add(((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName, typeof(Int64));
                        }
                        if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.String ||
                            currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Memo)
                        {
                            dtbackup.Columns.Add(((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName, typeof(string));
                        }
                        // Export Status as value
                        if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Status)
                        {
                            dtbackup.Columns.Add(((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName, typeof(string));
                        }
                        if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Uniqueidentifier)
                        {
                            dtbackup.Columns.Add(((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName, typeof(Guid));
                        }
                    }
                }
                //Create Rows
                foreach (var ownEntitie in ownEntities)
                {
                    // Create array with length same as datatable columns
                    var row = new Object[dtbackup.Columns.Count];

                    // Fill id
                    row[0] = ownEntitie.Id;
                    // Column 0 holds the id, so the counter is incremented before use and the
                    // first mapped grid column lands in column 1, following the same column order
                    // as the loop that created the columns.
                    var indexcolumn = 0;
                    foreach (DataGridViewColumn currentcolumn in CurrentdataGridView.Columns)
                    {
                        if (CurrentCorrespondance.ContainsKey(currentcolumn.Name))
                        {
                            indexcolumn++;
                            var currentAttributemetadata = (AttributeMetadata)currentAttributemetadatahash[currentcolumn.Name];
                            // When the retrieved record lacks the attribute, the cell stays empty.
                            if (!ownEntitie.Contains(currentAttributemetadata.LogicalName))
                            {
                                row[indexcolumn] = null;
                            }
                            else
                            {
                                // Write Lookup column id
                                if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Lookup ||
                                currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Customer ||
                                currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Owner ||
                                currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.PartyList)
                                {
                                    // Writes the id of the referenced record.
                                    row[indexcolumn] = ownEntitie.GetAttributeValue<EntityReference>(currentAttributemetadata.LogicalName).Id;
                                }
                                // Export Picklist as value
                                if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Picklist)
                                {
                                    // The stored option value is written as its label in the
                                    // default language.
                                    row[indexcolumn] = lbhelp.GetValueofOptionorPicklistInDefaultlanguage(CurrentEntityMetaData.LogicalName, currentAttributemetadata.LogicalName,
                                        ownEntitie.GetAttributeValue<OptionSetValue>(currentAttributemetadata.LogicalName).Value);
                                }
                                // Export Boolean as the label of its option: the record holds a bool
                                if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Boolean)
                                {
                                    var booleanOptions = ((BooleanAttributeMetadata)currentAttributemetadata).OptionSet;
                                    // Chooses the true or false option from the stored bool and
                                    // writes its label in the user's language.
                                    row[indexcolumn] = (ownEntitie.GetAttributeValue<bool>(currentAttributemetadata.LogicalName) ? booleanOptions.TrueOption : booleanOptions.FalseOption).Label.UserLocalizedLabel.Label;
                                }
                                if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.DateTime)
                                {
                                    row[indexcolumn] = ownEntitie.GetAttributeValue<DateTime>(currentAttributemetadata.LogicalName);
                                }
                                if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Money ||
                                currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Decimal)
                                {
                                    // Money is unwrapped to its decimal value; plain Decimal
                                    // attributes are read as they are.
                                    row[indexcolumn] = currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Money ? ownEntitie.GetAttributeValue<Money>(currentAttributemetadata.LogicalName).Value : ownEntitie.GetAttributeValue<Decimal>(currentAttributemetadata.LogicalName);
                                }
                                if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Double)
                                {
                                    row[indexcolumn] = ownEntitie.GetAttributeValue<Double>(currentAttributemetadata.LogicalName);
                                }
                                if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Integer ||
                                currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.BigInt)
                                {
                                    // Integer attributes are read as int and BigInt as long, and
                                    // both fit the Int64 column.
                                    row[indexcolumn] = currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Integer ? ownEntitie.GetAttributeValue<int>(currentAttributemetadata.LogicalName) : ownEntitie.GetAttributeValue<Int64>(currentAttributemetadata.LogicalName);
                                }
                                if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.String ||
                                currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Memo)
                                {
                                    row[indexcolumn] = ownEntitie.GetAttributeValue<string>(currentAttributemetadata.LogicalName);
                                }
                                // Export Status as value
                                if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Status)
                                {
                                    // The stored status value is written as its label in the
                                    // default language.
                                    row[indexcolumn] = lbhelp.GetValueofStatusInDefaultLanguage(CurrentEntityMetaData.LogicalName, currentAttributemetadata.LogicalName,
                                        ownEntitie.GetAttributeValue<OptionSetValue>(currentAttributemetadata.LogicalName).Value);
                                }
                                if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Uniqueidentifier)
                                {
                                    row[indexcolumn] = ownEntitie.GetAttributeValue<Guid>(currentAttributemetadata.LogicalName);
                                }
                            }
                        }
                    }
                    // One backup row per retrieved record, in the order the grid rows matched
                    // them.
                    dtbackup.Rows.Add(row);

                }
                // With the header flag set, column names go to row 1 and data starts at row 2.
                newworksheet.Cells["A1"].LoadFromDataTable(dtbackup, true);

                // Styles the header row, from column 1 to the last column, bold and white on a red
                // fill.
                using (var range = newworksheet.Cells[1, 1, 1, dtbackup.Columns.Count])
                {
                    range.Style.Font.Bold = true;
                    range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    range.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(214, 28, 57));
                    range.Style.Font.Color.SetColor(Color.White);
                }
                // Autofit column
                using (var range = newworksheet.Cells[1, 1, dtbackup.Rows.Count + 1, dtbackup.Columns.Count])
                {
                    // First autofit, before the date columns get their number format.
                    range.AutoFitColumns();
                }

                // Format date incolumns
                var ordinals = from c in dtbackup.Columns.Cast<DataColumn>()
                               where c.DataType == typeof(DateTime)
                               select c.Ordinal + 1;
                // With no data rows the range from row 2 to Rows.Count + 1 would run upwards from
                // row 2 to row 1, so date formatting is skipped.
                if (dtbackup.Rows.Count > 0)
                {
                    foreach (var ordinal in ordinals)
                    {
                        // Excel number formats use AM/PM rather than tt, so for en-US the short
                        // patterns "M/d/yyyy" and "h:mm tt" become "M/d/yyyy h:mm AM/PM".
                        newworksheet.Cells[2, ordinal, dtbackup.Rows.Count + 1, ordinal].Style.Numberformat.Format = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Replace("tt", "AM/PM");
                    }
                }

                // Autofit column
                using (var range = newworksheet.Cells[1, 1, dtbackup.Rows.Count + 1, dtbackup.Columns.Count])
                {
                    // Autofits again after the date format is applied and turns on filtering over
                    // the header and data.
                    range.AutoFitColumns();
                    range.AutoFilter = true;
                }
                // ordinals is a deferred query, so it is evaluated again here; date columns get
                // width 20 only under the en-US culture.
                foreach (var ordinal in ordinals)
                {
                    if (Thread.CurrentThread.CurrentCulture.Name == "en-US")
                    {
                        newworksheet.Column(ordinal).Width = 20;
                    }
                }


            }
            // Returns null when the sheet did not resolve, which the caller skips.
            return newworksheet;
        }
        /// <summary>
        /// Save the current tabs to CRm
        /// </summary>
        private void SaveTabstoCRM()
        {
            // Info box
            var WaitingBox = new WaitingBox.ShowWaitingBox();
            // The waiting box covers every upsert; it is closed before the result prompt appears.
            WaitingBox.Title = "Please Wait";
            WaitingBox.Text = "Update of your data in CRM. Please wait.";
            WaitingBox.Start();

            //Save in CRM Data 
            var hasSaveErrors = false;
            // Each grid is saved in tab order, and one failing grid does not stop the later ones.
            foreach (TabPage page in tabControl.TabPages)
            {
                foreach (DataGridView dataGridView in page.Controls.OfType<DataGridView>())
                {
                    DebugLog("SaveDataGrid tab: " + page.Text);
                    // A false return means at least one row of that grid ended in Error.
                    if (!SaveDataGridToCRM(page.Text, dataGridView))
                    {
                        hasSaveErrors = true;
                    }
                    DebugLog("End SaveDataGrid tab: " + page.Text);
                }
            }
            // Close info box
            WaitingBox.Stop();
            // Both outcomes offer to export the grids, which now include the result and link
            // columns.
            if (hasSaveErrors)
            {
                const string message = "Some errors has been detect during the upsert operations, please check the result." +
                                    "\nDo you want to export the result in excel?";
                var result = MessageBox.Show(message, "Error", MessageBoxButtons.YesNo);
                if (result == DialogResult.Yes)
                    ExportTabs();
            }
            else
            {
                const string message = "Successfull Import." +
                                    "\nDo you want to export the result in excel?";
                var result = MessageBox.Show(message, "Success", MessageBoxButtons.YesNo);
                if (result == DialogResult.Yes)
                    ExportTabs();
            }
        }
        /// <summary>
        /// Save the current datagridview to CRM
        /// </summary>
        /// <param name="CurrentEntitieName">The current EntitieName</param>
        /// <param name="CurrentdataGridView">The current datagridview object</param>
        private bool SaveDataGridToCRM(string CurrentEntitieName, DataGridView CurrentdataGridView)
        {
            // Variable Init
            var ResultSaveDatatoCrM = true;
            // Test if Entitie Name is up to date
            if (EntityMetadataRelationShipListinExcelPackage.ContainsKey(CurrentEntitieName))
            {
                // Load Entitiemetadata
                var CurrentEntityMetaData = (EntityMetadata)EntityMetadataRelationShipListinExcelPackage[CurrentEntitieName];
                // The header-label map for this sheet; only headers found in it are written to
                // CRM.
                var CurrentCorrespondance = (Hashtable)EntityColumnsListinExcelPackage[CurrentEntitieName];

                // For better performance ony one request by field for the picklist fields
                PicklistAttributeMetadata currentpicklist = null;
                // These hold the option set most recently loaded; each Picklist, Boolean or Status
                // column reloads its own set before its value is read, so a value is always
                // matched against its own column.
                BooleanAttributeMetadata currentbooleanlist = null;
                StatusAttributeMetadata currentstatuslist = null;
                // The lookup cache lives for the whole grid; its keys pair the column with the
                // text, as the comment below explains.
                var RelatedEntityhashtable = new Hashtable();

                #region AddColumn Result and linkURL
                // The result columns are added once and reused by later saves; their names are not
                // in the label map, so they are never sent to CRM, and the analysis exempts them.
                if (!CurrentdataGridView.Columns.Contains("Result CRM Upsert"))
                {
                    CurrentdataGridView.Columns.Add("Result CRM Upsert", "Result CRM Upsert");
                }
                if (!CurrentdataGridView.Columns.Contains("Direct Link to entity"))
                {
                    CurrentdataGridView.Columns.Add("Direct Link to entity", "Direct Link to entity");
                }
                #endregion

                // Test CurrentAttributemetadata
                foreach (DataGridViewRow currentRow in CurrentdataGridView.Rows)
                {
                    // A new entity is built for each row and carries only the attributes that have
                    // a value in that row.
                    var CurrentCrmEntity = new Entity(CurrentEntityMetaData.LogicalName);
                    // The Id starts as new Guid(), and it stays so unless the key finds a record;
                    // the comparisons with new Guid() below then choose create over update.
                    CurrentCrmEntity.Id = new Guid();
                    AssignRequest CurrentAssignRequest = null;

                    // The key attribute is also used after the save to read the stored key value
                    // back into the first cell.
                    var logicalname = ((AttributeMetadata)CurrentCorrespondance[CurrentdataGridView.Columns[0].Name]).LogicalName;
                    if (CurrentdataGridView.Rows[currentRow.Index].Cells[0].Value != null && !String.IsNullOrEmpty(CurrentdataGridView.Rows[currentRow.Index].Cells[0].Value.ToString()))
                    {
                        // With a non-empty key the row updates the first matching record; with an
                        // empty key it is created.
                        var relatedids = ethelp.getRelatedEntity(CurrentEntityMetaData, CurrentdataGridView.Rows[currentRow.Index].Cells[0].Value.ToString(), logicalname);

                        if (relatedids != null)
                        {
                            CurrentCrmEntity.Id = relatedids.First().Id;
                        }
                    }
                    // Every mapped column is visited; result columns and unknown headers fall
                    // through.
                    foreach (DataGridViewColumn currentcolumn in CurrentdataGridView.Columns)
                    {
                        // Verfif if the column is a valid field name
                        if (CurrentCorrespondance.ContainsKey(currentcolumn.Name))
                        {
                            // Metadata is fetched again for each column of each row.
                            var currentAttributemetadata = ethelp.getAttribute(CurrentEntityMetaData.LogicalName, ((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName);
                            // Check IfValidForUpdate or Create
                            if (
                                ((CurrentCrmEntity.Id != new Guid()) && currentAttributemetadata.IsValidForUpdate == true)
                                ||
                                ((CurrentCrmEntity.Id == new Guid()) && currentAttributemetadata.IsValidForCreate == true)
                                )
                            {
                                //Preload Value of Picklist
                                if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Picklist)
                                {
                                    // Option sets are reloaded for each row, so the variables
                                    // above always hold the current column's set.
                                    currentpicklist = ethelp.GetPicklistofField(CurrentEntityMetaData.LogicalName, ((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName);

                                }
                                // Preload Value of Booleanfield
                                if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Boolean)
                                {
                                    currentbooleanlist = ethelp.GetBooleanlistofField(CurrentEntityMetaData.LogicalName, ((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName);
                                }
                                // Preload Status field
                                if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Status)
                                {
                                    currentstatuslist = ethelp.GetStatustofField(CurrentEntityMetaData.LogicalName, ((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName);
                                }
                                // test if Value not empty
                                if (CurrentdataGridView.Rows[currentRow.Index].Cells[currentcolumn.Index].Value != null && !String.IsNullOrEmpty(CurrentdataGridView.Rows[currentRow.Index].Cells[currentcolumn.Index].Value.ToString()))
                                {

                                    var currentValue = CurrentdataGridView.Rows[currentRow.Index].Cells[currentcolumn.Index].Value;
                                    // The lookup cache is kept by column and text: the same text
                                    // may name other records in another column.
                                    var relatedKey = Tuple.Create(currentcolumn.Name, currentValue.ToString());
                                    // Analyse Lookup Type
                                    if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Owner)
                                    {
                                        // Owner values are resolved to user or team records, and
                                        // they are applied differently for new and for existing
                                        // records.
                                        var relatedObject = new List<Entity>();
                                        //Hashtable
                                        if (RelatedEntityhashtable.ContainsKey(relatedKey))
                                        {
                                            relatedObject = (List<Entity>)RelatedEntityhashtable[relatedKey];
                                        }
                                        else
                                        {
                                            var relatedObjectwithalldata = new List<Entity>();
                                            // The owner candidates are searched by the cell text.
                                            relatedObject = ethelp.getRelatedObject(CurrentEntityMetaData, ((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName, currentValue.ToString());
                                            if (relatedObject.Count > 0)
                                            {
                                                foreach (var entity in relatedObject)
                                                {
                                                    // Each candidate is retrieved again with all
                                                    // columns, using its owneridtype value as the entity
                                                    // name, so the cached list holds the owner records
                                                    // themselves with their logical names.
                                                    var entityretrieve = crmContext.Retrieve(entity.GetAttributeValue<string>("owneridtype"), entity.Id, new ColumnSet(true));
                                                    relatedObjectwithalldata.Add(entityretrieve);
                                                }
                                            }
                                            relatedObject = relatedObjectwithalldata;
                                            RelatedEntityhashtable.Add(relatedKey, relatedObject);
                                        }
                                        // Assign record
                                        if (CurrentCrmEntity.Id == new Guid())
                                        {
                                            // A new record takes the first matching owner as its
                                            // owner attribute, set directly on create; with no
                                            // match the attribute stays unset.
                                            if (relatedObject.Count >= 1)
                                            {
                                                CurrentCrmEntity.SetAttributeValue(currentAttributemetadata.LogicalName, new EntityReference(relatedObject.First().LogicalName, relatedObject.First().Id));
                                            }
                                        }
                                        else
                                        {
                                            // An existing record is not given the attribute; an
                                            // AssignRequest for the first match is kept and
                                            // executed after the update.
                                            CurrentAssignRequest = new AssignRequest
                                            {
                                                Assignee = new EntityReference(relatedObject.First().LogicalName, relatedObject.First().Id),
                                                Target = new EntityReference(CurrentEntityMetaData.LogicalName, CurrentCrmEntity.Id)
                                            };
                                        }
                                    }
                                    // Analyse Customer or Lookup Type
                                    if ((currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Customer)
                                        ||
                                        (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Lookup)
                                        ||
                                        (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.PartyList)
                                       )
                                    {
                                        // Lookup, Customer and PartyList values become a reference
                                        // to the first matching record.
                                        var relatedObject = new List<Entity>();

                                        // Hashtable
                                        if (RelatedEntityhashtable.ContainsKey(relatedKey))
                                        {
                                            relatedObject = (List<Entity>)RelatedEntityhashtable[relatedKey];
                                        }
                                        else
                                        {
                                            relatedObject = ethelp.getRelatedObject(CurrentEntityMetaData, ((AttributeMetadata)CurrentCorrespondance[currentcolumn.Name]).LogicalName, currentValue.ToString());
                                            RelatedEntityhashtable.Add(relatedKey, relatedObject);
                                        }
                                        // With no match the attribute stays unset, and the row is
                                        // still saved.
                                        if (relatedObject.Count >= 1)
                                        {
                                            CurrentCrmEntity.SetAttributeValue(currentAttributemetadata.LogicalName, new EntityReference(relatedObject.First().LogicalName, relatedObject.First().Id));
                                        }
                                    }
                                    // Analyse Picklistfield
                                    if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Picklist)
                                    {
                                        // A label that matches no option gives 0, which is
                                        // skipped, so the field is not changed.
                                        var currentlabelvalue = lbhelp.GetValueofPicklistLabelinUserorDefaultLanguage(currentpicklist.OptionSet.Options, (string)currentValue);
                                        if (currentlabelvalue > 0)
                                        {
                                            CurrentCrmEntity.SetAttributeValue(currentAttributemetadata.LogicalName, new OptionSetValue(currentlabelvalue));
                                        }
                                    }
                                    // Analyse Booleanfield
                                    if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Boolean)
                                    {
                                        // 1 maps to true and 0 to false; -1, no label matched,
                                        // leaves the attribute unset.
                                        var currentlabelvalue = lbhelp.GetValueofBooleanLabelinUserorDefaultLanguage(currentbooleanlist, (string)currentValue);
                                        if (currentlabelvalue > -1)
                                        {
                                            CurrentCrmEntity.SetAttributeValue(currentAttributemetadata.LogicalName, currentlabelvalue == 1 ? true : false);
                                        }
                                    }
                                    // Analyse DateTimefield
                                    if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.DateTime)
                                    {
                                        try
                                        {
                                            // A value that is not a DateTime throws, the empty
                                            // catch swallows it, and the row is saved without this
                                            // field.
                                            var currentvalue = (DateTime)currentValue;
                                            CurrentCrmEntity.SetAttributeValue(currentAttributemetadata.LogicalName, currentvalue);
                                        }
                                        catch
                                        { }
                                    }
                                    // Analyse Decimal Type
                                    if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Money
                                        || currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Decimal
                                       )

                                    {
                                        try
                                        {
                                            // Money attributes must be wrapped in Money; Decimal
                                            // attributes take the bare decimal.
                                            var currentvalue = Convert.ToDecimal(currentValue);
                                            CurrentCrmEntity.SetAttributeValue(currentAttributemetadata.LogicalName, currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Money ? (object)new Money(currentvalue) : currentvalue);
                                        }
                                        catch
                                        { }
                                    }

                                    // Analyse DoubleType
                                    if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Double)
                                    {
                                        try
                                        {
                                            // Only values stored as double pass the unboxing cast;
                                            // any other value is skipped without a message.
                                            var currentvalue = (double)currentValue;
                                            CurrentCrmEntity.SetAttributeValue(currentAttributemetadata.LogicalName, currentvalue);
                                        }
                                        catch
                                        { }
                                    }
                                    // Analyse intType
                                    if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Integer
                                        || currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.BigInt
                                       )
                                    {
                                        try
                                        {
                                            // Integer attributes need an int: a value such as
                                            // 3000000000 overflows Convert.ToInt32, the catch
                                            // swallows the error, and the field is left out.
                                            var currentvalue = Convert.ToInt64(currentValue);
                                            CurrentCrmEntity.SetAttributeValue(currentAttributemetadata.LogicalName, currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Integer ? (object)Convert.ToInt32(currentvalue) : currentvalue);
                                        }
                                        catch
                                        { }
                                    }
                                    // Analyse Stringfield
                                    if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.String
                                        || currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Memo
                                       )
                                    {
                                        try
                                        {
                                            // Only string values are written; other types fail the
                                            // cast and are skipped.
                                            var currentvalue = (string)currentValue;
                                            CurrentCrmEntity.SetAttributeValue(currentAttributemetadata.LogicalName, currentvalue);
                                        }
                                        catch
                                        { }
                                    }

                                    // Analyse State
                                    if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Status)
                                    {
                                        // A status label that matches no option gives 0 and is
                                        // skipped.
                                        var currentlabelvalue = lbhelp.GetValueofPicklistLabelinUserorDefaultLanguage(currentstatuslist.OptionSet.Options, (string)currentValue);
                                        if (currentlabelvalue > 0)
                                        {
                                            CurrentCrmEntity.SetAttributeValue(currentAttributemetadata.LogicalName, new OptionSetValue(currentlabelvalue));
                                        }
                                    }

                                    // Analyse GUID
                                    if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Uniqueidentifier)
                                    {
                                        try
                                        {
                                            // Text that parses as a Guid is written; anything else
                                            // is skipped.
                                            var currentvalue = new Guid((string)currentValue);
                                            CurrentCrmEntity.SetAttributeValue(currentAttributemetadata.LogicalName, currentvalue);
                                        }
                                        catch
                                        { }
                                    }
                                }
                            }
                        }
                    }
                    // Holds the id of the record that was created or updated, used for the link
                    // and the read-back.
                    var CreatedEntityId = new Guid();
                    try
                    {
                        // For cacheing problem
                        crmContext.Detach(CurrentCrmEntity);
                        // Create returns the new record's id; an update keeps the matched id.
                        if (CurrentCrmEntity.Id == new Guid())
                        {
                            CreatedEntityId = crmContext.Create(CurrentCrmEntity);
                        }
                        else
                        {
                            crmContext.Update(CurrentCrmEntity);
                            CreatedEntityId = CurrentCrmEntity.Id;
                        }
                        // Runs after Create or Update so that any changes the context tracks are
                        // saved before the assignment.
                        crmContext.SaveChanges();

                        // The assignment runs after the save so that it acts on the record as
                        // updated; it is only set for existing records.
                        if (CurrentAssignRequest != null)
                        {
                            crmContext.Execute(CurrentAssignRequest);
                        }

                        // Builds the record link from the base address, the entity name and the id
                        // wrapped in encoded braces.
                        Uri urltoupsertedrecord = new Uri(crmurl + "/main.aspx?etn=" + CurrentEntityMetaData.LogicalName + "&id=%7b" + CreatedEntityId.ToString() + "%7d&rof=false&pagetype=entityrecord");
                        // The success mark and the link go into the appended columns of this row.
                        CurrentdataGridView.Rows[currentRow.Index].Cells[CurrentdataGridView.Columns["Result CRM Upsert"].Index].Value = "Success";
                        SuccessCellMessage(CurrentdataGridView.Rows[currentRow.Index].Cells[CurrentdataGridView.Columns["Result CRM Upsert"].Index], null);
                        CurrentdataGridView.Rows[currentRow.Index].Cells[CurrentdataGridView.Columns["Direct Link to entity"].Index].Value = urltoupsertedrecord;

                        // Reads the key attribute back from CRM and writes it into the first cell,
                        // so the grid shows the key as stored for the record just saved.
                        var columnset = new ColumnSet(new string[] { logicalname });
                        var entity = crmContext.Retrieve(CurrentEntityMetaData.LogicalName, CreatedEntityId, columnset);
                        if (entity.Contains(logicalname))
                        {
                            CurrentdataGridView.Rows[currentRow.Index].Cells[0].Value = entity.GetAttributeValue(logicalname);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception from the save marks the row as Error, puts the message
                        // where the link would go, and logs it; the loop goes on with the next
                        // row.
                        CurrentdataGridView.Rows[currentRow.Index].Cells[CurrentdataGridView.Columns["Result CRM Upsert"].Index].Value = "Error";
                        CurrentdataGridView.Rows[currentRow.Index].Cells[CurrentdataGridView.Columns["Direct Link to entity"].Index].Value = e.Message;
                        LogCellError(CurrentdataGridView.Rows[currentRow.Index].Cells[CurrentdataGridView.Columns["Result CRM Upsert"].Index], e.Message);
                        DebugLog(e.Source);
                        DebugLog(e.StackTrace);
                        ResultSaveDatatoCrM = false;
                    }
                }
            }
            // False when at least one row ended in Error.
            return ResultSaveDatatoCrM;
        }
        /// <summary>
        /// Colours a cell green and sets its tooltip only when a message is given; it returns true
        /// so that it mirrors LogCellError.
        /// </summary>
        private bool SuccessCellMessage(DataGridViewCell CurrentCell, string SuccessMessage)
        {
            if (!string.IsNullOrEmpty(SuccessMessage))
            {
                CurrentCell.ToolTipText = SuccessMessage;
            }
            CurrentCell.Style.BackColor = Color.Green;
            return true;
        }

        /// <summary>
        /// Logs the message, colours the cell red and sets the tooltip. It always returns false, so
        /// callers assign its result to their pass flag and thereby fail the check.
        /// </summary>
        private bool LogCellError(DataGridViewCell CurrentCell, string ErrorMessage)
        {
            WriteLog(ErrorMessage);
            CurrentCell.Style.BackColor = Color.Red;
            CurrentCell.ToolTipText = ErrorMessage;
            return false;
        }

        // Generic Log , only in DebugMode
        private void DebugLog(string log)
        {
            // Each entry is prefixed with the current time in the current culture's default
            // format.
            log = DateTime.Now.ToString() + " " + log;
            if (!string.IsNullOrEmpty(displayDebuglog) && displayDebuglog.ToLower() == "true")
            {
                // Shown on screen only when displayDebuglog is "true", in any letter case.
                ConsoleBox.AppendText(" Debug " + log + "\n");
            }
            // Always log in file
            if (!string.IsNullOrEmpty(filelog))
            {
                // The file is opened in append mode for each entry and closed at once.
                using (StreamWriter sw = new StreamWriter(filelog, true))
                {
                    sw.WriteLine(log);
                }
            }

        }

        // Generic Log
        private void WriteLog(string log)
        {
            // Unlike DebugLog, this always writes to the on-screen console, as well as to the file
            // when one is set.
            log = DateTime.Now.ToString() + " " + log;
            ConsoleBox.AppendText(log + "\n");
            if (!string.IsNullOrEmpty(filelog))
            {
                using (StreamWriter sw = new StreamWriter(filelog, true))
                {
                    sw.WriteLine(log);
                }
            }
        }
        /// <summary>
        /// Opens the record that a lookup-like cell refers to; PartyList is not included here,
        /// though the analysis accepts it.
        /// </summary>
        private bool OpenLinkofTheRelatedEntitie(string CurrentEntitieName, string ColumnName, string CellValue)
        {
            if (EntityMetadataRelationShipListinExcelPackage.ContainsKey(CurrentEntitieName)
                && EntityColumnsListinExcelPackage.ContainsKey(CurrentEntitieName))
            {
                var CurrentCorrespondance = (Hashtable)EntityColumnsListinExcelPackage[CurrentEntitieName];
                var CurrentEntityMetaData = (EntityMetadata)EntityMetadataRelationShipListinExcelPackage[CurrentEntitieName];
                if (CurrentCorrespondance.ContainsKey(ColumnName))
                {
                    var currentAttributemetadata = (AttributeMetadata)CurrentCorrespondance[ColumnName];
                    if (currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Lookup ||
                            currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Customer ||
                            currentAttributemetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Owner)
                    {

                        var relatedObjects = ethelp.getRelatedObject(CurrentEntityMetaData, currentAttributemetadata.LogicalName, CellValue);
                        // Opens a link only when the text names exactly one record; zero or
                        // several matches return false.
                        if (relatedObjects.Count == 1)
                        {
                            var url = new Uri(crmurl + "/main.aspx?etn=" + relatedObjects.First().LogicalName + "&id=%7b" + relatedObjects.First().Id.ToString() + "%7d&rof=false&pagetype=entityrecord");
                            OpenLink(url.AbsoluteUri);
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Treats the cell text as a value of the sheet's own entity for that column's attribute,
        /// so the key column can open the row's own record.
        /// </summary>
        private bool OpenLinkofTheEntitie(string CurrentEntitieName, string ColumnName, string CellValue)
        {
            if (EntityMetadataRelationShipListinExcelPackage.ContainsKey(CurrentEntitieName)
                && EntityColumnsListinExcelPackage.ContainsKey(CurrentEntitieName))
            {
                var CurrentCorrespondance = (Hashtable)EntityColumnsListinExcelPackage[CurrentEntitieName];
                var CurrentEntityMetaData = (EntityMetadata)EntityMetadataRelationShipListinExcelPackage[CurrentEntitieName];

                if (CurrentCorrespondance.ContainsKey(ColumnName))
                {
                    var currentAttributemetadata = (AttributeMetadata)CurrentCorrespondance[ColumnName];
                    var records = ethelp.getRelatedEntity(CurrentEntityMetaData, CellValue, currentAttributemetadata.LogicalName);
                    // Exactly one matching record opens its page; any other count returns false.
                    if (records.Count == 1)
                    {
                        // The link uses the logical name of the found record.
                        var url = new Uri(crmurl + "/main.aspx?etn=" + records.First().LogicalName + "&id=%7b" + records.First().Id.ToString() + "%7d&rof=false&pagetype=entityrecord");
                        OpenLink(url.AbsoluteUri);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Cut copies the selection first and then blanks every selected cell, so the clipboard
        /// keeps the values.
        /// </summary>
        private void cutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The shared menu's SourceControl is the grid it was opened on.
            var dataGridView1 = (DataGridView)((ContextMenuStrip)((ToolStripMenuItem)sender).Owner).SourceControl;
            CopyToClipboard(dataGridView1);
            foreach (var cell in dataGridView1.SelectedCells)
            {
                var c = (DataGridViewCell)cell;
                c.Value = string.Empty;
            }
        }

        private void copyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Copies the selected cells with the same helper as Ctrl+C.
            var dataGridView1 = (DataGridView)((ContextMenuStrip)((ToolStripMenuItem)sender).Owner).SourceControl;
            CopyToClipboard(dataGridView1);
        }

        private void pasteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Pastes into the grid under the menu, starting at the top-left corner of its
            // selection.
            var dataGridView1 = (DataGridView)((ContextMenuStrip)((ToolStripMenuItem)sender).Owner).SourceControl;
            PasteClipboardValue(dataGridView1);
        }
        private void dataGridView1_KeyDown(object sender, KeyEventArgs e)
        {
            var dataGridView1 = (sender as DataGridView);
            try
            {
                // Modifiers must be exactly Control, so Ctrl+Shift+C and Ctrl+Alt+V do nothing
                // here.
                if (e.Modifiers == Keys.Control)
                {
                    switch (e.KeyCode)
                    {
                        case Keys.C:
                            CopyToClipboard(dataGridView1);
                            break;
                        case Keys.V:
                            PasteClipboardValue(dataGridView1);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure during copy or paste is reported in a box instead of leaving the key
                // handler.
                MessageBox.Show(
                    "Copy/paste operation failed. " + ex.Message,
                    "Copy/Paste",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                    );
            }
        }

        private void CopyToClipboard(DataGridView dataGridView1)
        {
            // Nothing selected gives no content, and the clipboard is left as it was.
            DataObject dataObj = dataGridView1.GetClipboardContent();
            if (dataObj != null)
                Clipboard.SetDataObject(dataObj);
        }

        private void PasteClipboardValue(DataGridView dataGridView1)
        {
            // get the clipboard value selected cell
            if (dataGridView1.SelectedCells.Count == 0)
            {
                // Paste needs a selection to define both the start and the cells it may write.
                MessageBox.Show("Please select a cell", "Paste", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Pasting starts at the top-left corner of the selection.
            DataGridViewCell startCell = GetStartCell(dataGridView1);
            // Clipboard text is split into rows and tab-separated cells.
            Dictionary<int, Dictionary<int, string>> clipboardValue = ClipBoardValues(Clipboard.GetText());
            int iRowIndex = startCell.RowIndex;
            foreach (int rowKey in clipboardValue.Keys)
            {
                int iColIndex = startCell.ColumnIndex;
                foreach (int cellKey in clipboardValue[rowKey].Keys)
                {
                    // Values that would fall past the last row or column are dropped.
                    if (iColIndex <= dataGridView1.Columns.Count - 1 && iRowIndex <= dataGridView1.Rows.Count - 1)
                    {
                        DataGridViewCell cell = dataGridView1[iColIndex, iRowIndex];
                        // Only selected cells are written: with clipboard "a\tb\nc\td" pasted at
                        // row 2, column 1 and all four cells selected, a, b, c and d fill rows 2
                        // to 3 and columns 1 to 2.
                        if (cell.Selected) //Required if user has selected only subset of cells to paste
                            cell.Value = clipboardValue[rowKey][cellKey];
                    }
                    iColIndex += 1;
                }
                iRowIndex += 1;
            }

        }

        private DataGridViewCell GetStartCell(DataGridView dgView)
        {
            //get the smallest row,col index
            if (dgView.SelectedCells.Count == 0)
                return null;
            // Starts at the last row and column and shrinks to the smallest selected indices. For
            // selected cells at row 0, column 3 and at row 2, column 1, the start is row 0, column
            // 1, the corner of the bounding box even though that cell is not selected.
            int rowIndex = dgView.Rows.Count - 1;
            int colIndex = dgView.Columns.Count - 1;
            foreach (DataGridViewCell dgvCell in dgView.SelectedCells)
            {
                if (dgvCell.RowIndex < rowIndex)
                    rowIndex = dgvCell.RowIndex;
                if (dgvCell.ColumnIndex < colIndex)
                    colIndex = dgvCell.ColumnIndex;
            }

            return dgView[colIndex, rowIndex];
        }

        private Dictionary<int, Dictionary<int, string>> ClipBoardValues(string clipboardValue)
        {
            var copyValues = new Dictionary<int, Dictionary<int, string>>();

            // Lines are split on "\n" and cells on tabs, so "x\ty\nz" gives row 0 with cells x and
            // y and row 1 with cell z.
            String[] lines = clipboardValue.Split('\n');
            for (int i = 0; i <= lines.Length - 1; i++)
            {
                copyValues[i] = new Dictionary<int, string>();
                String[] lineContent = lines[i].Split('\t');

                if (lineContent.Length == 0)
                {
                    copyValues[i][0] = string.Empty;
                }
                else
                {
                    for (int j = 0; j <= lineContent.Length - 1; j++)
                    {
                        copyValues[i][j] = lineContent[j];
                    }
                }
            }
            return copyValues;
        }
        #endregion


        /// <summary>
        /// Export the tabs in excel
        /// </summary>
        private void ExportTabs()
        {
            // The dialog does not require an existing file, so it can both name a new file and
            // replace an old one.
            var sfd = new System.Windows.Forms.SaveFileDialog
            {
                Title = "Enter a file name to save your data",
                CheckFileExists = false,
                CheckPathExists = true,
                Filter = "Excel file (*.xlsx)|*.xlsx",
                FilterIndex = 1,
                RestoreDirectory = true
            };

            if (sfd.ShowDialog() == DialogResult.OK)
            {
                // Info box
                var WaitingBox = new WaitingBox.ShowWaitingBox();
                WaitingBox.Title = "Please Wait";
                WaitingBox.Text = "Export to Excel. Please wait.";
                WaitingBox.Start();

                // Replaces the package held in pckbackup with a new one built for the export.
                pckbackup = new ExcelPackage();

                foreach (TabPage page in tabControl.TabPages)
                {
                    foreach (DataGridView dataGridView in page.Controls.OfType<DataGridView>())
                    {
                        DebugLog("BackupDataGrid tab: " + page.Text);
                        // Grids with no rows return null and are left out of the file.
                        var backupworksheet = ExportDataGrid(page.Text, dataGridView);
                        if (backupworksheet != null)
                        {
                            pckbackup.Workbook.Worksheets.Add(backupworksheet.Name, backupworksheet);
                        }
                        DebugLog("End BackupDataGrid tab: " + page.Text);
                    }
                }

                var NewPathFile = sfd.FileName;

                // Save excelfile
                var fi = new System.IO.FileInfo(NewPathFile);
                // FileInfo.Create creates the file or truncates an existing one before the bytes
                // are written.
                var fs = fi.Create();
                Byte[] bin = pckbackup.GetAsByteArray();
                fs.Write(bin, 0, bin.Length); fs.Close();

                // Close info box
                WaitingBox.Stop();
            }

        }
        /// <summary>
        /// Export the tabs datagridview
        /// </summary>
        /// <param name="CurrentEntitieName">The current EntitieName</param>
        /// <param name="CurrentdataGridView">The current datagridview object</param>
        private ExcelWorksheet ExportDataGrid(string CurrentEntitieName, DataGridView CurrentdataGridView)
        {
            // A temporary package that only holds this grid's sheet; ExportTabs copies it under
            // its name.
            ExcelPackage newpckbackup = new ExcelPackage();
            ExcelWorksheet newworksheet = null;

            // Empty grids produce no sheet.
            if (CurrentdataGridView.Rows.Count > 0)
            {
                // Unlike the backup, the exported sheet keeps the tab text as its name.
                newpckbackup.Workbook.Worksheets.Add(CurrentEntitieName);
                newworksheet = newpckbackup.Workbook.Worksheets[CurrentEntitieName];


                // Datatable
                var dtbackup = new DataTable();

                //Create Column
                foreach (DataGridViewColumn currentcolumn in CurrentdataGridView.Columns)
                {
                    // The type of each column is the one type that its values share, such as
                    // DateTime; a column of mixed types, such as links and errors, holds objects.
                    var valueTypes = CurrentdataGridView.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[currentcolumn.Index].Value).Where(v => v != null).Select(v => v.GetType()).Distinct().ToList();
                    // A column whose only non-null values are DateTime is typed DateTime and gets
                    // date formatting below; the link column, holding Uri values and error texts,
                    // becomes object.
                    dtbackup.Columns.Add(currentcolumn.Name, valueTypes.Count == 1 ? valueTypes[0] : typeof(object));
                }
                //Create Rows
                var rowdata = new object[dtbackup.Columns.Count];
                foreach (DataGridViewRow currentRow in CurrentdataGridView.Rows)
                {
                    foreach (DataGridViewColumn currentcolumn in CurrentdataGridView.Columns)
                    {
                        // Every grid column is exported, including the result and link columns
                        // added by a save.
                        rowdata[currentcolumn.Index] = CurrentdataGridView.Rows[currentRow.Index].Cells[currentcolumn.Index].Value;
                    }
                    dtbackup.Rows.Add(rowdata);

                }
                // The headers go to row 1 and the values start at row 2.
                newworksheet.Cells["A1"].LoadFromDataTable(dtbackup, true);

                using (var range = newworksheet.Cells[1, 1, 1, dtbackup.Columns.Count])
                {
                    range.Style.Font.Bold = true;
                    range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    range.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(214, 28, 57));
                    range.Style.Font.Color.SetColor(Color.White);
                }
                // Autofit column
                using (var range = newworksheet.Cells[1, 1, dtbackup.Rows.Count + 1, dtbackup.Columns.Count])
                {
                    range.AutoFitColumns();
                }

                // Format date incolumns
                var ordinals = from c in dtbackup.Columns.Cast<DataColumn>()
                               where c.DataType == typeof(DateTime)
                               select c.Ordinal + 1;
                // Date formatting is skipped when there are no data rows, as in the backup.
                if (dtbackup.Rows.Count > 0)
                {
                    foreach (var ordinal in ordinals)
                    {
                        newworksheet.Cells[2, ordinal, dtbackup.Rows.Count + 1, ordinal].Style.Numberformat.Format = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Replace("tt", "AM/PM");
                    }
                }

                // Autofit column
                using (var range = newworksheet.Cells[1, 1, dtbackup.Rows.Count + 1, dtbackup.Columns.Count])
                {
                    range.AutoFitColumns();
                    range.AutoFilter = true;
                }
                foreach (var ordinal in ordinals)
                {
                    // The width of 20 for date columns is applied only under the en-US culture.
                    if (Thread.CurrentThread.CurrentCulture.Name == "en-US")
                    {
                        newworksheet.Column(ordinal).Width = 20;
                    }
                }


            }
            return newworksheet;
        }




        #region Buttons Events
        /// <summary>
        /// Button Event to Load the file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LoadFileLabel_Click(object sender, EventArgs e)
        {
            // Load the file
            var openFileDialog = new OpenFileDialog();
            // Only a single .xlsx file can be picked.
            openFileDialog.Title = "Select your excel file to import on CRM";
            openFileDialog.CheckFileExists = true;
            openFileDialog.CheckPathExists = true;
            openFileDialog.Filter = "Excel file (*.xlsx)|*.xlsx";
            openFileDialog.FilterIndex = 1;
            openFileDialog.RestoreDirectory = true;
            openFileDialog.ReadOnlyChecked = true;
            openFileDialog.ShowReadOnly = true;
            openFileDialog.Multiselect = false;

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                var filecanbeopen = false;
                try
                {
                    // Opening the file for read and write fails while another program holds it,
                    // which is how a file still open elsewhere is detected; the stream is closed
                    // at once.
                    using (FileStream stream = new FileStream(openFileDialog.FileName, FileMode.Open))
                    {

                    }
                    // Filename is set only for a file that could be opened, and BackupTabs names
                    // its backup after it.
                    Filename = openFileDialog.FileName;
                    filecanbeopen = true;
                }
                catch
                {
                    MessageBox.Show("Your file is still open on another program, please close it and try again.", "Error",
                    MessageBoxButtons.OK,
                   MessageBoxIcon.Error);
                }

                if (filecanbeopen)
                {
                    WaitingBox.ShowWaitingBox ws = new WaitingBox.ShowWaitingBox();
                    try
                    {
                        // Logs the chosen path and the wait notice to the console before the
                        // waiting box appears.
                        WriteLog(openFileDialog.FileName);
                        WriteLog("Analyse of your excel file, please wait. This operation can take 5 minutes.");

                        ws.Title = "Please Wait";
                        ws.Text = "Analyse of your excel file, please wait. This operation can take 5 minutes.";
                        ws.Start();
                        // Open the file
                        using (Stream stream = openFileDialog.OpenFile())
                            pck = new ExcelPackage(stream);

                        // Load HashTable
                        DebugLog("LoadHashtable");
                        // The hashtables must be filled before the grids are analysed, because
                        // AnalyseTabs looks every sheet up in them.
                        LoadHashtableFromExcel(pck);

                        // Load Data
                        DebugLog("LoadDataFromExcel");
                        // Rebuilds all tabs from the workbook, discarding any earlier grids.
                        LoadDataFromExcel(pck);

                        //Analyse Data
                        DebugLog("AnalyseTabs");
                        // The analysis decides whether Update is enabled, so a workbook with
                        // errors can be loaded, viewed and exported, but not sent to CRM.
                        AnalyseTabs();
                        DebugLog("End AnalyseTabs");

                        // Close info
                        ws.Stop();

                        // Update Analyse Buttons
                        AnalyseFileLabel.Enabled = true;
                        // Analyze and Export become available only after a load that raised no
                        // exception.
                        ExportToExcelLabel.Enabled = true;
                    }
                    catch (Exception ee)
                    {
                        // Any failure during load closes the waiting box and logs the message and
                        // stack trace; the buttons keep their previous state.
                        ws.Stop();
                        WriteLog(ee.Message);
                        WriteLog(ee.StackTrace);
                        MessageBox.Show("Unknow Error.", "Error",
                         MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    }
                }
            }
        }
        private void OpenFileMenuItem_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Tries three readings of the cell in turn and stops at the first one that opens a link.
        /// </summary>
        private void openincrmlinkStripMenuItem_Click(object sender, EventArgs e)
        {
            // Get the datagridview object
            var dataGridView1 = (DataGridView)((ContextMenuStrip)((ToolStripMenuItem)sender).Owner).SourceControl;
            if (dataGridView1 != null)
            {
                // Only a single selected cell is accepted, since the cell's value is read through
                // CurrentCell.
                if (dataGridView1.SelectedCells.Count != 1)
                {
                    MessageBox.Show("Select only 1 Cell.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                var opened = false;

                try
                {
                    // First attempt: the value is itself an http or https address, as in the link
                    // column filled by a save.
                    var url = new Uri(dataGridView1.Rows[dataGridView1.CurrentCell.RowIndex].Cells[dataGridView1.CurrentCell.ColumnIndex].Value.ToString());
                    if (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps)
                    {
                        OpenLink(url.AbsoluteUri);
                        opened = true;
                    }
                }
                catch
                {
                }

                try
                {
                    if (!opened)
                    {
                        var currentpage = (TabPage)dataGridView1.Parent;
                        // Second attempt: the value is a key of the sheet's own entity in this
                        // column.
                        opened = OpenLinkofTheEntitie(currentpage.Text
                       , dataGridView1.Columns[dataGridView1.CurrentCell.ColumnIndex].Name
                       , dataGridView1.Rows[dataGridView1.CurrentCell.RowIndex].Cells[dataGridView1.CurrentCell.ColumnIndex].Value.ToString());
                    }
                }
                catch
                {
                }
                try
                {
                    if (!opened)
                    {
                        var currentpage = (TabPage)dataGridView1.Parent;
                        // Third attempt: the value names a record in a lookup-like column.
                        opened = OpenLinkofTheRelatedEntitie(currentpage.Text
                        , dataGridView1.Columns[dataGridView1.CurrentCell.ColumnIndex].Name
                        , dataGridView1.Rows[dataGridView1.CurrentCell.RowIndex].Cells[dataGridView1.CurrentCell.ColumnIndex].Value.ToString());
                    }
                }
                catch
                {
                }

                if (!opened)
                {
                    // Every attempt failed or threw, so the user is told which columns can be
                    // used.
                    MessageBox.Show("No result for this cell. This option works only for the first column or a related object column.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// CellMouseDown fires for every mouse button, so a left click also sets the current cell.
        /// </summary>
        private void dataGridView_CellRightClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            var dataGridView = (DataGridView)sender;
            // The right-clicked cell becomes current, so the context menu acts on it. A header
            // click gives index -1 and changes nothing.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0)
                dataGridView.CurrentCell = dataGridView.Rows[e.RowIndex].Cells[e.ColumnIndex];
        }
        /// <summary>
        /// Opens a URL in the browser: through xdg-open where Mono runs on Unix, as the shell opens it elsewhere.
        /// </summary>
        internal static void OpenLink(string url)
        {
            // Mono reports Unix, where the URL is handed to xdg-open; elsewhere Process.Start
            // opens it with the shell's default handler.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                System.Diagnostics.Process.Start("xdg-open", url);
            }
            else
            {
                System.Diagnostics.Process.Start(url);
            }
        }
        /// <summary>
        /// Unlike the menu item, all three attempts run, and each one that finds a single match
        /// opens its own link.
        /// </summary>
        private void dataGridView_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            var dataGridView = (DataGridView)sender;
            try
            {
                // A header click or an empty cell throws here, and the empty catch moves on to the
                // next attempt.
                var url = new Uri(dataGridView.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString());
                if (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps)
                {
                    OpenLink(url.AbsoluteUri);
                }
            }
            catch
            {
            }

            try
            {
                var currentpage = (TabPage)dataGridView.Parent;
                // Opens the sheet's own record when the cell text matches exactly one record
                // through this column.
                OpenLinkofTheEntitie(currentpage.Text
                    , dataGridView.Columns[e.ColumnIndex].Name
                    , dataGridView.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString());
            }
            catch
            {
            }
            try
            {
                var currentpage = (TabPage)dataGridView.Parent;
                // Opens the referenced record when the column is lookup-like and the text matches
                // exactly one record.
                OpenLinkofTheRelatedEntitie(currentpage.Text
                    , dataGridView.Columns[e.ColumnIndex].Name
                    , dataGridView.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString());
            }
            catch
            {
            }
        }


        /// <summary>
        /// Button Event to Analyse the file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AnalyseFileLabel_Click(object sender, EventArgs e)
        {
            // Info box
            var WaitingBox = new WaitingBox.ShowWaitingBox();
            // Running the analysis again after editing cells clears corrected marks and re-decides
            // whether Update is enabled.
            WaitingBox.Title = "Please Wait";
            WaitingBox.Text = "Analyse of your data, please wait. This operation can take 5 minutes.";
            WaitingBox.Start();

            //Analyse Data
            AnalyseTabs();

            // Close info box
            WaitingBox.Stop();
        }
        /// <summary>
        /// Button Event to Upload the file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateCRMDataLabel_Click(object sender, EventArgs e)
        {
            //Backup Data
            DebugLog("BackupTabs");
            // The backup runs first, so the current CRM values of every matched record are on disk
            // before any of them is changed.
            BackupTabs();
            DebugLog("BackupTabs");

            //Save in CRM Data 
            DebugLog("SaveTabs");
            // Upserts every grid and then offers to export the results.
            SaveTabstoCRM();
            DebugLog("SaveTabs");
        }

        /// <summary>
        /// Button Event to About
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AboutLabel_Click(object sender, EventArgs e)
        {
            // The About form opens non-modally at the mouse position.
            Form f = new AboutForm();

            f.StartPosition = FormStartPosition.Manual;
            f.Location = Cursor.Position;

            f.Show();
        }

        /// <summary>
        /// Button Event to Export the file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ExportToExcelLabel_Click(object sender, EventArgs e)
        {
            // Export can run before or after an update; after one it includes the result and link
            // columns.
            ExportTabs();
        }

        /// <summary>
        /// Opens a search form for the current cell so the user can pick a valid value from CRM.
        /// </summary>
        private void searchToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Get the datagridview object
            var dataGridView1 = (DataGridView)((ContextMenuStrip)((ToolStripMenuItem)sender).Owner).SourceControl;
            var currentpage = (TabPage)dataGridView1.Parent;
            var cell = dataGridView1.CurrentCell;

            // A cell without a value opens nothing.
            if (dataGridView1.Rows[dataGridView1.CurrentCell.RowIndex].Cells[dataGridView1.CurrentCell.ColumnIndex].Value != null)
            {
                var currentvalue = dataGridView1.Rows[dataGridView1.CurrentCell.RowIndex].Cells[dataGridView1.CurrentCell.ColumnIndex].Value.ToString();
                // The form receives the grid, the cell, the shared hashtables, both helpers and
                // the base address, so it can look values up and write the chosen one back into
                // the cell.
                Form f = new SearchForm(currentpage.Text, dataGridView1, cell, currentvalue, crmContext,EntityMetadataAttributesListinExcelPackage,EntityMetadataRelationShipListinExcelPackage,
                    EntityColumnsListinExcelPackage, lbhelp, ethelp, crmurl);
                f.StartPosition = FormStartPosition.Manual;
                f.Location = Cursor.Position;

                f.Show();

            }
        }




        #endregion
    }
}
