/*
 * Drives the account dialog and the main window directly, reading and setting their controls by
 * designer name instead of clicking through the UI. The dialog tests check that it is filled from
 * an account, marks invalid fields, switches the POP3 port with the encryption choice, and writes
 * the values back on OK. The main-window test saves two accounts, opens the window, removes one,
 * changes the general options, saves, and reloads the file, all inside a SettingsFilesKept scope.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using P3SS.ConfigUtil;
using P3SS.Networking;
using P3SS.Settings;
using Xunit;

namespace P3SS.Tests
{
    public class ConfigUtilTests
    {
        /// <summary>
        /// Searches nested containers too; Single throws unless exactly one control has the name,
        /// so a renamed or duplicated control fails the test here.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Ports and POP3 encryption are left at their defaults, which the first test expects the
        /// dialog to show as 110, 25 and None.
        /// </summary>
        private static Account SampleAccount(string username)
        {
            Account account = new Account();
            account.Pop3Account.Username = username;
            account.Pop3Account.Password = "pop-secret";
            account.Pop3Account.Server = "pop.example.com";
            account.Pop3Account.UseAPOP = true;
            account.SmtpAccount.Server = "smtp.example.com";
            account.SmtpAccount.Encryption = EncryptionType.Explicit;
            account.SmtpAccount.EmailAddress = username + "@home.net";
            return account;
        }

        [Fact]
        public void AccountDialog_IsFilledFromTheAccount_AndMarksBadFieldsRed()
        {
            using (frmAccount form = new frmAccount(SampleAccount("alice")))
            {
                // Show loads the form, so anything the dialog fills on Load has run before the
                // fields are read.
                form.Show();

                // The password is expected in both the password and the confirm box; the eight
                // texts are compared in the order of the name list.
                Assert.Equal(new[] { "alice", "pop-secret", "pop-secret", "pop.example.com", "110", "smtp.example.com", "25", "alice@home.net" },
                             new[] { "txtPop3Username", "txtPop3Password", "txtPop3ConfirmPassword", "txtPop3Address", "txtPop3Port",
                                     "txtSmtpAddress", "txtSmtpPort", "txtSmtpEmailAddress" }.Select(n => Find<TextBox>(form, n).Text));
                Assert.True(Find<CheckBox>(form, "chkPop3APOP").Checked);
                Assert.True(Find<RadioButton>(form, "optPop3EncryptionNone").Checked);
                Assert.True(Find<RadioButton>(form, "optSmtpEncryptionExplicit").Checked);

                // 70000 is above the largest TCP port, 65535, and the confirm text no longer
                // matches the password, so both boxes are expected in Tomato while the untouched
                // address box is not.
                Find<TextBox>(form, "txtPop3Port").Text = "70000";
                Find<TextBox>(form, "txtPop3ConfirmPassword").Text = "other";

                Assert.Equal(Color.Tomato, Find<TextBox>(form, "txtPop3Port").BackColor);
                Assert.Equal(Color.Tomato, Find<TextBox>(form, "txtPop3ConfirmPassword").BackColor);
                Assert.NotEqual(Color.Tomato, Find<TextBox>(form, "txtPop3Address").BackColor);
            }
        }

        [Fact]
        public void AccountDialog_Ok_WritesTheEditedValuesBack()
        {
            Account account = SampleAccount("alice");
            using (frmAccount form = new frmAccount(account))
            {
                form.Show();
                Find<TextBox>(form, "txtPop3Username").Text = "bob";
                Find<TextBox>(form, "txtPop3Password").Text = "new-secret";
                Find<TextBox>(form, "txtPop3ConfirmPassword").Text = "new-secret";
                Find<TextBox>(form, "txtPop3Port").Text = "1110";
                Find<CheckBox>(form, "chkPop3LeaveMessages").Checked = true;
                Find<RadioButton>(form, "optPop3EncryptionExplicit").Checked = true;
                Find<RadioButton>(form, "optSmtpEncryptionImplicit").Checked = true;
                Find<TextBox>(form, "txtSmtpPort").Text = "465";
                Find<TextBox>(form, "txtSmtpEmailAddress").Text = "bob@home.net";

                // PerformClick runs the OK handler, which both sets DialogResult and copies the
                // fields into the account; the account itself is checked after the form is
                // disposed.
                Find<Button>(form, "btnOk").PerformClick();

                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
            // The port text 1110 must come back as the integer 1110, and the checked Explicit
            // radio button as EncryptionType.Explicit.
            Assert.Equal(new object[] { "bob", "new-secret", 1110, true, EncryptionType.Explicit },
                         new object[] { account.Pop3Account.Username, account.Pop3Account.Password, account.Pop3Account.Port,
                                        account.Pop3Account.LeaveMailOnServer, account.Pop3Account.Encryption });
            Assert.Equal(new object[] { 465, EncryptionType.Implicit, "bob@home.net" },
                         new object[] { account.SmtpAccount.Port, account.SmtpAccount.Encryption, account.SmtpAccount.EmailAddress });
        }

        [Fact]
        public void AccountDialog_ImplicitEncryption_Turns110Into995_AndNoneTurnsItBack()
        {
            using (frmAccount form = new frmAccount(SampleAccount("alice")))
            {
                form.Show();

                // Choosing implicit encryption turns the POP3 port 110 into 995, and choosing none
                // again turns it back into 110.
                Find<RadioButton>(form, "optPop3EncryptionImplicit").Checked = true;
                Assert.Equal("995", Find<TextBox>(form, "txtPop3Port").Text);

                Find<RadioButton>(form, "optPop3EncryptionNone").Checked = true;
                Assert.Equal("110", Find<TextBox>(form, "txtPop3Port").Text);
            }
        }

        [Fact]
        public void MainWindow_ListsTheSavedAccounts_AndSaveWritesThemBack()
        {
            using (new SettingsFilesKept())
            {
                ServiceSettings settings = new ServiceSettings();
                settings.Accounts.Add(SampleAccount("alice"));
                settings.Accounts.Add(SampleAccount("bob"));
                // Saved first, because the frmMain constructor loads the settings from the file.
                ServiceSettings.SaveSettings(settings);

                using (frmMain form = new frmMain())
                {
                    form.Show();
                    ListBox list = Find<ListBox>(form, "lstAccounts");
                    // The list holds Account objects, so both sides are compared by their ToString
                    // text.
                    Assert.Equal(settings.Accounts.Select(a => a.ToString()), list.Items.Cast<object>().Select(i => i.ToString()));

                    // Removing index 0 drops the first account from both the list and the
                    // settings.
                    list.SelectedIndex = 0;
                    Find<Button>(form, "btnRemove").PerformClick();
                    Find<NumericUpDown>(form, "numMinutesBetweenChecks").Value = 15;
                    Find<CheckBox>(form, "chkShowDebugMessages").Checked = true;
                    Find<Button>(form, "btnSave").PerformClick();
                }

                ServiceSettings saved = ServiceSettings.LoadSettings();
                // Only the second account is left; the comparison uses Account equality, since the
                // reloaded objects are new ones.
                Assert.Equal(new[] { settings.Accounts[1] }, saved.Accounts);
                Assert.Equal(15, saved.MinutesBetweenChecks);
                Assert.True(saved.ShowDebugMessages);
            }
        }
    }
}
