/*
 * Tests the update check against a local version.json and checks what the report form contains.
 * The update URL is redirected through an environment variable, and TempDirs.Dispose clears it
 * afterwards.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace FolderOrg.Tests
{
    public class ReportTests : TempDirs
    {
        [Fact]
        public async Task Only_a_newer_readable_version_is_reported()
        {
            string file = Path.Combine(Data, "version.json");
            // The test relies on AppInfo.UpdateUrl reading IZ_UPDATE_URL. A file URI lets
            // WebClient read the local JSON.
            Environment.SetEnvironmentVariable("IZ_UPDATE_URL", new Uri(file).AbsoluteUri);
            Task<string> Check(string json)
            {
                File.WriteAllText(file, json);
                return UpdateCheck.NewerVersionAsync();
            }
            Assert.Equal("1.0.6.0", await Check("{\"version\": \"1.0.6.0\"}"));
            // A version equal to the current one is not newer. An older version, text with no
            // "version" key, and a deleted file all give null as well.
            Assert.Null(await Check("{\"version\":\"" + AppInfo.Version + "\"}"));
            Assert.Null(await Check("{\"version\":\"1.0.4.9\"}"));
            Assert.Null(await Check("<html>not found</html>"));
            File.Delete(file);
            Assert.Null(await UpdateCheck.NewerVersionAsync());
        }

        [Fact]
        public void The_report_holds_version_settings_and_failures()
        {
            var s = new Settings { OldDays = 45, Sort = SortMode.Day };
            // The report is built from the given settings and failure lines, and the form is
            // disposed by the using block.
            using (var f = new ReportForm(s, new[] { "a.pdf: 권한 없음" }))
            {
                Assert.Contains(AppInfo.VersionText, f.Report);
                Assert.Contains("OldDays=45", f.Report);
                Assert.Contains("Sort=Day", f.Report);
                Assert.Contains("a.pdf: 권한 없음", f.Report);
            }
        }
    }
}
