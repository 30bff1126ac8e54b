/*
 * Checks the rules the jobs rest on, one class per area. EntityHelperTests calls the form's
 * EntityHelper, read by name, for record and entity lookups. AnalysisTests loads workbooks and
 * reads the colours and messages the analysis leaves on cells. UpdateTests saves grids, then reads
 * back records, the backup and the export. LabelHelperTests turns labels into values and back.
 * Each test starts its own TestApp, connected to the sample organization unless another name is
 * given.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using CRMHelpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using OfficeOpenXml;
using Xunit;
using static ExcelToDynamicsCRM.Tests.TestApp;

namespace ExcelToDynamicsCRM.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class EntityHelperTests
    {
        /// <summary>
        /// Id of an account the sample organization is expected to hold, found both by account
        /// number F-001 and by id.
        /// </summary>
        static readonly Guid Fabrikam = new Guid("acc00000-0000-0000-0000-000000000003");

        [Fact]
        public void GetRelatedObject_FindsRecordsByNameOrIdInEveryTargetOfTheLookup()
        {
            using (var app = new TestApp())
            {
                // ethelp is the form's private EntityHelper, read after connecting.
                var helper = app.Get<EntityHelper>("ethelp");
                var contact = helper.GetEntityRelationShipByLogicalName("contact");

                // parentcustomerid targets both accounts and contacts, so a name is searched in
                // every target; this one matches two accounts.
                Assert.Equal(new[] { "account", "account" }, helper.getRelatedObject(contact, "parentcustomerid", "Contoso").Select(e => e.LogicalName));
                Assert.Equal("contact", helper.getRelatedObject(contact, "parentcustomerid", "Maria Garcia").Single().LogicalName);
                // A value that parses as a Guid is looked up by id instead of by name.
                Assert.Equal(Fabrikam, helper.getRelatedObject(contact, "parentcustomerid", Fabrikam.ToString()).Single().Id);
                // No match gives an empty list, not null.
                Assert.Empty(helper.getRelatedObject(contact, "parentcustomerid", "Nobody"));
                // An owner lookup can return a team, which owneridtype tells apart from a user.
                Assert.Equal("team", helper.getRelatedObject(contact, "ownerid", "Sales Team").Single()["owneridtype"]);
            }
        }

        [Fact]
        public void GetRelatedEntity_GivesTheEntitysOwnRecordsWithTheValueOrNull()
        {
            using (var app = new TestApp())
            {
                var helper = app.Get<EntityHelper>("ethelp");
                var account = helper.GetEntityRelationShipByLogicalName("account");

                // Unlike getRelatedObject, this searches only the entity's own records in the
                // given field, and the lowercase name still matches two records.
                Assert.Equal(2, helper.getRelatedEntity(account, "contoso", "name").Count);
                Assert.Equal(Fabrikam, helper.getRelatedEntity(account, "F-001", "accountnumber").Single().Id);
                // No match gives null here rather than an empty list, so callers must check for
                // null.
                Assert.Null(helper.getRelatedEntity(account, "Z-999", "accountnumber"));
            }
        }

        [Fact]
        public void Entities_AreFoundByLogicalNameOrByADisplayNameInAnyLanguage()
        {
            using (var app = new TestApp())
            {
                var helper = app.Get<EntityHelper>("ethelp");

                Assert.True(helper.DoesEntityExistsbyLogicalName("account"));
                // Logical names are matched exactly, so the capitalised form is not found.
                Assert.False(helper.DoesEntityExistsbyLogicalName("Account"));
                Assert.Contains(helper.GetEntityByDisplayName("Account").Attributes, a => a.LogicalName == "industrycode");
                // A display name matches in any language the metadata holds, here the French
                // label.
                Assert.Equal("account", helper.GetEntityByDisplayName("Compte").LogicalName);
                // An unknown display name gives null.
                Assert.Null(helper.GetEntityByDisplayName("Invoices"));
            }
        }
    }

    public class AnalysisTests
    {
        [Fact]
        public void EachKindOfField_RejectsAValueOfTheWrongKindOrThatMatchesNothing()
        {
            using (var app = new TestApp())
            {
                // Row 0 holds a valid value for each kind of field. Row 1 holds a wrong one: text
                // or a number where the other is expected, unknown option labels, a non-Guid
                // Process, a contact name matching two records and an owner matching none.
                app.Load(Workbook(Sheet("account",
                    new object[] { "Account Number", "Account Name", "Industry", "Do not allow Emails", "Status Reason", "Last Date Included in Campaign", "Exchange Rate", "Number of Employees", "Address 1: Latitude", "Process", "Primary Contact", "Owner", "Annual Revenue" },
                    new object[] { "F-001", "Fabrikam", "Consulting", "Allow", "Active", new DateTime(2025, 3, 1), 1.5, 250.0, 47.6, Guid.NewGuid().ToString(), "Maria Garcia", "Sales Team", 1000000.0 },
                    new object[] { "A-001", 42.0, "Farming", "Maybe", "Gone", "soon", "high", "many", "north", "not an id", "John Smith", "Nobody", "lots" })));

                var grid = app.Grid("account");
                Assert.All(grid.Rows[0].Cells.Cast<DataGridViewCell>(), c => Assert.NotEqual(Color.Red, c.Style.BackColor));
                // Every row 1 cell except the first is red; an unknown account number is no error,
                // as such a row is created.
                Assert.All(grid.Rows[1].Cells.Cast<DataGridViewCell>().Skip(1), c => Assert.Equal(Color.Red, c.Style.BackColor));
                // Cells 10 and 11 are Primary Contact and Owner, and their tooltips tell a lookup
                // with several matches from one with none.
                Assert.Contains("Column Primary Contact on line 1 return more one records", grid.Rows[1].Cells[10].ToolTipText);
                Assert.Contains("Column Owner on line 1 isn't  a correct value for the entity account. No data has been find", grid.Rows[1].Cells[11].ToolTipText);
                Assert.False(app.Get<ToolStripLabel>("UpdateCRMDataLabel").Enabled);
            }
        }

        [Fact]
        public void AKeyThatMatchesSeveralRecords_StopsTheUpdate()
        {
            using (var app = new TestApp())
            {
                // The key column's value matches several contacts, so no single record can be
                // chosen to update.
                app.Load(Workbook(Sheet("contact", new object[] { "Full Name", "Email" }, new object[] { "John Smith", "john@example.com" })));

                Assert.Contains("The value John Smith return more one records for the entity contact", app.Console);
                Assert.False(app.Get<ToolStripLabel>("UpdateCRMDataLabel").Enabled);
            }
        }

        [Fact]
        public void ColumnsAndOptionsAreTheLabelsInTheOrganizationsLanguage_AnOptionWithoutAnEnglishLabelIsPassedOver()
        {
            // Builds a French organization from the sample one. Its language becomes 1036, the
            // first Industry option loses its English label, and donotemail gets French labels,
            // one of its options keeping no English label.
            var french = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "organizations", "Sample.xml"));
            french.Elements("entity").First(e => (string)e.Attribute("name") == "organization").Element("record").SetAttributeValue("localeid", 1036);
            var fields = french.Elements("entity").First(e => (string)e.Attribute("name") == "account").Elements("attribute").ToDictionary(a => (string)a.Attribute("name"));
            fields["industrycode"].Element("option").SetAttributeValue("label", null);
            fields["donotemail"].SetAttributeValue("label.1036", "Ne pas autoriser les e-mails");
            fields["donotemail"].Elements("option").First().SetAttributeValue("label", null);
            fields["donotemail"].Elements("option").First().SetAttributeValue("label.1036", "Ne pas autoriser");
            fields["donotemail"].Elements("option").Last().SetAttributeValue("label.1036", "Autoriser");
            // Saved beside the sample organization's file, under the name TestApp is given below.
            french.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "organizations", "French.xml"));
            using (var app = new TestApp("French"))
            {
                // Sheet and columns are named with French labels, except Account Number, which
                // stays in English.
                app.Load(Workbook(Sheet("Compte", new object[] { "Nom du compte", "Secteur", "Account Number", "Ne pas autoriser les e-mails" }, new object[] { "Fabrikam", "Conseil", "F-001", "Autoriser" })));

                var grid = app.Grid("Compte");
                // French option and boolean labels pass, and the Industry option without an
                // English label does not disturb the analysis.
                Assert.NotEqual(Color.Red, grid.Rows[0].Cells[1].Style.BackColor);
                Assert.NotEqual(Color.Red, grid.Rows[0].Cells[3].Style.BackColor);
                // Labels are matched in the organization's language, so the English Account Number
                // header counts as unknown.
                Assert.Equal(Color.Red, grid.Columns["Account Number"].HeaderCell.Style.BackColor);
                Assert.Equal(2, new LabelHelper(1036, app.Service).GetValueofPicklistLabelinUserorDefaultLanguage("account", "industrycode", "Conseil"));
            }
        }
    }

    public class UpdateTests
    {
        /// <summary>
        /// Id of the sample account whose account number is C-002.
        /// </summary>
        static readonly Guid ContosoWithoutEmails = new Guid("acc00000-0000-0000-0000-000000000002");

        [Fact]
        public void ARowWithAnEmptyOrUnknownKeyIsCreated_AndASecondUpdateUpdatesTheRecordsCreated()
        {
            using (var app = new TestApp())
            {
                // The first row has no name and the second a number that matches nothing, so both
                // are created.
                app.Load(Workbook(Sheet("account", new object[] { "Account Name", "Account Number" }, new object[] { null, "E-001" }, new object[] { "Tailspin", "T-001" })));
                var grid = app.Grid("account");

                Assert.True((bool)app.Call("SaveDataGridToCRM", "account", grid));
                // A missing name does not stop the record from being created.
                Assert.Single(app.Records("account", "accountnumber", "E-001"));
                var created = app.Records("account", "name", "Tailspin").Single();

                // Changing the created row's number and saving again updates the same record
                // instead of creating another.
                grid.Rows[1].Cells[1].Value = "T-002";
                Assert.True((bool)app.Call("SaveDataGridToCRM", "account", grid));
                Assert.Equal("T-002", app.Records("account", "name", "Tailspin").Single()["accountnumber"]);
                Assert.Equal(created.Id, app.Records("account", "name", "Tailspin").Single().Id);
                // The second save reuses the two result columns instead of appending more.
                Assert.Equal(new[] { "Account Name", "Account Number", "Result CRM Upsert", "Direct Link to entity" }, grid.Columns.Cast<DataGridViewColumn>().Select(c => c.Name));
            }
        }

        [Fact]
        public void ARowThatFails_IsMarkedAsAnError_TheNextRowsStillSave_AndTheResultExports()
        {
            using (var app = new TestApp())
            {
                // The middle row's 161-character name is expected to be refused; the rows around
                // it are valid.
                app.Load(Workbook(Sheet("account", new object[] { "Account Number", "Account Name" },
                    new object[] { "T-001", "Tailspin" }, new object[] { "C-002", new string('C', 161) }, new object[] { "T-002", "Trey Research" })));

                var grid = app.Grid("account");
                // One failed row makes the save return false, yet the rows after it are still
                // sent.
                Assert.False((bool)app.Call("SaveDataGridToCRM", "account", grid));
                // The failed row shows Error in red, and the server's message takes the link's
                // place.
                Assert.Equal("Error", grid.Rows[1].Cells["Result CRM Upsert"].Value);
                Assert.Equal(Color.Red, grid.Rows[1].Cells["Result CRM Upsert"].Style.BackColor);
                Assert.Equal("An error occured while processing this request.", grid.Rows[1].Cells["Direct Link to entity"].Value);
                Assert.Equal("Success", grid.Rows[2].Cells["Result CRM Upsert"].Value);
                Assert.Single(app.Records("account", "accountnumber", "T-002"));

                var sheet = (ExcelWorksheet)app.Call("ExportDataGrid", "account", grid);
                // Column 4 of the export is the link column, and sheet row 2 is grid row 0; a
                // failed row exports its message instead of a link.
                Assert.StartsWith("http://localhost:5555/main.aspx?etn=account", sheet.Cells[2, 4].Text);
                Assert.Equal("An error occured while processing this request.", sheet.Cells[3, 4].Text);
            }
        }

        [Fact]
        public void TheBackup_HoldsTheMatchedRecordsValuesOfEveryKind_BesideAnUpperCaseWorkbook_AndNumbersAreSavedInTheirFieldsTypes()
        {
            using (var app = new TestApp())
            {
                // Path.ChangeExtension with null drops the .xlsx, and the rename gives the file an
                // upper case extension, to check that such a workbook still loads and gets backed
                // up.
                var file = Path.ChangeExtension(Workbook(Sheet("account",
                    new object[] { "Account Number", "Industry", "Do not allow Emails", "Status Reason", "Owner", "Created On", "Number of Employees", "Exchange Rate", "Annual Revenue" },
                    new object[] { "C-002", "Accounting", "Allow", "Inactive", "Sales Team", null, 250.0, 1.5, 1000000.0 })), null);
                File.Move(file + ".xlsx", file + ".XLSX");
                app.Load(file + ".XLSX");
                app.Call("BackupTabs");

                // The backup is still found as ImportBackup*.xlsx in the same folder.
                using (var package = new ExcelPackage(new FileInfo(Directory.GetFiles(Path.GetDirectoryName(file), "ImportBackup*.xlsx").Single())))
                {
                    var sheet = package.Workbook.Worksheets["account"];
                    Assert.Equal(new[] { "accountid", "accountnumber", "industrycode", "donotemail", "statuscode", "ownerid", "createdon", "numberofemployees", "exchangerate", "revenue" },
                        Enumerable.Range(1, 10).Select(c => sheet.Cells[1, c].Text));
                    // Backup values are the record's values before the save, after its id and key:
                    // options and booleans as labels, the owner as an id string.
                    Assert.Equal(new object[] { ContosoWithoutEmails.ToString(), "C-002", "Consulting", "Do Not Allow", "Active", "5e000000-0000-0000-0000-000000000002" },
                        Enumerable.Range(1, 6).Select(c => sheet.Cells[2, c].Value));
                    // Created On is backed up as a date even though the row leaves it empty.
                    Assert.Equal(new DateTime(2024, 2, 20, 9, 0, 0), sheet.Cells[2, 7].GetValue<DateTime>());
                    // Number fields come back as the whole, decimal and money values held before
                    // the save.
                    Assert.Equal(new[] { 120m, 1.25m, 500000m }, Enumerable.Range(8, 3).Select(c => sheet.Cells[2, c].GetValue<decimal>()));
                }
                using (var package = new ExcelPackage(new FileInfo(file + ".XLSX")))
                {
                    // The loaded workbook keeps its original header.
                    Assert.Equal("Account Number", package.Workbook.Worksheets["account"].Cells[1, 1].Text);
                }

                Assert.True((bool)app.Call("SaveDataGridToCRM", "account", app.Grid("account")));
                var saved = app.Service.Retrieve("account", ContosoWithoutEmails, new ColumnSet(true));
                // Each value is saved in its field's type: 250.0 from Excel as the int 250, 1.5 as
                // a decimal, and the revenue wrapped in Money.
                Assert.Equal(250, saved["numberofemployees"]);
                Assert.Equal(1.5m, saved["exchangerate"]);
                Assert.Equal(1000000m, saved.GetAttributeValue<Money>("revenue").Value);
            }
        }
    }

    public class LabelHelperTests
    {
        [Fact]
        public void LabelsOfOptions_AreMatchedInTheUsersLanguageOrInEnglish()
        {
            using (var app = new TestApp())
            {
                // These overloads take the field's metadata instead of entity and field names.
                var labels = new LabelHelper(1036, app.Service);
                var industry = app.Get<EntityHelper>("ethelp").GetPicklistofField("account", "industrycode").OptionSet.Options;
                var donotemail = app.Get<EntityHelper>("ethelp").GetBooleanlistofField("account", "donotemail");

                Assert.Equal(2, labels.GetValueofPicklistLabelinUserorDefaultLanguage(industry, "Consulting"));
                // An unknown option label gives 0.
                Assert.Equal(0, labels.GetValueofPicklistLabelinUserorDefaultLanguage(industry, "Farming"));
                Assert.Equal(1, labels.GetValueofBooleanLabelinUserorDefaultLanguage(donotemail, "Do Not Allow"));
                Assert.Equal(0, labels.GetValueofBooleanLabelinUserorDefaultLanguage(donotemail, "Allow"));
                // Boolean labels match case-sensitively, and a miss gives -1, unlike the 0 given
                // for an unknown option.
                Assert.Equal(-1, labels.GetValueofBooleanLabelinUserorDefaultLanguage(donotemail, "allow"));
                Assert.Equal(2, labels.GetValueofStatusLabelinUserorDefaultLanguage("account", "statuscode", "Inactive"));
                // A status value that does not exist gives an empty string.
                Assert.Equal("", labels.GetValueofStatusInDefaultLanguage("account", "statuscode", 9));
                Assert.Equal("Inactive", labels.GetValueofState("account", "statecode", 1));
            }
        }
    }
}
