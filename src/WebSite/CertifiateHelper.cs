using Pos;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace WebSite
{
    public static class CertifiateHelper
    {
        public static X509Certificate2 GetCertificateFromStore(string domain)
        {
            domain = NormalizedDomainName(domain);
            Log($"Searching for certificate {domain}");
            // Only the local machine "WebHosting" store is searched, and it is opened read-only. A
            // domain with no match returns null.
            X509Store store = new X509Store("WebHosting", StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2 mostRecentCert = null;
            Log($" Number of certificate in WebHosting: {store.Certificates.Count}");
            foreach (var cert in store.Certificates)
            {
                Console.ForegroundColor = ConsoleColor.DarkGray;
                var host = cert.GetNameInfo(X509NameType.DnsName, false);
                Console.ForegroundColor = ConsoleColor.Gray;
                // The common-name host and every subject alternative name are compared after
                // normalisation. A certificate matches if any one of them equals the domain.
                if (new[] { NormalizedDomainName(host) }.Union(ParseSujectAlternativeNames(cert).Select(NormalizedDomainName)).Contains(domain))
                {
                    Log($" Matching: {cert.FriendlyName}");
                    // With several matches, the one with the latest expiry wins. On equal NotAfter
                    // the first one found is kept.
                    if (mostRecentCert == null || mostRecentCert.NotAfter < cert.NotAfter)
                    {
                        mostRecentCert = cert;
                        Console.ForegroundColor = ConsoleColor.Green;
                        Log($" * best Matching: {cert.FriendlyName} HasPrivateKey:{cert.HasPrivateKey}");
                        Console.ForegroundColor = ConsoleColor.Gray;
                    }
                }

            }
            if (mostRecentCert != null)
            {
                Log($" SerialNumber: {mostRecentCert.SerialNumber}");
                // Reading PrivateKey can throw when the key file cannot be read. That failure is
                // logged, and the certificate is still returned.
                try
                {
                    if (mostRecentCert.PrivateKey != null)
                    {
                        Log($"** PrivateKey is present");
                    }
                }
                catch (Exception)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Log("** PrivateKey is NOT present");
                    ExceptionLog.Log($"Erreur de certificat: Try to regenerate the certificate with the letsencrypt --force flag and check permission on C:\\ProgramData\\Microsoft\\Crypto\\Keys and C:\\ProgramData\\Microsoft\\Crypto\\RSA\\MachineKeys");
                    Console.ForegroundColor = ConsoleColor.Gray;
                }
            }
            return mostRecentCert;
        }

        /// <summary>
        /// Reads DNS names from the SAN extension's formatted multi-line text. Only lines of the
        /// form "DNS Name=..." are yielded, so other entry kinds are skipped.
        /// </summary>
        public static IEnumerable<string> ParseSujectAlternativeNames(X509Certificate2 cert)
        {
            var sanRex = new Regex(@"^DNS Name=(.*)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            return cert
            .Extensions
            .Cast<X509Extension>()
            .Where(ext => ext?.Oid?.FriendlyName != null && ext.RawData != null && ext.Oid.FriendlyName.Equals("Subject Alternative Name", StringComparison.Ordinal))
            .Select(ext => new { ext, data = new AsnEncodedData(ext.Oid, ext.RawData) })
            .Select(a => new { a, text = a.data.Format(true) })
            .SelectMany(a => a.text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries), (a, line) => new { a, line })
            .Select(a => new { a, match = sanRex.Match(a.line) })
            .Where(a => a.match.Success && a.match.Groups.Count > 0 && !string.IsNullOrEmpty(a.match.Groups[1].Value))
            .Select(a => a.match.Groups[1].Value);
        }


        private static string NormalizedDomainName(string domain)
        {
            if (domain.StartsWith("www.", StringComparison.CurrentCultureIgnoreCase))
            {
                domain = domain.Substring(4);
            }
            return domain.ToLowerInvariant();
        }

        private static void Log(string message)
        {
            Console.WriteLine(message);
            LogFile.Log("certificate", message);
        }

    }
}
