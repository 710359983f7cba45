/*
 * xUnit tests that start the example site once for the whole test class through the Site fixture
 * and then drive it over HTTP. Every test shares the running site, its folder and its database
 * file. So each test first calls Reset, which writes a fresh settings file from the shipped one
 * and empties Portals. Tests read pages and post WebForms forms back with their hidden fields.
 * They then check the page HTML, the settings file, the archive zip and App_Data/Exceptions.log.
 * Disposing the fixture runs start.sh stop and deletes the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

// The example site, brought up by start.sh in a temporary folder on free ports and stopped after.
public class Site : IDisposable
{
    /// <summary>
    /// This is four folders above AppContext.BaseDirectory; start.sh and
    /// BackItUp/DNNBackItUp.config are looked up there.
    /// </summary>
    public readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    public readonly string RunDir = Directory.CreateTempSubdirectory("backitup").FullName;
    public readonly HttpClient Http = new HttpClient();
    public readonly string Root, Url;
    readonly Dictionary<string, string> environment = new Dictionary<string, string>();

    public Site()
    {
        Root = Path.Combine(RunDir, "site");
        environment["RUN_DIR"] = RunDir;
        // Binding to port 0 makes the OS pick a free port. The listener is stopped again so that
        // the site can bind that port itself.
        foreach (string port in new[] { "WEB_PORT", "FCGI_PORT", "SQL_PORT" })
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            environment[port] = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
        }
        Url = "http://127.0.0.1:" + environment["WEB_PORT"] + "/";
        // If the constructor throws, no fixture object exists for xUnit to dispose. So Dispose
        // runs here to stop whatever start.sh brought up and to delete RunDir.
        try
        {
            Start("");
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    void Start(string argument)
    {
        // The argument "" starts the site and "stop" stops it. The 2>&1 folds stderr into the
        // captured output so that a failure message shows both streams.
        ProcessStartInfo info = new ProcessStartInfo("bash", new[] { "-c", "bash start.sh " + argument + " 2>&1" }) { WorkingDirectory = Repo, RedirectStandardOutput = true };
        foreach (KeyValuePair<string, string> setting in environment)
            info.Environment[setting.Key] = setting.Value;
        using Process process = Process.Start(info);
        // The output is read to its end before WaitForExit, so a full pipe buffer can't leave both
        // processes waiting on each other.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new Exception("start.sh " + argument + " failed:\n" + output);
    }

    public void Dispose()
    {
        Start("stop");
        Directory.Delete(RunDir, true);
    }

    public string Database => Path.Combine(RunDir, "data/dnn.mdf");

    // The shipped settings file with the given name, value pairs, and an empty Portals/0/b.
    public void Reset(params string[] settings)
    {
        // The settings come as name, value pairs. Single throws when a name matches no add element
        // or more than one, and an odd count throws at settings[i + 1].
        XDocument config = XDocument.Load(Path.Combine(Repo, "BackItUp/DNNBackItUp.config"));
        for (int i = 0; i < settings.Length; i += 2)
            config.Descendants("add").Single(add => (string)add.Attribute("name") == settings[i]).SetAttributeValue("value", settings[i + 1]);
        config.Save(Path.Combine(Root, "DNNBackItUp.config"));
        // This throws if Portals is missing, so the folder must exist when Reset is called.
        Directory.Delete(Path.Combine(Root, "Portals"), true);
        Directory.CreateDirectory(Path.Combine(Root, "Portals/0/b"));
    }

    public Dictionary<string, string> Settings()
    {
        return XDocument.Load(Path.Combine(Root, "DNNBackItUp.config")).Descendants("add").ToDictionary(add => (string)add.Attribute("name"), add => (string)add.Attribute("value"));
    }

    public string Get(string page)
    {
        return Http.GetStringAsync(Url + page).Result;
    }

    // Posts the form of html back to page with its hidden fields and the given name, value pairs.
    public string PostBack(string page, string html, params string[] fields)
    {
        // The pattern only matches hidden inputs whose attributes come in the order type, name,
        // id, value. The values are HTML-decoded because the page encodes them inside the
        // attribute. The given pairs then override or add fields, e.g. "__EVENTTARGET" with a
        // control name to post back as a link click.
        Dictionary<string, string> form = Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\"")
            .ToDictionary(field => field.Groups[1].Value, field => WebUtility.HtmlDecode(field.Groups[2].Value));
        for (int i = 0; i < fields.Length; i += 2)
            form[fields[i]] = fields[i + 1];
        HttpResponseMessage response = Http.PostAsync(Url + page, new FormUrlEncodedContent(form)).Result;
        // Any status code that is not a success throws here, so a failing page fails the test
        // instead of returning its error HTML.
        return response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
    }

    // The run-now page, asked again (a failed login holds the connection pool back a few seconds) until the run's outcome is succeeded.
    public string RunSchedule(bool succeeded)
    {
        // This makes up to 60 tries, with the sleep after each one, so the wait is about 30
        // seconds at most.
        for (int i = 0; i < 60; i++, Thread.Sleep(500))
        {
            string html = Get("RunSchedule.aspx");
            if (html.Contains("<span id=\"Succeeded\">" + succeeded + "</span>"))
                return html;
        }
        throw new Exception("The scheduled run never had Succeeded " + succeeded);
    }
}

public class SiteTests : IClassFixture<Site>
{
    /// <summary>
    /// These are name, value pairs for Reset. The view and edit tests expect these exact values on
    /// the pages.
    /// </summary>
    static readonly string[] Custom = { "TargetFolder", @"Portals\0\b", "DBBakName", "db", "ArchiveName", "site", "CompressionLevel", "5", "PasswordBool", "True", "Password", "secret" };
    readonly Site site;

    public SiteTests(Site site)
    {
        this.site = site;
    }

    /// <summary>
    /// The year is followed by month and day without leading zeros, as the module names its default
    /// archive.
    /// </summary>
    static string TodaysArchive => "Portals/0/DNNBACKUP_" + DateTime.Now.ToString("yyyyMd") + ".zip";

    string ExecuteBackup()
    {
        // Posting the button's name with its value is what makes WebForms raise that button's
        // click.
        return site.PostBack("Default.aspx", site.Get("Default.aspx"), "Module$btnExecuteBackup", "Execute Backup");
    }

    [Fact]
    public void ViewShowsTheSettingsOrTheirDefaults()
    {
        site.Reset(Custom);
        string html = site.Get("Default.aspx");
        foreach (string shown in new[] { @"Path:  </b>Portals\0\b<", "Name:  </b>db.bak", "Name:  </b>site.zip", "Level:  </b>5", "Enabled:  </b>True", "Password:  </b>******<", "No Backup Information Available", ">Edit</a>" })
            Assert.Contains(shown, html);
        site.Reset();
        html = site.Get("Default.aspx");
        // With no pairs, Reset keeps the shipped config values, so the view shows its defaults
        // instead.
        foreach (string shown in new[] { @"Path:  </b>Portals\0<", "Name:  </b>DatabaseBackup.bak", "Name:  </b>" + Path.GetFileName(TodaysArchive) + "<", "9 (default)", "False (default)", "No Password Set (default)" })
            Assert.Contains(shown, html);
    }

    [Fact]
    public void EditOpensFilledAndUpdateWritesButCancelDoesNot()
    {
        site.Reset(Custom);
        // The href is HTML-encoded in the page, so it is decoded before it is requested.
        string edit = WebUtility.HtmlDecode(Regex.Match(site.Get("Default.aspx"), "href=\"([^\"]*)\">Edit</a>").Groups[1].Value);
        string form = site.Get(edit);
        foreach (string filled in new[] { @"value=""Portals\0\b"" name=""Module$txtDestPath""", @"value=""db"" name=""Module$txtDBName""", @"value=""site"" name=""Module$txtArchiveName""", @"selected=""selected"" value=""5""", @"name=""Module$chbPassProtect"" checked", @"value=""secret"" name=""Module$txtPassword""" })
            Assert.Contains(filled, form);

        string[] changed = { "Module$txtDestPath", "Portals", "Module$txtDBName", "base", "Module$txtArchiveName", "all", "Module$ddCompression", "3", "Module$txtPassword", "" };
        // Only hidden fields and these pairs are posted, so the password checkbox arrives
        // unchecked. That is why PasswordBool is expected to be False.
        Assert.Contains("DNNBackItUp Console", site.PostBack(edit, form, changed.Concat(new[] { "__EVENTTARGET", "Module$lnkUpdate" }).ToArray()));
        Dictionary<string, string> expected = new Dictionary<string, string> { ["TargetFolder"] = "Portals", ["DBBakName"] = "base", ["ArchiveName"] = "all", ["CompressionLevel"] = "3", ["PasswordBool"] = "False", ["Password"] = "", ["LastBackup"] = " " };
        Assert.Equal(expected, site.Settings());

        // Cancel is posted with a changed database name, and the settings must stay as Update left
        // them.
        Assert.Contains("DNNBackItUp Console", site.PostBack(edit, site.Get(edit), "Module$txtDBName", "other", "__EVENTTARGET", "Module$lnkCancel"));
        Assert.Equal(expected, site.Settings());
    }

    [Fact]
    public void ExecuteBackupZipsTheSiteAndTheDatabaseIntoTheArchiveItLinks()
    {
        // The first pass uses the shipped defaults; the second uses Custom, with a subfolder and a
        // password.
        foreach (string[] settings in new[] { new string[0], Custom })
        {
            bool custom = settings.Length > 0;
            string bak = custom ? "db.bak" : "DatabaseBackup.bak", archive = custom ? "Portals/0/b/site.zip" : TodaysArchive;
            site.Reset(settings);
            // A larger archive of the same name from before, an earlier day's archive and a file that can't be read.
            File.WriteAllBytes(Path.Combine(site.Root, archive), new byte[1 << 22]);
            File.WriteAllBytes(Path.Combine(site.Root, "Portals/0/DNNBACKUP_2020101.zip"), new byte[1]);
            // This link points at a missing target, so reading it fails. The log must name
            // gone.txt, while the archive itself must never be logged.
            File.CreateSymbolicLink(Path.Combine(site.Root, "Portals/0/gone.txt"), "missing");
            string html = ExecuteBackup();
            Assert.Contains("name=\"Module$btnReturn\"", html);
            Assert.DoesNotContain("DNNBackItUp Console", html);
            Assert.Contains("id=\"Module_hypDownload\" href=\"" + archive + "\"", html);
            byte[] bytes = File.ReadAllBytes(Path.Combine(site.Root, archive));
            Assert.Equal(bytes, site.Http.GetByteArrayAsync(site.Url + archive).Result);

            using ZipFile zip = new ZipFile(new MemoryStream(bytes)) { Password = custom ? "secret" : null };
            Assert.NotNull(zip.GetEntry("web.config"));
            foreach (string left in new[] { archive, "Portals/0/DNNBACKUP_2020101.zip", "Portals/0/gone.txt" })
                Assert.Null(zip.GetEntry(left));
            string log = File.ReadAllText(Path.Combine(site.Root, "App_Data/Exceptions.log"));
            Assert.Contains("gone.txt", log);
            Assert.DoesNotContain(Path.GetFileName(archive), log);
            // The database entry is encrypted only when a password is set.
            Assert.Equal(custom, zip.GetEntry(bak).IsCrypted);
            MemoryStream database = new MemoryStream();
            zip.GetInputStream(zip.GetEntry(bak)).CopyTo(database);
            Assert.Equal(File.ReadAllBytes(site.Database), database.ToArray());
            // The .bak file must be gone from the site root once it has been zipped.
            Assert.False(File.Exists(Path.Combine(site.Root, bak)));
            // LastBackup starts as a single space in the shipped settings, so any other value
            // means the run recorded itself.
            Assert.NotEqual(" ", site.Settings()["LastBackup"]);
        }
    }

    [Fact]
    public void ReturnShowsTheConsoleAgain()
    {
        site.Reset();
        // The page posted back is the result page from ExecuteBackup, which carries the Return
        // button.
        string html = site.PostBack("Default.aspx", ExecuteBackup(), "Module$btnReturn", "Return");
        Assert.Contains("DNNBackItUp Console", html);
        Assert.DoesNotContain("Module$btnReturn", html);
    }

    [Fact]
    public void ScheduledBackupMakesTheArchive()
    {
        site.Reset();
        Assert.Contains("BackUp Completed Successfully!", site.RunSchedule(true));
        Assert.True(File.Exists(Path.Combine(site.Root, TodaysArchive)));
    }

    [Fact]
    public void ViewWithoutTheSettingsFileShowsTheError()
    {
        site.Reset();
        File.Delete(Path.Combine(site.Root, "DNNBackItUp.config"));
        string html = site.Get("Default.aspx");
        // The page is expected to show the module's getConfig method name in its error output.
        Assert.Contains("BackItUp.BackItUp.getConfig", html);
        Assert.DoesNotContain("DNNBackItUp Console", html);
    }

    [Fact]
    public void ScheduledBackupOfAnUnknownDatabaseFailsAndLogs()
    {
        site.Reset();
        File.Move(site.Database, site.Database + ".away");
        try
        {
            Assert.Contains("Backup Failed! System.Data.SqlClient.SqlException", site.RunSchedule(false));
            Assert.Contains("SqlException", File.ReadAllText(Path.Combine(site.Root, "App_Data/Exceptions.log")));
        }
        finally
        {
            // The file is moved back, and the test waits for a successful run before the shared
            // site is used by other tests.
            File.Move(site.Database + ".away", site.Database);
            site.RunSchedule(true);
        }
    }
}
