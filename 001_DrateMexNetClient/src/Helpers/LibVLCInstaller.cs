/*
 * Downloads a Windows LibVLC package archive into a temporary folder, extracts its build tree and
 * copies the x64 and x86 DLLs into per-architecture folders under the root directory.
 * IsLibVLCInstalled only checks that the target folder exists, so the install deletes that folder
 * whenever copying fails, so a partial install never counts as installed. Cancellation is polled
 * between steps and makes the method return false rather than throw.
 */
using Ionic.Zip;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace DrateMex.Net.Client.Helpers
{

    public static class LibVLCInstaller
    {

        public static string LibVLCDirName
        {
            get
            {
                return "libvlc";
            }
        }

        public static bool IsLibVLCInstalled(Config.Config config)
        {
            return Directory.Exists(Path.Combine(config.RootDir, LibVLCDirName));
        }

        public static async Task<bool> DownloadAndExtractLibVLC(Config.Config config, CancellationToken token)
        {
            var libvlcDir = Path.Combine(config.RootDir, LibVLCDirName);
            var downloadTmpDir = Path.Combine(config.TmpDir, LibVLCDirName);
            var libvlcZip = Path.Combine(downloadTmpDir, "libvlc.nupkg");
            var exactBuildTmpDir = Path.Combine(downloadTmpDir, "build");

            // Recreating the temp folder empty keeps leftovers from an earlier run out of the new
            // extraction.
            if (Directory.Exists(downloadTmpDir))
            {
                Directory.Delete(downloadTmpDir, true);
            }
            Directory.CreateDirectory(downloadTmpDir);

            var http = new System.Net.Http.HttpClient();
            using (var response = await http.GetAsync("https://www.nuget.org/api/v2/package/VideoLAN.LibVLC.Windows/3.0.11", token))
            {
                response.EnsureSuccessStatusCode();
                // Cancellation is checked only after the response headers arrive; the body copy
                // below is not given the token.
                if (token.IsCancellationRequested)
                {
                    return false;
                }
                using (var fileStream = File.Create(libvlcZip))
                {
                    await response.Content.CopyToAsync(fileStream);
                }
            }
            http.Dispose();

            using (var zip = ZipFile.Read(libvlcZip))
            {
                // Only entries under "build" are extracted, which puts them in exactBuildTmpDir,
                // the folder tested below before anything is copied.
                foreach (var entry in zip.Where(x => x.FileName.StartsWith("build")))
                {
                    if (token.IsCancellationRequested)
                    {
                        return false;
                    }
                    entry.Extract(downloadTmpDir, ExtractExistingFileAction.OverwriteSilently);
                }
            }            

            // On cancellation the downloaded archive is left in the temp folder.
            if (File.Exists(libvlcZip) && !token.IsCancellationRequested)
            {
                File.Delete(libvlcZip);
            }

            if (Directory.Exists(exactBuildTmpDir) && !token.IsCancellationRequested)
            {
                var result = false;
                try
                {
                    Directory.CreateDirectory(libvlcDir);

                    // The && short-circuits, so x86 files are copied only when the x64 copy
                    // finished without cancellation.
                    result = CopyLibFiles(Path.Combine(exactBuildTmpDir, "x64"), Path.Combine(libvlcDir, "win-x64"), token)
                        && CopyLibFiles(Path.Combine(exactBuildTmpDir, "x86"), Path.Combine(libvlcDir, "win-x86"), token);
                }
                finally
                {
                    // Because this runs in finally, an exception during copying also leaves result
                    // false, and the half-filled libvlc folder is removed.
                    if (!result && Directory.Exists(libvlcDir))
                        Directory.Delete(libvlcDir, true);
                }

                return result;
            }

            return false;
        }

        /// <summary>
        /// Mirrors the directory tree first so each File.Copy has an existing target folder, then
        /// copies only *.dll files; returns false on cancellation and leaves cleanup to the caller.
        /// </summary>
        private static bool CopyLibFiles(string SourcePath, string DestinationPath, CancellationToken token)
        {
            foreach (string dirPath in Directory.GetDirectories(SourcePath, "*", SearchOption.AllDirectories))
            {
                if (token.IsCancellationRequested)
                {
                    return false;
                }
                // For example, "…/build/x64/plugins" becomes "…/libvlc/win-x64/plugins" by
                // swapping the source prefix for the destination.
                Directory.CreateDirectory(dirPath.Replace(SourcePath, DestinationPath));
            }

            foreach (string newPath in Directory.GetFiles(SourcePath, "*.dll", SearchOption.AllDirectories))
            {
                if (token.IsCancellationRequested)
                {
                    return false;
                }
                File.Copy(newPath, newPath.Replace(SourcePath, DestinationPath));
            }

            return true;
        }

    }
}
