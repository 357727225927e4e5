/*
 * Windows Forms window that opens an image through RkwAnalyzer, shows its entry names as a tree
 * split on backslashes, and lets the user extract or replace one entry's content or save the whole
 * image elsewhere. Each leaf node stores its entry's position in firmIndex as its ImageIndex,
 * which is how the save and replace handlers find the entry again. Replacements change only the
 * in-memory entries; nothing reaches disk until the image is written with saveToFile.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace RkwExplorer
{
    public partial class RkwExplorer : Form
    {
        private bool bChanged;
        private RkwAnalyzer firmFile;
        private string firmName;

        public RkwExplorer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clears the loaded image and the tree before a new one is opened.
        /// </summary>
        private void reset()
        {
            bChanged = false;
            firmFile = null;
            firmName = "";
            rkwTree.Nodes.Clear();
        }

        private void btnOpen_Click(object sender, EventArgs e)
        {
            // Reset runs before the dialog, so cancelling it leaves an empty view.
            reset();
            OpenFileDialog openDialog = new OpenFileDialog();
            openDialog.Filter = "*.RKW|*.RKW";
            if (openDialog.ShowDialog() != DialogResult.OK)
                return;

            firmFile = new RkwAnalyzer(openDialog.FileName);
            // The analyzer reports failure through a fileLength of -1 or a null firmIndex rather
            // than through exceptions; on failure the tree stays empty.
            if (firmFile != null && firmFile.fileLength != -1L && firmFile.firmIndex != null)
            {
                firmName = openDialog.FileName;
                this.Text = "RkwExplorer - " + firmName;
                loadData();
                rkwTree.ExpandAll();
                bChanged = false;
            }
        }

        /// <summary>
        /// Recursively splits the name at the first backslash. It creates a folder node keyed by
        /// that segment under node (or at the root when node is null) if none exists, then descends
        /// with the rest of the name. Example: entry 3 named a\b\c.bin yields a &gt; b &gt; c.bin,
        /// where the leaf has key c.bin and ImageIndex 3. A new folder node also takes the index of
        /// the entry that created it.
        /// </summary>
        private void addFileToTree(int index, TreeNode node, string filename)
        {
            if (filename == null)
                return;

            int separator = filename.IndexOf('\\');
            if (separator < 0)
            {
                if (node != null)
                {
                    node.Nodes.Add(filename, filename, index);
                    return;
                }
                rkwTree.Nodes.Add(filename, filename, index);
                return;
            }

            string folder = filename.Substring(0, separator);
            string rest = filename.Substring(separator + 1);
            if (node == null)
            {
                // Find with false searches direct children only, so equal names in different
                // folders stay separate.
                if (rkwTree.Nodes.Find(folder, false).Length <= 0)
                    rkwTree.Nodes.Add(folder, folder, index);
                addFileToTree(index, rkwTree.Nodes[folder], rest);
                return;
            }

            if (node.Nodes.Find(folder, false).Length <= 0)
                node.Nodes.Add(folder, folder, index);
            addFileToTree(index, node.Nodes[folder], rest);
        }

        private void loadData()
        {
            for (int i = 0; i < firmFile.firmIndex.Length; i++)
            {
                if (firmFile.firmIndex[i].binFileName != null)
                {
                    // NUL padding is trimmed before the name is split.
                    addFileToTree(i, null, firmFile.firmIndex[i].binFileName.Trim('\0'));
                }
            }
        }

        private void rkwTree_BeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
            // Cancelling selection of nodes that have children leaves only leaves selectable.
            if (e.Node.Nodes.Count > 0)
                e.Cancel = true;
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            TreeNode selected = rkwTree.SelectedNode;
            if (selected == null || selected.Nodes.Count > 0)
                return;

            // The ImageIndex range check guards the firmIndex lookup.
            if (selected.ImageIndex >= 0 && selected.ImageIndex < firmFile.firmIndex.Length)
            {
                int length = firmFile.firmIndex[selected.ImageIndex].binFileLength;
                SaveFileDialog saveDialog = new SaveFileDialog();
                saveDialog.FileName = selected.Name;
                saveDialog.OverwritePrompt = true;
                if (saveDialog.ShowDialog() == DialogResult.OK)
                {
                    FileStream fs = null;
                    try
                    {
                        // OpenOrCreate keeps any old bytes, so SetLength(0) below truncates the
                        // file before writing.
                        fs = File.Open(saveDialog.FileName, FileMode.OpenOrCreate);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to open " + saveDialog.FileName + "!" + ex.Message);
                        return;
                    }
                    fs.SetLength(0L);
                    // An empty entry produces an empty file.
                    if (length > 0)
                        fs.Write(firmFile.firmIndex[selected.ImageIndex].content, 0, length);
                    fs.Close();
                }
            }
        }

        private void btnSaveTo_Click(object sender, EventArgs e)
        {
            if (firmFile == null || firmFile.firmIndex == null)
                return;

            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.FileName = firmName;
            saveDialog.Filter = "*.RKW|*.RKW";
            if (saveDialog.ShowDialog() != DialogResult.OK)
                return;

            firmFile.saveToFile(saveDialog.FileName);
        }

        private void btnReplaceFile_Click(object sender, EventArgs e)
        {
            TreeNode selected = rkwTree.SelectedNode;
            if (selected == null || selected.Nodes.Count > 0)
                return;

            if (selected.ImageIndex >= 0 && selected.ImageIndex < firmFile.firmIndex.Length)
            {
                OpenFileDialog openDialog = new OpenFileDialog();
                openDialog.FileName = selected.Name;
                // The filter shows only files with exactly the entry's name.
                openDialog.Filter = selected.Name + "|" + selected.Name;
                if (openDialog.ShowDialog() == DialogResult.OK)
                {
                    FileStream fs = null;
                    try
                    {
                        fs = File.OpenRead(openDialog.FileName);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to open " + openDialog.FileName + "!" + ex.Message);
                        return;
                    }
                    byte[] data = null;
                    // An empty file is ignored, so an entry cannot be replaced with zero bytes.
                    if (fs.Length > 0L)
                    {
                        data = new byte[fs.Length];
                        fs.Read(data, 0, data.Length);
                        // Called on the array element directly, so the struct stored in firmIndex
                        // is updated rather than a copy.
                        firmFile.firmIndex[selected.ImageIndex].setContent(data);
                    }
                    fs.Close();
                }
            }
        }
    }
}
