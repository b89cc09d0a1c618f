using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using P3SS.Security;
using P3SS.Networking;
using P3SS.Engine;

namespace P3SS.Settings
{
    /// <summary>
    /// Builds accounts from a CSV file whose first line names the columns.
    /// </summary>
    public static class CsvImporter
    {
        /// <summary>
        /// Imports accounts from CSV
        /// </summary>
        /// <param name="filename">Filename to read accounts from</param>
        /// <param name="defaultAccount">Default account. Used if values aren't specified in the CSV
        /// file, or to initialize new accounts.</param>
        /// <returns>List of POP3 accounts found in the CSV</returns>
        public static List<Account> ImportFromCSV(string filename, Account defaultAccount)
        {
            FileInfo fi = new FileInfo(filename);
            List<Account> returnAccounts = new List<Account>();

            // Open file and perpare readers
            FileStream fStream = fi.Open(FileMode.Open, FileAccess.Read);
            using StreamReader fileReader = new StreamReader(fStream);

            // Read headers
            string headersLine = fileReader.ReadLine();
            // Headers are lowercased, so column names match regardless of case and in any order,
            // and unknown columns are ignored. A file with no header line yields one empty header,
            // so every value is ignored.
            string[] headers = (headersLine ?? "").ToLower().Split(',');

            Account thisAccount;
            string thisRecord;
            string[] thisValues;
            while (!fileReader.EndOfStream)
            {
                // Initialize new account with default parameters
                thisAccount = new Account(defaultAccount);

                // Get next record and parse it into character array
                thisRecord = fileReader.ReadLine();
                thisValues = thisRecord.Split(',');

                // Values beyond the number of headers, and headers beyond the number of values,
                // are ignored.
                for(int i=0; i < headers.Length && i < thisValues.Length; i++)
                {
                    // Skip blank records
                    if (thisValues[i] != "")
                    {
                        switch (headers[i])
                        {
                            case "pop3username":
                                thisAccount.Pop3Account.Username = thisValues[i];
                                break;
                            case "pop3password":
                                thisAccount.Pop3Account.Password = thisValues[i];
                                break;
                            case "pop3address":
                                thisAccount.Pop3Account.Server = thisValues[i];
                                break;
                            case "pop3port":
                                int thisPort = 0;
                                // A non-numeric port leaves the current value. No range is checked
                                // here.
                                if (Int32.TryParse(thisValues[i], out thisPort))
                                    thisAccount.Pop3Account.Port = thisPort;
                                break;
                            case "pop3leavemessages":
                                thisAccount.Pop3Account.LeaveMailOnServer = 
                                    convertStringToBool(thisValues[i],
                                                        thisAccount.Pop3Account.LeaveMailOnServer);
                                break;
                            case "pop3apop":
                                thisAccount.Pop3Account.UseAPOP =
                                    convertStringToBool(thisValues[i],
                                                        thisAccount.Pop3Account.UseAPOP);
                                break;
                            case "pop3encryption":
                                thisAccount.Pop3Account.Encryption =
                                    convertStringToEnum<EncryptionType>(thisValues[i],
                                                                        thisAccount.Pop3Account.Encryption);
                                break;
                            case "smtpaddress":
                                thisAccount.SmtpAccount.Server = thisValues[i];
                                break;
                            case "smtpport":
                                int thisSmtpPort = 0;
                                if (Int32.TryParse(thisValues[i], out thisSmtpPort))
                                    thisAccount.SmtpAccount.Port = thisSmtpPort;
                                break;
                            case "smtpforwardto":
                                // Column order matters. An address or domain column to the left is
                                // cleared here, while one to the right sets its value again
                                // whatever the filter.
                                thisAccount.SmtpAccount.ToFilter =
                                    convertStringToEnum<EmailToFilter>(thisValues[i],
                                                                       thisAccount.SmtpAccount.ToFilter);

                                // Blank appropriate value if filter is not appropriate
                                switch (thisAccount.SmtpAccount.ToFilter)
                                {
                                    case EmailToFilter.SpecificAddress:
                                        thisAccount.SmtpAccount.DomainFilter = "";
                                        break;
                                    case EmailToFilter.FilterDomain:
                                        thisAccount.SmtpAccount.EmailAddress = "";
                                        break;
                                    case EmailToFilter.AllToHeaders:
                                        thisAccount.SmtpAccount.EmailAddress = "";
                                        thisAccount.SmtpAccount.DomainFilter = "";
                                        break;
                                }
                                break;
                            case "smtpemailaddress":
                                thisAccount.SmtpAccount.EmailAddress = thisValues[i];
                                break;
                            case "smtpdomainfilter":
                                thisAccount.SmtpAccount.DomainFilter = thisValues[i];
                                break;
                            case "smtpencryption":
                                thisAccount.SmtpAccount.Encryption = 
                                    convertStringToEnum<EncryptionType>(thisValues[i],
                                                                        thisAccount.SmtpAccount.Encryption);
                                break;
                        }
                    }
                }

                // If there's no domain filter selected but the filter is set to filter
                // then convert the filter to all to headers (default).
                if (thisAccount.SmtpAccount.ToFilter == EmailToFilter.FilterDomain
                    && thisAccount.SmtpAccount.DomainFilter == "")
                {
                    // FilterDomain with no domain falls back to AllToHeaders.
                    thisAccount.SmtpAccount.ToFilter = EmailToFilter.AllToHeaders;
                }

                // Add created POP3 account to list
                returnAccounts.Add(thisAccount);
            }

            // Close input file
            fileReader.Close();

            return returnAccounts;
        }

        /// <summary>
        /// Accepts y/1/true and n/0/false in any case. Anything else, for example "yes", returns
        /// defaultValue.
        /// </summary>
        private static bool convertStringToBool(string inString, bool defaultValue)
        {
            string lowered = inString.ToLower();
            bool returnValue = defaultValue;
            if (lowered == "y" || lowered == "1" || lowered == "true")
            {
                returnValue = true;
            }
            else if (lowered == "n" || lowered == "0" || lowered == "false")
            {
                returnValue = false;
            }
            return returnValue;
        }

        /// <summary>
        /// Converts a string to an enum if possible (case insenstive, default return value on failure)
        /// </summary>
        /// <typeparam name="T">Enum type</typeparam>
        /// <param name="inString">String containing enum name</param>
        /// <param name="defaultValue">Default value to return if string can't be converted</param>
        /// <returns></returns>
        private static T convertStringToEnum<T>(string inString, T defaultValue) where T: struct
        {
            // Enumerate through enums in type, use case insensitive match to string if found
            string lowered = inString.ToLower();
            // Stays empty when no name matches, for example for a numeric string such as "1".
            // Enum.Parse then throws, the exception is swallowed and defaultValue is returned.
            string enumName = "";
            T returnValue = defaultValue;

            string[] allEnums = Enum.GetNames(typeof(T));
            int i = 0;
            while (enumName == "" && i < allEnums.Length)
            {
                if (allEnums[i].ToLower() == lowered)
                {
                    enumName = allEnums[i];
                }
                i++;
            }

            // Parse enum if a name is found
            try
            {
                returnValue = (T)Enum.Parse(typeof(T), enumName);
            }
            catch { }  // enumName == "" or some other failure

            return returnValue;
        }
    }
}
