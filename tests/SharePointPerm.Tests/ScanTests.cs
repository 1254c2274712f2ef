/*
 * Runs whole scans of the sample site through Site.Scan, on premises and online, then reads the
 * SQLite file to see which rows were written. A missing site or a refused user must leave
 * All_Records empty. Other tests call SPPermO directly, waiting up to 30 seconds on a
 * ManualResetEventSlim for its end event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace SharePointPerm.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// Every web, list, folder and file the scan must record, except the subsite, whose name
        /// differs in case between the two kinds of scan.
        /// </summary>
        private static readonly string[] arrObjects = { "Demo", "Documents", "Reports", "Tasks", "Costs $USD", "q3.xlsx", "readme.txt", "task1.txt", "rates.txt" };

        /// <summary>
        /// One row for each web, list, folder and file of the sample site, each with its own or inherited permissions
        /// </summary>
        private static void AssertEveryObject(string strDb, string strSubWeb)
        {
            // Spaces are removed from the permission text, so "Demo Members, Read;" compares as
            // "DemoMembers,Read;". ToDictionary throws on a repeated item name, so a duplicated
            // row fails here.
            Dictionary<string, string> perms = Site.Query(strDb, "SELECT ITEM_NAME, PERMISSIONS FROM All_Records").ToDictionary(r => r[0], r => r[1].Replace(" ", ""));
            // Both sides are sorted, so only the set of names is compared, not the row order.
            Assert.Equal(arrObjects.Append(strSubWeb).OrderBy(s => s), perms.Keys.OrderBy(s => s));
            Assert.Equal("AliceAdmin,FullControl;#DemoMembers,Read;", perms["readme.txt"]);
            Assert.Equal("Bob,Read;", perms["q3.xlsx"]);
            Assert.Equal("Bob,FullControl;", perms["task1.txt"]);
            Assert.Equal("Bob,FullControl;", perms["rates.txt"]);
            Assert.Equal(6, Site.Query(strDb, "SELECT * FROM tblParentPathSP").Count);
        }

        [Fact]
        public void OnPremisesScanRecordsEveryObjectWithItsPermissions()
        {
            string strDb = Site.NewLocalDb();

            // An empty string from StartScan means the scan reported no error.
            Assert.Equal("", Site.Scan(false, "DEMO\\alice", strDb, Site.strUrl));

            AssertEveryObject(strDb, "team");
            // a file's modified date is its item's Modified field, in the server's time zone
            Assert.Equal(TimeZoneInfo.ConvertTimeFromUtc(new DateTime(2026, 11, 6, 12, 0, 0), TimeZoneInfo.Local).ToString("yyyy-MM-ddTHH:mm:ss"),
                Site.Query(strDb, "SELECT LAST_ACCESS_DATE_TIME FROM All_Records WHERE ITEM_NAME = 'q3.xlsx'")[0][0]);
            // Matching these exact lists also proves that each role and each user or group is
            // stored once, however many objects use it.
            Assert.Equal(new[] { "Full Control", "Read" }, Site.Query(strDb, "SELECT NAME FROM tblRoleDefinitionSP ORDER BY NAME").Select(r => r[0]));
            Assert.Equal(new[] { "Alice Admin", "Bob", "Demo Members" }, Site.Query(strDb, "SELECT Name FROM tblUserGroupSP ORDER BY Name").Select(r => r[0]));
        }

        [Fact]
        public void OnPremisesScanOfAMissingSiteReportsItAndAddsNoRows()
        {
            string strDb = Site.NewLocalDb();

            Assert.Contains(Site.strMissingUrl, Site.Scan(false, "DEMO\\alice", strDb, Site.strMissingUrl));
            Assert.Empty(Site.Query(strDb, "SELECT * FROM All_Records"));
        }

        [Fact]
        public void OnlineScanRecordsEveryObjectWithItsPermissions()
        {
            string strDb = Site.NewLocalDb();

            Assert.Equal("", Site.Scan(true, "alice@demo.test", strDb, Site.strUrl));

            AssertEveryObject(strDb, "Team");
            // SIZE is checked only in the online scan. The value comes back as the text of the
            // stored number.
            Assert.Equal("20480", Site.Query(strDb, "SELECT SIZE FROM All_Records WHERE ITEM_NAME = 'q3.xlsx'")[0][0]);
        }

        [Theory]
        [InlineData(Site.strMissingUrl, "alice@demo.test", "(404) Not Found")]
        [InlineData(Site.strUrl, "DEMO\\bob", "Access is denied.")]
        public void OnlineScanRefusalIsAFailedConnectionAndAddsNoRows(string strSite, string strUser, string strReason)
        {
            string strDb = Site.NewLocalDb();

            // Both a 404 and a refused user must come back as a connection failure, with the
            // server's reason kept in the message.
            string strErr = Site.Scan(true, strUser, strDb, strSite);

            Assert.StartsWith("Failed to connect : Error: ", strErr);
            Assert.Contains(strReason, strErr);
            Assert.Empty(Site.Query(strDb, "SELECT * FROM All_Records"));
        }

        [Fact]
        public void ValidateCredentialsAcceptsASiteUserOnly()
        {
            string strErr = "";

            // strErr stays empty when the user is accepted. The same variable then receives the
            // refusal message.
            Assert.True(new SPPermO().ValidateCredentials(Site.strUrl, "DEMO\\bob", "password", ref strErr));
            Assert.Equal("", strErr);
            Assert.False(new SPPermO().ValidateCredentials(Site.strUrl, "mallory@demo.test", "password", ref strErr));
            Assert.StartsWith("No valid credentials " + Site.strUrl, strErr);
        }

        [Fact]
        public void RunScanRefusesAMissingSiteAtOnceAndRaisesTheEndEventOfAnAcceptedScan()
        {
            string strErr = "";
            SPPermO objScan = new SPPermO();
            ManualResetEventSlim objEnded = new ManualResetEventSlim();
            objScan.SPScanEndEvent += s => objEnded.Set();

            // A missing site is refused before any background work starts, so RunScan returns
            // false and the end event never fires.
            Assert.False(objScan.RunScan(Site.strMissingUrl, "alice@demo.test", "password", ref strErr));
            Assert.StartsWith("No valid site found at " + Site.strMissingUrl, strErr);
            Assert.False(objEnded.IsSet);

            // InitSetting and StartScan set up the scan that RunScan runs in the background
            Site.Scan(true, "alice@demo.test", Site.NewLocalDb(), Site.strUrl);
            Assert.True(objScan.RunScan(Site.strUrl, "alice@demo.test", "password", ref strErr));
            // Wait returns false if the event is not raised within 30 seconds, so a scan that
            // never ends fails the test instead of hanging it.
            Assert.True(objEnded.Wait(30000));
        }

        [Fact]
        public void SaveReportNamesTheReportAfterTheSite()
        {
            string strErr = "";
            SPPermO objScan = new SPPermO();
            ManualResetEventSlim objEnded = new ManualResetEventSlim();
            objScan.SPScanEndEvent += s => objEnded.Set();
            // RunScan is refused here, yet the report name below is still built from this site's
            // URL.
            objScan.RunScan(Site.strMissingUrl, "alice@demo.test", "password", ref strErr);

            objScan.bgwSaveDataWork.RunWorkerAsync();

            Assert.True(objEnded.Wait(30000));
            // Slashes and the scheme are dropped from the URL, then two numeric groups follow, as
            // in localhostsitesmissing-123456-7.spr.
            Assert.Matches(@"^localhostsitesmissing-\d{5,8}-\d+\.spr$", objScan.GetfilePath());
        }
    }
}
