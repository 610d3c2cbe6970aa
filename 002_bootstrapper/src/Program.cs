/*
 * Launches the application build that matches the installed files and the chosen architecture,
 * while a .NET 5 runtime downloads in the background. Main starts DownloadRuntime before either
 * bootstrap method, so its synchronous part runs first. It then waits for the download after the
 * child starts. Both bootstrap methods read bootstrapper.config beside this executable, where the
 * text x86 selects the 32-bit build. Instances share download state through the ok and lock files
 * in the runtime folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace bootstrapper
{
    /// <summary>
    /// Launcher that picks the .NET 5 build when DrateMex.Net.json is present, otherwise the .NET
    /// Framework build.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // The task is not awaited here, so it runs alongside the launch; the Wait below
                // keeps this process alive until it ends.
                var runTask = DownloadRuntime();
                if (File.Exists("DrateMex.Net.json"))
                    BootstrapNet5(args);
                else
                    BootstrapNet4(args);
                //дожидаемся окончания закачки, если надо
                runTask.Wait();
            }
            catch (Exception e)
            {
                // A download failure rethrown by Wait arrives wrapped in an AggregateException and
                // is only printed.
                Console.WriteLine(e);
            }
        }

        private static void BootstrapNet5(string[] args)
        {
            // Becomes DOTNET_ROOT(x86) only when a 64-bit system is told to use the x86 build.
            var processName = "DOTNET_ROOT";
            var dotNetPath = Path.Combine("runtime", "x86");
            var exeName = "DrateMex.Net.x86.exe";
            if (Environment.Is64BitOperatingSystem)
            {
                exeName = "DrateMex.Net.x64.exe";
                dotNetPath = Path.Combine("runtime", "x64");
                var bootstrapperConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bootstrapper.config");
                if (File.Exists(bootstrapperConfig))
                    try
                    {
                        // Only the text x86, ignoring surrounding whitespace, switches back to the
                        // 32-bit executable and runtime folder.
                        if (File.ReadAllText(bootstrapperConfig)?.Trim() == "x86")
                        {
                            exeName = "DrateMex.Net.x86.exe";
                            dotNetPath = Path.Combine("runtime", "x86");
                            processName = "DOTNET_ROOT(x86)";
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
            }

            var imageArgs = string.Join(" ", args);
            if (args.Length > 0)
                imageArgs += " ";
            // For args a and b this yields a b --bin followed by this executable's quoted path;
            // with no args the separating space is skipped.
            imageArgs += "--bin \"" + Process.GetCurrentProcess().MainModule.FileName + "\"";
            var info = new ProcessStartInfo(exeName, imageArgs) {UseShellExecute = false, CreateNoWindow = true};
            // An inherited value of the variable is kept rather than replaced.
            if (dotNetPath != null && processName != null && !info.EnvironmentVariables.ContainsKey(processName))
            {
                info.EnvironmentVariables.Add(processName, dotNetPath);
            }
            Process.Start(info);
        }

        public static async Task DownloadRuntime()
        {
            // Runs before the first await, so the folder and lock exist by the time Main
            // continues.
            var dir = Directory.CreateDirectory("runtime");
            var doneFile = Path.Combine(dir.FullName, "ok");
            //работа уже сделана, можно выходить
            if (File.Exists(doneFile))
                return;
            var lockPath = Path.Combine(dir.FullName, "lock");
            //работа уже выполняется ненужно начинать закачку
            if (File.Exists(lockPath))
                return;
            // CreateNew throws if another instance created the lock after the check; DeleteOnClose
            // removes it on dispose, whether the downloads succeed or throw.
            var lockStream = new FileStream(lockPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096,
                FileOptions.DeleteOnClose);
            try
            {
                var http = new HttpClient();
                await Download(dir, "https://dotnetcli.azureedge.net/dotnet/Runtime/5.0.1/windowsdesktop-runtime-5.0.1-win-x86.zip",
                    http, "x86");
                await Download(dir, "https://dotnetcli.azureedge.net/dotnet/Runtime/5.0.1/dotnet-runtime-5.0.1-win-x86.zip",
                    http, "x86");
                await Download(dir, "https://dotnetcli.azureedge.net/dotnet/Runtime/5.0.1/windowsdesktop-runtime-5.0.1-win-x64.zip",
                    http, "x64");
                await Download(dir, "https://dotnetcli.azureedge.net/dotnet/Runtime/5.0.1/dotnet-runtime-5.0.1-win-x64.zip",
                    http, "x64");
                // Written only after all four archives are extracted, so an interrupted run starts
                // over next time.
                File.WriteAllText(doneFile, "");
            }
            finally
            {
                lockStream?.Dispose();
            }
        }

        private static async Task<FileStream> Download(DirectoryInfo dir, string url, HttpClient http, string targetDir)
        {
            // ResponseHeadersRead lets the body stream to disk instead of being buffered first.
            var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            var filename = url.Split(new[]{ "/"}, StringSplitOptions.RemoveEmptyEntries).Last();
            filename = Path.Combine(dir.FullName, filename);
            var writer = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite);
            await resp.Content.CopyToAsync(writer);
            writer.Close();
            // Both archives of one architecture extract into the same folder; a file that already
            // exists there is overwritten.
            using (var archive = System.IO.Compression.ZipFile.OpenRead(filename))
                foreach (var entry in archive.Entries)
                {
                    var entryPath = Path.Combine(dir.FullName, targetDir, entry.FullName);
                    // An entry with an empty Name is a directory record and only creates its
                    // folder.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(entryPath);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(entryPath));
                    System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, entryPath, true);
                }
            return writer;
        }

        private static void BootstrapNet4(string[] args)
        {
            //на 64х разрядных системах допускаем установку x86 сборки
            var is32OnNet4 = false;
            // Tests whether this process is 64-bit, whereas BootstrapNet5 tests the operating
            // system.
            if (IntPtr.Size == 8)
            {
                var bootstrapperConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bootstrapper.config");
                if (File.Exists(bootstrapperConfig))
                    try
                    {
                        is32OnNet4 = File.ReadAllText(bootstrapperConfig)?.Trim() == "x86";
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
            }

            var imageArgs = string.Join(" ", args);
            if (args.Length > 0)
                imageArgs += " ";
            imageArgs += "--bin \"" + Process.GetCurrentProcess().MainModule.FileName + "\"";
            if (is32OnNet4)
                Process.Start("DrateMex.Net.x86.exe", imageArgs);
            else
                Process.Start("DrateMex.Net.exe", imageArgs);
        }
    }
}
