/*
 * Builds a list of accounts from a comma-separated file whose first line names the columns. Every
 * later line starts as a copy of the given default account. Its non-empty cells then override the
 * fields whose lowercased header names a known column, and unknown columns are ignored. Two
 * private helpers turn text into booleans and enum values, keeping the current value when the text
 * doesn't match.
 */
using System;
using System.Collections.Generic;
using System.IO;

using P3SS.Engine;
using P3SS.Networking;

namespace P3SS.Settings
{
    public static class CsvImporter
    {
	public static List<Account> ImportFromCSV(string filename, Account defaultAccount)
	{
	    FileInfo file = new FileInfo(filename);
	    List<Account> accounts = new List<Account>();
	    
	    // open file.
	    FileStream stream = file.Open(FileMode.Open, FileAccess.Read);
	    using StreamReader reader = new StreamReader(stream);
	    
	    // read key.
	    string header = reader.ReadLine();
	    string[] headerValues;
	    // A file with no lines yields an empty header. Because EndOfStream is then already true,
	    // the result is an empty list.
	    header = (header ?? "").ToLower();
	    headerValues = header.Split(',');
	    
	    while (!reader.EndOfStream)
	    {
		// The copy constructor gives each record its own engine objects, so setting fields on one
		// record does not touch the default or other records.
		Account account = new Account(defaultAccount);
		string record = reader.ReadLine();
		string[] recordValues;
		recordValues = record.Split(',');
		// Cells are read only where both a header and a value exist. With 3 headers and 5 cells,
		// cells 4 and 5 are dropped.
		for (int i = 0; i < headerValues.Length && i < recordValues.Length; i++)
		{
		    if (recordValues[i] != "")
		    {
			switch(headerValues[i])
			{
			    case "pop3username":
				account.Pop3Account.Username = recordValues[i];
				break;
			    case "pop3password":
				account.Pop3Account.Password = recordValues[i];
				break;
			    case "pop3address":
				account.Pop3Account.Server = recordValues[i];
				break;
			    case "pop3port":
				int pop3Port;
				// Text that does not parse as an integer leaves the default port unchanged.
				if (int.TryParse(recordValues[i], out pop3Port))
				    account.Pop3Account.Port = pop3Port;
				break;
			    case "pop3leavemessages":
				account.Pop3Account.LeaveMailOnServer =
					convertStringToBool(recordValues[i],
					account.Pop3Account.LeaveMailOnServer);
				break;
			    case "pop3apop":
				account.Pop3Account.UseAPOP =
					convertStringToBool(recordValues[i],
					account.Pop3Account.UseAPOP);
				break;
			    case "pop3encryption":
				account.Pop3Account.Encryption =
					convertStringToEnum<EncryptionType>(
					recordValues[i],
					account.Pop3Account.Encryption);
				break;
			    case "smtpaddress":
				account.SmtpAccount.Server = recordValues[i];
				break;
			    case "smtpport":
				int smtpPort;
				if (int.TryParse(recordValues[i], out smtpPort))
				    account.SmtpAccount.Port = smtpPort;
				break;
			    case "smtpforwardto":
				account.SmtpAccount.ToFilter =
					convertStringToEnum<EmailToFilter>(
					recordValues[i],
					account.SmtpAccount.ToFilter);
				// Choosing a filter clears the fields it does not use: NONE clears the domain
				// filter, PARTIAL clears the address, and FULL clears both. A later column can set
				// them again, so column order matters.
				switch(account.SmtpAccount.ToFilter)
				{
				    case EmailToFilter.NONE:
					account.SmtpAccount.DomainFilter = "";
					break;
				    case EmailToFilter.PARTIAL:
					account.SmtpAccount.EmailAddress = "";
					break;
				    case EmailToFilter.FULL:
					account.SmtpAccount.EmailAddress = "";
					account.SmtpAccount.DomainFilter = "";
					break;
				}
				break;
			    case "smtpemailaddress":
				account.SmtpAccount.EmailAddress = recordValues[i];
				break;
			    case "smtpdomainfilter":
				account.SmtpAccount.DomainFilter = recordValues[i];
				break;
			    case "smtpencryption":
				account.SmtpAccount.Encryption =
					convertStringToEnum<EncryptionType>(
					recordValues[i],
					account.SmtpAccount.Encryption);
				break;
			}
		    }
		}
		
		// A PARTIAL filter left without a domain, for example "partial" with no smtpdomainfilter
		// cell, falls back to FULL.
		if (account.SmtpAccount.ToFilter == EmailToFilter.PARTIAL &&
			account.SmtpAccount.DomainFilter == "")
		    account.SmtpAccount.ToFilter = EmailToFilter.FULL;
		
		accounts.Add(account);
	    }
	    
	    reader.Close();
	    
	    return accounts;
	}
	
	/// <summary>
	/// Accepts y, 1 or true and n, 0 or false in any case. Any other text, such as "yes", returns
	/// defaultValue.
	/// </summary>
	private static bool convertStringToBool(string inString, bool defaultValue)
	{
	    string value = inString.ToLower();
	    bool outBool = defaultValue;
	    
	    if (value.Equals("y") ||
		value.Equals("1") ||
		value.Equals("true"))
	    {
		outBool = true;
	    }
	    else
	    if (value.Equals("n") ||
		value.Equals("0") ||
		value.Equals("false"))
	    {
		outBool = false;
	    }
	    
	    return outBool;
	}
	
	/// <summary>
	/// Looks for the enum name that matches the text ignoring case, then parses that exact name. If
	/// nothing matches, returnString stays empty, Enum.Parse throws, and the empty catch leaves
	/// defaultValue as the result.
	/// </summary>
	private static T convertStringToEnum<T>(string inString, T defaultValue) where T : struct
	{
	    string value = inString.ToLower();
	    string returnString = "";
	    T returnEnum = defaultValue;
	    string[] enumStrings = Enum.GetNames(typeof(T));

	    int i = 0;
	    while (returnString == "" && i < enumStrings.Length)
	    {
		if (enumStrings[i].ToLower() == value)
		    returnString = enumStrings[i];
		
		i++;
	    }
	    
	    try
	    {
		returnEnum = (T)Enum.Parse(typeof(T), returnString);
	    }
	    catch
	    {
	    }

	    return returnEnum;
	}
    }
}
