/*
 * Unit tests that pin the output of the Kit helpers: wording for counts and repeats, date labels
 * relative to a fixed "now", shortening of processor names, link building, name masking and
 * command-line option lookup. Each assertion calls one static helper directly, so the tests share
 * no state and need no order.
 */
using System;
using System.Collections.Generic;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.CrashAnalyzer.Tests {
    public class KitTests {
        [Fact]
        public void WordingRules() {
            Assert.Equal("1 crash", Txt.Count(1, "crash", "crashes"));
            Assert.Equal("0 crashes", Txt.Count(0, "crash", "crashes"));
            Assert.Equal("twice", Txt.Times(2));

            // A fixed "now" keeps the labels stable; the cases step back by hours, a day, a month
            // and a year, crossing the year boundary.
            var now = new DateTime(2026, 12, 15, 15, 10, 0);
            Assert.Equal("Today 09:05", Txt.When(new DateTime(2026, 12, 15, 9, 5, 0), now));
            Assert.Equal("Yesterday 21:47", Txt.When(new DateTime(2026, 12, 14, 21, 47, 0), now));
            Assert.Equal("Nov 3, 08:00", Txt.When(new DateTime(2026, 11, 3, 8, 0, 0), now));
            Assert.Equal("Dec 30 2025", Txt.Date(new DateTime(2025, 12, 30), now));

            Assert.Equal("Intel Core i7-10700K", Txt.Cpu("Intel Core i7-10700K @ 3.80GHz"));
            // Trademark marks and the "CPU @ clock" tail must both go, not just the clock suffix.
            Assert.Equal("Intel Core i5-8250U", Txt.Cpu("Intel(R) Core(TM) i5-8250U CPU @ 1.60GHz"));
        }

        [Fact]
        public void SiteLinksEscapeAndLeaveOutEmptyValues() {
            // Names and values are passed as flat alternating arguments; the null and empty values
            // must be left out of the link, and the space and ampersand percent-encoded.
            Dictionary<string, string> p = SiteLinks.P("maker", "ASUS", "model", "ROG Strix G15 & more", "type", null, "form", "");
            Assert.Equal("https://lanmelio.com/go/battery?maker=ASUS&model=ROG%20Strix%20G15%20%26%20more", SiteLinks.Go("battery", p));
            Assert.Equal("https://lanmelio.com/go/thermal-paste", SiteLinks.Go("thermal-paste", null));
            Assert.Empty(SiteLinks.Machine(null));
        }

        [Fact]
        public void PrivacyMasksUserAndComputerNames() {
            string user = Environment.UserName, pc = Environment.MachineName;
            // The user name is upper-cased here, so masking has to match regardless of case.
            string masked = Privacy.Mask(@"C:\Users\" + user.ToUpperInvariant() + @"\game.exe on " + pc);
            Assert.Equal(@"C:\Users\[user]\game.exe on [computer]", masked);
        }

        [Fact]
        public void OptionTakesTheValueAfterIt() {
            // Option names match regardless of case, and an option with nothing after it yields
            // null.
            Assert.Equal("out.html", KitProgram.Option(new[] { "--demo", "--EXPORT", "out.html" }, "--export"));
            Assert.Null(KitProgram.Option(new[] { "--demo", "--export" }, "--export"));
            Assert.True(KitProgram.HasFlag(new[] { "--Demo" }, "--demo"));
        }
    }
}
