using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using McTools.Xrm.Connection;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using OfficeOpenXml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExcelToDynamicsCRM.Tests
{
    /// <summary>
    /// A MainForm made as Program makes it and connected through its ConnectionManager to an
    /// organization of the stand-in server. Private members are reached by reflection, so that
    /// no dialog opens.
    /// </summary>
    public sealed class TestApp : IDisposable
    {
        public readonly MainForm Form = new MainForm();

        public TestApp(string organization = "Sample")
        {
            Form.Show();
            if (organization == null)
            {
                return;
            }
            Get<ConnectionManager>("cManager").ConnectToServer(new ConnectionDetail
            {
                ConnectionName = "Test",
                ServerName = "localhost",
                ServerPort = "5555",
                OrganizationName = organization
            });
        }

        public T Get<T>(string field)
        {
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public object Call(string method, params object[] arguments)
        {
            try
            {
                return typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, arguments);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        public IOrganizationService Service
        {
            get { return Get<IOrganizationService>("service"); }
        }

        public string Console
        {
            get { return Get<TextBox>("ConsoleBox").Text; }
        }

        /// <summary>
        /// What Load File does once the file is picked: the workbook's sheets become tabs, then
        /// the analysis runs.
        /// </summary>
        public void Load(string file)
        {
            typeof(MainForm).GetField("Filename", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, file);
            var package = new ExcelPackage(new FileInfo(file));
            Call("LoadHashtableFromExcel", package);
            Call("LoadDataFromExcel", package);
            Call("AnalyseTabs");
        }

        public DataGridView Grid(string tab)
        {
            return Get<TabControl>("tabControl").TabPages.Cast<TabPage>().First(p => p.Text == tab).Controls.OfType<DataGridView>().First();
        }

        /// <summary>
        /// The records of an entity whose attribute has the value.
        /// </summary>
        public List<Entity> Records(string entity, string attribute, object value)
        {
            var query = new QueryExpression(entity) { ColumnSet = new ColumnSet(true) };
            query.Criteria.AddCondition(attribute, ConditionOperator.Equal, value);
            return Service.RetrieveMultiple(query).Entities.ToList();
        }

        public void Dispose()
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                form.Close();
            }
            Form.Dispose();
        }

        /// <summary>
        /// Writes a workbook: each sheet a name, a header row and data rows; dates get a date format.
        /// </summary>
        public static string Workbook(params KeyValuePair<string, object[][]>[] sheets)
        {
            var file = Path.Combine(Path.GetTempPath(), "ExcelToDynamicsCRM.Tests", Guid.NewGuid().ToString("N"), "Import.xlsx");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var package = new ExcelPackage())
            {
                foreach (var sheet in sheets)
                {
                    var worksheet = package.Workbook.Worksheets.Add(sheet.Key);
                    for (var row = 0; row < sheet.Value.Length; row++)
                    {
                        for (var col = 0; col < sheet.Value[row].Length; col++)
                        {
                            worksheet.Cells[row + 1, col + 1].Value = sheet.Value[row][col];
                            if (sheet.Value[row][col] is DateTime)
                            {
                                worksheet.Cells[row + 1, col + 1].Style.Numberformat.Format = "yyyy-mm-dd";
                            }
                        }
                    }
                }
                package.SaveAs(new FileInfo(file));
            }
            return file;
        }

        /// <summary>
        /// Points BROWSER, which xdg-open calls, at a script that writes each URL it gets to a file.
        /// </summary>
        public static string CaptureBrowser()
        {
            var opened = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            var browser = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sh");
            File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" >> " + opened + "\n");
            Environment.SetEnvironmentVariable("BROWSER", "/bin/sh " + browser);
            return opened;
        }

        /// <summary>
        /// The URLs opened so far, once there are as many as expected or after ten seconds.
        /// </summary>
        public static string[] Opened(string file, int expected)
        {
            for (var wait = 0; wait < 100 && (!File.Exists(file) || File.ReadAllLines(file).Length < expected); wait++)
            {
                System.Threading.Thread.Sleep(100);
            }
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }

        public static KeyValuePair<string, object[][]> Sheet(string name, params object[][] rows)
        {
            return new KeyValuePair<string, object[][]>(name, rows);
        }
    }
}
