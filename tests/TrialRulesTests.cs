/*
 * Checks TrialRules: how days left and expiry come from a file copy and a registry copy of the
 * trial record, that a clock moved back ends the trial, and that records survive Format and Parse
 * while malformed text is refused.
 */
using System;
using Xunit;

namespace DiskSpaceViewer.Tests
{
    public class TrialRulesTests
    {
        /// <summary>
        /// A fixed UTC instant keeps the results independent of the real clock.
        /// </summary>
        static readonly DateTime Now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void AFreshStartHasEveryDay()
        {
            var s = TrialRules.Evaluate(null, null, Now, 14);
            Assert.Equal(14, s.DaysLeft);
            Assert.False(s.Expired);
            Assert.Equal(Now, s.Save.Start);
            Assert.Equal(Now, s.Save.LastRun);
        }

        [Fact]
        public void DaysLeftCountFromTheEarliestStartOfEitherCopy()
        {
            var file = new TrialRecord(Now.AddDays(-1), Now.AddDays(-1));
            var registry = new TrialRecord(Now.AddDays(-3.5), Now.AddHours(-1));
            var s = TrialRules.Evaluate(file, registry, Now, 14);
            // The earlier start wins: 14 days minus the 3.5 days already used leaves 10.5, which
            // is reported as 11.
            Assert.Equal(11, s.DaysLeft);
            Assert.Equal(Now.AddDays(-3.5), s.Save.Start);
            Assert.Equal(Now, s.Save.LastRun);
        }

        [Fact]
        public void TheTrialEndsOnItsLastDay()
        {
            // Exactly 14 days since the start leaves 0 days, and that counts as expired.
            var s = TrialRules.Evaluate(new TrialRecord(Now.AddDays(-14), Now.AddDays(-1)), null, Now, 14);
            Assert.Equal(0, s.DaysLeft);
            Assert.True(s.Expired);
        }

        [Fact]
        public void AClockSetBackEndsTheTrialAndKeepsTheNewestTime()
        {
            var newest = Now.AddDays(2);
            // A saved LastRun two days ahead of now means the clock went back.
            var s = TrialRules.Evaluate(new TrialRecord(Now.AddDays(-1), newest), null, Now, 14);
            Assert.True(s.Expired);
            Assert.Equal(newest, s.Save.LastRun);
            // Less than a day back is let through.
            Assert.False(TrialRules.Evaluate(new TrialRecord(Now.AddDays(-1), Now.AddHours(20)), null, Now, 14).Expired);
        }

        [Fact]
        public void RecordsRoundTripAndBrokenTextIsRefused()
        {
            var r = TrialRules.Parse(TrialRules.Format(new TrialRecord(Now.AddDays(-2), Now)));
            Assert.Equal(Now.AddDays(-2), r.Start);
            Assert.Equal(Now, r.LastRun);
            Assert.Equal(DateTimeKind.Utc, r.Start.Kind);

            Assert.Null(TrialRules.Parse(null));
            // The cases refused here are a first line other than 1, only two lines, a non-number,
            // a negative number, and a value as large as long.MaxValue.
            Assert.Null(TrialRules.Parse("2\n1\n2"));
            Assert.Null(TrialRules.Parse("1\n1"));
            Assert.Null(TrialRules.Parse("1\nx\n2"));
            Assert.Null(TrialRules.Parse("1\n-1\n2"));
            Assert.Null(TrialRules.Parse("1\n1\n" + long.MaxValue));
        }
    }
}
