/*
 * Tests Form1 end to end by pressing its Select EXE button on a separate STA thread, answering the
 * open dialog and the message boxes from a timer, and then reading the written game_out.exe byte
 * by byte. Each test copies game.exe from the stubs folder into its own temporary directory.
 * Expected values come from the unpatched bytes, using the same find and padToAlign helpers that
 * Form1 exposes. The checks cover the added .wwrap section header, the jumps out of the two old
 * routines, every call filled in the new routines, and the shop-text changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TPDPWordWrapPatcher.Tests
{
    public class PatchJobTests : IDisposable
    {
        static readonly string stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs");
        static readonly int[] wrapStart = { 0x55, 0x8B, 0xEC, 0xB8, 0x20, 0x80, 0x00, 0x00 };
        static readonly int[] wrapDblStart = { 0x55, 0x8B, 0xEC, 0xB8, 0x34, 0x80, 0x00, 0x00 };
        static readonly int[] strlenStart = { 0x8B, 0x4C, 0x24, 0x04, 0xF7, 0xC1, 0x03, 0x00, 0x00, 0x00 };

        readonly byte[] game = File.ReadAllBytes(Path.Combine(stubs, "game.exe"));
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own empty directory,
        /// which Dispose deletes along with everything in it.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        string OutExe => Path.Combine(dir, "game_out.exe");

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Both helpers read little-endian values; Word is unsigned, so counts up to 65535 stay
        /// positive.
        /// </summary>
        static int Long(byte[] data, int offset) => BitConverter.ToInt32(data, offset);
        static int Word(byte[] data, int offset) => BitConverter.ToUInt16(data, offset);

        // The address a rel32 operand at this file offset leads to; delta is the section's
        // virtual address less its file offset, image base included.
        static int Target(byte[] exe, int operand, int delta) => operand + 4 + delta + Long(exe, operand);

        // The rel32 operands that a stand-in routine leaves to be filled, from its COFF relocations.
        static int[] Placeholders(string obj)
        {
            byte[] coff = File.ReadAllBytes(Path.Combine(stubs, obj));
            // The COFF file header is 0x14 bytes long and the first section header follows it. At
            // offsets 0x18 and 0x20 within that header sit the pointer to its relocations and
            // their count. Each relocation entry is 10 bytes, and its first four bytes give an
            // operand's offset within the section.
            return Enumerable.Range(0, Word(coff, 0x14 + 0x20)).Select(r => Long(coff, Long(coff, 0x14 + 0x18) + r * 10)).ToArray();
        }

        string Copy(byte[] exe)
        {
            // Every call overwrites the same game.exe, so one test can patch several inputs in
            // turn.
            string path = Path.Combine(dir, "game.exe");
            File.WriteAllBytes(path, exe);
            return path;
        }

        // Runs the real Form1, clicks Select EXE, picks the file in the open dialog as a user does
        // and closes each message box; answers the messages in the order they were shown.
        static List<string> SelectExe(string path)
        {
            var messages = new List<string>();
            Exception error = null;
            // WinForms dialogs need a single-threaded apartment with a message loop; running them
            // here leaves the test thread free to wait with a time limit.
            var thread = new Thread(() =>
            {
                try
                {
                    using (var form = new Form1())
                    using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                    {
                        // The timer ticks inside the modal loops that the click opens, so the
                        // dialogs are answered while PerformClick is still blocked.
                        timer.Tick += (s, e) => Answer(path, messages);
                        form.Show();
                        timer.Start();
                        form.Controls.OfType<Button>().Single(b => b.Text == "Select EXE").PerformClick();
                    }
                }
                catch (Exception e) { error = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromMinutes(2)), "the dialogs were not answered");
            // An exception on the worker thread would not fail the test by itself, so it is
            // carried over and asserted here.
            Assert.Null(error);
            return messages;
        }

        static void Answer(string path, List<string> messages)
        {
            // ToList takes a snapshot, because closing a form changes Application.OpenForms during
            // the loop.
            foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f.Visible && !(f is Form1)).ToList())
            {
                // A form that has the private field msgbox_text is treated as a message box: its
                // text is recorded and the form is closed.
                FieldInfo text = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (text != null)
                {
                    messages.Add((string)text.GetValue(open));
                    open.Close();
                    continue;
                }
                // Any other visible form is treated as the open dialog: the path goes into the
                // editable ComboBox of exactly that type, and Open is clicked.
                List<Control> controls = AllControls(open).ToList();
                controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                controls.OfType<Button>().First(b => b.Text == "Open").PerformClick();
            }
        }

        /// <summary>
        /// Walks the controls depth first, listing each parent before its children.
        /// </summary>
        static IEnumerable<Control> AllControls(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));

        [Fact]
        public void SelectExeAddsTheWwrapSectionAndHooksBothRoutines()
        {
            List<string> messages = SelectExe(Copy(game));

            Assert.StartsWith("Patching done", messages.Last());
            byte[] patched = File.ReadAllBytes(OutExe);
            int imageBase = Long(game, 0x134);
            // Virtual address minus file offset of the first section, plus the image base, which
            // is the delta that Target expects.
            int codeDelta = Long(game, 0x204) - Long(game, 0x20C) + imageBase;

            int sections = Word(game, 0x106);
            // Section headers are 0x28 bytes each and start at 0x1F8, so the new header must sit
            // right after the last existing one.
            int last = 0x1F8 + (sections - 1) * 0x28, added = last + 0x28;
            Assert.Equal(sections + 1, Word(patched, 0x106));
            Assert.Equal(".wwrap\0\0", Encoding.ASCII.GetString(patched, added, 8));
            int wwrap = Long(patched, added + 0xC);
            // .wwrap starts where the last section ends in memory, rounded up to the alignment
            // read at 0x138; for example, start 0x6000, size 0x234 and alignment 0x1000 give
            // 0x7000.
            Assert.Equal(Form1.padToAlign(Long(game, last + 0xC) + Long(game, last + 0x10), Long(game, 0x138)), wwrap);
            Assert.True(Long(patched, 0x150) >= wwrap + Long(patched, added + 8));
            int wwrapFile = Long(patched, added + 0x14);
            int wwrapDelta = wwrap - wwrapFile + imageBase;

            // The old routines now jump to the two new ones.
            int wrap = Form1.find(game, 0, wrapStart), dbl = Form1.find(game, 0, wrapDblStart);
            // The rel32 jump written into the old routine must lead to the very first byte of
            // .wwrap.
            Assert.Equal(0xE9, patched[wrap + 25]);
            Assert.Equal(wwrap + imageBase, Target(patched, wrap + 26, codeDelta));
            // The second old routine's jump gives where its new routine starts, turned back into a
            // file offset within .wwrap.
            int dblStart = Target(patched, dbl + 26, codeDelta) - wwrapDelta;

            // Each filled call leads where the input's call at the matching place leads.
            Func<int, int> call = operand => Target(game, operand, codeDelta);
            int strlen = Form1.find(game, 0, strlenStart) + codeDelta;
            // These are the eight calls both new routines share, in relocation order. strlen is
            // found by its opening bytes, and the rest are read from the old routine's own calls,
            // some of them used twice.
            int[] common = { call(wrap + 9), call(wrap + 49), strlen, call(wrap + 99), strlen, call(wrap + 441), call(wrap + 49), call(wrap + 589) };
            int[] first = Placeholders("wordwrap.obj"), second = Placeholders("wordwrap_double.obj");
            // Each new routine has one more call, taken from its own old routine.
            Assert.Equal(common.Concat(new[] { call(wrap + 648) }), first.Select(p => Target(patched, wwrapFile + p, wwrapDelta)));
            Assert.Equal(common.Concat(new[] { call(dbl + 716) }), second.Select(p => Target(patched, dblStart + p, wwrapDelta)));
            Assert.Equal(0x9090, Word(patched, wwrapFile + first[0] + 4));

            // The shop-text code, whose offset the program shows first.
            int shop = Convert.ToInt32(messages[0], 16);
            // For this input, the value at shop+15 must drop by 0xA4, and two later bytes must be
            // set.
            Assert.Equal(Long(game, shop + 15) - 0xA4, Long(patched, shop + 15));
            Assert.Equal(new byte[] { 0x42, 0x11 }, new[] { patched[shop + 150], patched[shop + 154] });

            // A last section larger in memory than on disk, as uninitialised data makes it: .wwrap follows all of it.
            byte[] bss = (byte[])game.Clone();
            // Setting the last header's virtual size to 0x3000 makes that section larger in memory
            // than on disk, so .wwrap must start after the 0x3000.
            BitConverter.GetBytes(0x3000).CopyTo(bss, last + 8);
            SelectExe(Copy(bss));
            Assert.Equal(Long(game, last + 0xC) + 0x3000, Long(File.ReadAllBytes(OutExe), added + 0xC));
        }

        [Fact]
        public void SelectExeMovesShopTextByFileSizeAndRefusesWhatItCannotPatch()
        {
            // Zero padding up to 5750001 bytes changes the expected drop from 0xA4 to 4, so the
            // amount depends on the input's length.
            List<string> messages = SelectExe(Copy(game.Concat(new byte[5750001 - game.Length]).ToArray()));
            int shop = Convert.ToInt32(messages[0], 16);
            Assert.Equal(Long(game, shop + 15) - 4, Long(File.ReadAllBytes(OutExe), shop + 15));
            // Deleting the output lets the following checks show that no file is written.
            File.Delete(OutExe);

            byte[] shopMismatch = (byte[])game.Clone();
            // Changing the value at shop+15 must end in a message starting with "Err: " and leave
            // no output.
            shopMismatch[shop + 15] ^= 0x10;
            Assert.StartsWith("Err: ", SelectExe(Copy(shopMismatch)).Last());
            Assert.False(File.Exists(OutExe));

            byte[] noWrap = (byte[])game.Clone();
            // Zeroing one byte of the search pattern makes the routine unfindable, which must give
            // exactly one message and no output.
            noWrap[Form1.find(game, 0, wrapStart) + 3] = 0;
            Assert.Equal(new[] { "no textwrap func found" }, SelectExe(Copy(noWrap)));
            Assert.False(File.Exists(OutExe));
        }
    }
}
