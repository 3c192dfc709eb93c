/*
 * Checks how LicenseRules turns a reply, an HTTP status with a parsed JSON dictionary, into
 * activation results, recheck verdicts and deactivation errors, and whether a saved key fits this
 * build. A status of 0 with no body yields the Offline message or a Keep verdict in every case
 * shown.
 */
using System.Collections.Generic;
using Xunit;

namespace DiskSpaceViewer.Tests
{
    public class LicenseRulesTests
    {
        /// <summary>
        /// Reads the pairs two at a time as key and value; an odd trailing item is dropped.
        /// </summary>
        static LicenseReply Reply(int status, params object[] pairs)
        {
            var json = new Dictionary<string, object>();
            for (int i = 0; i + 1 < pairs.Length; i += 2) json[(string)pairs[i]] = pairs[i + 1];
            return new LicenseReply(status, json);
        }

        /// <summary>
        /// The nested key object: a benefit id and a customer with a name and an email.
        /// </summary>
        static Dictionary<string, object> KeyInfo(string benefit)
        {
            return new Dictionary<string, object>
            {
                { "benefit_id", benefit },
                { "customer", new Dictionary<string, object> { { "name", "Ann" }, { "email", "ann@example.org" } } },
            };
        }

        [Fact]
        public void ActivationOutcomes()
        {
            // The key's benefit "B" matches the expected "b", so the comparison ignores case; the
            // 3 is the PC count quoted in refusal text.
            var ok = LicenseRules.Activate(Reply(200, "id", "act-1", "license_key", KeyInfo("B")), "b", 3);
            Assert.True(ok.Ok);
            Assert.Equal("act-1", ok.ActivationId);
            Assert.Equal("Ann", ok.CustomerName);
            Assert.Equal("ann@example.org", ok.CustomerEmail);

            // Another product's key: refused, with the activation id kept so it can be released.
            var other = LicenseRules.Activate(Reply(200, "id", "act-2", "license_key", KeyInfo("other")), "b", 3);
            Assert.False(other.Ok);
            Assert.True(other.WrongProduct);
            Assert.Equal("act-2", other.ActivationId);
            Assert.Contains("different product", other.Error);

            // With no id the reply is unexpected, not a product mismatch.
            var noId = LicenseRules.Activate(Reply(200, "license_key", KeyInfo("b")), "b", 3);
            Assert.False(noId.Ok);
            Assert.False(noId.WrongProduct);
            Assert.Equal(LicenseRules.Unexpected, noId.Error);
        }

        [Fact]
        public void EachRefusalHasItsOwnMessage()
        {
            Assert.Contains("wasn't found", LicenseRules.Activate(Reply(404, "error", "ResourceNotFound"), "b", 3).Error);
            // The limit detail is found whatever its case, and the count passed in is quoted; with
            // a count of 1 and another detail the wording differs.
            Assert.StartsWith("This key is already active on 3 PCs.",
                LicenseRules.Activate(Reply(403, "error", "NotPermitted", "detail", "Activation LIMIT reached"), "b", 3).Error);
            Assert.StartsWith("This key can't be activated on another PC. Either it's already active on one PC",
                LicenseRules.Activate(Reply(403, "error", "NotPermitted", "detail", "revoked"), "b", 1).Error);
            // A 422 with no body means the text is not shaped like a key.
            Assert.Contains("doesn't look like a license key", LicenseRules.Activate(Reply(422), "b", 3).Error);
            // A 404 that isn't Polar's own, and a 403 of another kind, are the server's trouble.
            Assert.Contains("(404)", LicenseRules.Activate(Reply(404, "error", "Other"), "b", 3).Error);
            Assert.Contains("(403)", LicenseRules.Activate(Reply(403), "b", 3).Error);
            Assert.Equal(LicenseRules.Offline, LicenseRules.Activate(new LicenseReply(0, null), "b", 3).Error);
        }

        [Fact]
        public void RecheckRemovesOnlyOnPolarsNotFound()
        {
            // Valid needs both a granted status and the same benefit, compared without case;
            // anything else the server says is kept rather than removed.
            Assert.Equal(RecheckVerdict.Valid, LicenseRules.Recheck(Reply(200, "status", "granted", "benefit_id", "B"), "b"));
            Assert.Equal(RecheckVerdict.Keep, LicenseRules.Recheck(Reply(200, "status", "granted", "benefit_id", "x"), "b"));
            Assert.Equal(RecheckVerdict.Keep, LicenseRules.Recheck(Reply(200, "status", "revoked", "benefit_id", "b"), "b"));
            Assert.Equal(RecheckVerdict.Remove, LicenseRules.Recheck(Reply(404, "error", "ResourceNotFound"), "b"));
            // A bare 404, or no reply, is not enough to remove the key.
            Assert.Equal(RecheckVerdict.Keep, LicenseRules.Recheck(Reply(404), "b"));
            Assert.Equal(RecheckVerdict.Keep, LicenseRules.Recheck(new LicenseReply(0, null), "b"));
        }

        [Fact]
        public void DeactivationIsDoneWhenTheServerHoldsNothing()
        {
            // 204, or the not-found error, both mean there is nothing left to release.
            Assert.Null(LicenseRules.Deactivate(new LicenseReply(204, null)));
            Assert.Null(LicenseRules.Deactivate(Reply(404, "error", "ResourceNotFound")));
            Assert.Equal(LicenseRules.Offline, LicenseRules.Deactivate(new LicenseReply(0, null)));
            // Other failures carry their status code in the message.
            Assert.Contains("(500)", LicenseRules.Deactivate(Reply(500)));
        }

        [Fact]
        public void ASavedKeyCountsOnlyForThisBuildsOrganisation()
        {
            // Organisation ids compare without case; empty or missing ones never count.
            Assert.True(LicenseRules.SavedKeyUsable("ORG-1", "org-1"));
            Assert.False(LicenseRules.SavedKeyUsable("org-2", "org-1"));
            Assert.False(LicenseRules.SavedKeyUsable("", ""));
            Assert.False(LicenseRules.SavedKeyUsable(null, "org-1"));
        }
    }
}
