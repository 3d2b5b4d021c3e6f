using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace tosfsr.Tests
{
    public class ProgramTests
    {
        // Runs the built program as a user does: dotnet tosfsr.dll ARGS, in the folder dir.
        static (string output, int code) Run(string dir, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "tosfsr.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (output, process.ExitCode);
        }

        [Fact]
        public void Usage()
        {
            var (output, code) = Run(Directory.CreateTempSubdirectory().FullName, "disk.img");
            Assert.Equal("Not enough arguments.\n", output);
            Assert.Equal(0, code);
        }
    }
}
