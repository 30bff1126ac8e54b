// Replacement for the McTools.Xrm.Connection library, which NuGet does not serve. It holds only
// what ExcelToDynamicsCRM calls, and connects to the stand-in CRM server of stubs/CrmServer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;

namespace McTools.Xrm.Connection
{
    /// <summary>
    /// A connection of the connection file: the organization to reach and the address that
    /// record links are built from.
    /// </summary>
    public class ConnectionDetail
    {
        public string ConnectionName { get; set; }
        public string ServerName { get; set; }
        public string ServerPort { get; set; }
        public bool UseSsl { get; set; }
        public string OrganizationName { get; set; }

        /// <summary>
        /// The connections of connections.xml beside the program.
        /// </summary>
        public static List<ConnectionDetail> LoadConnections()
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "connections.xml");
            if (!File.Exists(file))
            {
                return new List<ConnectionDetail>();
            }
            return XElement.Load(file).Elements("connection").Select(c => new ConnectionDetail
            {
                ConnectionName = (string)c.Attribute("name"),
                ServerName = (string)c.Attribute("server"),
                ServerPort = (string)c.Attribute("port") ?? "",
                UseSsl = (bool?)c.Attribute("ssl") ?? false,
                OrganizationName = (string)c.Attribute("organization")
            }).ToList();
        }
    }

    public class ConnectionSucceedEventArgs : EventArgs
    {
        public IOrganizationService OrganizationService { get; set; }
        public ConnectionDetail ConnectionDetail { get; set; }
    }

    public class ConnectionFailedEventArgs : EventArgs
    {
        public string FailureReason { get; set; }
    }

    public class StepChangedEventArgs : EventArgs
    {
        public string CurrentStep { get; set; }
    }

    /// <summary>
    /// Connects to an organization and tells the outcome through its events.
    /// </summary>
    public class ConnectionManager
    {
        public event EventHandler<ConnectionSucceedEventArgs> ConnectionSucceed;
        public event EventHandler<ConnectionFailedEventArgs> ConnectionFailed;
        public event EventHandler<StepChangedEventArgs> StepChanged;

        public ConnectionManager(Form parent)
        {
        }

        public void ConnectToServer(ConnectionDetail detail)
        {
            StepChanged?.Invoke(this, new StepChangedEventArgs { CurrentStep = "Connecting to " + detail.ConnectionName + "..." });
            IOrganizationService service;
            try
            {
                service = CrmServer.OrganizationService.Connect(detail.OrganizationName);
            }
            catch (Exception error)
            {
                ConnectionFailed?.Invoke(this, new ConnectionFailedEventArgs { FailureReason = "Connection to " + detail.ConnectionName + " failed: " + error.Message });
                return;
            }
            StepChanged?.Invoke(this, new StepChangedEventArgs { CurrentStep = "Connected to " + detail.OrganizationName });
            ConnectionSucceed?.Invoke(this, new ConnectionSucceedEventArgs { OrganizationService = service, ConnectionDetail = detail });
        }
    }

    /// <summary>
    /// Status bar: a drop-down of the connection file's connections, the connection status and
    /// the last message.
    /// </summary>
    public class CrmConnectionStatusBar : StatusStrip
    {
        private readonly ToolStripDropDownButton connectionButton = new ToolStripDropDownButton("Not connected");
        private readonly ToolStripStatusLabel messageLabel = new ToolStripStatusLabel { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };

        public CrmConnectionStatusBar(ConnectionManager manager)
        {
            Items.Add(connectionButton);
            Items.Add(messageLabel);
            foreach (var detail in ConnectionDetail.LoadConnections())
            {
                connectionButton.DropDownItems.Add(detail.ConnectionName, null, (sender, e) => manager.ConnectToServer(detail));
            }
        }

        public void SetMessage(string message)
        {
            messageLabel.Text = message;
            Refresh();
        }

        public void SetConnectionStatus(bool connected, ConnectionDetail detail)
        {
            connectionButton.Text = connected ? "Connected to " + detail.ConnectionName : "Not connected";
        }
    }
}
