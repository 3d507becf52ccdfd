using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

namespace SkylinePurge.Tests;

/// <summary>
/// A site folder in a temporary directory whose web.config points at the SQL Server stand-in on a
/// free loopback port. Rows given with Sql() fill the stand-in's new database when the program is
/// first run; the built SkylinePurge.exe then runs under Mono in the temporary directory.
/// </summary>
sealed class Site : IDisposable
{
    static readonly string Root = FindRoot(AppContext.BaseDirectory);

    public readonly string Folder = Directory.CreateTempSubdirectory("skylinepurge").FullName;
    public string Path => System.IO.Path.Combine(Folder, "site");
    public string Documents => System.IO.Path.Combine(Path, "Documents");
    string Database => System.IO.Path.Combine(Folder, "Skyline.db");

    readonly List<string> script = new();
    Process server;

    public Site()
    {
        // An empty file under this name in bin is the only part of a build the site holds. Folder
        // has no bin, which is the case the bad-path test expects the program to reject.
        Directory.CreateDirectory(System.IO.Path.Combine(Path, "bin"));
        File.WriteAllText(System.IO.Path.Combine(Path, "bin", "Zalrivex.Skyline.Library.dll"), "");
        Directory.CreateDirectory(Documents);
        // Points Document.Directory at this site's own Documents folder, queued like any other
        // row.
        Sql($"INSERT INTO Configuration VALUES ('Document.Directory', '{Documents}', NULL)");
    }

    /// <summary>
    /// Id(13) gives 00000000-0000-0000-0000-000000000013, and any non-negative int fits the twelve
    /// digits.
    /// </summary>
    public static string Id(int n) => $"00000000-0000-0000-0000-{n:D12}";

    public void Sql(string statement) => script.Add(statement + ";");

    public void Order(int order, int ageDays, int portal = 1) =>
        Sql($"INSERT INTO [Order] VALUES ('{Id(order)}', '{Id(portal)}', datetime('now', 'localtime', '-{ageDays} days'))");

    /// <summary>
    /// Status 0 gives Id(0), which no Portal() status has, and document 0 leaves the document
    /// column NULL.
    /// </summary>
    public void Detail(int detail, int order, int status = 0, int document = 0) =>
        Sql($"INSERT INTO OrderDetail VALUES ('{Id(detail)}', '{Id(order)}', {(document == 0 ? "NULL" : $"'{Id(document)}'")}, '{Id(status)}', '<product/>', '<jdf/>')");

    /// <summary>
    /// Library 0 stores a NULL LibraryId, and only the three named columns are set.
    /// </summary>
    public void Document(int document, int library, int ageDays) =>
        Sql($"INSERT INTO Document (DocumentId, LibraryId, CreatedDate) VALUES ('{Id(document)}', {(library == 0 ? "NULL" : $"'{Id(library)}'")}, datetime('now', 'localtime', '-{ageDays} days'))");

    /// <summary>One row in each of the eleven tables that hang off an order detail and its order.</summary>
    public void Tracking(int order, int detail)
    {
        // Keys come from the numbers with fixed offsets. For order 1 and detail 2, the tracking id
        // is Id(1002) and the order price id is Id(2001), and the rows that link to them share
        // these. TrackingLeft rebuilds the same ids.
        string o = Id(order), d = Id(detail), t = Id(detail + 1000), p = Id(order + 2000);
        Sql($"INSERT INTO PrintedTracking (PrintedId, OrderDetailId, OrderId, PrinterType) VALUES ('{Id(detail + 3000)}', '{d}', '{o}', 'Colour')");
        Sql($"INSERT INTO PriceQuote VALUES ('{Id(detail + 4000)}', '{d}')");
        Sql($"INSERT INTO JobTicketTracking VALUES ('{t}', '{o}', '{d}')");
        foreach (var table in new[] { "DocumentFrontCoverTracking", "DocumentBackCoverTracking", "DocumentBodyTracking" })
            Sql($"INSERT INTO {table} VALUES ('{t}')");
        Sql($"INSERT INTO CurrentTrackedOrderDetails VALUES ('{o}', '{d}')");
        Sql($"INSERT INTO OrderStatusTracking VALUES ('{Id(detail + 5000)}', '{d}')");
        Sql($"INSERT INTO OrderPriceTracking VALUES ('{p}', '{o}')");
        Sql($"INSERT INTO OrderItemPriceTracking VALUES ('{Id(detail + 6000)}', '{p}', '{d}')");
        Sql($"INSERT INTO OrderAdditionalPriceTracking VALUES ('{Id(order + 7000)}', '{p}')");
    }

