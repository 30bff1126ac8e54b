/*
 * Shows a picker dialog for one spreadsheet cell whose column maps to a CRM field, lists the
 * values that field can take, and writes the chosen one back into that cell. The full constructor
 * stores the caller's cell, CRM context, metadata tables and helper objects, then builds one tab
 * holding a read-only grid. The grid's columns depend on the field's attribute type: option,
 * yes/no and status fields get a single column of labels, while lookup-type fields get matching
 * records with a link. A double-click on a row or the Ok button copies the first cell of the
 * current row into the caller's cell and closes the form, and clicking a link hands the record's
 * address to MainForm.OpenLink.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Microsoft.Xrm.Client;
using Microsoft.Xrm.Client.Messages;
using Microsoft.Xrm.Client.Services;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

using CRMHelpers;

namespace ExcelToDynamicsCRM
{
    public partial class SearchForm : Form
    {
        /// <summary>
        /// Entity name used as the key into the relationship and column tables passed in.
        /// </summary>
        private string CurrentEntitieName;
        /// <summary>
        /// The spreadsheet cell being resolved: its column name selects the CRM attribute, its text
        /// is the search value for lookups, and the chosen value is written back into it.
        /// </summary>
        private DataGridViewCell CurrentCell;
        private DataGridView CurrentDataGridView;
        private CrmOrganizationServiceContext crmContext;
        private LabelHelper lbhelp;
        private EntityHelper ethelp;
        /// <summary>
        /// Prefixed to every record link built for lookup rows.
        /// </summary>
        private string crmurl;

        private Hashtable EntityMetadataAttributesListinExcelPackage = new Hashtable();
        /// <summary>
        /// Maps an entity name to its EntityMetadata; setDataGridView casts the value to that type.
        /// </summary>
        private Hashtable EntityMetadataRelationShipListinExcelPackage = new Hashtable();
        /// <summary>
        /// Maps an entity name to an inner Hashtable that maps spreadsheet column names to
        /// AttributeMetadata.
        /// </summary>
        private Hashtable EntityColumnsListinExcelPackage = new Hashtable();

        /// <summary>
        /// Builds only the designer controls and adds no tab, so the Ok button finds no grid and
        /// just closes the form.
        /// </summary>
        public SearchForm()
        {
            InitializeComponent();
        }

        public SearchForm(string _CurrentEntitieName, DataGridView _CurrentDataGridView
           ,  DataGridViewCell _CurrentCell, string _CurrentValue
           , CrmOrganizationServiceContext _crmContext
           , Hashtable _EntityMetadataAttributesListinExcelPackage
           , Hashtable _EntityMetadataRelationShipListinExcelPackage
           , Hashtable _EntityColumnsListinExcelPackage
           ,LabelHelper _lbhelp,EntityHelper _ethelp, string _crmurl)
        {
            InitializeComponent();
            this.CurrentEntitieName = _CurrentEntitieName;
            this.CurrentCell = _CurrentCell;
            this.CurrentDataGridView = _CurrentDataGridView;
            this.crmContext = _crmContext;
            this.EntityMetadataAttributesListinExcelPackage = _EntityMetadataAttributesListinExcelPackage;
            this.EntityMetadataRelationShipListinExcelPackage = _EntityMetadataRelationShipListinExcelPackage;
            this.EntityColumnsListinExcelPackage = _EntityColumnsListinExcelPackage;
            this.lbhelp = _lbhelp;
            this.ethelp = _ethelp;
            this.crmurl = _crmurl;
            // Must run last: InitializeComponent has to create tabControl first, and every field
            // above is read while the grid is built.
            setDataGridView();
        }

        protected void setDataGridView()
        {

            // An entity with no entry here gets no tab at all, leaving the dialog with only its
            // label and Ok button.
            if(EntityMetadataRelationShipListinExcelPackage.ContainsKey(CurrentEntitieName))
            {

                #region Reloaded Datagridview
                // The tab caption is the spreadsheet column name, which is also the key used below
                // to find the attribute.
                TabPage tp1 = new TabPage(CurrentCell.OwningColumn.Name);
                tp1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                | System.Windows.Forms.AnchorStyles.Left)
                | System.Windows.Forms.AnchorStyles.Right)));

                tabControl.TabPages.Add(tp1);

                DataGridView dataGridView = new DataGridView();
                dataGridView.AllowUserToAddRows = false;
                dataGridView.AllowDrop = false;
                dataGridView.AllowUserToDeleteRows = false;
                dataGridView.AllowUserToOrderColumns = false;
                dataGridView.AllowUserToResizeColumns = true;
                dataGridView.AllowUserToResizeRows = true;
                dataGridView.EnableHeadersVisualStyles = false;
                dataGridView.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.AutoSizeToDisplayedHeaders;
                dataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
                // Read-only and single-select, so each grid has exactly one current row for the
                // write-back handlers to read.
                dataGridView.ReadOnly = true;
                dataGridView.MultiSelect = false;
                dataGridView.CellDoubleClick +=new DataGridViewCellEventHandler(dataGridView_CellDoubleClick);


                Microsoft.Xrm.Sdk.Metadata.EntityMetadata emd = (Microsoft.Xrm.Sdk.Metadata.EntityMetadata)this.EntityMetadataRelationShipListinExcelPackage[CurrentEntitieName];
              

                Hashtable Htb_EntityColumns_metadata = (Hashtable)this.EntityColumnsListinExcelPackage[CurrentEntitieName];
                // When the column is not mapped, the tab still gets an empty grid with no columns
                // or rows.
                if (Htb_EntityColumns_metadata.ContainsKey(CurrentCell.OwningColumn.Name))
                {
                    // The attribute is fetched again through ethelp by entity and attribute
                    // logical name, and its AttributeType picks the grid layout; any type not
                    // handled below, such as text or numbers, leaves the grid empty.
                    Microsoft.Xrm.Sdk.Metadata.AttributeMetadata attributeMetadata = ethelp.getAttribute(emd.LogicalName, ((Microsoft.Xrm.Sdk.Metadata.AttributeMetadata)Htb_EntityColumns_metadata[CurrentCell.OwningColumn.Name]).LogicalName);
                    if (attributeMetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Picklist)
                    {
                        dataGridView.Columns.Add("value", "Value");
                        PicklistAttributeMetadata pl = ethelp.GetPicklistofField(emd.LogicalName, ((Microsoft.Xrm.Sdk.Metadata.AttributeMetadata)Htb_EntityColumns_metadata[CurrentCell.OwningColumn.Name]).LogicalName);
                        foreach (OptionMetadata om in pl.OptionSet.Options)
                        {
                            // Only the label in the user's language is stored, so choosing a row
                            // writes label text into the cell rather than an option number.
                            dataGridView.Rows.Add(new object[] { om.Label.UserLocalizedLabel.Label });
                        }
                    }
                    else
                        if (attributeMetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Boolean)
                        {
                            dataGridView.Columns.Add("value", "Value");
                            Microsoft.Xrm.Sdk.Metadata.BooleanAttributeMetadata bl = ethelp.GetBooleanlistofField(emd.LogicalName, ((Microsoft.Xrm.Sdk.Metadata.AttributeMetadata)Htb_EntityColumns_metadata[CurrentCell.OwningColumn.Name]).LogicalName);

                            // The true label is always the first row and the false label the
                            // second.
                            dataGridView.Rows.Add(new object[] { bl.OptionSet.TrueOption.Label.UserLocalizedLabel.Label });
                            dataGridView.Rows.Add(new object[] { bl.OptionSet.FalseOption.Label.UserLocalizedLabel.Label });
                        }
                        else
                            if (attributeMetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Status)
                            {
                                dataGridView.Columns.Add("value", "Value");
                                Microsoft.Xrm.Sdk.Metadata.StatusAttributeMetadata sl = ethelp.GetStatustofField(emd.LogicalName, ((Microsoft.Xrm.Sdk.Metadata.AttributeMetadata)Htb_EntityColumns_metadata[CurrentCell.OwningColumn.Name]).LogicalName);
                                foreach (OptionMetadata om in sl.OptionSet.Options)
                                {
                                    dataGridView.Rows.Add(new object[] { om.Label.UserLocalizedLabel.Label });
                                }
                            }
                            else
                                if (attributeMetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Customer
                                    || attributeMetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Owner
                                    || attributeMetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Lookup
                                    || attributeMetadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.PartyList)
                                {
                                    // ID must stay the first column because both write-back
                                    // handlers read Cells[0], so a lookup writes the record id.
                                    dataGridView.Columns.Add("ID", "ID");
                                    dataGridView.Columns.Add("Name", "Name");
                                    dataGridView.Columns.Add("Type", "Type");
                                    dataGridView.Columns.Add("State", "State");
                                    dataGridView.Columns.Add("CreatedOn", "Created On");
                                    dataGridView.Columns.Add("Link", "Link");
                                    // Link clicks are wired only for lookup grids, the only layout
                                    // that has a Link column.
                                    dataGridView.CellContentClick += new DataGridViewCellEventHandler(dataGridView_CellContentClick);
                                    //get entities
                                      List<Entity> entity = ethelp.getRelatedObject(emd, ((Microsoft.Xrm.Sdk.Metadata.AttributeMetadata)Htb_EntityColumns_metadata[CurrentCell.OwningColumn.Name]).LogicalName, Convert.ToString(CurrentCell.Value));
                                      // Rows are added when at least one related record matches
                                      // the cell text; with no match the lookup grid keeps its
                                      // headers and no rows.
                                      if (entity.Count > 0)
                                      {
                                          // One array is refilled for each record and then passed
                                          // to Rows.Add.
                                          object[] objVal = new object[6];
                                          foreach (Entity e in entity)
                                          {
                                              // Customer, owner and party-list fields can point at
                                              // more than one entity, so the id and name attribute
                                              // names are resolved from each record's own logical
                                              // name.
                                              Microsoft.Xrm.Sdk.Metadata.EntityMetadata recordMetadata = ethelp.GetEntityByLogicalName(e.LogicalName);

                                              objVal[0] = e.GetAttributeValue(recordMetadata.PrimaryIdAttribute);
                                              objVal[1] = e.GetAttributeValue(recordMetadata.PrimaryNameAttribute);
                                              objVal[2] = e.LogicalName;

                                              // A record without statecode gets an empty State
                                              // cell; otherwise the numeric state is turned into a
                                              // label through lbhelp.
                                              if (e.Contains("statecode"))
                                                  objVal[3] = lbhelp.GetValueofStateInDefaultLanguage(e.LogicalName, "statecode", e.GetAttributeValue<OptionSetValue>("statecode").Value);
                                              else
                                                  objVal[3] = null;
                                              // GetAttributeValue gives null when createdon was
                                              // not returned with the record, leaving the cell
                                              // blank.
                                              objVal[4] = e.GetAttributeValue("createdon");

                                              //Add row with crm link for open form
                                              System.Uri uri = new System.Uri(crmurl+"/main.aspx?etn=" + e.LogicalName + "&id=%7b" + e.GetAttributeValue(recordMetadata.PrimaryIdAttribute) + "%7d&rof=false&pagetype=entityrecord");
                                              // The link opens the record form: crmurl plus
                                              // main.aspx with the entity name, the primary id
                                              // wrapped in percent-encoded braces (%7b and %7d),
                                              // and the entity-record page type.
                                              objVal[5] = uri;
                                              dataGridView.Rows.Add(objVal);

                                          }
                                      }
                                }
                    
                }
                    #endregion

                // The grid must be added before it is sized, because its Parent is only set by
                // Controls.Add; the tab's size is copied into the grid once here.
                tp1.Controls.Add(dataGridView);
                System.Drawing.Size gridsize = dataGridView.Size;
                gridsize.Width = dataGridView.Parent.Size.Width;
                gridsize.Height = dataGridView.Parent.Size.Height;
                dataGridView.Size = gridsize;
            }

        }

        /// <summary>
        /// Which cell was double-clicked is not used; the result comes from each grid's current
        /// row.
        /// </summary>
        private void dataGridView_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            foreach (TabPage tp in tabControl.TabPages)
            {
                foreach (DataGridView dt in tp.Controls.OfType<DataGridView>())
                {
                    if (dt.Rows != null && dt.Rows.Count>0) {
                        // The value written back is the first column of the current row of every
                        // grid that has a row, not only the grid that was double-clicked.
                        // For lookups that column holds the record's primary id; for option,
                        // yes/no and status lists it holds the displayed label.
                        CurrentCell.Value = dt.Rows[dt.CurrentRow.Index].Cells[0].Value;
                    }
                }
            }
            // FindForm on a Form returns the form itself, so this closes the dialog.
            this.FindForm().Close();
        }   
   

        /// <summary>
        /// Treats the clicked cell's text as an address; clicks on cells that don't hold a valid
        /// absolute URI, such as a name, throw inside the try and are ignored.
        /// </summary>
        private void dataGridView_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            DataGridView dgv = sender as DataGridView;
            try
            {
                System.Uri uri = new System.Uri(dgv.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString());
                // AbsoluteUri gives the address back in its normalized form before it is passed
                // on.
                MainForm.OpenLink(uri.AbsoluteUri);

            }
            catch
            { }
        }
        /// <summary>
        /// With no grid, or only empty grids, the spreadsheet cell keeps its value and the form
        /// just closes.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            foreach (TabPage tp in tabControl.TabPages)
            {
                foreach (DataGridView dt in tp.Controls.OfType<DataGridView>())
                {
                   //check which is selected
                    if (dt.Rows != null && dt.Rows.Count > 0)
                    {
                        // Same write-back as a double-click: each grid that has a row
                        // writes the first cell of its current row into the spreadsheet cell.
                        CurrentCell.Value = dt.Rows[dt.CurrentRow.Index].Cells[0].Value;
                    }
                }
            }

            // Closes the dialog once the loop over all tabs has run.
            this.FindForm().Close();
        }
    }
}
