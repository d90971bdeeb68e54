/*
 * Helper routines shared by the patch creator and applicator: hashing a file to a lowercase hex
 * MD5 string, comparing it with a stored hash, copying an embedded executable to the working
 * directory, and running that executable with given arguments. loadResource comes first and its
 * returned path is what ProcessStart runs. Both report problems through the static outputError
 * event. ProcessStart passes the child's output lines through outputData only when verbose is set.
 * XdeltaManager subscribes to both events in its static constructor.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using XdeltaLibrary;

namespace XdeltaCreator
{
    internal static class Utils
    {
        static public event ErrorDelegate outputError;
        static public event InfoDelegate outputData;

        /// <summary>
        /// Hashes the whole file stream. The dash-separated hex from BitConverter, such as "0A-FF",
        /// becomes "0aff", giving 32 characters for the 16-byte digest.
        /// </summary>
        public static string getMD5(string PathName)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(PathName))
                {
                    var hashBytes = md5.ComputeHash(stream);
                    return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                }
            }
        }

        public static bool checkMD5(string path, string md5)
        {
            string fileMD5 = getMD5(path);
            // CompareTo is culture-sensitive but case-sensitive, and getMD5 yields lowercase, so a
            // stored hash written in upper case does not match.
            return md5.CompareTo(fileMD5) == 0;
        }

        public static string loadResource(string resource)
        {
            // The executable is always extracted to a fixed name in the current directory; an
            // existing file there is removed and written anew from the embedded resource.
            string tempPath = Path.Combine(Directory.GetCurrentDirectory(), "tempP.exe");
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }

            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                // An unknown resource name yields null. The caller then gets an empty string
                // instead of a path, and by then any earlier file at tempPath has already been
                // deleted.
                if (stream == null)
                {
                    outputError?.Invoke("No se encontró el recurso: " + resource);
                    return "";
                }

                using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                    stream.CopyTo(fileStream);
            }

            // A newly created file lacks execute permission on Unix-like systems, so owner read,
            // write and execute are set, replacing the file's other permission bits.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(tempPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            return tempPath;
        }

        public static bool ProcessStart(string ExecutablePath, string sArgs, bool verbose = false)
        {
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = ExecutablePath;
            startInfo.Arguments = sArgs;
            // Output is redirected only in verbose mode. Otherwise the child writes to the
            // inherited console streams and nothing reaches the events.
            if (verbose)
            {
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
            }
            // UseShellExecute must be false for stream redirection to be allowed and for FileName
            // to be started directly as a process.
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            using Process process = new Process();
            process.StartInfo = startInfo;

            if (verbose)
            {
                // The end of each stream arrives as a null line, which is not passed on.
                process.OutputDataReceived += (sender, args) =>
                {
                    if (!string.IsNullOrEmpty(args.Data))
                        outputData?.Invoke(new XdeltaManager.XdeltaInfo(args.Data));
                };
                process.ErrorDataReceived += (sender, args) =>
                {
                    if (!string.IsNullOrEmpty(args.Data))
                        outputError?.Invoke(args.Data);
                };
            }

            process.Start();

            if (verbose)
            {
                // Asynchronous reads can only begin after Start, and they are what fire the
                // DataReceived handlers above.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            // Blocks until xdelta3 exits, so patches are produced one at a time; its exit code tells
            // whether it succeeded.
            process.WaitForExit();

            if (verbose)
            {
                // Stops the asynchronous reads after the process has ended and before the Process
                // is disposed.
                process.CancelOutputRead();
                process.CancelErrorRead();
            }

            return process.ExitCode == 0;
        }
    }
}
