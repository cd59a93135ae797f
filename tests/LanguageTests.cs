/*
 * Checks that RanLanguage switches Tr's translations and stores the choice in PlayerPrefs. The
 * prefs go to a throwaway file named through RAN_PLAYERPREFS, and Engine.Reset before and after
 * picks that file up and then drops the state.
 */
using System;
using System.IO;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace RanClient.Tests
{
    public class LanguageTests
    {
        /// <summary>
        /// The Thai text is also the key for Tr.T, so it comes back unchanged in Thai.
        /// </summary>
        const string Mail = "\n\nตอนนี้มีจดหมายใหม่รออยู่ {0} ฉบับ";

        [Fact]
        public void SwitchingLanguageChangesTextsAndIsKept()
        {
            string prefs = Path.Combine(Path.GetTempPath(), "ran-lang-" + Guid.NewGuid().ToString("N") + ".txt");
            Environment.SetEnvironmentVariable("RAN_PLAYERPREFS", prefs);
            Engine.Reset();
            try
            {
                RanLanguage.Set(RanLanguage.Thai);
                Assert.Equal(Mail, Tr.T(Mail));

                RanLanguage.Set(RanLanguage.English);
                Assert.False(Tr.IsThai);
                Assert.Equal("\n\nYou have {0} new mail waiting", Tr.T(Mail));
                Assert.Equal("en", PlayerPrefs.GetString(RanLanguage.PrefKey, ""));

                // An unknown language code falls back to Thai.
                RanLanguage.Set("xx");
                Assert.True(Tr.IsThai);
                Assert.Equal(Mail, Tr.T(Mail));
            }
            finally
            {
                Engine.Reset();
                File.Delete(prefs);
            }
        }
    }
}
