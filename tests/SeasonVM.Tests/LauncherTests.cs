/*
 * Runs the built SeasonVM.exe under mono as a separate process, then checks its standard output,
 * its exit code and the VMDotNet.log it writes. The constructor gives each test a fresh temporary
 * folder with a System subfolder, and Dispose deletes it, so tests share no files. Compile builds
 * the helper programs and libraries the launcher is pointed at. Mono starts any assembly in that
 * folder, and Run waits for the launcher and requires exit code 0. The failure test also starts
 * LogServer.exe on a free loopback port and parses what it prints.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.CSharp;
using Xunit;

namespace SeasonVM.Tests
{
    // Each test copies the built SeasonVM.exe into a folder of its own, with "System" beside it, and runs it with mono.
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// The Guid "N" format gives 32 hex digits with no dashes, so every test instance gets its
        /// own folder name.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public LauncherTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "System"));
            // The launcher is copied from the test's own output folder, so it must be built next
            // to the test assembly.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SeasonVM.exe"), Path.Combine(dir, "SeasonVM.exe"));
        }

        public void Dispose()
        {
            // A recursive delete removes everything the test compiled and anything the launcher
            // logged.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Compiles source to name inside the test folder and returns the full output path, which
        /// can be passed as a reference to later compiles. A name ending in .exe gives an
        /// executable and any other name gives a library. Compile errors fail the test, with all
        /// messages joined by newlines.
        /// </summary>
        string Compile(string name, string source, params string[] references)
        {
            CompilerParameters options = new CompilerParameters(references, Path.Combine(dir, name));
            options.GenerateExecutable = name.EndsWith(".exe");
            CompilerResults result = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
            Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
            return options.OutputAssembly;
        }

        // Starts "mono exe arguments" in the test's folder, standard output redirected; Mono splits arguments as a shell does.
        Process Mono(string exe, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments);
            info.WorkingDirectory = dir;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        string Run(string arguments)
        {
            Process launcher = Mono("SeasonVM.exe", arguments);
            // Output is read to the end before WaitForExit, so a full output pipe cannot block the
            // child while the test waits on it.
            string output = launcher.StandardOutput.ReadToEnd();
            launcher.WaitForExit();
            Assert.Equal(0, launcher.ExitCode);
            return output;
        }

        [Fact]
        public void Launch_RunsTheProgramInADomainNamedAfterIt_WithTheRestOfTheArguments_AndSystemLibraries()
        {
            string lib = Compile("System/Lib.dll", "public class Lib { public static string Hi() { return \"from System\"; } }");
            Compile("Prog.exe", "class P { static void Main(string[] a) { System.Console.Write(string.Join(\",\", a) + \" \" + System.AppDomain.CurrentDomain.FriendlyName + \" \" + Lib.Hi()); } }", lib);
            Assert.Equal("a,b Prog from System", Run("Prog.exe a b"));
        }

        [Fact]
        public void LaunchFromAFolder_MovesTheWorkingDirectoryThere_ForRelativeAndRootedPaths()
        {
            string sub = Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName;
            Compile("sub/Prog.exe", "class P { static void Main() { System.Console.Write(System.Environment.CurrentDirectory); } }");
            // The path uses backslashes inside single quotes, and Mono's shell-style splitting
            // keeps it as one argument. MONO_IOMAP=all, set in Mono, maps the backslashes to real
            // paths.
            Assert.Equal(sub, Run("'sub\\Prog.exe'"));
            Assert.Equal(sub, Run("'" + sub.Replace('/', '\\') + "\\Prog.exe'"));
        }

        [Fact]
        public void NoArguments_DoesNothing()
        {
            Assert.Equal("", Run(""));
            // Besides printing nothing, a run with no arguments must leave no log file behind.
            Assert.False(File.Exists(Path.Combine(dir, "VMDotNet.log")));
        }

        [Fact]
        public void Failure_IsWrittenToTheLogAndSentToTheLogServer()
        {
            Compile("Throw.exe", "class P { static void Main() { throw new System.Exception(\"boom & more # a+b\"); } }");
            // Binding port 0 asks the OS for a free port. The listener is stopped right away so
            // LogServer can take that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string server = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            Process logServer = Mono(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogServer.exe"), server);
            try
            {
                // LogServer prints one line once it is listening, so reading that line first keeps
                // the launcher from calling before the server is up.
                logServer.StandardOutput.ReadLine();
                Run("Throw.exe " + server);
                Run("Missing.exe " + server);
            }
            finally
            {
                logServer.Kill();
            }
            // Splitting on the fixed prefix leaves one piece per call, each holding only the
            // message. The empty state and authKey fields must come through empty for the prefix
            // to match.
            string[] calls = logServer.StandardOutput.ReadToEnd().Split(new[] { "WriteSeasonLog type=Error state= authKey= message=" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, calls.Length);
            // Each message begins with the same prefix, and after trailing newlines are trimmed it
            // is at most 3 + 380 = 383 characters long.
            Assert.All(calls, m => { Assert.StartsWith("VM:程序出錯", m); Assert.InRange(m.TrimEnd('\n').Length, 1, 3 + 380); });
            // The &, # and + must reach the server intact. Unencoded, they would split the query,
            // start a fragment, or become a space.
            Assert.Contains(calls, m => m.Contains("Exception: boom & more # a+b"));

            // With the stand-in gone, nothing listens on its port: the failed send is logged too.
            Run("Missing.exe " + server);
            // The log is split on CRLF, so its entries must end with Windows line endings.
            string[] log = File.ReadAllText(Path.Combine(dir, "VMDotNet.log")).Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Contains(log, e => e.Contains("] 程序出錯") && e.EndsWith("Throw.exe"));
            Assert.Contains(log, e => e.Contains("] 程序出錯") && e.EndsWith("Missing.exe"));
            // The last Missing.exe run finds the port closed, so the launcher logs the failed
            // request URL.
            Assert.Contains(log, e => e.Contains("] 網絡訪問失敗, Url:" + server + "webservice.asmx/WriteSeasonLog?"));
        }
    }
}
