using BelvaZo.Core;

namespace BelvaZo.Tests
{
    public class DriveInfoTests
    {
        [Fact]
        public void DriveThatIsNotReadyKeepsItsType()
        {
            var drive = new DriveInfo(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            Assert.False(drive.IsReady);

            Assert.Equal(drive.DriveType, new cyDriveInfo(drive).DriveType);
        }
    }
}
