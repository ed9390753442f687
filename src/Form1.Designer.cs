namespace TPDPWordWrapPatcher
{
    partial class Form1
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
            this.exeSelBtn = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // exeSelBtn
            // 
            this.exeSelBtn.Location = new System.Drawing.Point(39, 39);
            this.exeSelBtn.Name = "exeSelBtn";
            this.exeSelBtn.Size = new System.Drawing.Size(201, 82);
            this.exeSelBtn.TabIndex = 0;
            this.exeSelBtn.Text = "Select EXE";
            this.exeSelBtn.UseVisualStyleBackColor = true;
            this.exeSelBtn.Click += new System.EventHandler(this.exeSelBtn_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 150);
            this.Controls.Add(this.exeSelBtn);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "TPDP Word Wrap Patcher";
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Button exeSelBtn;
    }
}
