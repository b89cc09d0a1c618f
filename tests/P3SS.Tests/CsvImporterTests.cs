/*
 * Tests that CsvImporter.ImportFromCSV turns each data row of a headed CSV file into an account
 * built over a default account. The file is written to a temporary path and deleted in finally, so
 * it goes away even when an assertion fails. Four rows cover filled and empty fields, flag and
 * enum words in mixed case, and each forwarding mode. The test also checks that the default
 * account is left unchanged and that an empty file gives an empty list.
 */
using System.Collections.Generic;
using System.IO;
using P3SS.Engine;
using P3SS.Networking;
using P3SS.Settings;
using Xunit;

namespace P3SS.Tests
{
    public class CsvImporterTests
    {
        [Fact]
        public void ImportFromCSV_ReadsEachRowOverTheDefaultAccount()
        {
            Account defaultAccount = new Account();
            defaultAccount.Pop3Account.Server = "pop.example.com";
            // Port 995 on the default is what rows with an empty port column are expected to get.
            defaultAccount.Pop3Account.Port = 995;
            defaultAccount.SmtpAccount.Server = "smtp.example.com";
            defaultAccount.SmtpAccount.EmailAddress = "default@example.com";
            string file = Path.GetTempFileName();
            // The header row names the columns and yields no account, as the count of four below
            // shows.
            File.WriteAllText(file,
                "POP3Username,POP3Password,POP3Address,POP3Port,POP3LeaveMessages,POP3APOP,POP3Encryption,SMTPForwardTo,SMTPEmailAddress,SMTPDomainFilter,SMTPEncryption\r\n" +
                "alice,pw1,,,y,1,implicit,SpecificAddress,alice@corp.com,,explicit\r\n" +
                "bob,pw2,mail.other.com,110,n,0,None,filterdomain,,corp.com,\r\n" +
                "carol,pw3,,,,,,AllToHeaders,,,\r\n" +
                "dave,pw4,,,,,,FilterDomain,,,\r\n");
            try
            {
                List<Account> accounts = CsvImporter.ImportFromCSV(file, defaultAccount);

                // One account for each data row.
                Assert.Equal(4, accounts.Count);
                Pop3Engine alicePop3 = accounts[0].Pop3Account;
                // Row one: the empty address and port fall back to the default's server and 995, y
                // and 1 both read as true, and lowercase implicit and explicit match their enum
                // values.
                Assert.Equal(new object[] { "alice", "pw1", "pop.example.com", 995, true, true, EncryptionType.Implicit },
                             new object[] { alicePop3.Username, alicePop3.Password, alicePop3.Server, alicePop3.Port,
                                            alicePop3.LeaveMailOnServer, alicePop3.UseAPOP, alicePop3.Encryption });
                SmtpEngine aliceSmtp = accounts[0].SmtpAccount;
                Assert.Equal(new object[] { EmailToFilter.SpecificAddress, "alice@corp.com", "smtp.example.com", EncryptionType.Explicit },
                             new object[] { aliceSmtp.ToFilter, aliceSmtp.EmailAddress, aliceSmtp.Server, aliceSmtp.Encryption });

                Pop3Engine bobPop3 = accounts[1].Pop3Account;
                // Row two: n and 0 read as false, None as no encryption, and lowercase
                // filterdomain selects FilterDomain with the domain from its column.
                Assert.Equal(new object[] { "mail.other.com", 110, false, false, EncryptionType.None },
                             new object[] { bobPop3.Server, bobPop3.Port, bobPop3.LeaveMailOnServer, bobPop3.UseAPOP, bobPop3.Encryption });
                SmtpEngine bobSmtp = accounts[1].SmtpAccount;
                // An empty email column gives an empty string, not the default account's address.
                Assert.Equal(new object[] { EmailToFilter.FilterDomain, "corp.com", "" },
                             new object[] { bobSmtp.ToFilter, bobSmtp.DomainFilter, bobSmtp.EmailAddress });

                // Row three asks for AllToHeaders directly, while row four asks for FilterDomain
                // with an empty domain and still ends up with AllToHeaders.
                Assert.Equal(EmailToFilter.AllToHeaders, accounts[2].SmtpAccount.ToFilter);
                Assert.Equal("", accounts[2].SmtpAccount.EmailAddress);
                Assert.Equal(EmailToFilter.AllToHeaders, accounts[3].SmtpAccount.ToFilter);
                // The default keeps its address, so the rows' empty values were not written into
                // it.
                Assert.Equal("default@example.com", defaultAccount.SmtpAccount.EmailAddress);

                // An empty file holds no accounts
                File.WriteAllText(file, "");
                Assert.Empty(CsvImporter.ImportFromCSV(file, defaultAccount));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
