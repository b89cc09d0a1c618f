/*
 * Holds the service's configuration: the accounts, a default account, a debug flag and the check
 * interval. It stores these as XML in a P3SS folder under the common application data folder.
 * LoadSettings deserializes that file, and on any failure returns defaults and deletes the file.
 * SaveSettings creates missing folders, replaces the file and rethrows errors. Equals compares the
 * account lists regardless of order.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;

namespace P3SS.Settings
{
    public class ServiceSettings
    {
	/// <summary>
	/// Converts minutes to milliseconds; for example, the default 5 minutes times 60000 is 300000
	/// ms.
	/// </summary>
	public const int MILLISECONDS_PER_MINUTE = 60000;
	
	static readonly String SETTINGS_FILE =
	    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
	    @"\P3SS\p3ss.config";
	
	private List<Account> accounts;
	private bool showDebugMessages;
	private int minutesBetweenChecks;
	private Account defaultAccount;
	
	/// <summary>
	/// Sets the defaults: no accounts, a new default account, debug messages off and 5 minutes
	/// between checks. XmlSerializer also needs this public parameterless constructor to
	/// deserialize.
	/// </summary>
	public ServiceSettings()
	{
	    Accounts = new List<Account>();
	    DefaultAccount = new Account();
	    
	    ShowDebugMessages = false;
	    MinutesBetweenChecks = 5;
	}
	
	public List<Account> Accounts
	{
	    get { return accounts; }
	    set { accounts = value; }
	}
	
	public bool ShowDebugMessages
	{
	    get { return showDebugMessages; }
	    set { showDebugMessages = value; }
	}
	
	public int MinutesBetweenChecks
	{
	    get { return minutesBetweenChecks; }
	    set { minutesBetweenChecks = value; }
	}
	
	public Account DefaultAccount
	{
	    get { return defaultAccount; }
	    set { defaultAccount = value; }
	}
	
	public static ServiceSettings LoadSettings()
	{
	    ServiceSettings serviceSettings = null;
	    FileStream stream = null;

	    // try to read the serialized file.
	    try
	    {
		// create serializer
		XmlSerializer ser = new XmlSerializer(typeof(ServiceSettings));
		
		// read serialized file.
		stream = new FileStream(SETTINGS_FILE, FileMode.Open, FileAccess.Read);
		serviceSettings = (ServiceSettings)ser.Deserialize(stream);
		
		// close file.
		stream.Close();
	    }
	    // if error, create new instance.
	    catch
	    {
		// A missing, unreadable or malformed file all end up here. Deleting the file means later
		// loads also return defaults until SaveSettings writes a new one.
		serviceSettings = new ServiceSettings();
		if (stream != null)
		    if (stream.CanRead)
			stream.Close();
		
		FileInfo file = new FileInfo(SETTINGS_FILE);
		if (file.Exists)
		    file.Delete();
	    }
	    
	    return serviceSettings;
	}
	
	public static void SaveSettings(ServiceSettings inSettings)
	{
	    // create serializer
	    XmlSerializer ser = new XmlSerializer(typeof(ServiceSettings));
	    
	    try
	    {
		// create file stream.
		FileInfo file = new FileInfo(SETTINGS_FILE);
		// Missing parent folders must exist before the FileStream can create the file.
		CreateFolder(file.Directory);
		if (file.Exists)
		    file.Delete();
		FileStream stream = new FileStream(SETTINGS_FILE, FileMode.Create, FileAccess.Write);
		
		// write serialize donfiguration to file, close file.
		try
		{
		    // The finally block closes the stream even when serialization throws. The outer catch
		    // then rethrows, so callers still see the failure.
		    ser.Serialize(stream, inSettings);
		    stream.Flush();
		}
		finally
		{
		    stream.Close();
		}
	    }
	    catch
	    {
		// let the caller know that the settings were not saved.
		throw;
	    }
	}
	
	/// <summary>
	/// Recurses up to the nearest existing ancestor, then creates the folders on the way back down,
	/// outermost first.
	/// </summary>
	private static void CreateFolder(DirectoryInfo inDirectory)
	{
	    if (!inDirectory.Exists)
	    {
		CreateFolder(inDirectory.Parent);
		inDirectory.Create();
	    }
	}
	
	public override bool Equals(object obj)
	{
	    bool equal = false;
	    
	    if (obj is ServiceSettings)
	    {
		ServiceSettings settings = (ServiceSettings)obj;
		
		if (this.DefaultAccount.Equals(settings.DefaultAccount) &&
			settings.Accounts.Count == this.Accounts.Count &&
			this.ShowDebugMessages.Equals(settings.ShowDebugMessages) &&
			this.MinutesBetweenChecks.Equals(settings.MinutesBetweenChecks))
		{
		    bool accountsEqual = true;
		    
		    int i = 0;
		    // Each matched account is removed from a copy of the other list, so duplicates must
		    // pair one to one. For example, [A,A,B] against [A,B,B] fails because the second A
		    // finds no partner.
		    List<Account> tempAccounts = new List<Account>(settings.Accounts);
		    while(i < this.Accounts.Count && accountsEqual)
		    {
			bool found = false;
			int j = 0;
			
			while(j < tempAccounts.Count && !found)
			{
			    if (this.Accounts[i].Equals(tempAccounts[j]))
			    {
				found = true;
				tempAccounts.RemoveAt(j);
			    }
			    
			    j++;
			}
			
			if (!found)
			{
			    accountsEqual = false;
			}
			
			i++;
		    }
		    
		    if (accountsEqual)
		    {
			equal = true;
		    }
		}
	    }
	    
	    return equal;
	}
	
	public override int GetHashCode()
	{
	    return base.GetHashCode();
	}
    }
}
