namespace P3SS.Settings
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// This class provides the settins to the main application mail engine P3SS.
    /// </summary>
    /// <remarks>The constructor sets all default values</remarks>
    [Serializable()]
    public class Settings
    {
        #region Private Data Members

        /// <summary>
        /// Contains the settings file with full path
        /// </summary>
        private static string SETTINGS_FILE = Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ) + "\\" + "P3SS\\p3ss.config";

        /// <summary>
        /// Contains all the accounts for the user
        /// </summary>
        private List<Account> accounts;
        
        /// <summary>
        /// Whether or not to show debug messages
        /// </summary>
        private bool showDebugMessages;

        /// <summary>
        /// Minutes between checks
        /// </summary>
        private int minutesBetweenChecks;

        #endregion

        #region Public Constants

        /// <summary>
        /// MILLISECONDS_PER_MINUTE - 60000
        /// </summary>
        public const int MILLISECONDS_PER_MINUTE = 60000;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new default settings object
        /// </summary>
        /// <remarks>The account array is initialized and default settings are set</remarks>
        public Settings()
        {
            // Create a default accounts
            accounts = new List<Account>();

            // Default show debug messages to false
            showDebugMessages = false;

            // Default to 5 minutes between checks
            minutesBetweenChecks = 5;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Accounts
        /// </summary>
        /// <remarks>Gets/sets the accounts</remarks>
        public List<Account> Accounts
        {
            get { return accounts; }
            // The stored list itself is returned, so Add and Remove on it change these settings
            // directly.
            set { accounts = value; }
        }
        
        /// <summary>
        /// Show debug messages
        /// </summary>
        /// <remarks>Gets/sets whether or not to show debug messages</remarks>
        public bool ShowDebugMessages
        {
            get { return showDebugMessages; }
            set { showDebugMessages = value; }
        }

        /// <summary>
        /// Minutes between checks
        /// </summary>
        /// <remarks>Gets/sets the minutes between checks</remarks>
        public int MinutesBetweenChecks
        {
            get { return minutesBetweenChecks; }
            // No range check: zero and negative minutes are kept as given.
            set { minutesBetweenChecks = value; }
        }

        #endregion

        #region File methods

        /// <summary>
        /// Load settings from the local file
        /// </summary>
        /// <returns>Settings</returns>
        public static Settings LoadSettings()
        {
            // Create a new serializer
            XmlSerializer settingsSerializer = new XmlSerializer( typeof( Settings ) );

            // Every path assigns this before the return. A missing file, malformed XML or a wrong
            // root element all end in the constructor's defaults: 5 minutes, no debug messages, no
            // accounts. Nothing reports the failure, so a damaged file is overwritten when the
            // settings are next saved.
            Settings returnValue;

            // Try to read from the file
            try
            {
                // Open the settings file
                using ( FileStream settingsStream = new FileStream( SETTINGS_FILE, FileMode.Open ) )
                using ( XmlReader settingsReader = XmlReader.Create( settingsStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null } ) )
                {
                    // Deserialize the settings
                    returnValue = ( Settings ) settingsSerializer.Deserialize( settingsReader );
                }
            }
            catch // The file could not be read
            {
                // Create new settings
                returnValue = new Settings();
            }

            return returnValue;
        }

        /// <summary>
        /// Save settings to the local file
        /// </summary>
        public static void SaveSettings( Settings inSettings )
        {
            // Create a new serializer
            XmlSerializer settingsSerializer = new XmlSerializer( typeof( Settings ) );

            // Try to write to the file
            try
            {
                // Create file info object for the settings file
                FileInfo fileInfo = new FileInfo( SETTINGS_FILE );

                // Create the folder(s) if needed
                CreateFolder( fileInfo.Directory );

                // Open the settings file
                FileStream newSettingsStream = new FileStream( SETTINGS_FILE, FileMode.Create );

                // FileMode.Create has already emptied any earlier file. If Serialize throws, the
                // finally still closes the handle and the outer catch rethrows, so the caller sees
                // the failure and the file is left partly written.
                try
                {
                    // Serialize the settings
                    settingsSerializer.Serialize( newSettingsStream, inSettings );

                    newSettingsStream.Flush();
                }
                finally
                {
                    // Close the settings file
                    newSettingsStream.Close();
                }
            }
            catch
            {
                // Let the caller know that the settings were not saved
                throw;
            }
        }

        /// <summary>
        /// Creates the specified folder
        /// </summary>
        /// <param name="inDirectory">Folder to create</param>
        private static void CreateFolder( DirectoryInfo inDirectory )
        {
            // If this folder does not exist
            if ( !inDirectory.Exists )
            {
                // Create the parent
                CreateFolder( inDirectory.Parent );

                // Create this folder
                inDirectory.Create();
            }
        }

        #endregion
    }
}
