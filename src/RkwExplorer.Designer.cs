namespace RkwExplorer
{
    partial class RkwExplorer
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnOpen = new System.Windows.Forms.Button();
            this.btnSave = new System.Windows.Forms.Button();
            this.rkwTree = new System.Windows.Forms.TreeView();
            this.btnSaveFiles = new System.Windows.Forms.Button();
            this.btnReplaceFile = new System.Windows.Forms.Button();
            this.btnSaveTo = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btnOpen
            // 
            this.btnOpen.Location = new System.Drawing.Point(12, 12);
            this.btnOpen.Name = "btnOpen";
            this.btnOpen.Size = new System.Drawing.Size(93, 23);
            this.btnOpen.TabIndex = 0;
            this.btnOpen.Text = "OPEN RKW";
            this.btnOpen.UseVisualStyleBackColor = true;
            this.btnOpen.Click += new System.EventHandler(this.btnOpen_Click);
            // 
            // btnSave
            // 
            this.btnSave.Location = new System.Drawing.Point(567, 108);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(116, 23);
            this.btnSave.TabIndex = 1;
            this.btnSave.Text = "SAVE SELECTED";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // rkwTree
            // 
            this.rkwTree.Location = new System.Drawing.Point(12, 50);
            this.rkwTree.Name = "rkwTree";
            this.rkwTree.Size = new System.Drawing.Size(535, 484);
            this.rkwTree.TabIndex = 2;
            this.rkwTree.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.rkwTree_BeforeSelect);
            // 
            // btnSaveFiles
            // 
            this.btnSaveFiles.Location = new System.Drawing.Point(567, 50);
            this.btnSaveFiles.Name = "btnSaveFiles";
            this.btnSaveFiles.Size = new System.Drawing.Size(116, 23);
            this.btnSaveFiles.TabIndex = 3;
            this.btnSaveFiles.Text = "SAVE ALL";
            this.btnSaveFiles.UseVisualStyleBackColor = true;
            this.btnSaveFiles.Visible = false;
            // 
            // btnReplaceFile
            // 
            this.btnReplaceFile.Location = new System.Drawing.Point(567, 79);
            this.btnReplaceFile.Name = "btnReplaceFile";
            this.btnReplaceFile.Size = new System.Drawing.Size(116, 23);
            this.btnReplaceFile.TabIndex = 4;
            this.btnReplaceFile.Text = "REPLACE";
            this.btnReplaceFile.UseVisualStyleBackColor = true;
            this.btnReplaceFile.Click += new System.EventHandler(this.btnReplaceFile_Click);
            // 
            // btnSaveTo
            // 
            this.btnSaveTo.Location = new System.Drawing.Point(138, 12);
            this.btnSaveTo.Name = "btnSaveTo";
            this.btnSaveTo.Size = new System.Drawing.Size(101, 23);
            this.btnSaveTo.TabIndex = 5;
            this.btnSaveTo.Text = "SAVE TO";
            this.btnSaveTo.UseVisualStyleBackColor = true;
            this.btnSaveTo.Click += new System.EventHandler(this.btnSaveTo_Click);
            // 
            // RkwExplorer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(716, 546);
            this.Controls.Add(this.btnSaveTo);
            this.Controls.Add(this.btnReplaceFile);
            this.Controls.Add(this.btnSaveFiles);
            this.Controls.Add(this.rkwTree);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.btnOpen);
            this.Name = "RkwExplorer";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "RkwExplorer";
            this.ResumeLayout(false);

        }

        #endregion
        private System.Windows.Forms.Button btnOpen;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.TreeView rkwTree;
        private System.Windows.Forms.Button btnSaveFiles;
        private System.Windows.Forms.Button btnReplaceFile;
        private System.Windows.Forms.Button btnSaveTo;
    }
}
