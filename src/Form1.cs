/*
 * Patches a chosen PE executable by appending a new code section that holds two word-wrap routines
 * from embedded resources, then redirects two text-wrap functions in the original code to those
 * routines. The click handler reads header fields at fixed file offsets and finds the target
 * functions with wildcard byte searches. It pulls absolute call targets out of those functions and
 * fills each routine's zeroed call placeholders with displacements to them. The static base fields
 * must be set before ramAddrMainCodeSection and getAddressFromCall run, because both use them to
 * convert file offsets. The result is written next to the input with an _out suffix.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;
namespace TPDPWordWrapPatcher
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Image base read from the optional header; added to every RVA to get the absolute
        /// addresses used in call and jump displacements.
        /// </summary>
        public static int overallRamBase;

        /// <summary>
        /// RVA and file offset of the first section, whose header starts at 0x1f8; their difference
        /// maps file offsets inside that section to RVAs.
        /// </summary>
        public static int mainCodeRamLoc;
        public static int mainCodeFileLoc;

        /// <summary>
        /// Any failed search or check shows a message and returns before anything is written, so
        /// the output file is created only after every step passes.
        /// </summary>
        private void exeSelBtn_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "Executable files (*.exe)|*.exe|All files (*.*)|*.*";
            if(ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                byte[] exeFile = File.ReadAllBytes(ofd.FileName);

                // The fixed offsets assume the PE header at 0x100: 0x106 is NumberOfSections,
                // 0x134 ImageBase, 0x138 SectionAlignment and 0x13C FileAlignment, and section
                // headers begin at 0x1f8, 0x28 bytes each.
                int numSections = Functions.readWord(exeFile, 0x106);

                overallRamBase = Functions.readLong(exeFile, 0x134);
                mainCodeRamLoc = Functions.readLong(exeFile, 0x204);
                mainCodeFileLoc = Functions.readLong(exeFile, 0x20C);

                int sectionAlign = Functions.readLong(exeFile, 0x138);
                int fileAlign = Functions.readLong(exeFile, 0x13C);

                // With 3 sections the last header is at 0x1f8 + 2 * 0x28 = 0x248; in it, +0x08 is
                // VirtualSize, +0x0C VirtualAddress, +0x10 SizeOfRawData and +0x14
                // PointerToRawData.
                int lastSectionHeader = 0x1f8 + ((numSections - 1) * 0x28);

                int lastSectionFileLocOld = Functions.readLong(exeFile, lastSectionHeader + 0x14);

                int lastSectionRamLoc = Functions.readLong(exeFile, lastSectionHeader + 0x0C);

                int lastSectionFileSize = Functions.readLong(exeFile, lastSectionHeader + 0x10);

                // Uninitialised data can make the last section larger in memory than on disk.
                int lastSectionRamSize = Math.Max(Functions.readLong(exeFile, lastSectionHeader + 0x08), lastSectionFileSize);

                // The new section's RVA follows the last section's size in memory rounded up to
                // SectionAlignment. Example: RVA 0x5000 plus size 0x1234 with alignment 0x1000
                // gives 0x7000.
                int newSectionRamLoc = padToAlign(lastSectionRamLoc + lastSectionRamSize, sectionAlign);

                // File offset where the new section's raw data will start: the end of the last
                // section's raw data rounded up to FileAlignment.
                int lastSectionFileEnd = padToAlign(lastSectionFileLocOld + lastSectionFileSize, fileAlign);

                // Pattern for the first text-wrap function; the -1 entries are wildcards for
                // operands that vary between builds.
                int[] findTextWrapBytesStr = new int[]{
                    0x55,0x8B,0xEC,0xB8,0x20,0x80,0x00,0x00,
                    0xE8,-1,-1,-1,-1,
                    0xA1,-1,-1,-1,-1,
                }; 

                // Searches from the first section's file offset onward and returns the first
                // match.
                int textWrapOffset = find(exeFile, mainCodeFileLoc, findTextWrapBytesStr);

                if (textWrapOffset == -1)
                {
                    MessageBox.Show("no textwrap func found");
                    return;
                }

                int textWrapStart = ramAddrMainCodeSection(textWrapOffset);

                // Each offset points at a 4-byte call displacement inside the matched function;
                // for example, +9 is the operand of the call at pattern index 8. Each one is
                // turned into an absolute target address for later patching.
                int alloc_mem = getAddressFromCall(exeFile, textWrapOffset + 9);

                int local_alloc_def = getAddressFromCall(exeFile, textWrapOffset + 49);

                int free_mem = getAddressFromCall(exeFile, textWrapOffset + 99);

                int some_lib_func = getAddressFromCall(exeFile, textWrapOffset + 441);

                int init_string_data = getAddressFromCall(exeFile, textWrapOffset + 589);
                int font_width = getAddressFromCall(exeFile, textWrapOffset + 648);

                // Read as a raw dword, not as a call target; it later becomes the operand at index
                // 14 of the stub.
                int default_char_index = Functions.readLong(exeFile, textWrapOffset + 624);

                int[] find_strlen_bytes = new int[]
                {
                    0x8B,0x4C,0x24,0x04, 
                        0xF7,0xC1,0x03,0x00,0x00,0x00,
                        0x74,0x24,
                        0x8A,0x01,0x83,0xC1,
                };

                // Same kind of search for the string-length routine, whose address appears twice
                // in funclocs below.
                int strlen_offset = find(exeFile, mainCodeFileLoc, find_strlen_bytes);

                if (strlen_offset == -1)
                {
                    MessageBox.Show("no strlen func found");
                    return;
                }

                int strlenStart = ramAddrMainCodeSection(strlen_offset);

                int[] findTextWrapBytesDbl = new int[]{
                    0x55,0x8B,0xEC,0xB8,0x34,0x80,0x00,0x00,
                    0xE8,-1,-1,-1,-1,
                    0xA1,-1,-1,-1,-1,
                    
                    
                }; 

                int textWrapOffsetDbl = find(exeFile, mainCodeFileLoc, findTextWrapBytesDbl);

                if (textWrapOffsetDbl == -1)
                {
                    MessageBox.Show("no second textwrap func found");
                    return;
                }

                // Only a warning: patching goes on with the match that was found, even if it is
                // not 1280 bytes after the first function.
                if (textWrapOffsetDbl != textWrapOffset + 1280)
                {
                    MessageBox.Show("WARN: second textwrap in unusual position");

                }

                int textWrapDblStart = ramAddrMainCodeSection(textWrapOffsetDbl);
            
                // Target of a call inside the second function; it takes the place of font_width as
                // the last placeholder of the second routine.
                int init_planewidth_shop = getAddressFromCall(exeFile, textWrapOffsetDbl + 716);


                int[] find_shop_text_str = new int[]
                {
                    0xA1,-1,-1,-1,-1,
                    0x50,0x6A,0xFF,
                    0xE8,-1,-1,-1,-1,
                    0x8B,0x0D,-1,-1,-1,-1,
                    0x83,0xC4,0x18,
                    0xF6,0x05,-1,-1,-1,-1,0x01,
                    0x89,0x8D,0x6C,0xFF,0xFF,0xFF,
                    
                }; 

                int shopTextOff = find(exeFile, mainCodeFileLoc, find_shop_text_str);

                if (shopTextOff == -1)
                {
                    MessageBox.Show("no shop text func found");
                    return;
                }

                // The operands at +1 and +15 must hold the same address; if they differ, patching
                // stops.
                if (Functions.readLong(exeFile, shopTextOff + 1) != Functions.readLong(exeFile, shopTextOff + 15))
                {
                    MessageBox.Show(String.Format("Err: {0:X8} != {1:X8}", Functions.readLong(exeFile, shopTextOff + 1),Functions.readLong(exeFile, shopTextOff + 15)));
                    return;
                }

                // Shows the matched file offset in hexadecimal before patching continues.
                MessageBox.Show(String.Format("{0:X8}", shopTextOff));

                // Checks the bytes at +148, +150 and +154 against expected values before +150 and
                // +154 are rewritten below.
                if (exeFile[shopTextOff + 148] != 0x8D || exeFile[shopTextOff + 150] != 0x40 || exeFile[shopTextOff + 154] != 0x13)
                {
                    MessageBox.Show("Err: part2 shoptext");
                    return;
                }

                // The adjustment is chosen by file size alone: files over 5,750,000 bytes subtract
                // 0x4 from the operand at +15, all others subtract 0xA4.
                bool is_army_version = exeFile.Length > 5750000;

                int offset_by = is_army_version ? 0x4 : 0xA4;

                Functions.writeLong(exeFile, shopTextOff + 15, Functions.readLong(exeFile, shopTextOff + 15) - offset_by);

                exeFile[shopTextOff + 150] = 0x42;
                exeFile[shopTextOff + 154] = 0x11;

                // Each resource stores its code size at 0x24 and the code's offset within the
                // resource at 0x28.
                byte[] routinefile = TPDPWordWrapPatcher.Properties.Resources.wordwrap;
                int routinesize = Functions.readLong(routinefile, 0x24);
                int routineloc = Functions.readLong(routinefile, 0x28);


                byte[] routinefiledbl = TPDPWordWrapPatcher.Properties.Resources.wordwrap_double;
                int routinedblsize = Functions.readLong(routinefiledbl, 0x24);
                int routinedblloc = Functions.readLong(routinefiledbl, 0x28);



                // Layout of the new section: the first routine sits at 0 and the second at the
                // first routine's size rounded up to 16. Example: a first routine of 0x345 bytes
                // puts the second at 0x350.
                int newcodesize_aligned = padToAlign(routinesize, 0x10);
                int newcode_dbl_end = newcodesize_aligned + routinedblsize;

                // Size of the new section on disk and in memory, rounded to FileAlignment and
                // SectionAlignment respectively.
                int newcodefileend = padToAlign(newcode_dbl_end, fileAlign);

                int newcoderamend = padToAlign(newcode_dbl_end, sectionAlign);

                // Bytes of the input past the last section's aligned end are not copied; if the
                // input is shorter than that end, the gap stays zero.
                byte[] ExeFileNew = new byte[lastSectionFileEnd + newcodefileend];
                Array.Copy(exeFile, 0, ExeFileNew, 0, Math.Min(exeFile.Length, lastSectionFileEnd));

                Functions.writeWord(ExeFileNew, 0x106, numSections + 1);

                // SizeOfImage becomes the end of the new section in memory.
                Functions.writeLong(ExeFileNew, 0x150, newSectionRamLoc + newcoderamend);

                
                // The new header goes directly after the last one, 0x28 bytes on; Characteristics
                // 0x60000020 mark the section as code that is readable and executable.
                int newheader = 0x1f8 + (numSections * 0x28);
                // Name goes at +0; VirtualSize and SizeOfRawData both get the file-aligned size,
                // +0x0C gets VirtualAddress and +0x14 gets PointerToRawData.
                Functions.writeSJISString(ExeFileNew, newheader, ".wwrap");
                Functions.writeLong(ExeFileNew, newheader + 8, newcodefileend);
                Functions.writeLong(ExeFileNew, newheader + 0xC, newSectionRamLoc);
                Functions.writeLong(ExeFileNew, newheader + 0x10, newcodefileend);
                Functions.writeLong(ExeFileNew, newheader + 0x14, lastSectionFileEnd);
                Functions.writeLong(ExeFileNew, newheader + 0x24, 0x6000_0020);

                byte[] newcode = new byte[routinesize];
                Array.Copy(routinefile, routineloc, newcode, 0, routinesize);

                int i = 0;
                // Resolved targets, in the order the routine's placeholder calls use them; each
                // placeholder takes the next entry.
                int[] funclocs = new int[]{alloc_mem,local_alloc_def,strlenStart,free_mem,strlenStart,some_lib_func,local_alloc_def,init_string_data,font_width};

                // apply lib func refs
                for (int x = 2; x < newcode.Length-4; x++)
                {
                    // A placeholder is a call opcode E8 followed by a zero displacement; starting
                    // at 2 and stopping 4 short of the end keeps x-2 and x+4 in range.
                    if (newcode[x] == 0xE8 && (newcode[x + 1] == 0x00 && newcode[x + 2] == 0x00 && newcode[x + 3] == 0x00 && newcode[x + 4] == 0x00))
                    {
                        // An E8 that follows C7 45 is a displacement byte of a store instruction,
                        // not a call, so it is skipped.
                        if(!(newcode[x-2] == 0xC7 && newcode[x-1] == 0x45))
                        {
                            // The displacement is relative to the next instruction, at image base
                            // + section RVA + x + 5. Example: with target 0x401000, RVA 0x9000,
                            // base 0x400000 and x 0x10, the result is 0x401000 - 0x409015 =
                            // -0x8015.
                            int callval = funclocs[i++] - (newSectionRamLoc + overallRamBase + x + 5);
                            Functions.writeLong(newcode, x + 1, callval);
                            // Only after the first placeholder are the two bytes that follow the
                            // call set to 0x90 0x90.
                            if (i == 1)
                                Functions.writeWord(newcode, x + 5, 0x9090);
                        }
                    }
                }

                Array.Copy(newcode, 0, ExeFileNew, lastSectionFileEnd, newcode.Length);

                byte nop = 0x90;
                // Stub laid over the start of the original function: 13 NOPs, then an instruction
                // at index 13 whose 4-byte operand at 14 receives default_char_index, then a
                // relative jump E9 at 25 whose displacement at 26 is counted from index 30.
                byte[] asm_to_apply = new byte[] {nop,nop,nop,nop,nop,nop,nop,nop,nop,nop,nop,nop,nop,
                    0xA1,0,0,0,0,
                    0xC1,0xE0,0x10,
                    0x09,0x44,0x24,0x04,
                    0xE9,0,0,0,0 };
                Functions.writeLong(asm_to_apply, 14, default_char_index);
                // The jump target is the first routine at the start of the new section;
                // textWrapStart + 30 is the address just after the jump.
                Functions.writeLong(asm_to_apply, 14 + 12, newSectionRamLoc + overallRamBase - (textWrapStart + 26 + 4));

                Array.Copy(asm_to_apply, 0, ExeFileNew, textWrapOffset, asm_to_apply.Length);

                
                byte[] newcode2 = new byte[routinedblsize];
                Array.Copy(routinefiledbl, routinedblloc, newcode2, 0, routinedblsize);

                i = 0;
                // Same list as for the first routine, except that the last entry is
                // init_planewidth_shop.
                funclocs = new int[]{alloc_mem,local_alloc_def,strlenStart,free_mem,strlenStart,some_lib_func,local_alloc_def,init_string_data,init_planewidth_shop};

                // apply lib func refs
                for (int x = 2; x < newcode2.Length - 4; x++)
                {
                    if (newcode2[x] == 0xE8 && (newcode2[x + 1] == 0x00 && newcode2[x + 2] == 0x00 && newcode2[x + 3] == 0x00 && newcode2[x + 4] == 0x00))
                    {
                        if (!(newcode2[x - 2] == 0xC7 && newcode2[x - 1] == 0x45))
                        {
                            // Same displacement as above, with the routine's start moved
                            // newcodesize_aligned bytes into the section.
                            int callval = funclocs[i++] - (newSectionRamLoc + newcodesize_aligned + overallRamBase + x + 5);
                            Functions.writeLong(newcode2, x + 1, callval);
                            if (i == 1)
                                Functions.writeWord(newcode2, x + 5, 0x9090);
                        }
                    }
                }

                Array.Copy(newcode2, 0, ExeFileNew, lastSectionFileEnd + newcodesize_aligned, newcode2.Length);

                asm_to_apply = new byte[] {nop,nop,nop,nop,nop,nop,nop,nop,nop,nop,nop,nop,nop,
                    0xA1,0,0,0,0,
                    0xC1,0xE0,0x10,
                    0x09,0x44,0x24,0x04,
                    0xE9,0,0,0,0 };
                Functions.writeLong(asm_to_apply, 14, default_char_index);
                // Jumps to the second routine, which starts newcodesize_aligned bytes into the new
                // section.
                Functions.writeLong(asm_to_apply, 14 + 12, newSectionRamLoc + newcodesize_aligned + overallRamBase - (textWrapDblStart + 26 + 4));

                Array.Copy(asm_to_apply, 0, ExeFileNew, textWrapOffsetDbl, asm_to_apply.Length);

                

                // Example: game.exe becomes game_out.exe in the same folder; an existing file of
                // that name is deleted and replaced.
                string newname = Path.Combine(Path.GetDirectoryName(ofd.FileName), Path.GetFileNameWithoutExtension(ofd.FileName) + "_out" + Path.GetExtension(ofd.FileName));

                if (File.Exists(newname))
                    File.Delete(newname);

                File.WriteAllBytes(newname, ExeFileNew);

                MessageBox.Show("Patching done, successfully wrote to \n" + newname);
            }
        }


        /// <summary>
        /// Rounds up to a multiple of align, which must be a power of two for the mask to work.
        /// Example: 0x1234 with 0x1000 gives (0x1233 &amp; ~0xFFF) + 0x1000 = 0x2000, 0x1000 stays
        /// 0x1000, and 0 returns 0.
        /// </summary>
        public static int padToAlign(int value, int align)
        {
            if (value == 0)
                return 0;
            return ((value - 1) & ~(align - 1)) + align;
        }


        /// <summary>
        /// Converts a file offset inside the first section to an absolute address. Example: with
        /// base 0x400000 and a section at RVA 0x1000 and file offset 0x400, offset 0x500 gives
        /// 0x401100.
        /// </summary>
        public static int ramAddrMainCodeSection(int addy)
        {
            return addy + overallRamBase + (mainCodeRamLoc - mainCodeFileLoc);
        }



        /// <summary>
        /// Only shows a message; no patching is done here.
        /// </summary>
        private void exeStringsBtn_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Done by the exe string patcher itself now.");
        }


        /// <summary>
        /// Target of a relative call: the address just past the 4-byte displacement plus the signed
        /// displacement. callOffsetLoc is the operand's file offset, not the offset of the E8 byte.
        /// </summary>
        public static int getAddressFromCall(byte[] exeFile, int callOffsetLoc)
        {
            return ramAddrMainCodeSection(callOffsetLoc + 4) + Functions.readLong(exeFile, callOffsetLoc);
        }


        /// <summary>
        /// Scans from offset for the first position where every needle entry other than -1 equals
        /// the data byte, since -1 matches any byte; returns -1 if there is no match.
        /// </summary>
        public static int find(byte[] data, int offset, int[] needle)
        {
            bool itsNotMe;
            int length = data.Length;
            int needleSize = needle.Length;

            for (int i = offset; i < length - needleSize + 1; i++)
            {
                itsNotMe = false;
                for (int j = 0; j < needleSize; j++)
                {
                    if((needle[j] != -1) && (needle[j] != data[i + j]))
                    {
                        itsNotMe = true;
                        break;
                    }
                }

                if (!itsNotMe)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
