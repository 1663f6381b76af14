using BelvaZo.Core;
using SharedLib.Dispatcher;

namespace BelvaZo.Tests
{
    public class MirrorTests : IDisposable
    {
        private readonly string root = Directory.CreateTempSubdirectory("belvazo").FullName;

        public void Dispose() => Directory.Delete(root, true);

        /// <summary>
        /// The steps the server runs to mirror its Plugins and Skins folders onto a host
        /// (Service.Licensing.cs ValidateFolder), with the host's end served in this process.
        /// </summary>
        private static void Mirror(string sourcePath, string destinationPath, IMessageDispatcher dispatcher)
        {
            var infoLevel = FileInfoLevel.Name | FileInfoLevel.Exists | FileInfoLevel.Timestamps | FileInfoLevel.Length | FileInfoLevel.Attributes | FileInfoLevel.FullName | FileInfoLevel.DeleteExtra;
            var str = new cyStructure(new cyDirectoryInfo(sourcePath, true)) { InfoLevel = infoLevel, Destination = destinationPath };
            str.Get();
            if (!OsHelper.IsUnderWindows)
                str.ConvertToWindowsRelativePaths();

            var list = cyDirectory.GetDiffList(str.ToByteArray(), dispatcher);
            var strDif = str.FromDiffList(list);
            foreach (IcyFileSystemInfo directory in strDif.GetDirectories())
            {
                var remoteDirectory = new cyRemoteDirectoryInfo(cyPath.CombineWindows(destinationPath, directory.RelativePath), dispatcher, true);
                if (!remoteDirectory.Exists)
                    remoteDirectory.Create();
            }
            foreach (IcyFileInfo file in strDif.GetFiles())
                cyFile.SyncFile(file, new cyRemoteFileInfo(cyPath.CombineWindows(destinationPath, file.RelativePath), dispatcher, true), infoLevel);
            foreach (var item in list.Extras)
            {
                if (item.IsFile)
                    cyFile.Delete(item.FullName, dispatcher);
                else
                    cyDirectory.RemoveDirectory(item.FullName, true, dispatcher);
            }
        }

        [Fact]
        public void MirrorCopiesUpdatesAndRemoves()
        {
            var source = Path.Combine(root, "source");
            var target = Path.Combine(root, "target");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            Directory.CreateDirectory(Path.Combine(target, "old"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "first");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "second");
            File.WriteAllText(Path.Combine(target, "old", "c.txt"), "extra");
            var dispatcher = new LoopbackDispatcher();

            Mirror(source, target, dispatcher);

            Assert.Equal("second", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
            Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(source, "a.txt")), File.GetLastWriteTimeUtc(Path.Combine(target, "a.txt")));
            Assert.False(Directory.Exists(Path.Combine(target, "old")));

            File.WriteAllText(Path.Combine(source, "a.txt"), "changed!");
            File.SetLastWriteTimeUtc(Path.Combine(source, "a.txt"), new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc));
            File.Delete(Path.Combine(source, "sub", "b.txt"));

            Mirror(source, target, dispatcher);

            Assert.Equal("changed!", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal(new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc), File.GetLastWriteTimeUtc(Path.Combine(target, "a.txt")));
            Assert.False(File.Exists(Path.Combine(target, "sub", "b.txt")));
        }
    }
}
