using System;
using System.IO;
using Host;
using Xunit;

namespace LantaTix.Tests.App
{
    /// <summary>
    /// One phone per test run: the app is started once from MainActivity, in a fresh home folder,
    /// with the cloud pointed at this machine.
    /// </summary>
    public class PhoneFixture
    {
        public PhoneFixture()
        {
            Home = Directory.CreateTempSubdirectory("lantatix-tests").FullName;
            Environment.SetEnvironmentVariable("LANTATIX_HOME", Home);
            foreach (var setting in new[] { "LANTATIX_APPS_BASE", "LANTATIX_AUTH_BASE" })
                Environment.SetEnvironmentVariable(setting, Environment.GetEnvironmentVariable(setting) ?? "http://127.0.0.1:9/");
            Phone.Launch(typeof(MainActivity).Assembly);
        }

        public string Home { get; }

        /// <summary>Presses back until the main screen shows, as a user returning to it would.</summary>
        public void BackToMain()
        {
            while (!(Phone.Current is MainActivity))
                Phone.Back();
        }
    }

    [CollectionDefinition("Phone")]
    public class PhoneCollection : ICollectionFixture<PhoneFixture>
    {
    }
}
