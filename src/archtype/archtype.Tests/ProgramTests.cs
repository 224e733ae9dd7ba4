/*
 * Runs the built archtype program as a child process against small PE files written into a fresh
 * temporary folder, and checks its printed report. Each test writes files with writePe or raw
 * bytes, calls run with file names or a wildcard, then matches expected text fragments. Dispose
 * removes the folder afterwards. run pins the time zone and working directory so that build dates
 * and the ./name paths in the output are the same on any machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace archtype.Tests
{
    public class ProgramTests : IDisposable
    {
        //padding the program puts before each flag after the first
        const string pad = "\n               ";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("archtype").FullName;

        public void Dispose()
        {
            // The delete is recursive because each test leaves several files behind.
            Directory.Delete(dir, true);
        }

        //start the built archtype.dll in the temp folder, in UTC, and return what it printed
        string run(params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("dotnet");
            // archtype.dll is looked up beside the test assembly, so it must be copied to the test
            // output.
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "archtype.dll"));
            foreach (string a in args)
            {
                // ArgumentList passes each item without any shell expansion, so "*.exe" reaches
                // the program as written and the program must expand the wildcard itself.
                psi.ArgumentList.Add(a);
            }
            psi.WorkingDirectory = dir;
            psi.Environment["TZ"] = "UTC";
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                // Output is read to the end before WaitForExit so that a filled pipe cannot block
                // the child process.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // Exit code 0 is required even for runs that report bad files.
                Assert.Equal(0, p.ExitCode);
                // Normalizing line endings lets the expected strings use \n on every platform.
                return output.Replace("\r\n", "\n");
            }
        }

        //write "MZ", the PE header offset at byte 60, "PE\0\0" and the IMAGE_FILE_HEADER fields
        void writePe(string name, ushort machine, uint timeDateStamp, uint symbolPointer, uint symbolCount, ushort characteristics)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(dir, name))))
            {
                w.Write(new byte[] { (byte)'M', (byte)'Z' });
                // The 2 + 58 bytes put the next write at byte 60, where the int 64 is stored;
                // those 4 bytes bring the signature to byte 64, matching that stored offset.
                w.Write(new byte[58]);
                w.Write(64);
                w.Write(new byte[] { (byte)'P', (byte)'E', 0, 0 });
                w.Write(machine);
                // The section count 3 and optional header size 224 are fixed, and no assertion
                // here depends on them.
                w.Write((ushort)3);
                w.Write(timeDateStamp);
                w.Write(symbolPointer);
                w.Write(symbolCount);
                w.Write((ushort)224);
                w.Write(characteristics);
            }
        }

        [Fact]
        public void NoArgumentAndHelpPrintUsage()
        {
            Assert.Contains("Usage: archtype.exe [/?] [/v] filename", run());
            Assert.Contains("Usage: archtype.exe [/?] [/v] filename", run("--help"));
        }

        [Fact]
        public void VersionPrintsVersionText()
        {
            string output = run("-v");
            Assert.Contains("artchtype.exe v0.1", output);
            Assert.DoesNotContain("Usage", output);
        }

        [Fact]
        public void WildcardReportsEveryMatchingFile()
        {
            // 0x2022 sets bits 0x0002, 0x0020 and 0x2000, which come out as the three flags
            // expected below.
            writePe("a.exe", 0x8664, 1407542400, 0x400, 12, 0x2022);
            writePe("b.exe", 0x014C, 0, 0, 0, 0);
            writePe("c.dll", 0x014C, 0, 0, 0, 0);

            string output = run("*.exe");

            Assert.Contains("        File : ./a.exe\n"
                + "Architecture : x86_64 (64-bit)\n"
                + "  Build Date : 2014-08-09 00:00:00\n"
                + "     Symbols : 12\n"
                + "       Flags : IMAGE_FILE_EXECUTABLE_IMAGE" + pad + "IMAGE_FILE_LARGE_ADDRESS_AWARE" + pad + "IMAGE_FILE_DLL" + pad, output);
            Assert.Contains("        File : ./b.exe\n", output);
            Assert.DoesNotContain("c.dll", output);
        }

        [Fact]
        public void MachineValuesGiveArchitecture()
        {
            writePe("i386.exe", 0x014C, 0, 0, 0, 0);
            writePe("ia64.exe", 0x0200, 0, 0, 0, 0);
            // 0x1234 is not a machine value the program names, so it prints Undetermined.
            writePe("other.exe", 0x1234, 0, 0, 0, 0);

            string output = run("i386.exe", "ia64.exe", "other.exe");

            Assert.Contains("./i386.exe\nArchitecture : i386 (32-bit)\n", output);
            Assert.Contains("./ia64.exe\nArchitecture : IA64 (Itanium)\n", output);
            Assert.Contains("./other.exe\nArchitecture : Undetermined\n", output);
        }

        [Fact]
        public void CharacteristicsGiveFlagsInOrderOrNone()
        {
            // 0xFFFF sets all 16 bits, and the names come out from bit 0x0001 upward, with 0x0040
            // printed as UNDEFINED.
            writePe("all.exe", 0x014C, 0, 0x400, 5, 0xFFFF);
            // A zero symbol pointer with a count of 5 still prints None, so a zero pointer alone
            // decides that line.
            writePe("none.exe", 0x014C, 0, 0, 5, 0);

            string output = run("all.exe", "none.exe");

            Assert.Contains("       Flags : " + string.Join(pad, new string[] {
                "IMAGE_FILE_RELOCS_STRIPPED", "IMAGE_FILE_EXECUTABLE_IMAGE", "IMAGE_FILE_LINE_NUMS_STRIPPED",
                "IMAGE_FILE_LOCAL_SYMS_STRIPPED", "IMAGE_FILE_AGGRESIVE_WS_TRIM", "IMAGE_FILE_LARGE_ADDRESS_AWARE",
                "UNDEFINED (0x0040)", "IMAGE_FILE_BYTES_REVERSED_LO", "IMAGE_FILE_32BIT_MACHINE",
                "IMAGE_FILE_DEBUG_STRIPPED", "IMAGE_FILE_REMOVABLE_RUN_FROM_SWAP", "IMAGE_FILE_NET_RUN_FROM_SWAP",
                "IMAGE_FILE_SYSTEM", "IMAGE_FILE_DLL", "IMAGE_FILE_UP_SYSTEM_ONLY", "IMAGE_FILE_BYTES_REVERSED_HI" }) + pad, output);
            Assert.Contains("./none.exe\n", output);
            Assert.Contains("     Symbols : None\n       Flags : none\n", output);
        }

        [Fact]
        public void BadFilesAreReportedAndTheRunGoesOn()
        {
            // The text starts with "he", not "MZ", so the first check fails.
            File.WriteAllText(Path.Combine(dir, "text.exe"), "hello, world");
            byte[] noPe = new byte[80];
            noPe[0] = (byte)'M';
            noPe[1] = (byte)'Z';
            // The stored offset points at byte 64, which is left zero, so the PE signature check
            // fails while the 80-byte file is still long enough to read there.
            noPe[60] = 64;
            File.WriteAllBytes(Path.Combine(dir, "nope.exe"), noPe);
            // A single byte is too short for either format check, so this file takes the general
            // error path.
            File.WriteAllBytes(Path.Combine(dir, "short.exe"), new byte[] { (byte)'M' });
            writePe("good.exe", 0x8664, 0, 0, 0, 0);

            string output = run("text.exe", "nope.exe", "short.exe", "good.exe");

            Assert.Contains("Format error: First bytes not 'MZ', aborting.\nFilename was : ./text.exe\n", output);
            // The double space after the colon matches the program's output exactly.
            Assert.Contains("Format error:  PE\\0\\0 not found at offset 60, aborting.\nFilename was : ./nope.exe\n", output);
            Assert.Contains("General error, somehow we didn't like ./short.exe :(\n", output);
            Assert.Contains("        File : ./good.exe\nArchitecture : x86_64 (64-bit)\n", output);
        }
    }
}
