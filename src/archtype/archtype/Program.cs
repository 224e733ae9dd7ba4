/*
 * Reads Windows PE executables named on the command line and prints fields from each file's COFF
 * file header. Main handles help and version switches given as the first argument. Otherwise it
 * treats each argument as a directory plus a wildcard pattern and passes every matching file to
 * parseExe, catching exceptions per file. parseExe loads the whole file into memory and checks the
 * MZ signature, then follows the pointer at offset 60 to the PE signature. It then walks the
 * header with a running offset, printing architecture, build date, symbol information and
 * characteristics flags, using two static helpers for hex and time formatting.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace archtype
{
    class Program
    {
        /// <summary>
        /// Only args[0] is tested for switches, and a help or version switch returns before any
        /// other argument is looked at, so "archtype -v a.exe" prints the version and parses
        /// nothing.
        /// </summary>
        static void Main(string[] args)
        {
            String ss;

            // The length test comes first and short-circuits, so args[0] is never read from an
            // empty array; running with no arguments shows help.
            if (args.Length == 0 || args[0] == "/?" || args[0] == "-?" || args[0] == "--?" || args[0] == "?" || args[0] == "help" || args[0] == "/help" || args[0] == "--help")
            {
                ss = (@"
Usage: archtype.exe [/?] [/v] filename

Options:
    -?          Get this help screen.
    -v          Get version information.

Archtype opens up the specified files (or filenames, wildcards * ? are allowed) searches for
the headers of the executable.  It will attempt to identify:

Architecture : Either i386 (32bit), x86_64 (64bit) or IA64(Itanium)
Build Date   : The date the executable was created
Symbols      : Whether or not the executable contains debugging symbols
Flags        : These are the 'Characteristics' flags, reproduced below

Characteristics flags:
(reproduced from: http://msdn.microsoft.com/en-us/library/windows/desktop/ms680313(v=vs.85).aspx )            
IMAGE_FILE_RELOCS_STRIPPED         = 0x0001,   // Relocation information was stripped from the file. The file
                                               // must be loaded at its preferred base address. If the base address
                                               // is not available, the loader reports an error.
IMAGE_FILE_EXECUTABLE_IMAGE        = 0x0002,   // The file is executable (there are no unresolved external references).
IMAGE_FILE_LINE_NUMS_STRIPPED      = 0x0004,   // COFF line numbers were stripped from the file.
IMAGE_FILE_LOCAL_SYMS_STRIPPED     = 0x0008,   // COFF symbol table entries were stripped from file.
IMAGE_FILE_AGGRESIVE_WS_TRIM       = 0x0010,   // Aggressively trim the working set. This value is obsolete.
IMAGE_FILE_LARGE_ADDRESS_AWARE     = 0x0020,   // The application can handle addresses larger than 2 GB.
IMAGE_FILE_BYTES_REVERSED_LO       = 0x0080,   // The bytes of the word are reversed. This flag is obsolete.
IMAGE_FILE_32BIT_MACHINE           = 0x0100,   // The computer supports 32-bit words.
IMAGE_FILE_DEBUG_STRIPPED          = 0x0200,   // Debugging information was removed and stored separately in another file.
IMAGE_FILE_REMOVABLE_RUN_FROM_SWAP = 0x0400,   // If the image is on removable media, copy it to and run it from the swap file.
IMAGE_FILE_NET_RUN_FROM_SWAP       = 0x0800,   // If the image is on the network, copy it to and run it from the swap file.
IMAGE_FILE_SYSTEM                  = 0x1000,   // The image is a system file.
IMAGE_FILE_DLL                     = 0x2000,   // The image is a DLL file. While it is an executable file, it cannot be run directly.
IMAGE_FILE_UP_SYSTEM_ONLY          = 0x4000,   // The file should be run only on a uniprocessor computer.
IMAGE_FILE_BYTES_REVERSED_HI       = 0x8000    // The bytes of the word are reversed. This flag is obsolete.


archtype.exe by Pat Morgan, August 2014
See http://www.pe-tools.example for updates.

");

                Console.WriteLine(ss);
                return;
            }

            // Reached only when the help test failed, so an argument such as "?" never gets here.
            if (args[0] == "-v" || args[0] == "/v" || args[0] == "/version" || args[0] == "version" || args[0] == "--version")
            {
                ss = (
@"
artchtype.exe v0.1

archtype.exe by Pat Morgan, August 2014
See http://www.pe-tools.example for updates.
");
                Console.WriteLine(ss);
                return;
            }
 
            Console.WriteLine("");

            foreach (string targetFile in args)
            {
                // Each argument is split so its name part can act as a search pattern; for example
                // "bin\*.dll" becomes directory "bin" and pattern "*.dll".
                string fileName = System.IO.Path.GetFileName(targetFile);
                string path = System.IO.Path.GetDirectoryName(targetFile);
                // A bare name such as "app.exe" has an empty directory part, so "." is used to
                // search the current directory.
                if (path.Length == 0)
                {
                    path = ".";
                }
                // Matches come back joined to the searched directory, so files found under "."
                // carry a ".\" prefix, which parseExe strips before printing.
                foreach (string f in System.IO.Directory.GetFiles(path,fileName))
                {
                    try
                    {
                        parseExe(f);
                    }
                    catch
                    {
                        // Any exception thrown inside parseExe ends up here and the loop moves on
                        // to the next match; this includes out-of-range reads on short or
                        // truncated files.
                        Console.WriteLine("General error, somehow we didn't like " + f + " :(");
                    }
                    
                    // A blank line separates the output of one file from the next.
                    Console.WriteLine();                
                }
            }


                       
        }

        /// <summary>
        /// Reads the IMAGE_FILE_HEADER fields in the order shown in the struct comment at the end,
        /// advancing dataoffset past each field. Every read therefore depends on the sizes of the
        /// fields before it, and reordering or removing an advance shifts all later fields.
        /// </summary>
        static void parseExe(String filename)
        {
            byte[] buff;
 
            try
            {
                // The whole file is read at once, and every offset below indexes into this buffer.
                buff = System.IO.File.ReadAllBytes(filename);
            }
            catch
            {
                Console.WriteLine("Could not open specified file, aborting.");
                // Removes the ".\" prefix that the current-directory search adds, so the printed
                // name matches what was typed.
                filename = filename.Replace(".\\", "").ToString();
                Console.WriteLine("Filename was : " + filename);
                return;
            }

            filename = filename.Replace(".\\", "").ToString();

            //make sure the file starts with MZ
            byte[] arr = new List<byte>(buff).GetRange(0,2).ToArray();
            // The first two bytes are compared as ASCII text; a file shorter than two bytes makes
            // GetRange throw, which Main catches.
            if(Encoding.ASCII.GetString(arr) != "MZ")
            {
                Console.WriteLine("Format error: First bytes not 'MZ', aborting.");
                Console.WriteLine("Filename was : " + filename);
                return;
            }

            //get the PE header pointer
            arr = new List<byte>(buff).GetRange(60, 4).ToArray();
            // The four bytes at offset 60 hold the offset of the PE signature. BitConverter reads
            // them in the host's byte order, which matches the file's little-endian layout on x86
            // and x64 hosts.
            Int32 peoffset = System.BitConverter.ToInt32(arr, 0);

            //lets get the PE header itself and just make sure everything went okay, otherwise abort with pointer errors
            arr = new List<byte>(buff).GetRange(peoffset, 4).ToArray();
            // Checks for the bytes 'P', 'E', 0, 0. A pointer that is negative or past the end
            // throws an out-of-range exception instead, which is reported by Main.
            if (buff[peoffset] != 0x50 | buff[peoffset+1] != 0x45 | buff[peoffset+2] != 0x00 | buff[peoffset+3] != 0x00)
            {
                Console.WriteLine("Format error:  PE\\0\\0 not found at offset 60, aborting.");
                Console.WriteLine("Filename was : " + filename);
                return;
            }

            // The file name is printed only after both signatures passed, so rejected files show
            // just the error and name lines.
            Console.WriteLine("        File : " + filename);

            //at this point, we should have identified a PE executable.  Lets parse the header!

            //Skip over the "PE\0\0" that we already know is there
            Int32 dataoffset = peoffset + 4;


            // The Machine field is stored low byte first, so reversing the two bytes gives the
            // written value; for example, stored bytes 64 86 become "86-64".
            byte[] archbuff = new List<byte>(buff).GetRange(dataoffset, 2).ToArray();
            Array.Reverse(archbuff);
            string archhex = ByteArrayToString(archbuff);
            string archtype = "Undetermined";
            // Any Machine value not matched by these three comparisons leaves "Undetermined" in
            // place.
            if(archhex == "01-4C"){archtype = "i386 (32-bit)";}
            if(archhex == "02-00"){archtype = "IA64 (Itanium)";}
            if(archhex == "86-64"){archtype = "x86_64 (64-bit)";}
            Console.WriteLine("Architecture : " + archtype);

            //advance 2 bytes over the machine field and read the section count
            dataoffset += 2;
            arr = new List<byte>(buff).GetRange(dataoffset,2).ToArray();

            //advance 2 bytes over the "section count" field
            dataoffset += 2;

            arr = new List<byte>(buff).GetRange(dataoffset, 4).ToArray();
            // TimeDateStamp is an unsigned count of seconds since 1970 UTC.
            UInt32 creationtimestamp = BitConverter.ToUInt32(arr, 0);
            // The "u" format appends a Z even though the value was converted to local time, so the
            // Z is removed.
            Console.WriteLine("  Build Date : " + UnixTimeStampToDateTime(creationtimestamp).ToString("u").Replace("Z",""));
            dataoffset += 4;

            byte[] symbol_pointer = new List<byte>(buff).GetRange(dataoffset,4).ToArray();
            dataoffset += 4;

            byte[] symbol_count = new List<byte>(buff).GetRange(dataoffset, 4).ToArray();

            UInt32 symp = BitConverter.ToUInt32(symbol_pointer, 0);
            UInt32 symc = BitConverter.ToUInt32(symbol_count, 0);
            // A zero PointerToSymbolTable is treated as having no symbols, whatever
            // NumberOfSymbols says; otherwise the symbol count is printed.
            if(symp == 0)
            {
                Console.WriteLine("     Symbols : None");
            }
            else
            {
                Console.WriteLine("     Symbols : " + symc.ToString());
            }
            
            // Moves past NumberOfSymbols so the offset points at SizeOfOptionalHeader.
            dataoffset += 4;

            //2 bytes for the optional header size
            arr = new List<byte>(buff).GetRange(dataoffset, 2).ToArray();
            // SizeOfOptionalHeader is skipped and the offset now points at Characteristics.
            dataoffset += 2;

            //this is the good one, there are 16 characteristic flags that we can detect
            arr = new List<byte>(buff).GetRange(dataoffset, 2).ToArray();
            // Characteristics is little-endian, so arr[0] holds flags 0x0001 to 0x0080 and arr[1]
            // holds 0x0100 to 0x8000. Padding to eight binary digits puts the most significant bit
            // at index 0, so index 7 is bit 0. For example, 0x22 gives "00100010", with indexes 6
            // and 2 set.
            string byte1 = Convert.ToString(arr[0], 2).PadLeft(8, '0');
            string byte2 = Convert.ToString(arr[1], 2).PadLeft(8, '0');

            //a string to later pad for output formatting
            string pad = "               ";

            // Each flag that is found ends its line and writes the pad, so the next flag lines up
            // under the first one.
            Console.Write("       Flags : ");

            if(byte1[7] == '1')
            {
                Console.WriteLine("IMAGE_FILE_RELOCS_STRIPPED");
                Console.Write(pad);
            }

            if(byte1[6] == '1')
            {
                Console.WriteLine("IMAGE_FILE_EXECUTABLE_IMAGE");
                Console.Write(pad);
            }
            
            if(byte1[5] == '1')
            {
                Console.WriteLine("IMAGE_FILE_LINE_NUMS_STRIPPED");
                Console.Write(pad);
            }

            if(byte1[4] == '1')
            {
                Console.WriteLine("IMAGE_FILE_LOCAL_SYMS_STRIPPED");
                Console.Write(pad);
            }
            
            if(byte1[3] == '1')
            {
                Console.WriteLine("IMAGE_FILE_AGGRESIVE_WS_TRIM");
                Console.Write(pad);
            }
            
            if(byte1[2] == '1')
            {
                Console.WriteLine("IMAGE_FILE_LARGE_ADDRESS_AWARE");
                Console.Write(pad);
            }

            if(byte1[1] == '1')
            {
                // Bit 0x0040 has no name in the help table, so it is shown by its value.
                Console.WriteLine("UNDEFINED (0x0040)");
                Console.Write(pad);
            }
            
            if(byte1[0] == '1')
            {
                Console.WriteLine("IMAGE_FILE_BYTES_REVERSED_LO");
                Console.Write(pad);
            }

            // byte2 starts the high byte, so index 7 here is 0x0100.
            if(byte2[7] == '1')
            {
                Console.WriteLine("IMAGE_FILE_32BIT_MACHINE");
                Console.Write(pad);
            }


            if(byte2[6] == '1')
            {
                Console.WriteLine("IMAGE_FILE_DEBUG_STRIPPED");
                Console.Write(pad);
            }

            if(byte2[5] == '1')
            {
                Console.WriteLine("IMAGE_FILE_REMOVABLE_RUN_FROM_SWAP");
                Console.Write(pad);
            }

            if(byte2[4] == '1')
            {
                Console.WriteLine("IMAGE_FILE_NET_RUN_FROM_SWAP");
                Console.Write(pad);
            }

            if(byte2[3] == '1')
            {
                Console.WriteLine("IMAGE_FILE_SYSTEM");
                Console.Write(pad);
            }


            if(byte2[2] == '1')
            {
                Console.WriteLine("IMAGE_FILE_DLL");
                Console.Write(pad);
            }

            if(byte2[1] == '1')
            {
                Console.WriteLine("IMAGE_FILE_UP_SYSTEM_ONLY");
                Console.Write(pad);
            }


            if(byte2[0] == '1')
            {
                Console.WriteLine("IMAGE_FILE_BYTES_REVERSED_HI");
                Console.Write(pad);
            }

            //if we didn't identify any flags, lets be nice and say so
            if((byte1 == "00000000") & (byte2 == "00000000"))
            {
                // Printed only when all sixteen bits are clear, directly after the "Flags :"
                // label.
                Console.WriteLine("none");
            }
            

            

            /*
             
            typedef struct _IMAGE_FILE_HEADER {
              WORD  Machine;   //x86 0x01 0x4C -- x64 0x86 0x64 -- itanium 0x02 0x00
              WORD  NumberOfSections;
              DWORD TimeDateStamp;
              DWORD PointerToSymbolTable;
              DWORD NumberOfSymbols;
              WORD  SizeOfOptionalHeader;
              WORD  Characteristics;
            } IMAGE_FILE_HEADER, *PIMAGE_FILE_HEADER;
             */

          

        }

    
               
        /// <summary>
        /// BitConverter.ToString produces uppercase hex pairs joined by hyphens, which is the form
        /// the Machine comparisons expect.
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            return BitConverter.ToString(ba);
        }
        
        /// <summary>
        /// Convert a unix timestamp to a .Net Datetime
        /// </summary>
        /// <param name="unixTimeStamp">UnixTime</param>
        /// <returns>.Net Equiv Datetime</returns>
        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            // Unix timestamp is seconds past epoch
            System.DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
            // The UInt32 timestamp widens to double without loss; the largest value, 4294967295
            // seconds, lands in the year 2106.
            dtDateTime = dtDateTime.AddSeconds(unixTimeStamp).ToLocalTime();
            return dtDateTime;
        }

     



    }
}
