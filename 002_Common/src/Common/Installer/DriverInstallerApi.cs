/*
 * Runs external programs for the installer. InstallDriver launches Common.DriverInstaller.exe from
 * DriverInstaller.DriverPath and passes the driver data as positional arguments. Exec builds the
 * quoted command line, waits for the process to exit, echoes its output to the console and throws
 * ProcessExecutionException on failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Common.Installer
{
    public static class DriverInstallerApi
    {
        public static void InstallDriver(FileInfo infFile, bool isPnP, Guid classGuid, string driverName,
            string manufacturer,
            string description)
        {
            // The arguments are, in order: True or False, the .inf path, the GUID in its default
            // hyphenated form, the name, the manufacturer and the description.
            Exec(GetDriverInstallerExe(), "installing " + driverName + " driver failed",
                isPnP.ToString(), infFile.ToString(), classGuid.ToString(), driverName, manufacturer, description);
        }

        public static void Exec(FileInfo execFile, string errorMsg, params string[] args)
        {
            // Carefully build the argument list to pass it into the process - and also quote all args.
            StringBuilder sb = new StringBuilder();
            foreach (String s in args)
            {
                // Each argument is wrapped in quotes, with inner quotes escaped by a backslash, so
                // a"b is passed as "a\"b". A null argument becomes an empty pair of quotes.
                sb.Append("\"").Append(s?.Replace("\"", "\\\"")).Append("\" ");
            }

            if (sb.Length > 0) sb.Remove(sb.Length - 1, 1); //remove last whitespace

            //start executable
            var proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    FileName = execFile.FullName,
                    Arguments = sb.ToString()
                }
            };
            proc.Start();
            // read both streams while the process runs, so that it never blocks on a full pipe
            var outputTask = proc.StandardOutput.ReadToEndAsync();
            var errorTask = proc.StandardError.ReadToEndAsync();
            proc.WaitForExit();

            //print output
            string output = outputTask.Result.Trim();
            // Normalises line endings, then collapses blank lines in one pass, so three newlines
            // in a row shrink to two.
            output = output.Replace("\r\n", "\n").Replace("\n\n", "\n");
            if (output.Length > 0) Console.WriteLine(output);
            string error = errorTask.Result.Trim();
            if (error.Length > 0) Console.WriteLine(error);

            var exitCode = proc.ExitCode;
            // Any text on standard error counts as failure, even with exit code 0.
            if (exitCode != 0 || error.Length > 0)
            {
                throw new ProcessExecutionException(execFile, args, errorMsg, exitCode, output, error);
            }
        }

        private static FileInfo GetDriverInstallerExe()
        {
            var driverInstaller = Path.Combine(DriverInstaller.DriverPath.FullName, "Common.DriverInstaller.exe");
            if (!File.Exists(driverInstaller)) throw new IOException("driver installer not found " + driverInstaller);
            return new FileInfo(driverInstaller);
        }
    }
}
