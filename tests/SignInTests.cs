/*
 * Checks that a sign-in is kept in a cache file and seen by any STPSend built with the same cache
 * path and policy, and that signing out removes it for instances created afterwards.
 */
using STPSendLibrary;
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace STPSendLibrary.Tests
{
    public class SignInTests
    {
        [Fact]
        public async Task SignInLastsAcrossInstancesWithTheSameCacheUntilSignOut()
        {
            string cachePath = Path.GetTempFileName();
            STPSend first = PayEventTests.Init(cachePath: cachePath);
            Assert.True(await first.MySignIn2());
            Assert.Equal("Successfully signed in", first.SendString());

            STPSend second = PayEventTests.Init(cachePath: cachePath);
            Assert.True(await second.MyIsSignedIn(), second.SendString());
            Assert.Contains("Name: " + Environment.UserName, second.SendString());
            // An instance with a different policy over the same cache is not signed in.
            Assert.False(await PayEventTests.Init(policy: "B2C_1_other", cachePath: cachePath).MyIsSignedIn());

            string result = "";
            second.SignOut(ref result);
            Assert.Equal("Successfully signed out.", result);
            // A fresh instance confirms the sign-out reached the shared cache.
            STPSend third = PayEventTests.Init(cachePath: cachePath);
            Assert.False(await third.MyIsSignedIn());
            Assert.StartsWith("No User Logged In", third.SendString());
        }
    }
}
