/*
 * Shows a list of game servers in a grid and lets the user pick one to connect to. On construction
 * it reads the list from a local JSON file. The refresh button fetches the list from a configured
 * URL, writes it back to that file and redraws the grid. Grid rows carry their ServerInfo in Tag,
 * so the context menu can copy a cell's text or write the row's host and port into Config and
 * persist them with ConfigReader.Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows.Forms;
using Library;

namespace Launcher
{
    public class ServerListForm : Form
    {
        private DataGridView serversDataGridView = null!;
        private Button refreshButton = null!;
        private Button closeButton = null!;
        private Label statusLabel = null!;
        private ContextMenuStrip contextMenuStrip = null!;
        private ToolStripMenuItem copyMenuItem = null!;
        private ToolStripMenuItem useServerMenuItem = null!;

        /// <summary>
        /// Always replaced as a whole list rather than edited in place; it is the single source for
        /// both the grid and the saved file.
        /// </summary>
        private List<ServerInfo> Servers { get; set; } = new List<ServerInfo>();

        public ServerListForm()
        {
            InitializeComponent();
            // Must run after InitializeComponent, since it writes to statusLabel and the grid.
            LoadServers();
        }

        private void InitializeComponent()
        {
            serversDataGridView = new DataGridView();
            refreshButton = new Button();
            closeButton = new Button();
            statusLabel = new Label();
            contextMenuStrip = new ContextMenuStrip();
            copyMenuItem = new ToolStripMenuItem();
            useServerMenuItem = new ToolStripMenuItem();
            contextMenuStrip.SuspendLayout();
            SuspendLayout();

            // Status label
            statusLabel.AutoSize = true;
            statusLabel.Location = new System.Drawing.Point(12, 12);
            statusLabel.Name = "statusLabel";
            statusLabel.Size = new System.Drawing.Size(50, 13);
            statusLabel.TabIndex = 0;
            statusLabel.Text = "Ready";

            // Refresh button
            refreshButton.Location = new System.Drawing.Point(12, 35);
            refreshButton.Name = "refreshButton";
            refreshButton.AutoSize = true;
            refreshButton.MinimumSize = new System.Drawing.Size(100, 30);
            refreshButton.TabIndex = 1;
            refreshButton.Text = "Refresh from Server";
            refreshButton.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            refreshButton.UseVisualStyleBackColor = true;
            refreshButton.Click += RefreshButton_Click;

            // Context menu
            contextMenuStrip.Items.AddRange(new ToolStripItem[]
            {
                copyMenuItem,
                useServerMenuItem
            });
            contextMenuStrip.Name = "contextMenuStrip";
            contextMenuStrip.Size = new System.Drawing.Size(150, 48);

            copyMenuItem.Name = "copyMenuItem";
            copyMenuItem.Size = new System.Drawing.Size(149, 22);
            copyMenuItem.Text = "Copy";
            copyMenuItem.Click += CopyMenuItem_Click;

            useServerMenuItem.Name = "useServerMenuItem";
            useServerMenuItem.Size = new System.Drawing.Size(149, 22);
            useServerMenuItem.Text = "Use this server";
            useServerMenuItem.Click += UseServerMenuItem_Click;

            // DataGridView
            serversDataGridView.AllowUserToAddRows = false;
            serversDataGridView.AllowUserToDeleteRows = false;
            serversDataGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            serversDataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            serversDataGridView.ContextMenuStrip = contextMenuStrip;
            serversDataGridView.Location = new System.Drawing.Point(12, 75);
            serversDataGridView.Name = "serversDataGridView";
            serversDataGridView.ReadOnly = true;
            serversDataGridView.SelectionMode = DataGridViewSelectionMode.CellSelect;
            serversDataGridView.Size = new System.Drawing.Size(600, 300);
            serversDataGridView.TabIndex = 2;
            serversDataGridView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            serversDataGridView.CellMouseClick += ServersDataGridView_CellMouseClick;

            // Close button
            closeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            closeButton.Location = new System.Drawing.Point(537, 385);
            closeButton.Name = "closeButton";
            closeButton.Size = new System.Drawing.Size(75, 30);
            closeButton.TabIndex = 3;
            closeButton.Text = "Close";
            closeButton.UseVisualStyleBackColor = true;
            closeButton.Click += CloseButton_Click;

            // Form
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(624, 427);
            Controls.Add(closeButton);
            Controls.Add(serversDataGridView);
            Controls.Add(refreshButton);
            Controls.Add(statusLabel);
            MinimumSize = new System.Drawing.Size(640, 400);
            Name = "ServerListForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Server List";
            contextMenuStrip.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        private void LoadServers()
        {
            try
            {
                if (File.Exists(Config.ServerListFile))
                {
                    string json = File.ReadAllText(Config.ServerListFile);
                    // Malformed JSON throws and lands in the catch below; a JSON literal null
                    // yields a null response and takes the else branch. Default options are
                    // case-sensitive, so the key must be exactly "items".
                    ServerListResponse? response = JsonSerializer.Deserialize<ServerListResponse>(json);

                    if (response?.items != null)
                    {
                        Servers = response.items;
                        statusLabel.Text = $"Loaded {Servers.Count} server(s) from file";
                    }
                    else
                    {
                        Servers = new List<ServerInfo>();
                        statusLabel.Text = "No servers found in file";
                    }
                }
                else
                {
                    Servers = new List<ServerInfo>();
                    statusLabel.Text = "No server list file found";
                }
            }
            catch (Exception ex)
            {
                Servers = new List<ServerInfo>();
                statusLabel.Text = $"Error loading servers: {ex.Message}";
            }

            // UpdateDataGridView overwrites the label with its own count, so the load message is
            // saved and restored. For example, with 3 servers the label keeps "Loaded 3 server(s)
            // from file" instead of "3 server(s) displayed".
            string status = statusLabel.Text;
            UpdateDataGridView();
            statusLabel.Text = status;
        }

        private void UpdateDataGridView()
        {
            // Columns are rebuilt on every call, so repeated refreshes don't stack duplicate
            // columns.
            serversDataGridView.Columns.Clear();
            serversDataGridView.Rows.Clear();

            // Add columns
            serversDataGridView.Columns.Add("id", "ID");
            serversDataGridView.Columns.Add("name", "Name");
            serversDataGridView.Columns.Add("zone_host", "Host");
            serversDataGridView.Columns.Add("zone_port", "Port");

            // Add rows
            foreach (ServerInfo server in Servers)
            {
                // Values are positional and must follow the column order above; the returned index
                // is used to attach the Tag.
                int rowIndex = serversDataGridView.Rows.Add(
                    server.id,
                    server.name,
                    server.zone_host,
                    server.zone_port
                );
                // UseServerMenuItem_Click reads host and port from this object, not from cell
                // text.
                serversDataGridView.Rows[rowIndex].Tag = server;
            }

            statusLabel.Text = $"{Servers.Count} server(s) displayed";
        }

        /// <summary>
        /// An async void handler, so every exception is caught inside; an unhandled one would
        /// escape to the UI thread.
        /// </summary>
        private async void RefreshButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(Config.ServerListUrl))
            {
                MessageBox.Show("ServerListUrl is not configured in Config.",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Disabled during the request so a second click can't start an overlapping fetch;
            // re-enabled in finally on every path.
            refreshButton.Enabled = false;
            statusLabel.Text = "Fetching server list...";

            try
            {
                using (var client = new System.Net.Http.HttpClient())
                {
                    // Add basic auth if login is enabled
                    if (Config.UseLogin)
                    {
                        // Basic credentials are "user:password" as ASCII bytes, Base64-encoded;
                        // "a:b" becomes "YTpi". Non-ASCII characters turn into '?' under this
                        // encoding.
                        byte[] credsBytes = System.Text.Encoding.ASCII.GetBytes(Config.Username + ":" + Config.Password);
                        client.DefaultRequestHeaders.Authorization =
                            new AuthenticationHeaderValue("Basic", Convert.ToBase64String(credsBytes));
                    }

                    string json = await client.GetStringAsync(Config.ServerListUrl);
                    ServerListResponse? response = JsonSerializer.Deserialize<ServerListResponse>(json);

                    if (response?.items != null)
                    {
                        // On a response without items the old list and file stay untouched; here
                        // the file is written before the grid is redrawn.
                        Servers = response.items;
                        SaveServers();
                        UpdateDataGridView();
                        // Replaces the count message that UpdateDataGridView just set.
                        statusLabel.Text = $"Successfully loaded {Servers.Count} server(s)";
                    }
                    else
                    {
                        statusLabel.Text = "No servers found in response";
                    }
                }
            }
            catch (Exception ex)
            {
                statusLabel.Text = $"Error fetching servers: {ex.Message}";
                MessageBox.Show($"Error fetching server list: {ex.Message}",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                refreshButton.Enabled = true;
            }
        }

        private void SaveServers()
        {
            try
            {
                // Wrapping in ServerListResponse keeps the file in the same shape as the server
                // response, so LoadServers can read it back.
                var listResponse = new ServerListResponse { items = Servers };
                string json = JsonSerializer.Serialize(listResponse, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(Config.ServerListFile, json);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving server list: {ex.Message}",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void ServersDataGridView_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // A right click doesn't move the current cell by itself, so this makes the context
            // menu act on the clicked cell. Header clicks report index -1 and are skipped.
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                serversDataGridView.CurrentCell = serversDataGridView[e.ColumnIndex, e.RowIndex];
                serversDataGridView.Rows[e.RowIndex].Selected = true;
            }
        }

        private void CopyMenuItem_Click(object sender, EventArgs e)
        {
            if (serversDataGridView.CurrentCell != null && serversDataGridView.CurrentCell.Value != null)
            {
                // Value was checked for null above, which is why the null-forgiving operator is
                // used here.
                Clipboard.SetText(serversDataGridView.CurrentCell.Value.ToString()!);
            }
        }

        private void UseServerMenuItem_Click(object sender, EventArgs e)
        {
            if (serversDataGridView.CurrentRow != null && serversDataGridView.CurrentRow.Index >= 0)
            {
                // Only rows whose Tag is a ServerInfo can be used; UpdateDataGridView tags every
                // row it adds.
                if (serversDataGridView.CurrentRow.Tag is ServerInfo server)
                {
                    // These in-memory values stay changed even if ConfigReader.Save throws below.
                    Config.ServerIP = server.zone_host;
                    Config.ServerPort = server.zone_port;

                    try
                    {
                        ConfigReader.Save();
                        statusLabel.Text = $"Server set to: {server.name} ({server.zone_host}:{server.zone_port})";
                        MessageBox.Show($"Server set to: {server.name}\nIP: {server.zone_host}\nPort: {server.zone_port}",
                            "Server Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error saving server configuration: {ex.Message}",
                            "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Matches the JSON document shape { "items": [...] } for both the downloaded and the saved
        /// list.
        /// </summary>
        private class ServerListResponse
        {
            public List<ServerInfo> items { get; set; } = null!;
        }
    }
}
