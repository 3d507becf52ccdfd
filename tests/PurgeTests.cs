namespace SkylinePurge.Tests;

/// <summary>Each job of SkylinePurge, run as a scheduler runs it, on a site of its own.</summary>
public class PurgeTests
{
    const int Failed = 255;   // Main's -1, as the shell sees it
    const int Done = 1;

    /// <summary>Portal n, with statuses n1 New, n2 Complete, n3 Archived and n4 Deleted.</summary>
    static void Portal(Site site, int portal)
    {
        site.Sql($"INSERT INTO Portal VALUES ('{Site.Id(portal)}', 'Portal {portal}')");
        // Each status sets at most one of the three flag columns: flag 1 sets the first, 2 the
        // second, 3 the third and 0 none. For portal 2 this gives 21 with no flag, 22 Complete, 23
        // Archived and 24 Deleted, and the -completed test relies on 22 moving to 23.
        for (int flag = 0; flag < 4; flag++)
            site.Sql($"INSERT INTO OrderDetailStatus VALUES ('{Site.Id(portal * 10 + 1 + flag)}', '{Site.Id(portal)}', 'Status {flag}', "
                + $"{(flag == 1 ? 1 : 0)}, {(flag == 2 ? 1 : 0)}, {(flag == 3 ? 1 : 0)})");
    }

    /// <summary>
    /// Lists only the files directly in the folder, so a subfolder such as Preview never appears
    /// and has to be listed on its own.
    /// </summary>
    static string[] Files(string folder) =>
        Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToArray();

    [Fact]
    public void BadArgumentsEndTheRunWithMinusOne()
    {
        using var site = new Site();
        // The first two cases give no switch and an unknown switch. site.Folder is the temporary
        // directory one level above the site, with no bin folder and no web.config, so it must be
        // rejected as a site path.
        var cases = new[]
        {
            (new[] { site.Path, "30" }, "Usage:"),
            (new[] { site.Path, "30", "-everything" }, "Usage:"),
            (new[] { site.Path, "thirty", "-orders" }, "Days must be a number"),
            (new[] { site.Path, "-1", "-orders" }, "Days must be a POSITIVE number"),
            (new[] { site.Folder, "30", "-orders" }, "The path to the Skyline website is not correct."),
        };
        foreach (var (args, message) in cases)
        {
            var run = site.Run(args);
            Assert.Equal(Failed, run.ExitCode);
            Assert.Contains(message, run.Output);
        }
    }

    [Fact]
    public void EveryRunGivesPrintedArchiveThePrinterTypeColumnsOnce()
    {
        using var site = new Site();
        // The second run spells the switch with a slash and in capitals, and both runs must
        // finish. A count of 2 then shows that each column was added once and not again on the
        // second run.
        Assert.Equal(Done, site.Purge("-clean").ExitCode);
        Assert.Equal(Done, site.Purge("/CLEAN").ExitCode);
        Assert.Equal(2, site.Count("SELECT COUNT(*) FROM pragma_table_info('PrintedArchive') WHERE name IN ('FrontCoverPrinterType', 'BackCoverPrinterType')"));
    }

    [Fact]
    public void WithoutPrintedArchiveTheRunEndsBeforeAnyDataChanges()
    {
        using var site = new Site();
        // Order 1 is past the cutoff, and detail 3 belongs to order 99, which has no row, so both
        // would be purged. Finding them still there shows the run fails before any delete.
        site.Sql("DROP TABLE PrintedArchive");
        site.Order(1, 60);
        site.Detail(2, 1);
        site.Detail(3, 99);
        var run = site.Purge("-orders");
        Assert.Equal(Failed, run.ExitCode);
        Assert.Contains("Error updating the PrintedArchive table", run.Output);
        Assert.True(site.Has("[Order]", 1));
        Assert.Equal(2, site.Count("SELECT COUNT(*) FROM OrderDetail"));
    }

    [Fact]
    public void ALogPastTwoMegabytesIsMovedToTheOldLog()
    {
        using var site = new Site();
        string log = Path.Combine(site.Folder, "SkylinePurge.log"), old = Path.Combine(site.Folder, "SkylinePurge_old.log");
        // The log is one byte over two million, so the first run must move it to the old log. The
        // second run must then append to the new log and leave the old log as it was. The runs
        // pass no arguments, and their exit codes are not checked.
        File.WriteAllText(log, new string('x', 2_000_001));
        site.Run();
        Assert.Equal(2_000_001, new FileInfo(old).Length);
        Assert.Contains("Started", File.ReadAllText(log));
        long small = new FileInfo(log).Length;
        site.Run();
        Assert.True(new FileInfo(log).Length > small);
        Assert.Equal(2_000_001, new FileInfo(old).Length);
    }

