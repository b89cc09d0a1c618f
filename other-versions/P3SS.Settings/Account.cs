/*
 * Pairs a POP3 engine with an SMTP engine to form one account. The copy constructor builds new
 * engine objects from the source account's engines, so each copy can be edited on its own.
 * Validation and equality need both engines to agree.
 */
using System;

using P3SS.Engine;

namespace P3SS.Settings
{
    public class Account
    {
	private Pop3Engine pop3Account;
	private SmtpEngine smtpAccount;

	public Account()
	{
	    this.pop3Account = new Pop3Engine();
	    this.smtpAccount = new SmtpEngine();
	}

	public Account(Account inAccount)
	{
	    this.pop3Account = new Pop3Engine(inAccount.Pop3Account);
	    this.smtpAccount = new SmtpEngine(inAccount.SmtpAccount);
	}
	
	public Pop3Engine Pop3Account
	{
	    get { return pop3Account; }
	    set { pop3Account = value; }
	}
	
	public SmtpEngine SmtpAccount
	{
	    get { return smtpAccount; }
	    set { smtpAccount = value; }
	}
	
	public override string ToString()
	{
	    return pop3Account.ToString() + " -> (" + smtpAccount.ToString() + ")";
	}
	
	public bool ValidateSettings()
	{
	    bool success = true;

	    // The &= form always evaluates its right side, so the SMTP engine is still validated after
	    // the POP3 check fails, and the result is true only if both pass.
	    success &= pop3Account.ValidateSettings();
	    success &= smtpAccount.ValidateSettings();
	    
	    return success;
	}
	
	public override bool Equals(object obj)
	{
	    bool equal = false;

	    if (obj is Account)
	    {
		Account account = (Account)obj;
		
		if (pop3Account.Equals(account.Pop3Account) &&
			smtpAccount.Equals(account.SmtpAccount))
		{
		    equal = true;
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
