using System;
using System.Collections.Generic;
using Dazzle.Logger;
using Newtonsoft.Json.Linq;

namespace AccountConfigLib
{
    /// <summary>
    /// Holds the accounts the receiver discovered for a store and the one it selected. The
    /// receiver's message is JSON:
    /// {"selectedAccountId": "...", "accounts": [{"ctxAccountId", "storeURL", "ftuURL"}, ...]}.
    /// </summary>
    public class AccountInfo
    {
        private List<Account> discoveredAccounts = new List<Account>();
        private string selectedAccountId = string.Empty;

        public void ClearAccountInfo()
        {
            discoveredAccounts = new List<Account>();
            selectedAccountId = string.Empty;
        }

        /// <summary>
        /// Replaces the held accounts with the message's. A message that cannot be read is logged
        /// and leaves no accounts and no selection.
        /// </summary>
        public void HandleAccountInfo(string accInfo)
        {
            try
            {
                JObject message = JObject.Parse(accInfo);
                List<Account> accounts = message["accounts"]?.ToObject<List<Account>>() ?? new List<Account>();
                accounts.RemoveAll(account => account == null);
                string selected = message.Value<string>("selectedAccountId") ?? string.Empty;
                discoveredAccounts = accounts;
                selectedAccountId = selected;
            }
            catch (Exception e)
            {
                Tracer.AccountConfig.Error("Could not read the account info from the receiver: " + e.Message);
                ClearAccountInfo();
            }
        }

        public string GetSelectedAccountId()
        {
            return selectedAccountId;
        }

        public List<Account> GetDiscoveredAccountList()
        {
            return discoveredAccounts;
        }
    }

    /// <summary>
    /// One account discovered by the receiver. Field names are the JSON keys.
    /// </summary>
    public class Account
    {
        public string ctxAccountId;
        public string storeURL;
        public string ftuURL;
    }

    public interface IAccountDetails
    {
    }

    /// <summary>
    /// One entry of the account list the page shows. Field names are the JSON keys.
    /// </summary>
    public class AccountDetails : IAccountDetails
    {
        public string storeName;
        public string storeID;
        public string storeURL;
        public string ctxAccountId;
        public bool enabled;
        public bool allAccounts;
    }
}
