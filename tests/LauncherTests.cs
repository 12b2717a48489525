/*
 * Drives the launcher's ServerListForm through reflection, reading its private controls and
 * invoking its private event handlers directly. The list file path is placed in
 * Config.ServerListFile before each form is built, and the tests check the status text the form
 * shows for a missing, malformed or empty file. The last test simulates choosing a server and
 * checks that Settings.ini gets the new address and port while the other lines stay as they were.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Launcher;
using Xunit;

namespace Tests;

public class LauncherTests
{
    /// <summary>
    /// Reads a private instance field by name; if the field is renamed, GetField returns null and
    /// the null-forgiving operator lets this fail with a NullReferenceException.
    /// </summary>
    private static object Member(ServerListForm form, string name) =>
        typeof(ServerListForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>
    /// Invokes a private instance handler; args must match its parameter list, or reflection
    /// throws.
    /// </summary>
    private static void Call(ServerListForm form, string name, params object?[] args) =>
        typeof(ServerListForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, args);

    /// <summary>
    /// Each call uses a fresh GUID-named temp path; with null JSON no file is written, which is how
    /// the missing-file case is produced.
    /// </summary>
    private static string ListFile(string? json)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        if (json != null) File.WriteAllText(path, json);
        return path;
    }

    /// <summary>
    /// StartsWith is used because the load-error status goes on to include the exception's message.
    /// </summary>
    [Theory]
    [InlineData(null, "No server list file found")]
    [InlineData("{ not json", "Error loading servers: ")]
    [InlineData("{\"servers\":[]}", "No servers found in file")]
    public void LoadServersSaysWhyTheListIsEmpty(string? json, string status)
    {
        // Set before the form is constructed, because the status and grid are asserted right after
        // construction with no further call.
        Config.ServerListFile = ListFile(json);
        using ServerListForm form = new();

        Assert.StartsWith(status, ((Label)Member(form, "statusLabel")).Text);
        Assert.Empty(((DataGridView)Member(form, "serversDataGridView")).Rows);
    }

    [Fact]
    public void UseThisServerWritesTheClientAddressAndKeepsOtherSettings()
    {
        // Seeds Settings.ini with a Client section and a Network section so the test can show that
        // only the Network values change.
        string settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.ini");
        File.WriteAllText(settings, "[Client]\nLanguage=ES\n\n[Network]\nIPAddress=127.0.0.1\nPort=7000\n");
        // This list uses an "items" array with zone_host and zone_port, while the empty-list row
        // above uses a "servers" key.
        Config.ServerListFile = ListFile("""
            {"items":[{"id":1,"name":"One","zone_host":"127.0.0.1","zone_port":7001},
                      {"id":2,"name":"Two","zone_host":"localhost","zone_port":7002}]}
            """);
        using ServerListForm form = new();

        // Right-click a cell of the second row, then "Use this server"; its confirmation box is closed as it opens.
        Call(form, "ServersDataGridView_CellMouseClick", null, new DataGridViewCellMouseEventArgs(1, 1, 0, 0, new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0)));
        using System.Windows.Forms.Timer closer = new() { Interval = 50 };
        // Every 50 ms the timer closes every open form except the list form, so the handler's
        // modal confirmation returns; OpenForms is copied with ToArray first because closing a
        // form changes that collection.
        closer.Tick += (_, _) => { foreach (Form open in Application.OpenForms.Cast<Form>().ToArray()) if (open != form) open.Close(); };
        closer.Start();
        Call(form, "UseServerMenuItem_Click", null, EventArgs.Empty);

        string[] lines = File.ReadAllLines(settings);
        // The first six lines keep their order, and only IPAddress and Port take the second row's
        // localhost and 7002.
        Assert.Equal(new[] { "[Client]", "Language=ES", "", "[Network]", "IPAddress=localhost", "Port=7002" }, lines.Take(6));
        // The list file path is written to the settings too, somewhere after those six lines.
        Assert.Contains("ServerListFile=" + Config.ServerListFile, lines);
    }
}
