/*
 * These tests run the built tosfsr program end to end. Each test makes a temporary folder, uses
 * Image to write a disk image and an empty out folder there, then uses Run to start the program on
 * them. It then checks the printed text, the exit code and the extracted files. Image has to run
 * before Run, because the program reads disk.img and writes into out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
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
            // All of standard output is read before WaitForExit, so a full output pipe cannot
            // block the child while the test waits for it to exit.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (output, process.ExitCode);
        }

        // Writes dir/disk.img as Main reads it, one entry per file in order, and makes the folder dir/out.
        static void Image(string dir, params (string name, byte[] data)[] files)
        {
            // The image starts with 512 header bytes, followed by 1024 entry slots of 256 bytes
            // each. Entry i sits at 512 + 256 * i: a 0x01 flag, then the first block number as a
            // ulong at offset 1, then the ASCII name at offset 9.
            var entries = new byte[512 + 1024 * 256];
            var blocks = new List<byte>();
            for (int i = 0; i < files.Length; i++)
            {
                int entry = 512 + 256 * i;
                entries[entry] = 0x01;
                Encoding.ASCII.GetBytes(files[i].name).CopyTo(entries, entry + 9);
                byte[] data = files[i].data;
                if (data.Length > 0)
                    BitConverter.GetBytes((ulong)(513 + blocks.Count / 512)).CopyTo(entries, entry + 1);
                // Each block holds up to 501 data bytes at offset 11. Its used count is a ushort
                // at offset 1 and the next block is a ulong at offset 3. The 1300-byte file fills
                // blocks 513 to 515 with 501, 501 and 298 bytes, so hello.txt starts at 516.
                for (int from = 0; from < data.Length; from += 501)
                {
                    var block = new byte[512];
                    int used = Math.Min(501, data.Length - from);
                    BitConverter.GetBytes((ushort)used).CopyTo(block, 1);
                    if (from + 501 < data.Length)
                        BitConverter.GetBytes((ulong)(514 + blocks.Count / 512)).CopyTo(block, 3);
                    Array.Copy(data, from, block, 11, used);
                    blocks.AddRange(block);
                }
            }
            File.WriteAllBytes(Path.Combine(dir, "disk.img"), entries.Concat(blocks).ToArray());
            Directory.CreateDirectory(Path.Combine(dir, "out"));
        }

        [Fact]
        public void Extract()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            byte[] big = Enumerable.Range(0, 1300).Select(i => (byte)(i * 7)).ToArray();
            byte[] text = Encoding.ASCII.GetBytes("hello, world");
            Image(dir, ("big.bin", big), ("hello.txt", text), ("empty.txt", new byte[0]));
            var (output, _) = Run(dir, "disk.img", "out");
            Assert.Equal("big.bin\t\t\t\tat: 513\n1300\nhello.txt\t\t\t\tat: 516\n12\nempty.txt\n", output);
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(dir, "out", "big.bin")));
            Assert.Equal(text, File.ReadAllBytes(Path.Combine(dir, "out", "hello.txt")));
            Assert.Empty(File.ReadAllBytes(Path.Combine(dir, "out", "empty.txt")));
        }

        [Fact]
        public void Guard()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            // The names ".." and "." would resolve to the temp folder and to out itself, so the
            // program must skip both rather than write them.
            Image(dir, ("..", new byte[] { 1, 2, 3 }), (".", new byte[0]));
            var (output, _) = Run(dir, "disk.img", "out");
            Assert.Contains("Skipping ..: outside of target folder.\n", output);
            Assert.Contains("Skipping .: outside of target folder.\n", output);
            Assert.Equal(new[] { "disk.img", "out" }, Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).Order());
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(dir, "out")));
        }

        [Fact]
        public void Usage()
        {
            var (output, code) = Run(Directory.CreateTempSubdirectory().FullName, "disk.img");
            Assert.Equal("Not enough arguments.\n", output);
            // A missing argument still ends with exit code 0.
            Assert.Equal(0, code);
        }
    }
}
