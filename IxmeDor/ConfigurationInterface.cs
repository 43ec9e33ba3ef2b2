using Accounts = MailClient.AccountManager;
using System;


namespace IxmeDor
{
    /// <summary>
    /// Store contract; GetAccounts and SetAccounts load and persist the whole account set together.
    /// </summary>
    public interface ConfigurationInterface
    {

        // Used to fetch all end user accounts.
        Accounts GetAccounts();

        // Used to save all end user accounts.
        Boolean SetAccounts(Accounts accounts);
    }
}
