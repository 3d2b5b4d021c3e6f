/*
 * Extracts every file from a disk image laid out as a 512-byte header, a 256 KiB table of 1024
 * 256-byte entries, then 512-byte data blocks, into a target folder. Main parses the entries with
 * bytearrtostr, walks each file's block chain twice (once to size it, once to copy), and writes it
 * through outputpath, which keeps names inside the folder.
 */
using System;
using System.IO;

namespace tosfsr
{
    class Program
    {
        /// <summary>
        /// Maps each byte to the char of the same code, stopping at the first zero byte or at the
        /// end of the array; an index at or past the end gives "".
        /// </summary>
        public static string bytearrtostr(byte[] btarr, int index)
        {
            string str = "";
            for(; index < btarr.Length; index++)
            {
                if(btarr[index] == 0x00)
                    break;
                str += (char)btarr[index];
            }
            return str;
        }
        
        private static string outputpath(string folder, string name)
        {
            string basePath = Path.GetFullPath(folder + Path.DirectorySeparatorChar);
            // Replacing "/" with a fixed marker text keeps a name from creating subfolders; the
            // check below then rejects names like ".." that resolve to the folder itself or
            // outside it.
            string fullPath = Path.GetFullPath(folder + Path.DirectorySeparatorChar + name.Replace("/", "$@DIRECTORY@$"));
            if (fullPath.Length <= basePath.Length || !fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                return null;
            return fullPath;
        }

        static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Not enough arguments.");
                Environment.Exit(0);
            }
            byte[] file = File.ReadAllBytes(args[0]);
            byte[] header = new byte[512]; // Header
            byte[] entries = new byte[1024 * 256]; // Entries, can have at most 1024 files
            // Only whole blocks after the first 513 are kept, so a trailing partial block is
            // dropped.
            byte[] allfiles = new byte[(file.Length / 512 - 513) * 512];
            for (int i = 0; i < 512; i++)
                header[i] = file[i];
            for (int i = 0; i < 1024 * 256; i++)
                entries[i] = file[512 + i];
            for (int i = 0; i < (file.Length / 512 - 513) * 512; i++)
                allfiles[i] = file[512 + 1024 * 256 + i];

            string[] filenames = new string[entries.Length / 256];
            ulong[] indexes = new ulong[entries.Length / 256];

            // Entry layout: byte 0 is 0x01 when in use, bytes 1–8 the first block, then a
            // zero-terminated name; unused entries leave a null name and index 0.
            for(int i = 0; i < 1024 * 256; i += 256)
            {
                if(entries[i] == 0x01)
                {
                    indexes[i / 256] = BitConverter.ToUInt64(entries, i + 1);
                    filenames[i / 256] = bytearrtostr(entries, i + 1 + 8);
                }
            }

            // Blocks are numbered from the start of the image, so block b lies at allfiles offset
            // (b - 513) * 512; block 514 starts at 512.
            ulong block = 0;
            for (int i = 0; i < filenames.Length; i++)
            {
                block = indexes[i];
                if (block != 0 && filenames[i] != null)
                {
                    Console.WriteLine(filenames[i] + "\t\t\t\tat: " + indexes[i]);
                    int length = 0;
                    // Each block holds a used length at +1, the next block at +3 (0 ends the
                    // chain) and 501 payload bytes from +11; a full middle block counts 501, the
                    // last only its used length, so two blocks ending with 100 used give 601.
                    while(block != 0)
                    {
                        ushort usedLength = BitConverter.ToUInt16(allfiles, (int)(block * 512 - 512 - 1024 * 256) + 1);
                        ulong nextIndex = BitConverter.ToUInt64(allfiles, (int)(block * 512 - 512 - 1024 * 256) + 3);
                        if(nextIndex == 0)
                            length += usedLength;
                        else 
                            length += 501;
                        block = nextIndex;
                    }
                    byte[] data = new byte[length];
                    Console.WriteLine(length);
                    block = indexes[i];
                    ulong j = 0;
                    // The second pass repeats the same walk, filling data in order with j as the
                    // write offset.
                    while(block != 0)
                    {
                        ushort usedLength = BitConverter.ToUInt16(allfiles, (int)(block * 512 - 512 - 1024 * 256) + 1);
                        ulong nextIndex = BitConverter.ToUInt64(allfiles, (int)(block * 512 - 512 - 1024 * 256) + 3);
                        if(nextIndex != 0)
                        {
                            for (ulong f = 0; f < 501; f++)
                                data[j + f] = allfiles[(block - 1 - 512) * 512 + f + 11];
                            j += 501;
                        }   
                        else 
                        {
                            for(ushort b = 0; b < usedLength; b++)
                                data[j + b] = allfiles[(block - 1 - 512) * 512 + b + 11];
                            j += usedLength;
                        }
                        block = nextIndex;
                    }
                    string outPath = outputpath(args[1], filenames[i]);
                    if (outPath == null)
                    {
                        Console.WriteLine("Skipping " + filenames[i] + ": outside of target folder.");
                        continue;
                    }
                    // An existing file of the same name is overwritten, so a later duplicate entry
                    // wins.
                    File.WriteAllBytes(outPath, data);
                } else if (filenames[i] != null)
                {
                    Console.WriteLine(filenames[i]);
                    string outPath = outputpath(args[1], filenames[i]);
                    if (outPath == null)
                    {
                        Console.WriteLine("Skipping " + filenames[i] + ": outside of target folder.");
                        continue;
                    }
                    File.Create(outPath).Dispose();
                }
            }
        }
    }
}