    [Fact]
    public void OrdersBeforeTheCutoffGoWithEveryDependentRowAndTheirTrackingIsArchived()
    {
        using var site = new Site();
        // Order 1 (60 days) is past the cutoff and order 3 (30 days) is not. Detail 5 belongs to
        // order 99, which has no row, and it goes too. Of the two PrintedTracking rows, only order
        // 1's may reach PrintedArchive, hence the count of 1, and its tracking falls from 11 rows
        // to 0.
        site.Order(1, 60);
        site.Detail(2, 1);
        site.Tracking(1, 2);
        site.Order(3, 30);
        site.Detail(4, 3);
        site.Tracking(3, 4);
        site.Detail(5, 99);
        var run = site.Purge("-orders");
        Assert.Equal(Done, run.ExitCode);
        Assert.Contains("1 Orders will be deleted", run.Output);
        Assert.False(site.Has("[Order]", 1));
        Assert.False(site.Has("OrderDetail", 2));
        Assert.Equal(0, site.TrackingLeft(1, 2));
        Assert.Equal("Colour", site.Value("SELECT PrinterType FROM PrintedArchive"));
        Assert.Equal(1, site.Count("SELECT COUNT(*) FROM PrintedArchive"));
        Assert.True(site.Has("[Order]", 3));
        Assert.True(site.Has("OrderDetail", 4));
        Assert.Equal(11, site.TrackingLeft(3, 4));
        Assert.False(site.Has("OrderDetail", 5));

        // A second site whose database refuses to delete order 1 must make the run fail.
        using var refusing = new Site();
        refusing.Order(1, 60);
        refusing.Detail(2, 1);
        refusing.RefuseDelete("[Order]", 1);
        Assert.Equal(Failed, refusing.Purge("-orders").ExitCode);
    }

    [Fact]
    public void DocumentsWithoutALibraryAndOldUnusedOnesGoWithTheirFolders()
    {
        using var site = new Site();
        site.Sql($"INSERT INTO RoleLibrary VALUES ('{Site.Id(90)}', '{Site.Id(91)}')");
        // Documents 1 and 2 must go: 1 has no library, and 2 is 60 days old and held only by
        // basket item 80, which goes with it. Document 3 is as old but is on a detail of order 10.
        // Document 4 is in library 91, which the RoleLibrary row names. Document 5 is five days
        // old. So these three stay, with their folders.
        site.Document(1, 0, 5);
        site.Document(2, 92, 60);
        site.Sql($"INSERT INTO BasketItem VALUES ('{Site.Id(80)}', '{Site.Id(2)}')");
        site.Document(3, 92, 60);
        site.Order(10, 5);
        site.Detail(11, 10, document: 3);
        site.Document(4, 91, 60);
        site.Document(5, 92, 5);
        for (int document = 1; document <= 5; document++) site.DocumentFolder(Site.Id(document), "page00001.jpg");
        Assert.Equal(Done, site.Purge("-documents").ExitCode);
        for (int document = 1; document <= 5; document++)
        {
            Assert.Equal(document > 2, site.Has("Document", document));
            Assert.Equal(document > 2, Directory.Exists(Path.Combine(site.Documents, Site.Id(document))));
        }
        Assert.Equal(0, site.Count("SELECT COUNT(*) FROM BasketItem"));

        // The database refuses to delete the document without a library, then the old one.
        foreach (int refused in new[] { 1, 2 })
        {
            using var refusing = new Site();
            refusing.Document(1, 0, 5);
            refusing.Document(2, 92, 60);
            for (int document = 1; document <= 2; document++) refusing.DocumentFolder(Site.Id(document), "page00001.jpg");
            refusing.RefuseDelete("Document", refused);
            Assert.Equal(Failed, refusing.Purge("-documents").ExitCode);
            // A refused row delete must leave that document's folder in place.
            Assert.True(Directory.Exists(Path.Combine(refusing.Documents, Site.Id(refused))));
        }
    }

