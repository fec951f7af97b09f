/*
 * Downloads the text at AppInfo.UpdateUrl and uses a regex to take the first quoted "version"
 * value from it. The value is returned only when it parses as a Version greater than
 * AppInfo.Version.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FolderOrg
{
    /// <summary>새 버전 확인 — version.json의 {"version":"1.0.6.0"}</summary>
    internal static class UpdateCheck
    {
        /// <summary>지금보다 새 버전이면 그 번호, 아니거나 확인하지 못하면 null</summary>
        public static async Task<string> NewerVersionAsync()
        {
            try
            {
                string json;
                using (var wc = new WebClient()) json = await wc.DownloadStringTaskAsync(AppInfo.UpdateUrl);
                string ver = Regex.Match(json, "\"version\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
                // A failed download, text with no match (an empty group makes new Version("")
                // throw) or a malformed number all fall into the catch and give null.
                return new Version(ver) > new Version(AppInfo.Version) ? ver : null;
            }
            catch { return null; }
        }
    }
}
