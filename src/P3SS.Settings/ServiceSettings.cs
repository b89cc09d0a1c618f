using System;
using System.Collections.Generic;
using P3SS.Engine;
using System.IO;
using System.Xml.Serialization;
using P3SS.Networking;
using P3SS.Security;
using System.Linq;

namespace P3SS.Settings
{
    /// <summary>
    /// Container class for service settings, including loading and saving
    /// </summary>
    public class ServiceSettings
    {
        /// <summary>
        /// Fixed paths under the common application data folder, shared by all users.
        /// </summary>
        private static readonly string SETTINGS_FILE =
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\P3SS\p3ss.config";
        private static readonly string UIDL_FILE =
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\P3SS\uidls.xml";
        public const int MILLISECONDS_PER_MINUTE = 60000;

        #region STATE
        /// <summary>
        /// Constructor
        /// </summary>
        public ServiceSettings()
        {
            this.Accounts = new List<Account>();
            this.DefaultAccount = new Account();
            this.ShowDebugMessages = false;
            // Checks every 5 minutes unless the settings file says otherwise.
            this.MinutesBetweenChecks = 5;
        }

        /// <summary>
        /// "E-mail accounts"
        /// </summary>
        public List<Account> Accounts { get; set; }
        /// <summary>
        /// "Show debug messages in Windows Events"
        /// </summary>
        public bool ShowDebugMessages { get; set; }
        /// <summary>
        /// "Collection frequency"; Minutes between collection periods.
        /// </summary>
        public int MinutesBetweenChecks { get; set; }
        /// <summary>
        /// Account used to initialize new POP3 accounts from.
        /// </summary>
        public Account DefaultAccount { get; set; }
        #endregion

        #region STATIC METHODS

