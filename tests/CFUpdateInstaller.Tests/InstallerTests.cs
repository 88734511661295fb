/*
 * Tests run the updater's exe as a separate mono process against one user folder under
 * CFTools.AppDataPathBase, which the constructor seeds with a .cfuser file, a System\config.xml
 * and an empty UpdateDownloads folder, and which Dispose deletes. Each test builds zip archives
 * there with AddUpdate, starts the exe with Start, and then checks update.log through Log, the
 * edited config, the copied files and the archives left behind. Dialogs are watched and answered
 * with xdotool on the X display. Parallel runs are turned off because every test shares the same
 * data folder and user file.
 */
using System;
using System.Diagnostics;
using System.IO;
using CFUpdateInstaller;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class InstallerTests : IDisposable
{
    const string User = "UpdaterTests";
    readonly string userDir;

    public InstallerTests()
    {
        // The updater takes the user from the only *.cfuser file under its data folder.
        Directory.CreateDirectory(CFTools.AppDataPathBase);
        // Leftovers from other runs are removed so that the test's own file is the only *.cfuser
        // one.
        foreach (string f in Directory.GetFiles(CFTools.AppDataPathBase, "*.cfuser")) File.Delete(f);
        File.WriteAllText(Path.Combine(CFTools.AppDataPathBase, User + ".cfuser"), "");
        userDir = Path.Combine(CFTools.AppDataPathBase, User);
        // A folder left by an aborted run is deleted, so each test starts from the same config and
        // an empty download folder.
        if (Directory.Exists(userDir)) Directory.Delete(userDir, true);
        Directory.CreateDirectory(Path.Combine(userDir, "System"));
        Directory.CreateDirectory(Path.Combine(userDir, "UpdateDownloads"));
        // VALUE starts as "old" so that the XML commands of an update can be seen overwriting it.
        File.WriteAllText(Path.Combine(userDir, "System", "config.xml"), "<APPCONFIG><APPLANG>English</APPLANG><VALUE>old</VALUE></APPCONFIG>");
    }

    /// <summary>
    /// Removes the user file and folder but leaves AppDataPathBase itself in place.
    /// </summary>
    public void Dispose()
    {
        File.Delete(Path.Combine(CFTools.AppDataPathBase, User + ".cfuser"));
        Directory.Delete(userDir, true);
    }

    /// <summary>
    /// Writes update.xml as the first entry, then each named file with the archive's own name as
    /// its content, so a copied file shows which archive's copy won; folderEntries adds a "folder/"
    /// entry before each file.
    /// </summary>
    void AddUpdate(string name, string updateXml, bool folderEntries, params string[] files)
    {
        using (ZipOutputStream zip = new ZipOutputStream(File.Create(Path.Combine(userDir, "UpdateDownloads", name))))
        {
            zip.PutNextEntry(new ZipEntry("update.xml"));
            byte[] data = System.Text.Encoding.UTF8.GetBytes(updateXml);
            zip.Write(data, 0, data.Length);
            foreach (string f in files)
            {
                if (folderEntries) zip.PutNextEntry(new ZipEntry(Path.GetDirectoryName(f) + "/"));
                zip.PutNextEntry(new ZipEntry(f));
                data = System.Text.Encoding.UTF8.GetBytes(name);
                zip.Write(data, 0, data.Length);
            }
        }
    }

    // Starts the updater's exe as the machine does, under the test run's X display.
    static Process Start()
    {
        // The exe path is quoted because the test output folder may contain spaces.
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CFUpdateInstaller.exe") + "\"");
        info.UseShellExecute = false;
        // Standard output is redirected so the reboot test can read the line the updater prints.
        info.RedirectStandardOutput = true;
        // MONO_IOMAP=all lets the backslash paths in update.xml, such as
        // [CFAPPDATA]\System\config.xml, resolve on a case-sensitive file system.
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        return Process.Start(info);
    }

    // Runs xdotool on the test run's display, e.g. to wait for a window with a given text.
    static void Xdotool(string arguments)
    {
        Process xdotool = Process.Start("xdotool", arguments);
        // Fails after 60 seconds, with the arguments as the message.
        Assert.True(xdotool.WaitForExit(60000), arguments);
    }

    string Log { get { return File.ReadAllText(Path.Combine(userDir, "update.log")); } }

    [Fact]
    public void NoArchiveShowsNoUpdateAndEnds()
    {
        Process updater = Start();
        // --sync makes xdotool block until a window with exactly this title exists.
        Xdotool("search --sync --name \"^No updates to install.$\"");
        Assert.True(updater.WaitForExit(30000));
        Assert.Contains("No updates found", Log);
    }

    [Fact]
    public void ArchivesAreAppliedInVersionOrder()
    {
        // In the template, {0} becomes A or B: each archive touches pre-X and post-X, sets VALUE
        // to X, creates NEWX/ITEM, and copies files\a.txt to Docs\a.txt.
        string xml = "<UPDATE>"
            + "<PRECOMMANDS><COMMAND><EXEPATH>touch</EXEPATH><PARAMS>pre-{0}</PARAMS><WORKINGDIR>[CFAPPDATA]</WORKINGDIR></COMMAND></PRECOMMANDS>"
            + "<XMLCOMMANDS><COMMAND><XMLFILE>[CFAPPDATA]\\System\\config.xml</XMLFILE><XPATH>/APPCONFIG/VALUE</XPATH><TEXT>{0}</TEXT></COMMAND>"
            + "<COMMAND><XMLFILE>[CFAPPDATA]\\System\\config.xml</XMLFILE><XPATH>/APPCONFIG/NEW{0}/ITEM</XPATH><TEXT>made</TEXT></COMMAND></XMLCOMMANDS>"
            + "<UPDATELOCATIONS><LOCATION><FILELOCATION>files\\a.txt</FILELOCATION><FILECOPYLOCATION>[CFAPPDATA]\\Docs\\a.txt</FILECOPYLOCATION></LOCATION></UPDATELOCATIONS>"
            + "<POSTCOMMANDS><COMMAND><EXEPATH>touch</EXEPATH><PARAMS>post-{0}</PARAMS><WORKINGDIR>[CFAPPDATA]</WORKINGDIR></COMMAND></POSTCOMMANDS>"
            + "</UPDATE>";
        // An archive may hold its files without entries for their folders.
        AddUpdate("pack-1.10.0.0.zip", string.Format(xml, "B"), false, "files/a.txt");
        AddUpdate("pack-1.9.0.0.zip", string.Format(xml, "A"), true, "files/a.txt");

        Assert.True(Start().WaitForExit(60000));

        string log = Log;
        // Log lines hold the archive name and its status separated by a tab.
        Assert.True(log.IndexOf("pack-1.9.0.0.zip\tCompleted") < log.IndexOf("pack-1.10.0.0.zip\tCompleted"));
        // Without this check, two missing entries (both -1) could still satisfy the previous
        // comparison.
        Assert.True(log.IndexOf("pack-1.9.0.0.zip\tCompleted") > 0);
        foreach (string step in new[] { "EXTRACTZIP", "PRECOMMANDS", "XMLCOMMANDS", "COPYFILES", "POSTCOMMANDS" })
            Assert.Contains("\t" + step + "\t", log);
        // Archives that were applied are removed from the download folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(userDir, "UpdateDownloads")));
        System.Xml.XmlDocument config = new System.Xml.XmlDocument();
        config.Load(Path.Combine(userDir, "System", "config.xml"));
        // B is applied last, so its value wins, while the NEWA and NEWB elements from both
        // archives remain.
        Assert.Equal("B", config.SelectSingleNode("/APPCONFIG/VALUE").InnerText);
        Assert.Equal("made", config.SelectSingleNode("/APPCONFIG/NEWA/ITEM").InnerText);
        Assert.Equal("made", config.SelectSingleNode("/APPCONFIG/NEWB/ITEM").InnerText);
        Assert.Equal("pack-1.10.0.0.zip", File.ReadAllText(Path.Combine(userDir, "Docs", "a.txt")));
        foreach (string f in new[] { "pre-A", "post-A", "pre-B", "post-B" })
            Assert.True(File.Exists(Path.Combine(userDir, f)), f);
    }

    [Fact]
    public void ArchiveCutShortIsKeptAndNotApplied()
    {
        AddUpdate("pack-1.0.0.2.zip", "<UPDATE><UPDATELOCATIONS><LOCATION><FILELOCATION>files\\a.txt</FILELOCATION>"
            + "<FILECOPYLOCATION>[CFAPPDATA]\\Docs\\a.txt</FILECOPYLOCATION></LOCATION></UPDATELOCATIONS></UPDATE>", true, "files/a.txt");
        string archive = Path.Combine(userDir, "UpdateDownloads", "pack-1.0.0.2.zip");
        // Cutting the file to half its length leaves an archive that cannot be unzipped.
        using (FileStream file = File.Open(archive, FileMode.Open)) file.SetLength(file.Length / 2);

        Assert.True(Start().WaitForExit(60000));

        Assert.True(File.Exists(archive));
        Assert.Contains("UNZIP FILE", Log);
        Assert.DoesNotContain("extracted successfully", Log);
    }

    [Fact]
    public void RebootUpdateAsksThenRequestsRestart()
    {
        // The REBOOT attribute alone, with no files, is enough to trigger the restart prompt.
        AddUpdate("pack-1.0.0.1.zip", "<UPDATE REBOOT=\"true\"></UPDATE>", true);
        Process updater = Start();
        Xdotool("search --sync --name ^Restart$");
        // Return is sent to the visible OK window to confirm the prompt.
        Xdotool("search --sync --onlyvisible --name ^OK$ key Return");
        string line = updater.StandardOutput.ReadLine();
        // The process is killed whether or not it would end on its own after the request.
        updater.Kill();
        Assert.Contains("ExitWindows(Reboot", line);
        Assert.DoesNotContain("Update complete", Log);
    }

    [Fact]
    public void PathTokensAreReplaced()
    {
        // [CFAPPDATA] becomes CFTools.AppDataPath, and the backslashes become the platform's
        // separator.
        Assert.Equal(Path.Combine(CFTools.AppDataPath, "Docs", "a.txt"), new Installer().replacePaths("[CFAPPDATA]\\Docs\\a.txt"));
    }
}