    [Fact]
    public void DeletedOrdersBeforeTheCutoffGoWithEveryDependentRow()
    {
        using var site = new Site();
        // Portal 1 gives status 14 Deleted and status 11 New. Detail 2 is Deleted on an order past
        // the cutoff, so it goes with its order and all eleven tracking rows. Detail 4 is Deleted,
        // but its order is five days old, and detail 6 is old but New, so both stay.
        Portal(site, 1);
        site.Order(1, 60);
        site.Detail(2, 1, status: 14);
        site.Tracking(1, 2);
        site.Order(3, 5);
        site.Detail(4, 3, status: 14);
        site.Order(5, 60);
        site.Detail(6, 5, status: 11);
        Assert.Equal(Done, site.Purge("-deleted").ExitCode);
        Assert.False(site.Has("[Order]", 1));
        Assert.False(site.Has("OrderDetail", 2));
        Assert.Equal(0, site.TrackingLeft(1, 2));
        Assert.True(site.Has("OrderDetail", 4));
        Assert.True(site.Has("OrderDetail", 6));
    }

    [Fact]
    public void CompletedDetailsBeforeTheCutoffMoveToTheirPortalsArchivedStatus()
    {
        using var site = new Site();
        Portal(site, 1);
        Portal(site, 2);
        // Details 2 and 4 are Complete on 60-day orders of portals 1 and 2. Each must move to its
        // own portal's Archived status, 13 and 23, and have ProductXml and Jdf set to a dot.
        // Detail 6's order is five days old and detail 8 is New, so both keep their status and
        // XML.
        site.Order(1, 60, portal: 1);
        site.Detail(2, 1, status: 12);
        site.Order(3, 60, portal: 2);
        site.Detail(4, 3, status: 22);
        site.Order(5, 5, portal: 1);
        site.Detail(6, 5, status: 12);
        site.Order(7, 60, portal: 1);
        site.Detail(8, 7, status: 11);
        Assert.Equal(Done, site.Purge("-completed").ExitCode);
        string Detail(int detail) => (string)site.Value($"SELECT OrderDetailStatusId || ' ' || ProductXml || ' ' || Jdf FROM OrderDetail WHERE OrderDetailId = '{Site.Id(detail)}'");
        Assert.Equal(Site.Id(13) + " . .", Detail(2));
        Assert.Equal(Site.Id(23) + " . .", Detail(4));
        Assert.Equal(Site.Id(12) + " <product/> <jdf/>", Detail(6));
        Assert.Equal(Site.Id(11) + " <product/> <jdf/>", Detail(8));
    }

    [Fact]
    public void ThumbnailsGoButTheFirstPageAndFailWithoutTheDocumentsFolder()
    {
        using var site = new Site();
        // Only page00001.jpg and the PDF may stay. The other pages go whatever the case of their
        // extension, and so does the Preview image, while the Preview folder itself remains,
        // empty.
        string folder = site.DocumentFolder(Site.Id(1), "page00001.jpg", "page00002.jpg", "page00003.JPEG", "document.pdf", "Preview/page00001.png");
        Assert.Equal(Done, site.Purge("-thumbnails").ExitCode);
        Assert.Equal(new[] { "document.pdf", "page00001.jpg" }, Files(folder));
        Assert.Empty(Files(Path.Combine(folder, "Preview")));

        // Without the Documents folder that Configuration names, the run must fail.
        Directory.Delete(site.Documents, true);
        Assert.Equal(Failed, site.Purge("-thumbnails").ExitCode);
    }

    [Fact]
    public void OrphanedFoldersAreThoseNamedByAGuidThatNoDocumentHas()
    {
        using var site = new Site();
        // Only the Id(2) folder is orphaned, being a GUID that no document has. Templates is not a
        // GUID, and Id(1) belongs to document 1.
        site.Document(1, 92, 5);
        string kept = site.DocumentFolder(Site.Id(1), "page00001.jpg");
        string orphaned = site.DocumentFolder(Site.Id(2), "page00001.jpg", "Preview/page00001.png");
        string other = site.DocumentFolder("Templates", "page00001.jpg");
        var run = site.Purge("-orphaned");
        Assert.Equal(Done, run.ExitCode);
        Assert.Contains("Found 1 orphaned directories.", run.Output);
        Assert.False(Directory.Exists(orphaned));
        Assert.True(Directory.Exists(kept));
        Assert.True(Directory.Exists(other));

        using var unread = new Site();
        // With the Document table gone the documents cannot be read, so the run must fail and
        // delete no folder.
        unread.Sql("DROP TABLE Document");
        orphaned = unread.DocumentFolder(Site.Id(2), "page00001.jpg");
        Assert.Equal(Failed, unread.Purge("-orphaned").ExitCode);
        Assert.True(Directory.Exists(orphaned));
    }