        /// <summary>
        /// Function to save UIDL list. Called on service stop.
        /// </summary>
        public void SaveUIDLs()
        {
            // Initialize serializer and container
            XmlSerializer uidlSerializer = new XmlSerializer(typeof(UIDLContainerItem[]));

            // Project accounts into container items
            UIDLContainerItem[] uidlContainer = (from t in this.Accounts
                                                 select new UIDLContainerItem()
                                                 {
                                                     // UIDs are keyed by Pop3Engine.ToString(). Accounts
                                                     // with the same text share one key, and on load only
                                                     // the first of them receives the UIDs.
                                                     UIDLs = t.Pop3Account.CollectedUniqueIDs.ToArray(),
                                                     POP3Server = t.Pop3Account.ToString()
                                                 }).ToArray();

            // All errors are swallowed, including any after the old file was deleted. A missing or
            // partial file later loads as an empty list.
            try
            {
                // Remove any old UIDLs
                FileInfo uidlFileInfo = new FileInfo(UIDL_FILE);
                // The folder must exist before a FileStream can create the file.
                CreateFolder(uidlFileInfo.Directory);
                if (uidlFileInfo.Exists) uidlFileInfo.Delete();

                // Serialize data to file
                FileStream uF = new FileStream(UIDL_FILE,
                                               FileMode.Create, FileAccess.Write);
                try
                {
                    uidlSerializer.Serialize(uF, uidlContainer);
                    uF.Flush();
                }
                finally
                {
                    uF.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Load existing UIDLs from file into current settings (if possible)
        /// </summary>
        public void LoadUIDLs()
        {
            // Load Settings
            UIDLContainerItem[] uidlContainer = null;
            // On any read failure the file is deleted and every account keeps its current UIDs. If
            // the open failed, uF is null and the inner catch absorbs the Close call.
            FileStream uF = null;
            try
            {
                XmlSerializer uidlSerializer = new XmlSerializer(typeof(UIDLContainerItem[]));
                uF = new FileStream(UIDL_FILE,
                                               FileMode.Open, FileAccess.Read);
                uidlContainer = (UIDLContainerItem[])uidlSerializer.Deserialize(uF);
                uF.Close();
            }
            catch
            {
                // Create a default items list
                uidlContainer = new UIDLContainerItem[] {};

                // Close file if it's still there
                try { uF.Close(); }
                catch { }

                // Remove old file
                FileInfo uidlFileInfo = new FileInfo(UIDL_FILE);
                if (uidlFileInfo.Exists) uidlFileInfo.Delete();
            }

            // Load them into current POP3 settings
            foreach (UIDLContainerItem thisUidls in uidlContainer)
            {
                // Accounts without an entry keep their list. Entries matching no account are
                // dropped and are absent after the next save.
                var thesePOP3s = from t in this.Accounts
                                 where t.Pop3Account.ToString() == thisUidls.POP3Server
                                 select t;

                if (thesePOP3s.Count() > 0)
                {
                    thesePOP3s.First().Pop3Account.CollectedUniqueIDs
                        = new List<string>(thisUidls.UIDLs);
                }
            }
        }

        /// <summary>
        /// Test settings for equality (based on setting & POP3 defaults for POP3 list)
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            bool returnValue = false;
            if (obj is ServiceSettings)
            {
                ServiceSettings thisObj = (ServiceSettings)obj;

                // Compares the account lists as multisets, ignoring order. Each match is removed
                // from workerList, so duplicates must pair one to one; [A,A] does not equal [A,B].
                if (this.DefaultAccount.Equals(thisObj.DefaultAccount) &&
                    thisObj.Accounts.Count == this.Accounts.Count &&
                    this.ShowDebugMessages == thisObj.ShowDebugMessages &&
                    this.MinutesBetweenChecks == thisObj.MinutesBetweenChecks)
                {
                    bool goodAccounts = true;
                    int thisIndex = 0;
                    List<Account> workerList = new List<Account>(thisObj.Accounts);
                    while (thisIndex < this.Accounts.Count && goodAccounts)
                    {
                        bool found = false;
                        int otherIndex = 0;
                        while (otherIndex < workerList.Count && !found)
                        {
                            if (this.Accounts[thisIndex].Equals(workerList[otherIndex]))
                            {
                                found = true;
                                workerList.RemoveAt(otherIndex);
                            }
                            otherIndex++;
                        }

                        // If a match wasn't found, the config's dirty
                        if (!found)
                        {
                            goodAccounts = false;
                        }
                        thisIndex++;
                    }

                    // See if they are all the same
                    if (goodAccounts)
                    {
                        returnValue = true;
                    }
                }
            }
            return returnValue;
        }

        public override int GetHashCode()
        {
            // Uses only parts that ignore account order, so equal settings hash alike.
            return this.DefaultAccount.GetHashCode() ^ this.Accounts.Count ^ this.MinutesBetweenChecks;
        }

        /// <summary>
        /// Loads service settings from settings file; Default instantatiation of class on failure
        /// </summary>
        /// <returns>Service settings</returns>
        public static ServiceSettings LoadSettings()
        {
            // Load Settings
            ServiceSettings s = null;
            // Any failure, whether a missing file or bad XML, returns defaults and deletes the
            // file. The next save writes a fresh one.
            FileStream fS = null;
            try
            {
                XmlSerializer settingsSerializer = new XmlSerializer(typeof(ServiceSettings));
                fS = new FileStream(SETTINGS_FILE,
                                           FileMode.Open, FileAccess.Read);
                s = (ServiceSettings)settingsSerializer.Deserialize(fS);
                fS.Close();
            }
            catch
            {
                s = new ServiceSettings();

                // Close file if still present
                try { fS.Close(); }
                catch { }

                // Remove old file
                FileInfo settingsFileInfo = new FileInfo(SETTINGS_FILE);
                if (settingsFileInfo.Exists) settingsFileInfo.Delete();
            }

            return s;
        }

        /// <summary>
        /// Save settings. Silent fail on exception.
        /// </summary>
        /// <param name="inSettings"></param>
        public static void SaveSettings(ServiceSettings inSettings)
        {
            // Serialize settings into passowrd-masked config file.
            XmlSerializer settingsSerializer = new XmlSerializer(typeof(ServiceSettings));

            // All errors are swallowed, so the caller is not told when the save fails.
            try
            {
                FileInfo settingsFileInfo = new FileInfo(SETTINGS_FILE);
                CreateFolder(settingsFileInfo.Directory);

                // Remove old file if present
                if (settingsFileInfo.Exists) settingsFileInfo.Delete();

                FileStream fS = new FileStream(SETTINGS_FILE,
                                               FileMode.Create, FileAccess.Write);
                try
                {
                    settingsSerializer.Serialize(fS, inSettings);
                    fS.Flush();
                }
                finally
                {
                    fS.Close();
                }
            }
            catch
            { } // Silent fail upon non-permission to write
        }

        #endregion

        /// <summary>
        /// Creates missing parents first, recursing up to the first folder that exists.
        /// </summary>
        private static void CreateFolder(DirectoryInfo inDirectory)
        {
            if (!inDirectory.Exists)
            {
                CreateFolder(inDirectory.Parent);
                inDirectory.Create();
            }
        }
    }

    /// <summary>
    /// UIDs collected from one POP3 account, as kept in the UIDL file.
    /// </summary>
    public class UIDLContainerItem
    {
        /// <summary>
        /// UIDs already collected
        /// </summary>
        public string[] UIDLs { get; set; }

        /// <summary>
        /// POP3 account the UIDs belong to (Pop3Engine.ToString())
        /// </summary>
        public string POP3Server { get; set; }
    }
}
