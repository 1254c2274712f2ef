/*
 * Runs one PowerShellEngine through inline script text, a script file with arguments and
 * ExecuteScriptRemote, reading bHadErrors and strErrMsg after each call.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SharePointPerm.Tests
{
    public class PowerShellEngineTests
    {
        [Fact]
        public void RunsScriptsScriptFilesAndRemoteScriptsInALocalRunspace()
        {
            using (PowerShellEngine objEngine = new PowerShellEngine())
            {
                // GetTempFileName creates an empty file, and appending .ps1 names a second path,
                // so PowerShell sees a script file; only that second path is written.
                string strFile = Path.GetTempFileName() + ".ps1";
                File.WriteAllText(strFile, "param($a, $b) $a * $b");

                Assert.Equal("4", objEngine.ExecuteScript("2 + 2").Single().ToString());
                // The two arguments bind by position to the script's param block, 6 to $a and 7 to
                // $b, so the single result is 42.
                Assert.Equal("42", objEngine.ExecuteScriptFile(strFile, new object[] { 6, 7 }).Single().ToString());

                // with no machine name ExecuteScriptRemote runs locally, and bHadErrors tells of the call just made
                Assert.Empty(objEngine.ExecuteScriptRemote("Get-NoSuchCommand", null));
                Assert.True(objEngine.bHadErrors);
                Assert.Contains("Get-NoSuchCommand", objEngine.strErrMsg);

                Assert.Equal("hello", objEngine.ExecuteScriptRemote("param($s) $s", new object[] { "hello" }).Single().ToString());
                Assert.False(objEngine.bHadErrors);

                // a machine that can't be reached is an error of its own, not a missing runspace
                Assert.Empty(objEngine.ExecuteScriptRemote("2 + 2", null, "sharepoint.invalid", "DEMO\\alice", "password"));
                Assert.True(objEngine.bHadErrors);
                Assert.DoesNotContain("dictionary", objEngine.strErrMsg);
                // Record.Exception returns whatever the call throws, or null if nothing is thrown,
                // so the assertion only rejects a failed dictionary lookup.
                Assert.IsNotType<KeyNotFoundException>(Record.Exception(() => objEngine.ExecuteScript("2 + 2", null, "sharepoint.invalid")));
            }
        }
    }
}
