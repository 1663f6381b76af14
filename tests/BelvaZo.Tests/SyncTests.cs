using BelvaZo.Core;
using BelvaZo.Security;
using CoreLib.Threading;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelvaZo.Tests
{
    public class SyncTests : IDisposable
    {
        private readonly string root = Directory.CreateTempSubdirectory("belvazo").FullName;

        public void Dispose() => Directory.Delete(root, true);

        [Fact]
        public void StructureSyncCopiesTreeThenOnlyListedBlocks()
        {
            var source = Path.Combine(root, "source");
            var target = Path.Combine(root, "target");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            var file = Path.Combine(source, "sub", "x.bin");
            File.WriteAllBytes(file, new byte[] { 1, 1, 1, 1, 2, 2, 2, 2 });
            var str = new cyStructure(new cyDirectoryInfo(source));
            str.Get();

            new cyStructureSync().Sync(str, new cyDirectoryInfo(target, true), false, new AbortHandle());

            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(target, "sub", "x.bin")));

            File.WriteAllBytes(file, new byte[] { 5, 5, 5, 5, 6, 6, 6, 6 });
            str.Get();
            str.HashSize = 4;
            str.HashTable[str.GetFiles()[0].Id] = new Dictionary<long, byte[]> { [4] = null };

            new cyStructureSync().Sync(str, new cyDirectoryInfo(target, true), false, new AbortHandle());

            Assert.Equal(new byte[] { 1, 1, 1, 1, 6, 6, 6, 6 }, File.ReadAllBytes(Path.Combine(target, "sub", "x.bin")));
        }

        [Fact]
        public void RemoteListingWalksTheTree()
        {
            Directory.CreateDirectory(Path.Combine(root, "sub", "empty"));
            File.WriteAllText(Path.Combine(root, "a.txt"), "12345");
            File.WriteAllText(Path.Combine(root, "sub", "b.txt"), "123");
            var directory = new cyRemoteDirectoryInfo(root, new LoopbackDispatcher(), true);

            Assert.Equal(8, directory.TotalSize);
            Assert.True(directory.GetChildDirectoryInfo("sub/empty").IsEmpty);
            Assert.False(directory.IsEmpty);
        }

        [Fact]
        public void LocalListingKeepsToItsPattern()
        {
            File.WriteAllText(Path.Combine(root, "a.txt"), "a");
            File.WriteAllText(Path.Combine(root, "b.log"), "b");
            using var context = new FileSystemEnumerationContext(root, "*.txt");
            var names = new List<string>();
            for (var info = context.FindNextEntry(); info != null; info = context.FindNextEntry())
                names.Add(info.Name);

            Assert.Equal(new[] { "a.txt" }, names);
        }

        [Fact]
        public void SharesLimitRemoteRequests()
        {
            var shared = Path.Combine(root, "shared");
            Directory.CreateDirectory(shared);
            File.WriteAllText(Path.Combine(shared, "f.txt"), "x");
            var dispatcher = new LoopbackDispatcher();
            var denied = new List<string>();
            EventHandler<VerifyAccessEventArgs> onVerify = (sender, e) => { if (!e.Sucess) denied.Add(e.Path); };
            var id = HandleManager.SharesList.Add(shared, new cyAccessList { Access = FileAccess.Read });
            HandleManager.SharesList.OnVerifyAccess += onVerify;
            try
            {
                Assert.True(cyFile.Exists(Path.Combine(shared, "f.txt"), dispatcher));
                Assert.Throws<UnauthorizedAccessException>(() => cyFile.Delete(Path.Combine(shared, "f.txt"), dispatcher));
                Assert.Throws<UnauthorizedAccessException>(() => cyFile.Exists(Path.Combine(root, "f.txt"), dispatcher));
                Assert.Equal(2, denied.Count);
            }
            finally
            {
                HandleManager.SharesList.OnVerifyAccess -= onVerify;
                HandleManager.SharesList.Remove(id);
            }
        }
    }
}
