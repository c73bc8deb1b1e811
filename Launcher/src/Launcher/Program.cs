/*
 * Updates the install in place, then starts it: it waits for any process named GameUpdater to
 * exit, downloads a zip to the temp folder, checks its SHA-256 against a published digest if one
 * is returned, extracts it over the launcher's own directory and starts the game executable from
 * there. A first command-line argument replaces the zip address, and the digest address becomes
 * that argument plus ".sha256". The exit code is 0 on success and 1 on a digest mismatch or any
 * exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Launcher;

internal class Program
{
    private const string UpdateZipUrl = "https://login.alvatro.example/downloader/update.zip";
    private const string UpdateZipSha256Url = "https://login.alvatro.example/downloader/update.zip.sha256";

    [STAThread]
    static async Task<int> Main(string[] args)
    {
        string installDir = AppDomain.CurrentDomain.BaseDirectory;
        string tempZip = Path.Combine(Path.GetTempPath(), "alvatro_updater.zip");
        string updateZipUrl = args.Length > 0 ? args[0] : UpdateZipUrl;
        string updateZipSha256Url = args.Length > 0 ? args[0] + ".sha256" : UpdateZipSha256Url;

        try
        {
            // Wait for running updater instances to finish
            foreach (Process p in Process.GetProcessesByName("GameUpdater"))
            {
                p.WaitForExit();
                p.Dispose();
            }

            using HttpClient http = new HttpClient();

            using HttpResponseMessage response = await http.GetAsync(updateZipUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // The block closes the file before it is hashed and extracted, since both steps reopen
            // the same path.
            await using (FileStream fs = File.Create(tempZip))
            {
                await response.Content.CopyToAsync(fs);
            }

            // Optional integrity check
            try
            {
                string shaText = (await http.GetStringAsync(updateZipSha256Url)).Trim().ToLowerInvariant();
                // Trimming and lower-casing let a digest with a trailing newline or upper-case hex
                // still match; any length other than 64 skips the comparison.
                if (shaText.Length == 64)
                {
                    using SHA256 sha = SHA256.Create();
                    await using FileStream verifyStream = File.OpenRead(tempZip);
                    string actual = Convert.ToHexString(await sha.ComputeHashAsync(verifyStream)).ToLowerInvariant();

                    if (!string.Equals(shaText, actual, StringComparison.Ordinal))
                    {
                        File.Delete(tempZip);
                        return 1;
                    }
                }
            }
            catch
            {
                // If SHA file is missing or unavailable, continue without verification.
            }

            // Existing files with the same names are replaced.
            ZipFile.ExtractToDirectory(tempZip, installDir, overwriteFiles: true);
            File.Delete(tempZip);

            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(installDir, "Alvatro.exe"))
            {
                WorkingDirectory = installDir,
                UseShellExecute = true
            };
            // Disposing releases only the handle, so the launcher exits while the game keeps
            // running.
            Process.Start(startInfo)?.Dispose();

            return 0;
        }
        catch (Exception)
        {
            return 1;
        }
    }
}
