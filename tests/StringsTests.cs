/*
 * Checks that Strings.Get answers in the UI culture's language, falls back to English, and that
 * every language answers every key.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Wind.Tests
{
    /// <summary>
    /// Runs Strings.Get under chosen UI cultures through In, which puts the thread's culture back
    /// even when Get throws. One test checks a regional culture and an unlisted one; the other
    /// reads the private Keys and Text fields by reflection and asks every language in Text for
    /// every key, failing on a null or empty answer.
    /// </summary>
    public class StringsTests
    {
        private static string In(string culture, string key)
        {
            CultureInfo before = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            try { return Strings.Get(key); }
            finally { Thread.CurrentThread.CurrentUICulture = before; }
        }

        [Fact]
        public void PicksTheLanguageOfTheUICultureAndFallsBackToEnglish()
        {
            // de-AT must give the German text, so a regional culture has to reach its language's
            // entry.
            Assert.Equal("Wind Client installieren", In("de-AT", "install"));
            Assert.Equal("Install Wind Client", In("ja", "install"));
        }

        [Fact]
        public void EveryLanguageAnswersEveryKey()
        {
            const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Static;
            var keys = (string[])typeof(Strings).GetField("Keys", hidden).GetValue(null);
            var text = (Dictionary<string, string[]>)typeof(Strings).GetField("Text", hidden).GetValue(null);
            foreach (string lang in text.Keys)
                foreach (string key in keys)
                    Assert.False(string.IsNullOrEmpty(In(lang, key)), lang + " has no text for " + key);
        }
    }
}
