/*
 * Tests four client helpers that run without any WPF type: a settings store that is written by one
 * instance and read back by another, the lookup of multi-site groups, the per-camera frame-rate
 * average and the video-loss timeout. Before touching stored settings, each test points
 * XDG_CONFIG_HOME at a new temp folder, so it starts from an empty store and leaves nothing for
 * other tests. The frame-rate and video-loss tests depend on real time and wait on the clock or on
 * a signalled event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SafeGuard.Utilities;
using SafeGuard.WPF.UI;
using SafeGuard.WPFClient;
using Xunit;

namespace SafeGuard.Tests
{
    /// <summary>
    /// The client's settings store, frame counter and video-loss watch (SafeGuard.WPFClient), which touch no WPF type.
    /// </summary>
    public class ClientTests
    {
        [Fact]
        public void LocalSavedSettings_ReadsBackEachKindOfValue_AcrossInstances()
        {
            // A new config folder is what makes the first Exists call false, because nothing has
            // been written there yet.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "sgconfig_" + Guid.NewGuid().ToString("N")));
            ClientOptionsDataItem options = new ClientOptionsDataItem();
            options.ShowFPS = true;
            List<string[]> filename = new List<string[]> { new string[] { "Field", "CameraName" } };
            LocalSavedSettings writer = new LocalSavedSettings();
            Assert.False(writer.Exists(LocalSavedSettings.SettingCategory.ClientOptions));

            writer.Set(LocalSavedSettings.SettingCategory.ClientOptions, options);
            writer.Set(LocalSavedSettings.SettingCategory.SelectedCamera, 5);
            writer.Set("SG0001_" + LocalSavedSettings.SettingCategory.CustomizedClipFilename, filename);

            LocalSavedSettings reader = new LocalSavedSettings();
            object value;
            Assert.True(reader.Exists(LocalSavedSettings.SettingCategory.ClientOptions));
            Assert.True(reader.Get("ClientOptions", out value));
            Assert.True(((ClientOptionsDataItem)value).ShowFPS);
            Assert.True(reader.Get(LocalSavedSettings.SettingCategory.SelectedCamera, out value));
            Assert.Equal(5, value);
            Assert.True(reader.Get("SG0001_CustomizedClipFilename", out value));
            Assert.Equal("CameraName", ((List<string[]>)value)[0][1]);
            // A key that was never written gives false and leaves the out value null.
            Assert.False(reader.Get("absent", out value));
            Assert.Null(value);
        }

        [Fact]
        public void MultiSiteGroup_GivesSitesAndChannelAssignments_FromStoredGroup()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "sgconfig_" + Guid.NewGuid().ToString("N")));
            UILoginParameters login = new UILoginParameters();
            login.ConnectionInfo.SiteName = "Home";
            login.ConnectionInfo.SerialNumber = "SG0001";
            login.SiteIndex = 4;
            // The group as a site manager writes it: { group, site, camera } rows and each site's login.
            ConfigurationStorage storage = new ConfigurationStorage();
            storage.ApplicationName = "WPFCLIENT";
            storage.AutoSave = true;
            // The last row repeats site "Home" for group "Lobby" with camera 5. The "Unknown site"
            // row has no entry in MultiSiteLogins.
            storage.Set("MultiSiteGroups", new List<string[]>
            {
                new string[] { "Lobby", "Home", "3" },
                new string[] { "Other", "Home", "7" },
                new string[] { "Lobby", "Unknown site", "1" },
                new string[] { "Lobby", "Home", "5" }
            });
            storage.Set("MultiSiteLogins", new Dictionary<string, UILoginParameters> { { "Home", login } });
            MultiSiteManager groups = new MultiSiteManager();

            // "Lobby" names "Home" twice and "Unknown site" once. Only sites that have a stored
            // login count, and a repeated site counts once, so the result holds a single site at
            // key 0.
            Dictionary<int, UILoginParameters> sites = groups.GetSites("Lobby");
            Assert.Single(sites);
            Assert.Equal("SG0001", sites[0].ConnectionInfo.SerialNumber);
            // The stored login had SiteIndex 4, but the returned one is expected to read -1.
            Assert.Equal(-1, sites[0].SiteIndex);
            Dictionary<int, Dictionary<int, int>> channels = groups.GetCameraAssigments("Lobby", sites);
            // Cameras for site 0 are numbered in row order: slot 0 gets camera 3 and slot 1 gets
            // camera 5. The "Other" row (camera 7) and the unknown site's row are left out.
            Assert.Equal(new Dictionary<int, int> { { 0, 3 }, { 1, 5 } }, channels[0]);
        }

        [Fact]
        public void FramesPerSecond_AveragesFramesPerCamera()
        {
            FramesPerSecond fps = new FramesPerSecond();
            for (int i = 0; i < 20; i++)
            {
                fps.CountFrame(1);
                fps.CountFrame(2);
            }
            // Straight after counting, before any time has passed, the average is expected to be
            // 0.
            Assert.Equal(0, fps.FPS());

            // Each camera got 20 frames, so after about 1.5 s the rate is 20 / 1.5 ≈ 13.3 per
            // camera. The 10 to 14 range leaves room for slow scheduling.
            Thread.Sleep(1500);

            // 40 frames from 2 cameras in about 1.5 s.
            Assert.InRange(fps.FPS(), 10, 14);
        }

        [Fact]
        public void VideoLossHelper_RaisesNoCameraActivityOnceExpired_AndResets()
        {
            VideoLossHelper helper = new VideoLossHelper();
            ManualResetEvent lost = new ManualResetEvent(false);
            int raised = 0;
            helper.NoCameraActivity += (s, e) => { Interlocked.Increment(ref raised); lost.Set(); };

            helper.AddActivity(3);
            Assert.True(helper.Contains(3));
            // Checking is not yet allowed straight after activity is recorded.
            Assert.False(helper.CanCheck());

            // The expiry period belongs to the helper; 30 s is only this test's upper bound.
            Assert.True(lost.WaitOne(30000));
            Assert.Equal(1, raised);
            // Once the event is raised, camera 3 is dropped from the watch, which is why raised
            // stays at 1.
            Assert.False(helper.Contains(3));
            Assert.False(helper.CanCheck());
        }
    }
}
