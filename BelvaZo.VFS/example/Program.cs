// Shows a folder as drive Z: until Enter is pressed: MountFolder [folder] (the current folder by default).
using BelvaZo.Core;
using BelvaZo.VFS;

var folder = args.Length > 0 ? args[0] : Environment.CurrentDirectory;

var drive = new VirtualDrive(new cyDirectoryInfo(folder), StorageType.VolumeHost, 0, true) { Label = "Folder" };
drive.AddMountPoint("Z:");
drive.Mount();
Console.WriteLine($"{folder} is mounted on Z:. Press Enter to unmount.");
Console.ReadLine();
drive.Unmount();
