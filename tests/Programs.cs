using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the programs of bin/ as the README does: under Mono, with the Zebex 9000 stand-in
    /// where a device is needed, each test in a folder of its own with a registry of its own.
    /// </summary>
    public class Programs : IDisposable
    {
        public static readonly string Bin = Path.Combine(FindRoot(AppDomain.CurrentDomain.BaseDirectory), "bin");

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ciph8000-test-" + Guid.NewGuid().ToString("N"));
        public string Device { get { return Path.Combine(Dir, "device"); } }

        public Programs()
        {
            Directory.CreateDirectory(Device);
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        /// <summary>Copies bin/ to a folder of the test, so that ciph8000's database is the test's own.</summary>
        public string Install(string folder)
        {
            string app = Directory.CreateDirectory(Path.Combine(Dir, folder)).FullName;
            foreach (string file in Directory.GetFiles(Bin)) File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            return app;
        }

        public Process StartWithDevice(int capacity, string exe, params string[] args)
        {
            return Start(Path.Combine(Bin, "Zebex9000.exe"), new[] { Device, capacity.ToString(), "mono", exe }.Concat(args).ToArray());
        }

        public Process Start(string exe, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = Dir;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["LANG"] = "pl_PL.UTF-8";
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
            return Process.Start(info);
        }

        /// <summary>Waits for the program's end; gives back what it printed.</summary>
        public static string Finish(Process process, int exitCode = 0)
        {
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000), "still running: " + output);
            Assert.True(exitCode == process.ExitCode, "exit code " + process.ExitCode + ": " + output);
            return output;
        }

        /// <summary>Clicks the window (a button) whose name fits the pattern, once it shows.</summary>
        public static void Click(string name)
        {
            Tool("xdotool", "search --sync --onlyvisible --name \"" + name + "\" mousemove --window %1 5 5 click 1");
        }

        /// <summary>Runs a tool of the desktop (xdotool, xclip); gives back what it printed unless it was given input.</summary>
        public static string Tool(string tool, string args, string input = null)
        {
            ProcessStartInfo info = new ProcessStartInfo("timeout", "30 " + tool + " " + args);
            info.UseShellExecute = false;
            info.RedirectStandardInput = input != null;
            info.RedirectStandardOutput = input == null;
            Process process = Process.Start(info);
            if (input != null)
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
            }
            string output = input == null ? process.StandardOutput.ReadToEnd() : "";
            process.WaitForExit();
            return output;
        }

        static string FindRoot(string dir)
        {
            while (!File.Exists(Path.Combine(dir, "ciph8000.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
