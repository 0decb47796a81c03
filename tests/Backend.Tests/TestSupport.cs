/*
 * Shared test helpers: locating the repository, making fresh temp folders, serving the shipped or
 * edited printer files, and running built programs under Mono with a chosen environment.
 */
using System;
using System.Diagnostics;
using System.IO;
using PrinterStub;

namespace Backend.Tests
{
    static class Repo
    {
        public static string Root
        {
            get
            {
                // Walks up from the test output folder until a folder holds Backend.sln. If none
                // does, GetDirectoryName reaches null and Path.Combine throws.
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "Backend.sln"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public static string PrinterFolder => Path.Combine(Root, "stubs", "PrinterStub", "printer");

        public static string NewTempFolder()
        {
            // A new GUID on every call gives each caller its own folder.
            var folder = Path.Combine(Path.GetTempPath(), "backend-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static void CopyFolder(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The +1 skips the separator after from, so from must not end with one.
                var target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }
    }

    static class EditedPrinter
    {
        /// <summary>Starts a printer stand-in serving a copy of the printer files, changed by edit.</summary>
        public static PrinterServer Start(Action<string> edit)
        {
            // The copy is edited before the server starts, so the first request already sees the
            // change. The caller must Stop the returned server.
            var folder = Repo.NewTempFolder();
            Repo.CopyFolder(Repo.PrinterFolder, folder);
            edit(folder);
            var server = new PrinterServer(folder, 0);
            server.Start();
            return server;
        }
    }

    /// <summary>The printer stand-in serving the shipped printer files, shared by a test class.</summary>
    public sealed class PrinterFixture : IDisposable
    {
        /// <summary>
        /// xUnit makes one fixture for each test class that asks for it, so this server is started
        /// once and stopped after that class's tests.
        /// </summary>
        public PrinterServer Server { get; } = new PrinterServer(Repo.PrinterFolder, 0);

        public PrinterFixture() => Server.Start();

        public void Dispose() => Server.Stop();
    }

    static class Processes
    {
        public static int Run(string exe, string args, Action<ProcessStartInfo> environment)
        {
            // The program is taken from the test output folder and run by mono. args is appended
            // unquoted, so it is split at spaces.
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe)}\" {args}") { UseShellExecute = false };
            // Lets Mono map Windows-style paths, such as backslashes and a different letter case,
            // to the file system. It is set before the callback, so a test's environment can
            // override it.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            environment(start);
            using (var process = Process.Start(start))
            {
                // Waits with no time limit, so a program that hangs blocks the test.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
