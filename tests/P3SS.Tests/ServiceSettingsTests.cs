/*
 * Round-trip tests for ServiceSettings persistence, each wrapped in SettingsFilesKept so the
 * shared settings and UID files on disk are put back afterwards. The UID test fills an account's
 * CollectedUniqueIDs by a real collection from a ScriptedPeer, saves them, then loads them into a
 * second settings object built the same way. The settings test saves non-default values, loads
 * them back, and compares equality, hash codes and the password.
 */
using System.Collections.Generic;
using System.IO;
using P3SS.Engine;
using P3SS.Networking;
using P3SS.Settings;
using Xunit;

namespace P3SS.Tests
{
    public class ServiceSettingsTests
    {
        [Fact]
        public void SaveUIDLs_ThenLoadUIDLs_GivesBackTheUidsACollectionLeft()
        {
            // The files are restored on Dispose even when an assertion throws.
            using (new SettingsFilesKept())
            using (ScriptedPeer peer = ScriptedPeer.Pop3("secret", Pop3EngineTests.Message1, Pop3EngineTests.Message2))
            {
                ServiceSettings settings = new ServiceSettings();
                settings.Accounts.Add(new Account() { Pop3Account = Pop3EngineTests.Engine(peer, "alice", "secret") });
                settings.Accounts[0].Pop3Account.LeaveMailOnServer = true;
                // With mail left on the server and no UIDs known yet, both messages are fetched,
                // which collects "uid-1" and "uid-2".
                settings.Accounts[0].Pop3Account.GetAllMail();
                settings.SaveUIDLs();

                ServiceSettings loaded = new ServiceSettings();
                loaded.Accounts.Add(new Account() { Pop3Account = Pop3EngineTests.Engine(peer, "alice", "secret") });
                loaded.LoadUIDLs();

                Assert.Equal(settings.Accounts[0].Pop3Account.CollectedUniqueIDs, loaded.Accounts[0].Pop3Account.CollectedUniqueIDs);
                // This check keeps the comparison above from passing just because both lists are
                // empty.
                Assert.Equal(new[] { "uid-1", "uid-2" }, settings.Accounts[0].Pop3Account.CollectedUniqueIDs);
            }
        }

        [Fact]
        public void SaveSettings_ThenLoadSettings_GivesEqualSettingsWithThePasswordsBack()
        {
            using (new SettingsFilesKept())
            {
                // Values other than the defaults are used, so a field that is not saved or loaded
                // shows up as a difference.
                ServiceSettings settings = new ServiceSettings() { MinutesBetweenChecks = 9, ShowDebugMessages = true };
                Account account = new Account();
                account.Pop3Account.Username = "alice";
                account.Pop3Account.Password = "pop-secret";
                account.Pop3Account.Server = "pop.example.com";
                account.Pop3Account.Encryption = EncryptionType.Implicit;
                account.Pop3Account.LeaveMailOnServer = true;
                account.Pop3Account.UseAPOP = true;
                account.SmtpAccount.ToFilter = EmailToFilter.FilterDomain;
                account.SmtpAccount.DomainFilter = "corp.com";
                settings.Accounts.Add(account);
                // The default account is changed too, so its round trip is part of the equality
                // check.
                settings.DefaultAccount.Pop3Account.Server = "default.example.com";

                ServiceSettings.SaveSettings(settings);
                ServiceSettings loaded = ServiceSettings.LoadSettings();

                Assert.Equal(settings, loaded);
                // Equal settings, accounts and protocols hash alike
                Assert.Equal(settings.GetHashCode(), loaded.GetHashCode());
                // HashSet.Contains looks the account up by GetHashCode before Equals, so it fails
                // if equal accounts hash differently.
                Assert.Contains(loaded.Accounts[0], new HashSet<Account>(settings.Accounts));
                Assert.Equal(account.Pop3Account.Protocol.GetHashCode(), loaded.Accounts[0].Pop3Account.Protocol.GetHashCode());
                Assert.Equal("pop-secret", loaded.Accounts[0].Pop3Account.Password);
                // The password comes back intact, yet its plain text must not appear in the saved
                // file.
                Assert.DoesNotContain("pop-secret", File.ReadAllText(SettingsFilesKept.SettingsFile));
            }
        }
    }
}
