/*
 * Edits the service settings in one window: the constructor loads them and fills the controls, and
 * each button changes the loaded object in memory. The list box items and settings.Accounts stay
 * in the same order, so one selected index names the same account in both. Nothing reaches disk
 * until Save copies the interval and debug flag back and writes the whole object.
 */
using System;
using System.Windows.Forms;
using P3SS.Settings;

namespace P3SS.ConfigUtil
{
    public class frmMain : Form
    {
        private System.ComponentModel.IContainer components = null;
        private ListBox lstAccounts;
        private Button btnAdd;
        private Button btnEdit;
        private Button btnRemove;
        private Button btnImport;
        private Label label1;
        private NumericUpDown numMinutesBetweenChecks;
        private CheckBox chkShowDebugMessages;
        private Button btnSave;
        private OpenFileDialog dlgImport;
        private ServiceSettings settings;

        /// <summary>
        /// components is never assigned in this class, so only the base disposal runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lstAccounts = new System.Windows.Forms.ListBox();
            this.btnAdd = new System.Windows.Forms.Button();
            this.btnEdit = new System.Windows.Forms.Button();
            this.btnRemove = new System.Windows.Forms.Button();
            this.btnImport = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.numMinutesBetweenChecks = new System.Windows.Forms.NumericUpDown();
            this.chkShowDebugMessages = new System.Windows.Forms.CheckBox();
            this.btnSave = new System.Windows.Forms.Button();
            this.dlgImport = new System.Windows.Forms.OpenFileDialog();
            ((System.ComponentModel.ISupportInitialize)(this.numMinutesBetweenChecks)).BeginInit();
            this.SuspendLayout();
            // 
            // lstAccounts
            // 
            this.lstAccounts.Location = new System.Drawing.Point(12, 12);
            this.lstAccounts.Name = "lstAccounts";
            this.lstAccounts.Size = new System.Drawing.Size(330, 160);
            this.lstAccounts.TabIndex = 0;
            // 
            // btnAdd
            // 
            this.btnAdd.Location = new System.Drawing.Point(348, 12);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(90, 23);
            this.btnAdd.TabIndex = 1;
            this.btnAdd.Text = "Add...";
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // btnEdit
            // 
            this.btnEdit.Location = new System.Drawing.Point(348, 41);
            this.btnEdit.Name = "btnEdit";
            this.btnEdit.Size = new System.Drawing.Size(90, 23);
            this.btnEdit.TabIndex = 2;
            this.btnEdit.Text = "Edit...";
            this.btnEdit.UseVisualStyleBackColor = true;
            this.btnEdit.Click += new System.EventHandler(this.btnEdit_Click);
            // 
            // btnRemove
            // 
            this.btnRemove.Location = new System.Drawing.Point(348, 70);
            this.btnRemove.Name = "btnRemove";
            this.btnRemove.Size = new System.Drawing.Size(90, 23);
            this.btnRemove.TabIndex = 3;
            this.btnRemove.Text = "Remove";
            this.btnRemove.UseVisualStyleBackColor = true;
            this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
            // 
            // btnImport
            // 
            this.btnImport.Location = new System.Drawing.Point(348, 99);
            this.btnImport.Name = "btnImport";
            this.btnImport.Size = new System.Drawing.Size(90, 23);
            this.btnImport.TabIndex = 4;
            this.btnImport.Text = "Import CSV...";
            this.btnImport.UseVisualStyleBackColor = true;
            this.btnImport.Click += new System.EventHandler(this.btnImport_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 184);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(123, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Minutes between checks";
            // 
            // numMinutesBetweenChecks
            // 
            this.numMinutesBetweenChecks.Location = new System.Drawing.Point(150, 182);
            this.numMinutesBetweenChecks.Maximum = new decimal(new int[] { 1440, 0, 0, 0 });
            this.numMinutesBetweenChecks.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numMinutesBetweenChecks.Name = "numMinutesBetweenChecks";
            this.numMinutesBetweenChecks.Size = new System.Drawing.Size(60, 20);
            this.numMinutesBetweenChecks.TabIndex = 5;
            this.numMinutesBetweenChecks.Value = new decimal(new int[] { 5, 0, 0, 0 });
            // 
            // chkShowDebugMessages
            // 
            this.chkShowDebugMessages.AutoSize = true;
            this.chkShowDebugMessages.Location = new System.Drawing.Point(15, 210);
            this.chkShowDebugMessages.Name = "chkShowDebugMessages";
            this.chkShowDebugMessages.Size = new System.Drawing.Size(214, 17);
            this.chkShowDebugMessages.TabIndex = 6;
            this.chkShowDebugMessages.Text = "Show debug messages in Windows Events";
            this.chkShowDebugMessages.UseVisualStyleBackColor = true;
            // 
            // btnSave
            // 
            this.btnSave.Location = new System.Drawing.Point(348, 206);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(90, 23);
            this.btnSave.TabIndex = 7;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // dlgImport
            // 
            this.dlgImport.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
            this.dlgImport.Title = "Import CSV";
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(450, 241);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.chkShowDebugMessages);
            this.Controls.Add(this.numMinutesBetweenChecks);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnImport);
            this.Controls.Add(this.btnRemove);
            this.Controls.Add(this.btnEdit);
            this.Controls.Add(this.btnAdd);
            this.Controls.Add(this.lstAccounts);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "frmMain";
            this.Text = "P3SS Configuration";
            ((System.ComponentModel.ISupportInitialize)(this.numMinutesBetweenChecks)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public frmMain()
        {
            // Must run first, because the lines below use the controls it creates.
            this.InitializeComponent();
            this.settings = ServiceSettings.LoadSettings();
            foreach (Account thisAccount in this.settings.Accounts)
            {
                this.lstAccounts.Items.Add(thisAccount);
            }
            // The spinner only allows 1 to 1440, so a saved value outside that range throws
            // ArgumentOutOfRangeException here.
            this.numMinutesBetweenChecks.Value = this.settings.MinutesBetweenChecks;
            this.chkShowDebugMessages.Checked = this.settings.ShowDebugMessages;
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            // Built from the default account; it joins the settings and the list only when the
            // dialog returns OK.
            Account newAccount = new Account(this.settings.DefaultAccount);
            if (new frmAccount(newAccount).ShowDialog(this) == DialogResult.OK)
            {
                this.settings.Accounts.Add(newAccount);
                this.lstAccounts.Items.Add(newAccount);
            }
        }

        private void btnEdit_Click(object sender, EventArgs e)
        {
            int index = this.lstAccounts.SelectedIndex;
            // With no selection the index is -1, which skips the dialog.
            if (index >= 0 && new frmAccount(this.settings.Accounts[index]).ShowDialog(this) == DialogResult.OK)
            {
                // Set the item again so that the list shows its new text
                this.lstAccounts.Items[index] = this.settings.Accounts[index];
            }
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            int index = this.lstAccounts.SelectedIndex;
            if (index >= 0)
            {
                this.settings.Accounts.RemoveAt(index);
                // Removing the same index from both collections keeps them aligned.
                this.lstAccounts.Items.RemoveAt(index);
            }
        }

        private void btnImport_Click(object sender, EventArgs e)
        {
            if (this.dlgImport.ShowDialog(this) == DialogResult.OK)
            {
                // Each imported account is appended to both collections in file order.
                foreach (Account thisAccount in CsvImporter.ImportFromCSV(this.dlgImport.FileName, this.settings.DefaultAccount))
                {
                    this.settings.Accounts.Add(thisAccount);
                    this.lstAccounts.Items.Add(thisAccount);
                }
            }
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            this.settings.MinutesBetweenChecks = (int)this.numMinutesBetweenChecks.Value;
            this.settings.ShowDebugMessages = this.chkShowDebugMessages.Checked;
            // Writes the account edits made since loading together with the two general options.
            ServiceSettings.SaveSettings(this.settings);
        }
    }
}
