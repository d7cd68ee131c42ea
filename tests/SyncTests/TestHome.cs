using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;

namespace SyncTests
{
    /// <summary>
    /// A temporary HOME for a program started under Mono: Mono keeps HKCU in
    /// $HOME/.mono/registry and %APPDATA% in $HOME/.config, so nothing outside the folder is touched.
    /// </summary>
    internal sealed class TestHome : IDisposable
    {
        public TestHome()
        {
            Root = Path.Combine(Path.GetTempPath(), "synctests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "tmp"));
        }

        public string Root { get; }

        public string AppData => Path.Combine(Root, ".config");

        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "MeldaRixSync.sln")))
                {
                    dir = dir.Parent;
                }

                return dir.FullName;
            }
        }

        /// <summary>
        /// Program path in the configuration the tests were built with.
        /// </summary>
        public static string Program(string project, string exe)
        {
            var configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\')).Name;
            return Path.Combine(RepoRoot, project, "bin", configuration, exe);
        }

        /// <summary>
        /// The text of the file, or null while it cannot be read (not there yet, or being written).
        /// </summary>
        public static string ReadText(string path)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch (IOException)
            {
                return null;
            }
        }

        public string RegistryValuesFile(string keyPath)
        {
            return Path.Combine(new[] { Root, ".mono", "registry", "CurrentUser" }
                .Concat(keyPath.ToLowerInvariant().Split('\\')).Concat(new[] { "values.xml" }).ToArray());
        }

        /// <summary>
        /// Writes values (string or int) under HKCU\keyPath in Mono's registry files.
        /// </summary>
        public void SetRegistryValues(string keyPath, IDictionary<string, object> values)
        {
            var file = RegistryValuesFile(keyPath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var lines = values.Select(v => string.Format("<value name=\"{0}\" type=\"{1}\">{2}</value>",
                SecurityElement.Escape(v.Key), v.Value is int ? "int" : "string", SecurityElement.Escape(v.Value.ToString())));
            File.WriteAllText(file, "<values>\n" + string.Join("\n", lines) + "\n</values>\n");
        }

        /// <summary>
        /// The start of a program under Mono in this HOME, with its own TMPDIR.
        /// </summary>
        public ProcessStartInfo StartInfo(string program, string arguments)
        {
            var start = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(program)
            };
            start.EnvironmentVariables["HOME"] = Root;
            start.EnvironmentVariables["TMPDIR"] = Path.Combine(Root, "tmp");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            return start;
        }

        public int Run(string program, string arguments, out string output)
        {
            var start = StartInfo(program, arguments);
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + error.Result;
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    throw new TimeoutException(program);
                }

                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
