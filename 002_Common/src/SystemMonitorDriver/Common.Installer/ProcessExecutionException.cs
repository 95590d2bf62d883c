/*
 * Failure of an external process, keeping its path, arguments, exit code and captured output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Common.Installer
{
    public class ProcessExecutionException : InvalidOperationException
    {
        public FileInfo ExecFile { get; }
        public IReadOnlyList<string> Arguments { get; }
        public int ExitCode { get; }
        public string Stdout { get; }
        public string Stderr { get; }

        public ProcessExecutionException(FileInfo execFile, string[] args, string errorMsg, int exitCode, string stdout,
            string stderr) : base(FormatError(errorMsg, exitCode, stdout, stderr))
        {
            ExecFile = execFile;
            Arguments = args;
            ExitCode = exitCode;
            Stdout = stdout;
            Stderr = stderr;
        }

        /// <summary>
        /// Adds only the parts that carry information. For example, errorMsg "installing X driver
        /// failed" with exit code 5 and no output gives that text, a colon, and the line exit code:
        /// 5. stdout and stderr must not be null.
        /// </summary>
        private static string FormatError(string errorMsg, int exitCode, string stdout, string stderr)
        {
            var builder = new StringBuilder(errorMsg).Append(":");
            if (exitCode != 0) builder.Append("\nexit code: ").Append(exitCode);
            if (stdout.Length > 0) builder.Append("\noutput:\n").Append(stdout);
            if (stderr.Length > 0) builder.Append("\nerrors:\n").Append(stderr);
            return builder.ToString();
        }
    }
}