    /// <summary>How many of the rows that Tracking() adds for this order and detail are left.</summary>
    public long TrackingLeft(int order, int detail)
    {
        string o = Id(order), d = Id(detail), t = Id(detail + 1000), p = Id(order + 2000);
        // Adds one count per table, so 11 means nothing was removed and 0 means every row went.
        return Count($@"SELECT (SELECT COUNT(*) FROM PrintedTracking WHERE OrderDetailId = '{d}')
            + (SELECT COUNT(*) FROM PriceQuote WHERE OrderDetailId = '{d}')
            + (SELECT COUNT(*) FROM JobTicketTracking WHERE TrackingId = '{t}')
            + (SELECT COUNT(*) FROM DocumentFrontCoverTracking WHERE TrackingId = '{t}')
            + (SELECT COUNT(*) FROM DocumentBackCoverTracking WHERE TrackingId = '{t}')
            + (SELECT COUNT(*) FROM DocumentBodyTracking WHERE TrackingId = '{t}')
            + (SELECT COUNT(*) FROM CurrentTrackedOrderDetails WHERE OrderDetailId = '{d}')
            + (SELECT COUNT(*) FROM OrderStatusTracking WHERE OrderDetailId = '{d}')
            + (SELECT COUNT(*) FROM OrderPriceTracking WHERE OrderPriceId = '{p}')
            + (SELECT COUNT(*) FROM OrderItemPriceTracking WHERE OrderDetailId = '{d}')
            + (SELECT COUNT(*) FROM OrderAdditionalPriceTracking WHERE OrderPriceId = '{p}')");
    }

    /// <summary>A document folder holding the given files; names with a slash go into subfolders.</summary>
    public string DocumentFolder(string name, params string[] files)
    {
        string folder = System.IO.Path.Combine(Documents, name);
        Directory.CreateDirectory(folder);
        foreach (var file in files)
        {
            // Creates the file's own folder first, such as Preview for Preview/page00001.png.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.Combine(folder, file)));
            File.WriteAllText(System.IO.Path.Combine(folder, file), "page");
        }
        return folder;
    }

    /// <summary>Starts the database, with the rows given so far, and has it refuse to delete one of them, as a constraint would.</summary>
    public void RefuseDelete(string table, int id)
    {
        StartServer();
        // The key column is the table name without brackets plus Id, so [Order] gives OrderId.
        // RAISE(ABORT) makes that DELETE fail with the message refused.
        Value($"CREATE TRIGGER Refuse BEFORE DELETE ON {table} WHEN OLD.{table.Trim('[', ']')}Id = '{Id(id)}' BEGIN SELECT RAISE(ABORT, 'refused'); END");
    }

    public bool Has(string table, int id) => Count($"SELECT COUNT(*) FROM {table} WHERE {table.Trim('[', ']')}Id = '{Id(id)}'") > 0;

    public long Count(string sql) => Convert.ToInt64(Value(sql));

    public object Value(string sql)
    {
        using var connection = new SqliteConnection($"Data Source={Database};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    /// <summary>Runs SkylinePurge on this site with the days and switch given.</summary>
    public (int ExitCode, string Output) Purge(string @switch, string days = "30") => Run(Path, days, @switch);

    public (int ExitCode, string Output) Run(params string[] args)
    {
        // Only the first run starts the server; later runs reuse it and the rows it already has.
        if (server == null) StartServer();
        // The working directory is Folder, which is where the log test finds SkylinePurge.log.
        var start = new ProcessStartInfo("mono") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
        // MONO_IOMAP=all has Mono ignore case and accept backslashes in file paths.
        start.Environment["MONO_IOMAP"] = "all";
        start.ArgumentList.Add(System.IO.Path.Combine(Root, "src", "bin", "Debug", "net48", "SkylinePurge.exe"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var program = Process.Start(start);
        // stderr is read in the background while stdout is read to its end, so neither pipe can
        // fill and block the program. The output is stdout followed by stderr.
        var error = program.StandardError.ReadToEndAsync();
        string output = program.StandardOutput.ReadToEnd();
        Assert.True(program.WaitForExit(120_000), "SkylinePurge did not finish");
        return (program.ExitCode, output + error.Result);
    }

    void StartServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        File.WriteAllText(System.IO.Path.Combine(Path, "web.config"),
            $"<configuration><connectionStrings><add name=\"Skyline\" connectionString=\"Data Source=127.0.0.1,{port};Initial Catalog=Skyline;User ID=skyline;Password=skyline\" /></connectionStrings></configuration>");
        string scriptFile = System.IO.Path.Combine(Folder, "rows.sql");
        File.WriteAllLines(scriptFile, script);

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { System.IO.Path.Combine(Root, "stubs", "SqlServer", "bin", "Debug", "net10.0", "SqlServer.dll"), port.ToString(), Database, scriptFile })
            start.ArgumentList.Add(arg);
        server = Process.Start(start);
        var listening = server.StandardOutput.ReadLineAsync();
        if (!listening.Wait(60_000) || listening.Result?.StartsWith("Listening") != true)
        {
            if (!server.HasExited) server.Kill();
            Assert.Fail("the SQL Server stand-in did not start: " + server.StandardError.ReadToEnd());
        }
    }

    public void Dispose()
    {
        // Waiting after Kill lets the process end before its folder and database are deleted.
        if (server != null && !server.HasExited) server.Kill();
        server?.WaitForExit();
        Directory.Delete(Folder, true);
    }

    /// <summary>
    /// Walks up from the test binaries to the folder holding src/SkylinePurge.csproj. At the
    /// filesystem root GetParent gives null, and the call throws.
    /// </summary>
    static string FindRoot(string folder) =>
        File.Exists(System.IO.Path.Combine(folder, "src", "SkylinePurge.csproj")) ? folder : FindRoot(Directory.GetParent(folder).FullName);
}