    [Fact]
    public void CleanRemovesDetailsWhoseOrderIsGoneWithTheirDependentRows()
    {
        using var site = new Site();
        // Detail 2 belongs to order 1, which is never inserted, so -clean removes the detail and
        // its tracking. Detail 4 of the 60-day order 3 keeps all eleven rows, so -clean does not
        // purge by age.
        site.Detail(2, 1);
        site.Tracking(1, 2);
        site.Order(3, 60);
        site.Detail(4, 3);
        site.Tracking(3, 4);
        Assert.Equal(Done, site.Purge("-clean").ExitCode);
        Assert.False(site.Has("OrderDetail", 2));
        Assert.Equal(0, site.TrackingLeft(1, 2));
        Assert.True(site.Has("OrderDetail", 4));
        Assert.Equal(11, site.TrackingLeft(3, 4));
    }

    /// <summary>Something for each step of -all: orders, documents, thumbnails, completed and orphaned.</summary>
    static Site SiteForEveryStep(bool withoutPrintedTracking)
    {
        // Order 1 (60 days) with its Complete detail 2, document 3 with no library, document 4
        // with a second page, and folder 5 with no document give each step of -all something to
        // do.
        var site = new Site();
        // Without PrintedTracking the orders step fails, and both -all tests rely on that.
        if (withoutPrintedTracking) site.Sql("DROP TABLE PrintedTracking");
        Portal(site, 1);
        site.Order(1, 60);
        site.Detail(2, 1, status: 12);
        site.Document(3, 0, 5);
        site.DocumentFolder(Site.Id(3), "page00001.jpg");
        site.Document(4, 92, 5);
        site.DocumentFolder(Site.Id(4), "page00001.jpg", "page00002.jpg");
        site.DocumentFolder(Site.Id(5), "page00001.jpg");
        return site;
    }

    [Fact]
    public void AllRunsEveryStepAndStopsAtTheFirstThatFails()
    {
        // A run that succeeds must remove the order, document 3, page 2 of document 4 and folder
        // 5.
        using (var site = SiteForEveryStep(withoutPrintedTracking: false))
        {
            Assert.Equal(Done, site.Purge("-all").ExitCode);
            Assert.False(site.Has("[Order]", 1));
            Assert.False(site.Has("Document", 3));
            Assert.Equal(new[] { "page00001.jpg" }, Files(Path.Combine(site.Documents, Site.Id(4))));
            Assert.False(Directory.Exists(Path.Combine(site.Documents, Site.Id(5))));
        }
        // The orders step fails first, so -all must stop there and leave everything as it was,
        // down to both pages and folder 5.
        using (var site = SiteForEveryStep(withoutPrintedTracking: true))
        {
            Assert.Equal(Failed, site.Purge("-all").ExitCode);
            Assert.True(site.Has("[Order]", 1));
            Assert.True(site.Has("Document", 3));
            Assert.Equal(2, Files(Path.Combine(site.Documents, Site.Id(4))).Length);
            Assert.True(Directory.Exists(Path.Combine(site.Documents, Site.Id(5))));
        }
    }

    [Fact]
    public void AllIgnoreErrorsRunsTheStepsAfterOneThatFails()
    {
        using var site = SiteForEveryStep(withoutPrintedTracking: true);
        // Every step except the orders step still runs. Because order 1 stays, the completed step
        // archives its Complete detail 2 to status 13.
        Assert.Equal(Done, site.Purge("-allIgnoreErrors").ExitCode);
        Assert.True(site.Has("[Order]", 1));
        Assert.False(site.Has("Document", 3));
        Assert.Equal(new[] { "page00001.jpg" }, Files(Path.Combine(site.Documents, Site.Id(4))));
        Assert.Equal(Site.Id(13), site.Value($"SELECT OrderDetailStatusId FROM OrderDetail WHERE OrderDetailId = '{Site.Id(2)}'"));
        Assert.False(Directory.Exists(Path.Combine(site.Documents, Site.Id(5))));
    }
}
