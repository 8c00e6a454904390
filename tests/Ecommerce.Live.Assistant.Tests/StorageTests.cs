using Calabash.Common;
using System;
using System.IO;
using Xunit;

namespace Ecommerce.Live.Assistant.Tests
{
    public class StorageTests
    {
        private sealed class AppConfigure : IAppConfigure
        {
            public bool DebugModel => false;

            public string ApplicationDataPath { get; } = Path.Combine(Path.GetTempPath(), "storage-test-" + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void ValuesSurviveANewInstanceBySectionAndKey()
        {
            var configure = new AppConfigure();
            IApplicationStorage storage = new ApplicationStorage(configure);
            Assert.False(storage.GetValue("ReplayDownload", "FilePath", out _));

            storage.SetValue("ReplayDownload", "FilePath", "/videos/old");
            storage.SetValue("Danmu", "DingVoicePath", "ding.wav");
            storage.SetValue("ReplayDownload", "FilePath", "/videos/a=b");

            IApplicationStorage reread = new ApplicationStorage(configure);
            Assert.True(reread.GetValue("ReplayDownload", "FilePath", out var path));
            Assert.Equal("/videos/a=b", path);
            Assert.True(reread.GetValue("Danmu", "DingVoicePath", out var ding));
            Assert.Equal("ding.wav", ding);
            Assert.False(reread.GetValue("Danmu", "FilePath", out _));
            Directory.Delete(configure.ApplicationDataPath, true);
        }
    }
}
