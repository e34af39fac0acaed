using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;
using Intuit.Ipp.DataService;
using Intuit.Ipp.Security;
using Pos.Shared;

namespace WebSite.Accounting.QuickbooksOnline
{
    public class QBOHelper
    {
        private static IReadOnlyList<Account> _accountsCache;
        private static readonly Dictionary<string, Account> AccountsLookup = new Dictionary<string, Account>();
        private static readonly string LogPath = ConfigurationManager.AppSettings["logPath"];

        private static string DiscoveryUrl => ConfigurationManager.AppSettings["discoveryUrl"];
        
        public static DataService GetDataService()
        {
            // Requires AuthData.Current to have been set, since its token and RealmId are read
            // with no null check.
            var oauthValidator = new OAuth2RequestValidator(AuthData.Current.AccessToken);
            var serviceContext = new ServiceContext(AuthData.Current.RealmId, IntuitServicesType.QBO, oauthValidator);
            // The sandbox host is picked when the discovery URL contains "sandbox"; the setting
            // must be present or Contains throws.
            serviceContext.IppConfiguration.BaseUrl.Qbo = DiscoveryUrl.Contains("sandbox") 
                ? "https://sandbox-quickbooks.api.intuit.com/" 
                : " https://quickbooks.api.intuit.com/";
            serviceContext.IppConfiguration.Message.Request.SerializationFormat = Intuit.Ipp.Core.Configuration.SerializationFormat.Json;
            serviceContext.IppConfiguration.Message.Response.SerializationFormat = Intuit.Ipp.Core.Configuration.SerializationFormat.Json;
            serviceContext.IppConfiguration.MinorVersion.Qbo = "8";
            return new DataService(serviceContext);
        }

        public static void LogToFile(string logMsg)
        {
            if (string.IsNullOrEmpty(LogPath))
                return;
            Util.CreateFolderIfNeeded(LogPath);
            File.AppendAllText(LogPath + "OAuth2SampleAppLogs.txt", $"{DateTime.Now:G}: {logMsg}.{System.Environment.NewLine}");
        }

        /// <summary>
        /// Matches an account by exact account number or by a name ending with the given text,
        /// ignoring case, and caches hits by that text.
        /// </summary>
        public static Account FindAccount(DataService service, string name)
        {
            var cache = _accountsCache;
            if (cache == null)
            {
                var sw = new Stopwatch();
                sw.Start();
                // The account list is loaded once, as a single page of up to 500, and shared by
                // all callers.
                cache = service.FindAll(new Account(), 1, 500);
                _accountsCache = cache;
                LogToFile($" *FindAccount '{name}' {sw.ElapsedMilliseconds}");
            }

            lock (AccountsLookup)
            {
                if (AccountsLookup.TryGetValue(name, out var acct))
                    return acct;
            }

            if (cache.Count > 0)
            {
                foreach (var account in cache)
                {
                    if (account.AcctNum == name || account.Name.EndsWith(name, StringComparison.CurrentCultureIgnoreCase))
                    {
                        lock (AccountsLookup)
                            AccountsLookup[name] = account;
                        return account;
                    }
                }
            }

            // Clearing the cache before throwing makes the next call reload the list, so an
            // account created since then can be found.
            _accountsCache = null;
            UserMessage.AddMessage(MsgCategory.Error, $"Le compte '{name}' n'existe pas, il faut créer dans Quickbooks", "Quickbooks online");
            LogToFile(" Account non trouvé '" + name + "'");
            throw new Exception("Account non found: " + name);
        }
    }
}
