/*
 * Handles licensing at startup: the trial is checked, then a DPAPI-protected license file is
 * loaded. A saved key lets the app run and is re-checked against the server in the background at
 * most weekly. Without one, the remaining trial days are used, or the activation dialog opens once
 * the trial has ended. Activation and deactivation post JSON to the license API on worker threads,
 * pass the reply to LicenseRules, and report back through BeginInvoke. The key and customer fields
 * are shared static state guarded by Sync, and Save and Forget keep the file in step with them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DiskSpaceViewer
{
    // The parts of licensing that depend on the network, Polar's website and this PC's files.
    // The decisions themselves are in LicenseRules and TrialRules.

    static class License
    {
        /// <summary>
        /// Load rejects any file whose first line differs from this value, so changing it makes
        /// every saved license unreadable and asks for activation again.
        /// </summary>
        const string FileFormat = "2";
        /// <summary>
        /// Ends with a slash: Post appends the action, e.g. ".../license-keys/activate".
        /// </summary>
        static readonly string Api = LicenseRules.ApiBase(ProductInfo.PolarSandbox);
        static readonly TimeSpan RecheckEvery = TimeSpan.FromDays(7);
        /// <summary>
        /// The same entropy must be used by Save and Load. It differs from the trial's, so neither
        /// file can be decrypted as the other.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DiskSpaceViewer.License.v1");

        /// <summary>
        /// Guards Key, ActivationId, Org, the customer fields and lastChecked, which worker threads
        /// write and the UI thread reads.
        /// </summary>
        static readonly object Sync = new object();
        public static string Key, ActivationId, Org, CustomerName, CustomerEmail;
        /// <summary>
        /// UTC time of the last confirmed server check. MinValue means never, which makes the next
        /// startup recheck.
        /// </summary>
        static DateTime lastChecked = DateTime.MinValue;

        // -1 when licensed (or no license is needed), otherwise the trial days left.
        public static int TrialDaysLeft = -1;

        /// <summary>
        /// With an empty organization id, EnsureActivated and ShowInfo skip all licensing.
        /// </summary>
        public static bool Required { get { return ProductInfo.OrganizationId.Length > 0; } }

        static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiskSpaceViewer", "license.dat"); }
        }

        static int D(int px) { return Theme.D(px); }

        // Called once at startup, before any window exists. False means close now.
        public static bool EnsureActivated()
        {
            if (!Required)
                return true; // built without a Polar org id: license check is off
            TrialStatus trial = Trial.Check(); // also records today as the newest time seen (the clock-rollback guard)
            if (Load())
            {
                // The recheck does not block startup. A key the server has since removed still
                // works for this run, because Forget only clears it for later starts.
                if (DateTime.UtcNow - lastChecked > RecheckEvery)
                    RecheckInBackground();
                return true;
            }
            if (!trial.Expired)
            {
                TrialDaysLeft = trial.DaysLeft;
                return true;
            }
            // trial was already used above, so here it is non-null and expired, and the dialog
            // uses the trial-ended wording. Returns true only after a successful activation.
            return ShowActivate(null, trial != null && trial.Expired);
        }

        public static bool ShowActivate(IWin32Window owner, bool trialEnded)
        {
            const int pField = 104;
            Panel panel = new Panel { Height = D(pField), BackColor = Theme.Panel };
            Label keyLabel = new Label { Text = "License key", AutoSize = true, ForeColor = Theme.Dim, BackColor = Theme.Panel, Location = new Point(0, 0) };
            TextBox box = new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Panel2, ForeColor = Theme.Text,
                Font = new Font("Consolas", 11f), Location = new Point(0, D(22))
            };
            Label status = new Label { AutoSize = false, ForeColor = Color.FromArgb(255, 140, 120), BackColor = Theme.Panel, Location = new Point(0, D(58)), UseMnemonic = false };
            panel.Controls.AddRange(new Control[] { keyLabel, box, status });
            // Keeps the key box and status label 22 scaled pixels narrower than the panel, and
            // lets the status fill the height below its top.
            panel.Resize += delegate
            {
                box.Width = panel.Width - D(22);
                status.Size = new Size(panel.Width - D(22), panel.Height - status.Top);
            };

            // Standard order: Cancel on the left, then secondary, then the primary action on the right.
            string[] buttons = new string[] { owner == null ? "Quit" : "Cancel", "Buy a license", "Activate" };
            using (ThemedDialog win = ThemedDialog.Create(owner, "Disk Space Viewer - Activate",
                trialEnded ? "Your free trial has ended" : "Activate Disk Space Viewer",
                (trialEnded ? "Thanks for trying Disk Space Viewer! To keep using it, buy a license, then activate it here.\n" : "")
                + "Paste your license key. It's in your Polar customer portal"
                + (ProductInfo.PortalUrl.Length > 0 ? " (" + ProductInfo.PortalUrl + ")" : "")
                + ": sign in with your purchase email. Each key works on " + ActivationsText() + ".\n"
                + "Don't have one yet? Click Buy a license.",
                "info", buttons, defaultButton: 2, cancelButton: 0, // Escape = no thanks
                form: panel))
            {
                win.Buttons[1].SetColors(Theme.Accent3, Theme.Accent1);
                win.Shown += delegate { box.Focus(); };

                bool busy = false;
                // While a request is running, closing is refused unless Windows is shutting down,
                // so the reply never arrives for a closed dialog.
                win.FormClosing += (s, e) => { if (busy && e.CloseReason != CloseReason.WindowsShutDown) e.Cancel = true; };
                // Returning true lets the dialog close and false keeps it open. The indexes are 0
                // Quit/Cancel, 1 Buy, 2 Activate.
                win.Clicking = delegate (int i)
                {
                    if (busy) return false;
                    if (i == 1) { OpenBuyPage(win); return false; }
                    if (i != 2) return true;                   // cancel: just close

                    string key = box.Text.Trim();
                    if (key.Length == 0) { status.Text = "Paste your license key first."; box.Focus(); return false; }
                    // Every input stays disabled until the reply is handled on the UI thread.
                    foreach (GlowButton b in win.Buttons) b.Enabled = false;
                    box.Enabled = false;
                    status.ForeColor = Theme.Dim; status.Text = "Checking your key...";
                    win.Cursor = Cursors.WaitCursor;
                    busy = true;
                    ThreadPool.QueueUserWorkItem(_ => // the server can take seconds - keep the window responsive
                    {
                        string err = Activate(key);
                        try
                        {
                            // The result is marshalled back to the UI thread. The catch covers a
                            // window whose handle is already gone.
                            win.BeginInvoke(new MethodInvoker(delegate
                            {
                                busy = false;
                                win.Cursor = Cursors.Default;
                                // Result 2 is what ShowActivate checks, and TrialDaysLeft -1 marks
                                // the app as licensed.
                                if (err == null) { TrialDaysLeft = -1; win.Result = 2; win.Close(); return; }
                                foreach (GlowButton b in win.Buttons) b.Enabled = true;
                                box.Enabled = true;
                                status.ForeColor = Color.FromArgb(255, 140, 120);
                                status.Text = err;
                                box.Focus(); box.SelectAll();
                            }));
                        }
                        catch { }
                    });
                    return false;
                };

                // owner is null at startup, so the dialog opens without a parent and the button
                // reads Quit.
                win.ShowDialog(owner);
                return win.Result == 2;
            }
        }

        // Help > Activation
        public static void ShowInfo(Form owner)
        {
            if (!Required)
            {
                ThemedDialog.Info(owner, "License", "No license needed for this build",
                    "This copy was built without a Polar organization ID in product.json, so the license check is off.", "info");
                return;
            }
            string key, name, email;
            // The fields are copied under the lock so that a background recheck or Forget can't
            // change them halfway through.
            lock (Sync) { key = Key; name = CustomerName; email = CustomerEmail; }
            if (key == null) { ShowActivate(owner, false); return; }

            // Example: a name with an email gives "Ann  (a@x)", only an email gives "a@x", and
            // neither gives "", so the line is left out.
            string who = string.IsNullOrEmpty(name) ? email : name + (string.IsNullOrEmpty(email) ? "" : "  (" + email + ")");
            int choice = ThemedDialog.Ask(owner, "License", "Disk Space Viewer is activated",
                (string.IsNullOrEmpty(who) ? "" : "Licensed to " + who + "\n")
                + "Key: " + MaskKey(key)
                + "\n\nMoving to a new PC? Deactivate it here first so the key is free to use there.",
                null, "success", new[] { "Deactivate this PC", "Close" }, defaultButton: 1, cancelButton: 1);
            // Only "Deactivate this PC" (index 0) goes on. Close and Escape both return 1.
            if (choice != 0)
                return;

            if (ThemedDialog.Ask(owner, "Deactivate", "Deactivate Disk Space Viewer on this PC?",
                "Disk Space Viewer will close, and will ask for a key the next time it starts. You can use the same key again here or on another PC.",
                null, "warning", new[] { "Deactivate", "Cancel" }, defaultButton: 1, cancelButton: 1) != 0)
                return;

            // The owner form is disabled while the request runs on a pool thread, and is
            // re-enabled in the callback.
            owner.Enabled = false; owner.Cursor = Cursors.WaitCursor;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string err = Deactivate();
                try
                {
                    owner.BeginInvoke(new MethodInvoker(delegate
                    {
                        owner.Enabled = true; owner.Cursor = Cursors.Default;
                        if (err != null)
                            ThemedDialog.Info(owner, "Deactivate", "Couldn't deactivate", err, "warning");
                        else
                        {
                            ThemedDialog.Info(owner, "Deactivate", "Deactivated", "This PC no longer uses your key. Disk Space Viewer will close now.", "success");
                            owner.Close();
                        }
                    }));
                }
                catch { }
            });
        }

        static string ActivationsText()
        {
            return LicenseRules.Pcs(ProductInfo.Activations);
        }

        static string MaskKey(string k)
        {
            // Example: a 20-character key shows 8 bullets plus its last 6 characters. Keys of 8
            // characters or fewer are shown whole.
            return k.Length > 8 ? new string('•', 8) + k.Substring(k.Length - 6) : k;
        }

        static void OpenBuyPage(IWin32Window owner)
        {
            if (ProductInfo.BuyUrl.Length > 0) { OpenUrl(ProductInfo.BuyUrl, owner); return; }
            ThemedDialog.Info(owner, "Buy a license", "Buying isn't set up in this build",
                ProductInfo.SupportEmail.Length > 0
                    ? "This copy has no purchase link. Email " + ProductInfo.SupportEmail + " to get a license key."
                    : "This copy has no purchase link. Please contact the seller for a license key.", "info");
        }

        static void OpenUrl(string url, IWin32Window owner)
        {
            if (string.IsNullOrEmpty(url)) return;
            // With shell execute the URL opens in the default browser. On failure the URL is shown
            // so it can be copied.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { ThemedDialog.Info(owner, "Could not open", "Couldn't open your browser", url + "\n\n" + ex.Message, "warning"); }
        }

        // Network - background thread
        static string Activate(string key)
        {
            LicenseReply r = Post("activate", Body("key", key, "label", Environment.MachineName));
            ActivateResult a = LicenseRules.Activate(r, ProductInfo.BenefitId, ProductInfo.Activations);
            // The server has already created an activation for a key of a different benefit, so it
            // is released at once and the error is returned. The reply to that release is ignored.
            if (a.WrongProduct) { Post("deactivate", Body("key", key, "activation_id", a.ActivationId)); return a.Error; }
            if (!a.Ok) return a.Error;
            // The fields and lastChecked are set and saved under one lock, so the file always
            // matches memory.
            lock (Sync) { Key = key; ActivationId = a.ActivationId; Org = ProductInfo.OrganizationId; CustomerName = a.CustomerName; CustomerEmail = a.CustomerEmail; lastChecked = DateTime.UtcNow; Save(); }
            return null;
        }

        static string Deactivate()
        {
            string key, activation;
            lock (Sync) { key = Key; activation = ActivationId; }
            // LicenseRules.Deactivate also treats Polar's not-found as success, so an activation
            // removed elsewhere is still forgotten locally.
            string err = LicenseRules.Deactivate(Post("deactivate", Body("key", key, "activation_id", activation)));
            if (err != null) return err;
            Forget(key);
            return null;
        }

        // Background re-validation — the grace period: an existing valid key is never disturbed by a marginal reply
        static void RecheckInBackground()
        {
            string key, activation;
            lock (Sync) { key = Key; activation = ActivationId; }
            // A background thread, so a slow or hanging request doesn't keep the process alive on
            // exit.
            new Thread(delegate()
            {
                try
                {
                    LicenseReply r = Post("validate", Body("key", key, "activation_id", activation));
                    switch (LicenseRules.Recheck(r, ProductInfo.BenefitId))
                    {
                        case RecheckVerdict.Valid:
                            // If the key was replaced or removed while the request ran, the reply
                            // is about a stale key and nothing is saved.
                            lock (Sync) { if (Key == key) { lastChecked = DateTime.UtcNow; Save(); } }
                            break;
                        case RecheckVerdict.Remove:
                            // Forget clears the state only if the key is still the one that was
                            // checked.
                            Forget(key);
                            break;
                        default: break; // maybe offline / server hiccup
                    }
                }
                catch { } // no internet, etc.
            }) { IsBackground = true }.Start();
        }

        // Wire: JSON over HTTPS
        static string Body(params string[] pairs)
        {
            Dictionary<string, object> o = new Dictionary<string, object> { { "organization_id", ProductInfo.OrganizationId } };
            // Pairs are read two at a time and an odd trailing item is ignored. Null values become
            // "". Example: Body("key","K","label",null) gives {"organization_id":..., "key":"K",
            // "label":""}.
            for (int i = 0; i + 1 < pairs.Length; i += 2) o[pairs[i]] = pairs[i + 1] ?? "";
            return new JavaScriptSerializer().Serialize(o);
        }

        static LicenseReply Post(string action, string json)
        {
            try
            {
                // The |= adds TLS 1.2 to the process-wide protocol set without removing protocols
                // already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; // .NET Framework needs this for modern TLS
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Api + action);
                req.Method = "POST"; req.Accept = "application/json"; req.ContentType = "application/json";
                req.UserAgent = "DiskSpaceViewer/" + MainForm.AppVersion;
                // Timeout is in milliseconds, so 20 seconds.
                req.Timeout = 20000;
                byte[] data = Encoding.UTF8.GetBytes(json);
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    return new LicenseReply((int)resp.StatusCode, Parse(resp));
            }
            catch (WebException wex)
            {
                HttpWebResponse resp = wex.Response as HttpWebResponse;
                // Non-success statuses arrive as WebException. Their status and body are still
                // parsed, so LicenseRules can see codes such as 404 ResourceNotFound or 403
                // NotPermitted.
                if (resp != null) using (resp) return new LicenseReply((int)resp.StatusCode, Parse(resp));
                // Status 0 means no answer at all, which LicenseRules reports as the Offline
                // message and a recheck treats as keep.
                return new LicenseReply(0, null); // offline / DNS / timeout
            }
            catch { return new LicenseReply(0, null); }
        }

        /// <summary>
        /// Returns null for an empty or unreadable body, or for JSON that isn't an object.
        /// LicenseRules.Str and Obj accept null.
        /// </summary>
        static Dictionary<string, object> Parse(HttpWebResponse resp)
        {
            try
            {
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return new JavaScriptSerializer().DeserializeObject(r.ReadToEnd()) as Dictionary<string, object>;
            }
            catch { return null; } // 204 No Content / empty body
        }

        // Persistence
        static bool Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return false;
                // CurrentUser scope means only the same Windows user can decrypt the file. Any
                // failure, a copied or damaged file included, ends in the catch and returns false.
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
                string[] p = Encoding.UTF8.GetString(plain).Split('\n');
                // The layout is: format, key, activation id, org, name, email, ticks. It needs at
                // least seven lines, a matching format and a non-empty key.
                if (p.Length < 7 || p[0] != FileFormat || p[1].Length == 0) return false;
                if (!LicenseRules.SavedKeyUsable(p[3], ProductInfo.OrganizationId)) return false; // fails safe if this build has no org id
                lock (Sync)
                {
                    Key = p[1]; ActivationId = p[2]; Org = p[3]; CustomerName = p[4]; CustomerEmail = p[5];
                    // An unparseable timestamp becomes MinValue, which triggers a recheck on this
                    // start.
                    long t; lastChecked = long.TryParse(p[6], out t) ? new DateTime(t, DateTimeKind.Utc) : DateTime.MinValue;
                }
                return true;
            }
            catch { return false; }
        }

        static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The customer fields are cleaned because '\n' separates the fields. A stray
                // newline would shift every later field on Load.
                string payload = string.Join("\n", new[] { FileFormat, Key, ActivationId, Org, Clean(CustomerName), Clean(CustomerEmail), lastChecked.Ticks.ToString() });
                File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(payload), Entropy, DataProtectionScope.CurrentUser));
            }
            catch { } // a read-only profile shouldn't stop the app
        }

        /// <summary>
        /// null becomes "", and CR and LF each become a space.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace("\n", " ").Replace("\r", " "); }

        /// <summary>
        /// Takes the key the caller saw, so a late recheck can't wipe a key activated since.
        /// </summary>
        static void Forget(string key)
        {
            lock (Sync)
            {
                if (Key != key) return; // already changed
                CustomerEmail = null; CustomerName = null; Org = null; ActivationId = null; Key = null;
                // The file is deleted inside the lock, so a concurrent Save can't interleave
                // between clearing the fields and deleting the file.
                try { File.Delete(FilePath); } catch { }
            }
        }
    }
}
