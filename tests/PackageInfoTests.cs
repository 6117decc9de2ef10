/*
 * Checks PackageInfo: which image path StateImage picks from the Executing and Error flags and the
 * package state, that setting State raises PropertyChanged for StateImage, and how
 * RestartImmediately differs between two package ids.
 */
using System.Collections.Generic;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace Cyteza.Ets4.Setup.Tests
{
    public class PackageInfoTests
    {
        [Fact]
        public void StateImageShowsExecutingThenErrorThenState()
        {
            // The three steps show the precedence: first a Present state gives the installed
            // image, then Error overrides it, then Executing overrides Error.
            var package = new PackageInfo("Netfx4Full", PackageState.Present);
            Assert.Equal("resources/Installed.png", package.StateImage);

            package.Error = true;
            Assert.Equal("resources/Error.png", package.StateImage);

            package.Executing = true;
            Assert.Equal("resources/Installing.png", package.StateImage);
        }

        [Theory]
        [InlineData(PackageState.Absent, "resources/Absent.png")]
        [InlineData(PackageState.Obsolete, "resources/Absent.png")]
        [InlineData(PackageState.Cached, null)]
        public void StateImageFollowsPackageState(PackageState state, string expected)
        {
            Assert.Equal(expected, new PackageInfo("Sqlncli", state).StateImage);
        }

        [Fact]
        public void SettingStateNotifiesStateImage()
        {
            var package = new PackageInfo("Sqlncli", PackageState.Absent);
            var changed = new List<string>();
            package.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            package.State = PackageState.Present;

            Assert.Contains("StateImage", changed);
            Assert.Equal("resources/Installed.png", package.StateImage);
        }

        [Fact]
        public void OnlyMsiPackagesRestartImmediately()
        {
            // Of these two ids, only MsiXP gives true.
            Assert.True(new PackageInfo("MsiXP", PackageState.Absent).RestartImmediately);
            Assert.False(new PackageInfo("Netfx4Full", PackageState.Absent).RestartImmediately);
        }
    }
}
