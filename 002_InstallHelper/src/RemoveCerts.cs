/*
 * Deletes from the current user's personal certificate store each certificate whose issuer common
 * name starts with one of a fixed list of prefixes, ignoring case. Candidates are collected in a
 * first pass and removed in a second, so no removal happens inside the enumeration. A failed
 * removal is logged as a warning and the remaining certificates are still processed.
 */
using SolviDor.Logging;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace InstallHelper;

internal class RemoveCerts
{
    public static void DoRemoveCerts()
    {
        MetaLogging.Instance().LogMessage("RemoveCerts: Start");

        List<string> acceptedCNprefixes =
        [
            "a-sign-test-premium-",
            "a-sign-premium-",
            "a-sign-inhouse-",
            "a-sign-token-",
            "lisign-qualified-",
            "trustmarktoken-",
            "trustsign-"
        ];

        using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);

            var toRemove = new List<X509Certificate2>();

            foreach (var cert in store.Certificates)
            {
                // Matching uses the issuer, not the subject, so every certificate issued under
                // such a name is removed; a certificate whose issuer has no CN is skipped.
                string? cn = GetCommonName(cert.Issuer);

                if (cn != null)
                {
                    foreach (var prefix in acceptedCNprefixes)
                    {
                        if (cn.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            toRemove.Add(cert);
                            // Stopping at the first hit also keeps a certificate from being added
                            // to the removal list twice.
                            break; // No need to check other prefixes for this certificate
                        }
                    }
                }
            }

            foreach (var cert in toRemove)
            {
                try
                {
                    store.Remove(cert);
                    MetaLogging.Instance().LogMessage($"Removed cert: {cert.Subject}");
                }
                catch (Exception ex)
                {
                    // Catching per certificate keeps one failure from aborting the rest of the
                    // removals.
                    MetaLogging.Instance().LogWarning($"Failed to remove certificate {cert.Subject}: {ex.Message}");
                }
            }

            store.Close();
        }

        MetaLogging.Instance().LogMessage("RemoveCerts: End");
    }

    private static string? GetCommonName(string dn)
    {
        // Takes the first CN attribute from the left, up to the next comma, so "CN = Trustsign-CA
        // 1, O=Org" yields "Trustsign-CA 1" after Trim, which matches the "trustsign-" prefix.
        var match = Regex.Match(dn, @"CN\s*=\s*([^,]+)", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }
}
