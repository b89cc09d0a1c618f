/*
 * A dialog for editing an account's POP3 and SMTP settings. The constructor copies an Account into
 * the controls. Each edit reruns validateValues, which paints empty or out-of-range fields red.
 * The OK handler validates again, then scans the whole control tree for red fields before writing
 * the values back into the same account and closing with DialogResult.OK. Cancel closes with
 * DialogResult.Cancel and leaves the account unchanged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using P3SS.Settings;

namespace P3SS.ConfigUtil
{
    public class frmAccount : Form
    {
        /// <summary>
        /// Designer container, released in Dispose; InitializeComponent never assigns it, so it
        /// stays null and Dispose skips it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private TextBox txtPop3Port;
        private Label label5;
        private TextBox txtPop3Address;
        private Label label4;
        private TextBox txtPop3ConfirmPassword;
        private Label label3;
        private TextBox txtPop3Password;
        private Label label2;
        private TextBox txtPop3Username;
        private Label label1;
        private TextBox txtSmtpEmailAddress;
        private Label label11;
        private TextBox txtSmtpPort;
        private Label label6;
        private TextBox txtSmtpAddress;
        private Label label7;
        private TextBox txtSmtpConfirmPassword;
        private Label label8;
        private TextBox txtSmtpPassword;
        private Label label9;
        private TextBox txtSmtpUsername;
        private Label label10;
        private Button btnOk;
        private Button btnCancel;
        private CheckBox chkPop3APOP;
        private CheckBox chkPop3LeaveMessages;
        private GroupBox groupBox3;
        private RadioButton optPop3EncryptionExplicit;
        private RadioButton optPop3EncryptionImplicit;
        private RadioButton optPop3EncryptionNone;
        private GroupBox groupBox4;
        private RadioButton optSmtpEncryptionExplicit;
        private RadioButton optSmtpEncryptionImplicit;
        private RadioButton optSmtpEncryptionNone;
        /// <summary>
        /// The account passed to the constructor; btnOk_Click writes the edited values into it, and
        /// MyAccount exposes it.
        /// </summary>
        private Account myAccount;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the POP3 and SMTP group boxes and wires the handlers. Every text box and the APOP
        /// checkbox trigger validation on change. The leave-messages checkbox and the SMTP
        /// encryption radios have no handlers. Only the POP3 radios trigger the port swap.
        /// Suspend/ResumeLayout brackets the setup so that layout runs once at the end.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.optPop3EncryptionExplicit = new System.Windows.Forms.RadioButton();
            this.optPop3EncryptionImplicit = new System.Windows.Forms.RadioButton();
            this.optPop3EncryptionNone = new System.Windows.Forms.RadioButton();
            this.chkPop3LeaveMessages = new System.Windows.Forms.CheckBox();
            this.txtPop3Port = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.chkPop3APOP = new System.Windows.Forms.CheckBox();
            this.txtPop3Address = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.txtPop3ConfirmPassword = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.txtPop3Password = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.txtPop3Username = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.optSmtpEncryptionExplicit = new System.Windows.Forms.RadioButton();
            this.optSmtpEncryptionImplicit = new System.Windows.Forms.RadioButton();
            this.optSmtpEncryptionNone = new System.Windows.Forms.RadioButton();
            this.txtSmtpEmailAddress = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.txtSmtpPort = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.txtSmtpAddress = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.txtSmtpConfirmPassword = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.txtSmtpPassword = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.txtSmtpUsername = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.groupBox3);
            this.groupBox1.Controls.Add(this.chkPop3LeaveMessages);
            this.groupBox1.Controls.Add(this.txtPop3Port);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.chkPop3APOP);
            this.groupBox1.Controls.Add(this.txtPop3Address);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.txtPop3ConfirmPassword);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.txtPop3Password);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.txtPop3Username);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Dock = System.Windows.Forms.DockStyle.Top;
            this.groupBox1.Location = new System.Drawing.Point(0, 0);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(353, 211);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "POP3 Account";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.optPop3EncryptionExplicit);
            this.groupBox3.Controls.Add(this.optPop3EncryptionImplicit);
            this.groupBox3.Controls.Add(this.optPop3EncryptionNone);
            this.groupBox3.Location = new System.Drawing.Point(7, 163);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(334, 42);
            this.groupBox3.TabIndex = 7;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Encryption";
            // 
            // optPop3EncryptionExplicit
            // 
            this.optPop3EncryptionExplicit.AutoSize = true;
            this.optPop3EncryptionExplicit.Location = new System.Drawing.Point(233, 19);
            this.optPop3EncryptionExplicit.Name = "optPop3EncryptionExplicit";
            this.optPop3EncryptionExplicit.Size = new System.Drawing.Size(84, 17);
            this.optPop3EncryptionExplicit.TabIndex = 9;
            this.optPop3EncryptionExplicit.TabStop = true;
            this.optPop3EncryptionExplicit.Text = "Explicit(TLS)";
            this.optPop3EncryptionExplicit.UseVisualStyleBackColor = true;
            this.optPop3EncryptionExplicit.CheckedChanged += new System.EventHandler(this.optPop3Encryption_CheckedChanged);
            // 
            // optPop3EncryptionImplicit
            // 
            this.optPop3EncryptionImplicit.AutoSize = true;
            this.optPop3EncryptionImplicit.Location = new System.Drawing.Point(119, 19);
            this.optPop3EncryptionImplicit.Name = "optPop3EncryptionImplicit";
            this.optPop3EncryptionImplicit.Size = new System.Drawing.Size(86, 17);
            this.optPop3EncryptionImplicit.TabIndex = 8;
            this.optPop3EncryptionImplicit.TabStop = true;
            this.optPop3EncryptionImplicit.Text = "Implicit (SSL)";
            this.optPop3EncryptionImplicit.UseVisualStyleBackColor = true;
            this.optPop3EncryptionImplicit.CheckedChanged += new System.EventHandler(this.optPop3Encryption_CheckedChanged);
            // 
            // optPop3EncryptionNone
            // 
            this.optPop3EncryptionNone.AutoSize = true;
            this.optPop3EncryptionNone.Location = new System.Drawing.Point(7, 20);
            this.optPop3EncryptionNone.Name = "optPop3EncryptionNone";
            this.optPop3EncryptionNone.Size = new System.Drawing.Size(51, 17);
            this.optPop3EncryptionNone.TabIndex = 7;
            this.optPop3EncryptionNone.TabStop = true;
            this.optPop3EncryptionNone.Text = "None";
            this.optPop3EncryptionNone.UseVisualStyleBackColor = true;
            this.optPop3EncryptionNone.CheckedChanged += new System.EventHandler(this.optPop3Encryption_CheckedChanged);
            // 
            // chkPop3LeaveMessages
            // 
            this.chkPop3LeaveMessages.AutoSize = true;
            this.chkPop3LeaveMessages.Location = new System.Drawing.Point(32, 144);
            this.chkPop3LeaveMessages.Name = "chkPop3LeaveMessages";
            this.chkPop3LeaveMessages.Size = new System.Drawing.Size(153, 17);
            this.chkPop3LeaveMessages.TabIndex = 5;
            this.chkPop3LeaveMessages.Text = "Leave messages on server";
            this.chkPop3LeaveMessages.UseVisualStyleBackColor = true;
            // 
            // txtPop3Port
            // 
            this.txtPop3Port.Location = new System.Drawing.Point(126, 117);
            this.txtPop3Port.MaxLength = 6;
            this.txtPop3Port.Name = "txtPop3Port";
            this.txtPop3Port.Size = new System.Drawing.Size(215, 20);
            this.txtPop3Port.TabIndex = 4;
            this.txtPop3Port.TextChanged += new System.EventHandler(this.FormControl_ValueChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(60, 120);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(60, 13);
            this.label5.TabIndex = 0;
            this.label5.Text = "Server Port";
            this.label5.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // chkPop3APOP
            // 
            this.chkPop3APOP.AutoSize = true;
            this.chkPop3APOP.Location = new System.Drawing.Point(213, 143);
            this.chkPop3APOP.Name = "chkPop3APOP";
            this.chkPop3APOP.Size = new System.Drawing.Size(102, 17);
            this.chkPop3APOP.TabIndex = 6;
            this.chkPop3APOP.Text = "Use APOP Auth";
            this.chkPop3APOP.UseVisualStyleBackColor = true;
            this.chkPop3APOP.CheckStateChanged += new System.EventHandler(this.FormControl_ValueChanged);
            // 
            // txtPop3Address
            // 
            this.txtPop3Address.Location = new System.Drawing.Point(126, 91);
            this.txtPop3Address.Name = "txtPop3Address";
            this.txtPop3Address.Size = new System.Drawing.Size(215, 20);
            this.txtPop3Address.TabIndex = 3;
            this.txtPop3Address.TextChanged += new System.EventHandler(this.FormControl_ValueChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(41, 94);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(79, 13);
            this.label4.TabIndex = 0;
            this.label4.Text = "Server Address";
            this.label4.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtPop3ConfirmPassword
            // 
            this.txtPop3ConfirmPassword.Location = new System.Drawing.Point(126, 65);
            this.txtPop3ConfirmPassword.Name = "txtPop3ConfirmPassword";
            this.txtPop3ConfirmPassword.Size = new System.Drawing.Size(215, 20);
            this.txtPop3ConfirmPassword.TabIndex = 2;
            this.txtPop3ConfirmPassword.UseSystemPasswordChar = true;
            this.txtPop3ConfirmPassword.TextChanged += new System.EventHandler(this.FormControl_ValueChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(29, 68);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(91, 13);
            this.label3.TabIndex = 0;
            this.label3.Text = "Confirm Password";
            this.label3.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtPop3Password
            // 
            this.txtPop3Password.Location = new System.Drawing.Point(126, 39);
            this.txtPop3Password.Name = "txtPop3Password";
            this.txtPop3Password.Size = new System.Drawing.Size(215, 20);
            this.txtPop3Password.TabIndex = 1;
            this.txtPop3Password.UseSystemPasswordChar = true;
            this.txtPop3Password.TextChanged += new System.EventHandler(this.FormControl_ValueChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(67, 42);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(53, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "Password";
            this.label2.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtPop3Username
            // 
            this.txtPop3Username.Location = new System.Drawing.Point(126, 13);
            this.txtPop3Username.Name = "txtPop3Username";
            this.txtPop3Username.Size = new System.Drawing.Size(215, 20);
            this.txtPop3Username.TabIndex = 0;
            this.txtPop3Username.TextChanged += new System.EventHandler(this.FormControl_ValueChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(65, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(55, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Username";
            this.label1.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.groupBox4);
            this.groupBox2.Controls.Add(this.txtSmtpEmailAddress);
            this.groupBox2.Controls.Add(this.label11);
            this.groupBox2.Controls.Add(this.txtSmtpPort);
            this.groupBox2.Controls.Add(this.label6);
            this.groupBox2.Controls.Add(this.txtSmtpAddress);
            this.groupBox2.Controls.Add(this.label7);
            this.groupBox2.Controls.Add(this.txtSmtpConfirmPassword);
            this.groupBox2.Controls.Add(this.label8);
            this.groupBox2.Controls.Add(this.txtSmtpPassword);
            this.groupBox2.Controls.Add(this.label9);
            this.groupBox2.Controls.Add(this.txtSmtpUsername);
            this.groupBox2.Controls.Add(this.label10);
            this.groupBox2.Dock = System.Windows.Forms.DockStyle.Top;
            this.groupBox2.Location = new System.Drawing.Point(0, 211);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(353, 222);
            this.groupBox2.TabIndex = 10;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "SMTP Server";
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.optSmtpEncryptionExplicit);
            this.groupBox4.Controls.Add(this.optSmtpEncryptionImplicit);
            this.groupBox4.Controls.Add(this.optSmtpEncryptionNone);
            this.groupBox4.Location = new System.Drawing.Point(7, 175);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(334, 42);
            this.groupBox4.TabIndex = 16;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Encryption";
            // 
            // optSmtpEncryptionExplicit
            // 
            this.optSmtpEncryptionExplicit.AutoSize = true;
            this.optSmtpEncryptionExplicit.Location = new System.Drawing.Point(233, 19);
            this.optSmtpEncryptionExplicit.Name = "optSmtpEncryptionExplicit";
            this.optSmtpEncryptionExplicit.Size = new System.Drawing.Size(84, 17);
            this.optSmtpEncryptionExplicit.TabIndex = 19;
            this.optSmtpEncryptionExplicit.TabStop = true;
            this.optSmtpEncryptionExplicit.Text = "Explicit(TLS)";
            this.optSmtpEncryptionExplicit.UseVisualStyleBackColor = true;
            // 
            // optSmtpEncryptionImplicit
            // 
            this.optSmtpEncryptionImplicit.AutoSize = true;
            this.optSmtpEncryptionImplicit.Location = new System.Drawing.Point(119, 19);
            this.optSmtpEncryptionImplicit.Name = "optSmtpEncryptionImplicit";
            this.optSmtpEncryptionImplicit.Size = new System.Drawing.Size(86, 17);
            this.optSmtpEncryptionImplicit.TabIndex = 17;
            this.optSmtpEncryptionImplicit.TabStop = true;
            this.optSmtpEncryptionImplicit.Text = "Implicit (SSL)";
            this.optSmtpEncryptionImplicit.UseVisualStyleBackColor = true;
            // 
            // optSmtpEncryptionNone
            // 
            this.optSmtpEncryptionNone.AutoSize = true;
            this.optSmtpEncryptionNone.Location = new System.Drawing.Point(7, 20);
            this.optSmtpEncryptionNone.Name = "optSmtpEncryptionNone";
            this.optSmtpEncryptionNone.Size = new System.Drawing.Size(51, 17);
            this.optSmtpEncryptionNone.TabIndex = 16;
            this.optSmtpEncryptionNone.TabStop = true;
            this.optSmtpEncryptionNone.Text = "None";
            this.optSmtpEncryptionNone.UseVisualStyleBackColor = true;
            // 
            // txtSmtpEmailAddress
            // 
            this.txtSmtpEmailAddress.Location = new System.Drawing.Point(126, 149);
            this.txtSmtpEmailAddress.Name = "txtSmtpEmailAddress";
            this.txtSmtpEmailAddress.Size = new System.Drawing.Size(215, 20);
            this.txtSmtpEmailAddress.TabIndex = 15;
            this.txtSmtpEmailAddress.TextChanged += new System.EventHandler(this.FormControl_ValueChanged);
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(23, 152);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(97, 13);
            this.label11.TabIndex = 5;
            this.label11.Text = "Email to Forward to";
            this.label11.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtSmtpPort
            // 
            this.txtSmtpPort.Location = new System.Drawing.Point(126, 123);
            this.txtSmtpPort.MaxLength = 5;
            this.txtSmtpPort.Name = "txtSmtpPort";
            this.txtSmtpPort.Size = new System.Drawing.Size(215, 20);
            this.txtSmtpPort.TabIndex = 14;
            this.txtSmtpPort.TextChanged += new System.EventHandler(this.FormControl_ValueChanged);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(60, 126);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(60, 13);
            this.label6.TabIndex = 5;
            this.label6.Text = "Server Port";
            this.label6.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtSmtpAddress
            // 
            this.txtSmtpAddress.Location = new System.Drawing.Point(126, 97);
            this.txtSmtpAddress.Name = "txtSmtpAddress";
            this.txtSmtpAddress.Size = new System.Drawing.Size(215, 20);
            this.txtSmtpAddress.TabIndex = 13;
            this.txtSmtpAddress.TextChanged += new System.EventHandler(this.FormControl_ValueChanged);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(41, 100);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(79, 13);
            this.label7.TabIndex = 2;
            this.label7.Text = "Server Address";
            this.label7.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtSmtpConfirmPassword
            // 
            this.txtSmtpConfirmPassword.Enabled = false;
            this.txtSmtpConfirmPassword.Location = new System.Drawing.Point(126, 71);
            this.txtSmtpConfirmPassword.Name = "txtSmtpConfirmPassword";
            this.txtSmtpConfirmPassword.Size = new System.Drawing.Size(215, 20);
            this.txtSmtpConfirmPassword.TabIndex = 12;
            this.txtSmtpConfirmPassword.UseSystemPasswordChar = true;
            this.txtSmtpConfirmPassword.TextChanged += new System.EventHandler(this.FormControl_ValueChanged);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(29, 74);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(91, 13);
            this.label8.TabIndex = 3;
            this.label8.Text = "Confirm Password";
            this.label8.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtSmtpPassword
            // 
            this.txtSmtpPassword.Enabled = false;
            this.txtSmtpPassword.Location = new System.Drawing.Point(126, 45);
            this.txtSmtpPassword.Name = "txtSmtpPassword";
            this.txtSmtpPassword.Size = new System.Drawing.Size(215, 20);
            this.txtSmtpPassword.TabIndex = 11;
            this.txtSmtpPassword.UseSystemPasswordChar = true;
            this.txtSmtpPassword.TextChanged += new System.EventHandler(this.FormControl_ValueChanged);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(67, 48);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(53, 13);
            this.label9.TabIndex = 4;
            this.label9.Text = "Password";
            this.label9.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtSmtpUsername
            // 
            this.txtSmtpUsername.Enabled = false;
            this.txtSmtpUsername.Location = new System.Drawing.Point(126, 19);
            this.txtSmtpUsername.Name = "txtSmtpUsername";
            this.txtSmtpUsername.Size = new System.Drawing.Size(215, 20);
            this.txtSmtpUsername.TabIndex = 10;
            this.txtSmtpUsername.TextChanged += new System.EventHandler(this.FormControl_ValueChanged);
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(65, 22);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(55, 13);
            this.label10.TabIndex = 6;
            this.label10.Text = "Username";
            this.label10.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(64, 439);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 19;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(213, 439);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 20;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // frmAccount
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(353, 466);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmAccount";
            this.Text = "Account Properties";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Returns the account given to the constructor, after btnOk_Click has updated it when the
        /// dialog ended with OK.
        /// </summary>
        public Account MyAccount
        {
            get
            {
                return this.myAccount;
            }
        }

        /// <summary>
        /// Fields are only filled when an account is supplied; with null every control keeps its
        /// designer default and nothing is validated until the first edit.
        /// </summary>
        public frmAccount(Account inMyAccount)
        {
            this.InitializeComponent();
            this.myAccount = inMyAccount;
            if (inMyAccount != null)
            {
                this.txtPop3Username.Text = inMyAccount.Pop3Account.Username;
                this.txtPop3Password.Text = inMyAccount.Pop3Account.Password;
                this.txtPop3ConfirmPassword.Text = inMyAccount.Pop3Account.Password;
                this.txtPop3Address.Text = inMyAccount.Pop3Account.Server;
                // The port is set before the encryption radios below, so
                // optPop3Encryption_CheckedChanged sees the stored port. A stored Implicit account
                // on port 110 is therefore shown as 995.
                this.txtPop3Port.Text = inMyAccount.Pop3Account.Port.ToString();
                this.chkPop3APOP.Checked = inMyAccount.Pop3Account.UseAPOP;
                this.chkPop3LeaveMessages.Checked = inMyAccount.Pop3Account.LeaveMailOnServer;
                switch (inMyAccount.Pop3Account.Encryption)
                {
                    case P3SS.Networking.EncryptionType.None:
                        this.optPop3EncryptionNone.Checked = true;
                        break;
                    case P3SS.Networking.EncryptionType.Implicit:
                        this.optPop3EncryptionImplicit.Checked = true;
                        break;
                    case P3SS.Networking.EncryptionType.Explicit:
                        this.optPop3EncryptionExplicit.Checked = true;
                        break;
                }
                switch (inMyAccount.SmtpAccount.Encryption)
                {
                    case P3SS.Networking.EncryptionType.None:
                        this.optSmtpEncryptionNone.Checked = true;
                        break;
                    case P3SS.Networking.EncryptionType.Implicit:
                        this.optSmtpEncryptionImplicit.Checked = true;
                        break;
                    case P3SS.Networking.EncryptionType.Explicit:
                        this.optSmtpEncryptionExplicit.Checked = true;
                        break;
                }

                this.txtSmtpUsername.Text = inMyAccount.SmtpAccount.Username;
                this.txtSmtpPassword.Text = inMyAccount.SmtpAccount.Password;
                this.txtSmtpConfirmPassword.Text = inMyAccount.SmtpAccount.Password;
                this.txtSmtpAddress.Text = inMyAccount.SmtpAccount.Server;
                this.txtSmtpPort.Text = inMyAccount.SmtpAccount.Port.ToString();
                this.txtSmtpEmailAddress.Text = inMyAccount.SmtpAccount.EmailAddress;
            }
        }

        /// <summary>
        /// Marks each required field Tomato or resets it to the window colour; allValuesOk later
        /// relies on these colours, not on re-checking the text. The SMTP username and password
        /// fields are not checked here.
        /// </summary>
        private void validateValues()
        {
            // Validate a few things first.
            if (string.IsNullOrEmpty(this.txtPop3Username.Text))
            {
                this.txtPop3Username.BackColor = Color.Tomato;
            }
            else
            {
                this.txtPop3Username.BackColor = SystemColors.Window;
            }

            if (string.IsNullOrEmpty(this.txtPop3Password.Text))
            {
                this.txtPop3Password.BackColor = Color.Tomato;
            }
            else
            {
                this.txtPop3Password.BackColor = SystemColors.Window;
            }

            // Ordinal comparison, so case matters. Two empty boxes match, leaving only the
            // password box red.
            if (!this.txtPop3Password.Text.Equals(this.txtPop3ConfirmPassword.Text))
            {
                this.txtPop3ConfirmPassword.BackColor = Color.Tomato;
            }
            else
            {
                this.txtPop3ConfirmPassword.BackColor = SystemColors.Window;
            }

            if (string.IsNullOrEmpty(this.txtPop3Address.Text))
            {
                this.txtPop3Address.BackColor = Color.Tomato;
            }
            else
            {
                this.txtPop3Address.BackColor = SystemColors.Window;
            }

            int value = -1;
            // "0" fails on value < 1, "70000" on value > 65535, and "abc" on TryParse. Only 1
            // through 65535 passes, so int.Parse in btnOk_Click cannot throw for a green field.
            if (string.IsNullOrEmpty(this.txtPop3Port.Text) || !(int.TryParse(this.txtPop3Port.Text, out value)) || value < 1 || value > 65535)
            {
                this.txtPop3Port.BackColor = Color.Tomato;
            }
            else
            {
                this.txtPop3Port.BackColor = SystemColors.Window;
            }

            if (string.IsNullOrEmpty(this.txtSmtpAddress.Text))
            {
                this.txtSmtpAddress.BackColor = Color.Tomato;
            }
            else
            {
                this.txtSmtpAddress.BackColor = SystemColors.Window;
            }

            // Resets the shared variable before the SMTP port check.
            value = -1;
            if (string.IsNullOrEmpty(this.txtSmtpPort.Text) || !(int.TryParse(this.txtSmtpPort.Text, out value)) || value < 1 || value > 65535)
            {
                this.txtSmtpPort.BackColor = Color.Tomato;
            }
            else
            {
                this.txtSmtpPort.BackColor = SystemColors.Window;
            }

            if (string.IsNullOrEmpty(this.txtSmtpEmailAddress.Text))
            {
                this.txtSmtpEmailAddress.BackColor = Color.Tomato;
            }
            else
            {
                this.txtSmtpEmailAddress.BackColor = SystemColors.Window;
            }
        }

        /// <summary>
        /// Shared TextChanged/CheckStateChanged handler, so colours follow every keystroke.
        /// </summary>
        private void FormControl_ValueChanged(object sender, EventArgs e)
        {
            validateValues();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // Needed before allValuesOk. When the form was opened with a null account, no change
            // event has fired yet, so no field is red. Without this call, empty ports would pass
            // the scan and int.Parse would throw.
            validateValues();

            // Starts from the form's top-level controls; recursion reaches the fields inside the
            // group boxes.
            if (this.allValuesOk(this.Controls))
            {
                this.myAccount.Pop3Account.Username = this.txtPop3Username.Text;
                this.myAccount.Pop3Account.Password = this.txtPop3Password.Text;
                this.myAccount.Pop3Account.Server = this.txtPop3Address.Text;
                this.myAccount.Pop3Account.Port = int.Parse(this.txtPop3Port.Text);
                this.myAccount.Pop3Account.UseAPOP = this.chkPop3APOP.Checked;
                this.myAccount.Pop3Account.LeaveMailOnServer = this.chkPop3LeaveMessages.Checked;
                if (this.optPop3EncryptionExplicit.Checked)
                {
                    this.myAccount.Pop3Account.Encryption = P3SS.Networking.EncryptionType.Explicit;
                }
                else if (this.optPop3EncryptionImplicit.Checked)
                {
                    this.myAccount.Pop3Account.Encryption = P3SS.Networking.EncryptionType.Implicit;
                }
                else
                {
                    this.myAccount.Pop3Account.Encryption = P3SS.Networking.EncryptionType.None;
                }

                if (this.optSmtpEncryptionExplicit.Checked)
                {
                    this.myAccount.SmtpAccount.Encryption = P3SS.Networking.EncryptionType.Explicit;
                }
                else if (this.optSmtpEncryptionImplicit.Checked)
                {
                    this.myAccount.SmtpAccount.Encryption = P3SS.Networking.EncryptionType.Implicit;
                }
                else
                {
                    this.myAccount.SmtpAccount.Encryption = P3SS.Networking.EncryptionType.None;
                }

                this.myAccount.SmtpAccount.Username = this.txtSmtpUsername.Text;
                this.myAccount.SmtpAccount.Password = this.txtSmtpPassword.Text;
                this.myAccount.SmtpAccount.Server = this.txtSmtpAddress.Text;
                this.myAccount.SmtpAccount.Port = int.Parse(this.txtSmtpPort.Text);
                this.myAccount.SmtpAccount.EmailAddress = this.txtSmtpEmailAddress.Text;
               
                // Setting DialogResult tells the caller of ShowDialog to read MyAccount.
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            else
            {
                MessageBox.Show("There are some values that are invalid.\r\nThese are marked red.\r\n\r\nEither correct these values and try again, or press cancel.", "Invalid Values", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Walks the control tree depth-first and returns false if any control's BackColor is
        /// Tomato. For example, a red txtPop3Port sits inside groupBox1. It is found through the
        /// recursive call for groupBox1, and &amp;= leaves result false for the rest of the walk.
        /// The &amp;= operator does not short-circuit, so every branch is still visited.
        /// </summary>
        private bool allValuesOk(Control.ControlCollection inControls)
        {
            bool result = true;

            foreach (Control c in inControls)
            {
                result &= c.BackColor != Color.Tomato;
                if (c.Controls.Count > 0)
                {
                    result &= allValuesOk(c.Controls);
                }
            }

            return result;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Fires for both the radio being unchecked and the one being checked, and reads the
        /// current states each time. The port only swaps between 110 and 995 when it still holds
        /// exactly the other default, so a custom port such as 1110 is left alone. Changing the
        /// text raises TextChanged, which revalidates.
        /// </summary>
        private void optPop3Encryption_CheckedChanged(object sender, EventArgs e)
        {
            if (this.optPop3EncryptionImplicit.Checked && this.txtPop3Port.Text == "110")
            {
                this.txtPop3Port.Text = "995";
            }
            else if ((this.optPop3EncryptionExplicit.Checked || this.optPop3EncryptionNone.Checked) && this.txtPop3Port.Text == "995")
            {
                this.txtPop3Port.Text = "110";
            }
        }
    }
}
