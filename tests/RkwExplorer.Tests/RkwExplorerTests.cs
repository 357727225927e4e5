/*
 * Drives the RkwExplorer window through its buttons and the dialogs they open, using packages
 * built byte by byte in a temporary folder. Package lays out a package from fixed names and given
 * contents, and Write puts it on disk. Open, Select and Click then act on the form, with Click
 * answering each modal dialog from a timer while the button's handler waits. Results are read from
 * the tree control, from the files written, and through reflection from the form's private
 * analyzer. xUnit builds a new instance for each test, so every test gets a fresh form and an
 * emptied folder, and tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

// Mono's Windows Forms crashes the test host when two tests use forms at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RkwExplorer.Tests
{
    public class RkwExplorerTests : IDisposable
    {
        /// <summary>
        /// Backslashes split a name into tree folders, so the first two names share the boot
        /// folder; the tests rely on this order of entries.
        /// </summary>
        static readonly string[] Names = { @"boot\kernel.img", @"boot\dtb\board.dtb", "config.ini" };
        /// <summary>
        /// Contents[i] belongs to Names[i], and their lengths of 8, 3 and 8 bytes give the offsets
        /// traced in Package.
        /// </summary>
        static readonly byte[][] Contents = { Bytes("KERNEL-1"), Bytes("DTB"), Bytes("a=1\nb=2\n") };

        // A fixed folder: Mono's file dialog opens the last one used, and complains when it is gone.
        readonly string dir = Path.Combine(Path.GetTempPath(), "RkwExplorer.Tests");
        readonly RkwExplorer form = new RkwExplorer();

        public RkwExplorerTests()
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
        }

        static byte[] Bytes(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        /// <summary>
        /// A package: bytes before the signature, the 40-byte header, the index with NUL-padded
        /// names and its terminator, a gap, the contents with two bytes between them, bytes after.
        /// Offsets are relative to the signature.
        /// </summary>
        static byte[] Package(byte[][] contents)
        {
            byte[] prefix = Bytes("PRE"), gap = Bytes("GAP!!"), between = { 0xEE, 0xEF };
            // Each name gets 1 to 4 NULs to reach the next multiple of four: the 15 bytes of
            // boot\kernel.img become 16, 18 become 20, and 10 become 12.
            byte[][] names = Names.Select(n => Bytes(n).Concat(new byte[4 - n.Length % 4]).ToArray()).ToArray();
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(prefix);
            // The signature begins here, after the three prefix bytes, so file offset 3 is offset
            // 0 for every offset in the index.
            w.Write(40);
            w.Write(Bytes("RKTS"));
            w.Write(Enumerable.Repeat((byte)0x11, 32).ToArray());
            // The first content starts after the header, the entries (16+16, 16+20 and 16+12, so
            // 96 bytes), the 4-byte terminator and the 5-byte gap: 40+96+4+5 = 145.
            int offset = 40 + names.Sum(n => 16 + n.Length) + 4 + gap.Length;
            for (int i = 0; i < names.Length; i++)
            {
                // Each entry holds its own size, the number i+1, the content offset and the
                // content length, then the padded name; the damage cases overwrite these fields at
                // file bytes 43 and 55.
                w.Write(16 + names[i].Length);
                w.Write(i + 1);
                w.Write(offset);
                w.Write(contents[i].Length);
                w.Write(names[i]);
                // The next offset skips this content and the two bytes between, so KERNEL-1 lands
                // at 145, DTB at 155 and the config at 160.
                offset += contents[i].Length + between.Length;
            }
            w.Write(0);
            w.Write(gap);
            for (int i = 0; i < contents.Length; i++)
            {
                w.Write(contents[i]);
                if (i < contents.Length - 1)
                    w.Write(between);
            }
            w.Write(Bytes("END"));
            return ms.ToArray();
        }

        string Write(string name, byte[] data)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        TreeView Tree
        {
            get { return (TreeView)form.Controls["rkwTree"]; }
        }

        rkIndex[] Index
        {
            get
            {
                // The entries are read from the private firmFile field through reflection, so
                // tests can check content and binFileLength directly.
                FieldInfo field = typeof(RkwExplorer).GetField("firmFile", BindingFlags.NonPublic | BindingFlags.Instance);
                return ((RkwAnalyzer)field.GetValue(form)).firmIndex;
            }
        }

        /// <summary>
        /// Clicks a button of the window. Each answer is given to the next modal form that opens,
        /// from a timer that runs inside the modal loop. A form with no answer left, or one that its
        /// answer does not fit, fails the test, and every form still open is then closed.
        /// </summary>
        void Click(string button, params Action<Form>[] answers)
        {
            // Answers are used in order, one per dialog as it appears; any answers left when the
            // click returns are not checked.
            Queue<Action<Form>> pending = new Queue<Action<Form>>(answers);
            // Later ticks may come before a posted answer has closed its dialog, so this set keeps
            // the same dialog from being answered twice.
            HashSet<Form> answered = new HashSet<Form>();
            Exception error = null;
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // The newest visible form other than the main window is the dialog on top;
                    // once an error is set, answered forms count again so that each tick closes
                    // one more.
                    Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != form && f.Visible && (error != null || !answered.Contains(f)));
                    if (dialog == null)
                        return;
                    if (error != null)
                    {
                        dialog.Close();
                        return;
                    }
                    answered.Add(dialog);
                    // A dialog beyond the given answers gets one that throws, which records the
                    // error and closes that dialog.
                    Action<Form> answer = pending.Count > 0 ? pending.Dequeue() : f => { throw new Exception("Unexpected dialog " + f.Text); };
                    // Posted, so that a modal form the answer opens does not block this timer.
                    dialog.BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            answer(dialog);
                        }
                        catch (Exception ex)
                        {
                            // Only the first error is kept; closing the dialog ends its modal
                            // loop, so the handler can finish and the click can return.
                            error = error ?? ex;
                            dialog.Close();
                        }
                    }));
                };
                // The timer must start before the click, because PerformClick returns only after
                // the handler and every modal dialog it shows have finished; the timer ticks
                // inside those modal loops.
                timer.Start();
                ((Button)form.Controls[button]).PerformClick();
            }
            // The error is rethrown after the click, so the test fails on the dialog's error
            // rather than on a later assertion.
            if (error != null)
                throw error;
        }

        static IEnumerable<Control> All(Control parent)
        {
            // Yields every descendant, each control before its own children.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        /// <summary>Fills the file name, if one is given, and clicks the named button.</summary>
        static Action<Form> Answer(string button, string file = null)
        {
            return dialog =>
            {
                if (file != null)
                    All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                // Ampersands are removed because they mark access keys in button texts such as
                // &Open.
                All(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
            };
        }

        void Open(string path, params Action<Form>[] more)
        {
            // The file dialog is answered first; the extra answers cover dialogs shown after
            // loading, such as the one for a damaged package.
            Click("btnOpen", new[] { Answer("Open", path) }.Concat(more).ToArray());
        }

        void Select(string path)
        {
            // Find searches all levels by node name, here the last path part; among the matches,
            // the node whose FullPath equals the path is chosen, which relies on the tree's
            // default backslash separator.
            Tree.SelectedNode = Tree.Nodes.Find(path.Split('\\').Last(), true).First(n => n.FullPath == path);
        }

        [Fact]
        public void OpenShowsEntriesAsFolderTree()
        {
            // Another program reads the package and lets others only read it.
            string package = Write("fw.RKW", Package(Contents));
            using (File.OpenRead(package))
                Open(package);

            TreeNode boot = Tree.Nodes["boot"];
            Assert.Equal(new[] { "boot", "config.ini" }, Tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.Equal(new[] { "kernel.img", "dtb" }, boot.Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.True(boot.IsExpanded && boot.Nodes["dtb"].IsExpanded);
            Assert.Equal(0, boot.Nodes["kernel.img"].ImageIndex);
            Assert.Equal(1, boot.Nodes["dtb"].Nodes["board.dtb"].ImageIndex);
            Assert.Equal(2, Tree.Nodes["config.ini"].ImageIndex);

            // A folder node cannot be selected, so setting it leaves no selection.
            Tree.SelectedNode = boot;
            Assert.Null(Tree.SelectedNode);
        }

        [Fact]
        public void SaveSelectedWritesExactlyTheEntryBytes()
        {
            Open(Write("fw.RKW", Package(Contents)));
            // The target already exists and holds 100 bytes, more than the 3-byte entry, so the
            // assertion shows it is overwritten in full.
            string target = Write("out.bin", new byte[100]);
            Select(@"boot\dtb\board.dtb");

            Click("btnSave", Answer("Save", target), Answer("OK"));

            Assert.Equal(Contents[1], File.ReadAllBytes(target));

            // A zero-length entry must still save, leaving an empty file in place of the earlier 3
            // bytes.
            Open(Write("fw.RKW", Package(new[] { Contents[0], new byte[0], Contents[2] })));
            Select(@"boot\dtb\board.dtb");
            Click("btnSave", Answer("Save", target), Answer("OK"));
            Assert.Empty(File.ReadAllBytes(target));
        }

        [Fact]
        public void ReplaceTakesTheFileBytesAndIgnoresAnEmptyFile()
        {
            Open(Write("fw.RKW", Package(Contents)));
            Select(@"boot\kernel.img");

            string kernel = Write("kernel.img", Bytes("NEW KERNEL, LONGER"));
            using (File.OpenRead(kernel))
                Click("btnReplaceFile", Answer("Open", kernel));
            // The 18-byte replacement is longer than the 8-byte original entry.
            Assert.Equal(Bytes("NEW KERNEL, LONGER"), Index[0].content);
            Assert.Equal(18, Index[0].binFileLength);

            // An empty replacement file leaves the entry as it was.
            Click("btnReplaceFile", Answer("Open", Write("kernel.img", new byte[0])));
            Assert.Equal(Bytes("NEW KERNEL, LONGER"), Index[0].content);
            Assert.Equal(18, Index[0].binFileLength);
        }

        [Fact]
        public void SaveToWritesThePackageWithMovedOffsetsOnlyWhenConfirmed()
        {
            Open(Write("fw.RKW", Package(Contents)));
            Select(@"boot\kernel.img");
            Click("btnReplaceFile", Answer("Open", Write("kernel.img", Bytes("K2"))));
            string target = Path.Combine(dir, "new.RKW");

            // Declining the confirmation writes nothing.
            Click("btnSaveTo", Answer("Save", target), Answer("No"));
            Assert.False(File.Exists(target));

            Click("btnSaveTo", Answer("Save", target), Answer("Yes"));
            byte[][] expected = { Bytes("K2"), Contents[1], Contents[2] };
            // The saved file must equal a package built from the new contents: with K2 at two
            // bytes instead of eight, DTB moves from 155 to 149 and the config from 160 to 154,
            // while the prefix, gap, bytes between and END are kept.
            Assert.Equal(Package(expected), File.ReadAllBytes(target));
            Open(target);
            Assert.Equal(expected, Index.Select(entry => entry.content));
        }

        [Theory]
        [InlineData("no signature")]
        [InlineData("short entry")]
        [InlineData("content past the end")]
        public void DamagedPackageLeavesNothingToShowOrSave(string damage)
        {
            byte[] package = Package(Contents);
            if (damage == "no signature")
                package[4] = (byte)'X';
            if (damage == "short entry")
            {
                // An 8-byte first entry that ends the file: a 16-byte header would run past it.
                BitConverter.GetBytes(8).CopyTo(package, 43);
                Array.Resize(ref package, 51);
            }
            if (damage == "content past the end")
                BitConverter.GetBytes(1000).CopyTo(package, 55);

            // OK answers the one dialog expected after the failed load.
            Open(Write("fw.RKW", package), Answer("OK"));
            Assert.Null(Index);
            Assert.Empty(Tree.Nodes);

            string target = Path.Combine(dir, "new.RKW");
            // With nothing loaded, Save To must not create a file even when the confirmation is
            // answered Yes.
            Click("btnSaveTo", Answer("Save", target), Answer("Yes"));
            Assert.False(File.Exists(target));
        }
    }
}
