using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DiskSpaceViewer
{
    // What one run's trial check says. Save is the record to write back: start time and the newest time seen.
    class TrialStatus { public bool Expired; public int DaysLeft; public TrialRecord Save; }

    /// <summary>
    /// Both times are UTC, as written by Parse and Evaluate.
    /// </summary>
    class TrialRecord
    {
        public DateTime Start, LastRun;

        public TrialRecord(DateTime start, DateTime lastRun)
        {
            Start = start;
            LastRun = lastRun;
        }
    }

    // A license server reply: the HTTP status (0 = no answer at all) and the parsed JSON body.
    class LicenseReply
    {
        public int Status; public Dictionary<string, object> Json;

        public LicenseReply(int status, Dictionary<string, object> json)
        {
            Status = status;
            Json = json;
        }
    }

    // What an activation attempt came to. The customer fields are "" when the server left them out.
    class ActivateResult { public bool Ok, WrongProduct; public string ActivationId, CustomerName, CustomerEmail, Error; }

    // All license decisions; License only does the network and file parts.
    static class LicenseRules
    {
        public const string Offline = "Couldn't reach the license server. Check your internet connection and try again.";
        public const string Unexpected = "The license server sent an answer Disk Space Viewer didn't understand. Please try again in a minute, and contact support if it keeps happening.";

        public static string ApiBase(bool sandbox)
        {
            return sandbox
                ? "https://sandbox-api.polar.sh/v1/customer-portal/license-keys/"
                : "https://api.polar.sh/v1/customer-portal/license-keys/";
        }

        // Polar's own "no key"; a different 404 is the server's.
        public static bool IsPolarNotFound(LicenseReply r)
        {
            // A 404 alone may come from something other than the key lookup. Only with error
            // "ResourceNotFound" is the key treated as unknown, which Recheck turns into removal.
            return r.Status == 404 && Str(r.Json, "error") == "ResourceNotFound";
        }

        public static string Pcs(int activations) { return activations == 1 ? "one PC" : activations + " PCs"; }

        // The org the key was checked against must be this build's: with none set, or a mismatch, a
        // key from another product must not go through.
        public static bool SavedKeyUsable(string savedOrg, string buildOrg)
        {
            // An empty saved org is never usable. Orgs compare ignoring case.
            return !string.IsNullOrEmpty(savedOrg) && string.Equals(savedOrg, buildOrg, StringComparison.OrdinalIgnoreCase);
        }

        public static ActivateResult Activate(LicenseReply r, string benefitId, int activations)
        {
            ActivateResult a = new ActivateResult();
            if (r.Status == 200)
            {
                // A 200 without an activation id leaves nothing to deactivate later, so it counts
                // as an unexpected reply.
                if (Str(r.Json, "id").Length == 0) { a.Error = Unexpected; return a; }
                Dictionary<string, object> keyInfo = Obj(r.Json, "license_key");
                a.ActivationId = Str(r.Json, "id");
                Dictionary<string, object> customer = Obj(keyInfo, "customer");
                a.CustomerName = Str(customer, "name");
                a.CustomerEmail = Str(customer, "email");
                // ActivationId is already filled when WrongProduct is set, so the caller can
                // release that activation.
                if (!SameBenefit(keyInfo, benefitId)) { a.WrongProduct = true; a.Error = "That key is for a different product. Use your Disk Space Viewer key from your Polar customer portal."; return a; }
                a.Ok = true;
            }
            else
                a.Error = ActivateError(r, activations);
            return a;
        }

        static string ActivateError(LicenseReply r, int activations)
        {
            string pcs = Pcs(activations);
            if (IsPolarNotFound(r)) return "That license key wasn't found. Copy it again exactly from your Polar customer portal (keys start with DSV-).";
            if (r.Status == 403 && Str(r.Json, "error") == "NotPermitted")
            {
                // A NotPermitted whose detail mentions "limit" gets the activation-limit message.
                // Any other NotPermitted gets the broader one.
                if (Str(r.Json, "detail").IndexOf("limit", StringComparison.OrdinalIgnoreCase) >= 0)
                    return LimitMessage(pcs);
                return "This key can't be activated on another PC. Either it's already active on " + pcs + " (deactivate it on a PC you no longer use: click the version label next to the app's title), or it is no longer active. Contact support if you think that's a mistake.";
            }
            if (r.Status == 422) return "That doesn't look like a license key. Copy it again from your Polar customer portal.";
            return ServerTrouble(r);
        }

        static string LimitMessage(string pcs) { return "This key is already active on " + pcs + ". Deactivate it on a PC you no longer use (click the version label next to the app's title), then try again."; }

        // A doubtful reply (offline, 5xx, another product's id, an unknown status) means keep.
        public static RecheckVerdict Recheck(LicenseReply r, string benefitId)
        {
            // A granted key for another benefit only yields Keep, never Remove.
            if (r.Status == 200 && Str(r.Json, "status") == "granted")
                return SameBenefit(r.Json, benefitId) ? RecheckVerdict.Valid : RecheckVerdict.Keep;
            return IsPolarNotFound(r) ? RecheckVerdict.Remove : RecheckVerdict.Keep;
        }

        // Null = this PC is off Polar's list (or was already).
        public static string Deactivate(LicenseReply r)
        {
            // Not-found counts as done: the server holds nothing left to release.
            if (r.Status == 204 || r.Status == 200 || IsPolarNotFound(r)) return null;
            return ServerTrouble(r);
        }

        static string ServerTrouble(LicenseReply r)
        {
            return r.Status == 0 ? Offline : "The license server replied with an error (" + r.Status + "). Please try again in a minute.";
        }

        // No benefit id in this build: any key of the organization counts.
        static bool SameBenefit(Dictionary<string, object> keyInfo, string benefitId)
        {
            return string.IsNullOrEmpty(benefitId) || string.Equals(Str(keyInfo, "benefit_id"), benefitId, StringComparison.OrdinalIgnoreCase);
        }

        // null unless the value is a JSON object.
        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string k)
        {
            object v;
            return d != null && d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null;
        }
        // "" when missing or null.
        public static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            // Convert.ToString also turns JSON numbers and booleans into text.
            return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : "";
        }
    }

    static class TrialRules
    {
        // How far the clock may go back before it counts as rolled back.
        public static readonly TimeSpan ClockSlack = TimeSpan.FromDays(1);

        // The earliest start and the newest run of either copy count.
        public static TrialStatus Evaluate(TrialRecord file, TrialRecord registry, DateTime nowUtc, int trialDays)
        {
            // With no readable copy, both times are now, so the trial starts on this run.
            DateTime start = nowUtc, newest = nowUtc;
            bool found = false;
            foreach (TrialRecord r in new[] { file, registry })
            {
                if (r == null) continue;
                // The first non-null copy replaces the now defaults even when later than now.
                // Taking the earliest start of either copy means deleting one copy doesn't restart
                // the trial.
                if (!found || r.Start < start) start = r.Start;
                if (!found || r.LastRun > newest) newest = r.LastRun;
                found = true;
            }

            TrialStatus s = new TrialStatus();
            // Rolled back when now is more than ClockSlack before the newest run or the start.
            // Example: newest run 10 days after start, clock set to 8 days after start gives 0
            // days left. A shift under a day is tolerated.
            bool rolledBack = nowUtc < newest - ClockSlack || nowUtc < start - ClockSlack;
            // Example with 14 trial days: start 3.5 days ago floors to 3 used, so 11 are left. On
            // day 14, 0 are left and the trial is expired. A clock just before start clamps to 0
            // used.
            int daysUsed = (int)Math.Floor((nowUtc - start).TotalDays);
            s.DaysLeft = rolledBack ? 0 : Math.Max(0, trialDays - Math.Max(0, daysUsed));
            s.Expired = s.DaysLeft == 0;
            // The newest time only moves forward; a run with an earlier clock keeps the old value.
            s.Save = new TrialRecord(start, nowUtc > newest ? nowUtc : newest);
            return s;
        }

        public static string DaysText(int days) { return days == 1 ? "1 day" : days + " days"; }

        public static string Format(TrialRecord r)
        {
            // Exactly three lines: version "1", start ticks, last-run ticks. Parse rejects
            // anything else.
            return "1\n" + r.Start.Ticks + "\n" + r.LastRun.Ticks;
        }

        public static TrialRecord Parse(string text)
        {
            if (text == null) return null;
            string[] p = text.Split('\n');
            long start, lastRun;
            if (p.Length != 3 || p[0] != "1" || !long.TryParse(p[1], out start) || !long.TryParse(p[2], out lastRun)) return null;
            // A DateTime can't be built from ticks outside this range, so such text counts as
            // unreadable.
            if (start < DateTime.MinValue.Ticks || start > DateTime.MaxValue.Ticks
                || lastRun < DateTime.MinValue.Ticks || lastRun > DateTime.MaxValue.Ticks) return null;
            return new TrialRecord(new DateTime(start, DateTimeKind.Utc), new DateTime(lastRun, DateTimeKind.Utc));
        }
    }

    // Kept in a file under %LOCALAPPDATA% and mirrored into the registry (HKCU), both DPAPI-protected.
    static class Trial
    {
        const string RegKey = "Software\\DiskSpaceViewer";
        const string RegValue = "State";
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DiskSpaceViewer.Trial.v1");

        static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiskSpaceViewer", "trial.dat"); }
        }

        // Under Expired the app opens the license prompt; Save is always written back, so the newest time seen only moves forward.
        public static TrialStatus Check()
        {
            // Both copies are read before either is rewritten.
            TrialStatus s = TrialRules.Evaluate(Read(ReadFile()), Read(ReadRegistry()), DateTime.UtcNow, ProductInfo.TrialDays);
            byte[] enc = Protect(TrialRules.Format(s.Save));
            // If protecting fails, nothing is written. The two writes fail independently, so one
            // copy can still be updated.
            if (enc != null)
            {
                try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)); File.WriteAllBytes(FilePath, enc); } catch { }
                try { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegKey)) key.SetValue(RegValue, enc, RegistryValueKind.Binary); } catch { }
            }
            return s;
        }

        static byte[] ReadFile()
        {
            try { return File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null; } catch { return null; }
        }

        static byte[] ReadRegistry()
        {
            try { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegKey)) return key == null ? null : key.GetValue(RegValue) as byte[]; } catch { return null; }
        }

        static TrialRecord Read(byte[] data)
        {
            if (data == null) return null;
            try { return TrialRules.Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser))); }
            catch { return null; }
        }

        static byte[] Protect(string text)
        {
            try { return ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.CurrentUser); }
            catch { return null; }
        }
    }
}
