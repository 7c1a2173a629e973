/*
 * Turning the Accelerator remodel off drops one bit from AttachmentTracks: the default 15 becomes
 * 3 | 8 = 11, so Accelerator's bit is 4, and AnyTrack stays true. The finally block reconfigures
 * from an empty config, restoring the shared static settings to 15 for later tests.
 */
using BepInEx.Configuration;
using ProjectOrbitalRing.Rendering;
using Xunit;

namespace ProjectOrbitalRing.Tests
{
    public class RemodelSettingsTests
    {
        [Fact]
        public void DisabledRemodelsDropTheirAttachmentBits()
        {
            var config = new ConfigFile();
            config.Bind("Remodels", "Accelerator", true, "").Value = false;
            RemodelSettings.Configure(config);
            try
            {
                Assert.Equal(3 | 8, RemodelSettings.AttachmentTracks);
                Assert.True(RemodelSettings.AnyTrack);
            }
            finally
            {
                RemodelSettings.Configure(new ConfigFile());
            }
            Assert.Equal(15, RemodelSettings.AttachmentTracks);
        }
    }
}
