using System.Diagnostics;
using CoreLib;
using CoreLib.Diagnostics;

namespace CoreLib.Tests;

public class CoreProcessTests
{
    /// <summary>
    /// Waits until the process is gone or a zombie (a killed grandchild may wait unreaped).
    /// </summary>
    private static bool Exited(int processId)
    {
        for (var i = 0; i < 200; i++)
        {
            var stat = $"/proc/{processId}/stat";
            if (!File.Exists(stat))
                return true;
            try
            {
                var text = File.ReadAllText(stat);
                if (text[text.LastIndexOf(')') + 2] == 'Z')
                    return true;
            }
            catch (IOException)
            {
                return true;
            }
            Thread.Sleep(50);
        }
        return false;
    }

    private static bool Running(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    [Fact]
    public void Start_ThenKillById_EndsTheProcess()
    {
        var process = CoreProcess.Start(new CoreProcessStartInfo { FileName = "sleep", Arguments = "30" });

        Assert.NotNull(process);
        Assert.Equal("sleep", CoreProcess.GetProcessById(process.Id).ProcessName);
        Assert.Contains(CoreProcess.GetProcessesByName("sleep"), p => p.Id == process.Id);

        CoreProcess.Kill(process.Id);

        Assert.True(Exited(process.Id));
    }

    [Fact]
    public void Start_WaitForTermination_ReturnsExitedProcess()
    {
        var process = CoreProcess.Start(new CoreProcessStartInfo { FileName = "sh", Arguments = "-c \"exit 3\"", WaitForTermination = true });

        Assert.True(process.HasExited);
        Assert.Equal(3, process.ExitCode);
    }

    [Fact]
    public void Kill_Tree_EndsChildrenToo()
    {
        var shell = CoreProcess.Start(new CoreProcessStartInfo { FileName = "sh", Arguments = "-c \"sleep 300 & wait\"" });
        int child = 0;
        for (var i = 0; i < 100 && child == 0; i++)
        {
            Thread.Sleep(50);
            child = Process.GetProcessesByName("sleep").Select(p => p.Id)
                .FirstOrDefault(id => File.ReadAllText($"/proc/{id}/stat").Contains($") S {shell.Id} "));
        }
        Assert.NotEqual(0, child);

        CoreProcess.Kill(new CoreProcessKillInfo(true, shell.Id));

        Assert.True(Exited(shell.Id));
        Assert.True(Exited(child));
    }

    [Fact]
    public void Kill_ByNameRespectingPath_KillsOnlyThatPath()
    {
        // A copy of sleep under a name of its own, so killing by name touches no other process.
        var dir = Directory.CreateTempSubdirectory();
        var path = Path.Combine(dir.FullName, "ncsleeptest");
        File.Copy("/bin/sleep", path);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var process = CoreProcess.Start(new CoreProcessStartInfo { FileName = path, Arguments = "30" });
        try
        {
            CoreProcess.Kill(new CoreProcessKillInfo(false, "ncsleeptest", Path.Combine(dir.FullName, "other")) { RespectPath = true });
            Thread.Sleep(200);
            Assert.True(Running(process.Id));

            CoreProcess.Kill(new CoreProcessKillInfo(false, "ncsleeptest", path) { RespectPath = true });
            Assert.True(Exited(process.Id));
        }
        finally
        {
            if (Running(process.Id))
                CoreProcess.Kill(process.Id);
            dir.Delete(true);
        }
    }
}

public class DateTimeExtensionsTests
{
    [Fact]
    public void WeeklySecond_CountsFromSunday()
    {
        // 2026-12-14 is a Monday.
        Assert.Equal(86400 + 3600 + 1, new DateTime(2026, 12, 14, 1, 0, 1).WeeklySecond());
    }

    [Fact]
    public void CompareToMinute_IgnoresSecondsWithinTheMinute()
    {
        var time = new DateTime(2026, 12, 14, 10, 30, 5);
        Assert.Equal(0, time.CompareToMinute(time.AddSeconds(50)));
        Assert.True(time.CompareToMinute(time.AddSeconds(55)) < 0);
    }

    [Fact]
    public void WithoutMilliSeconds_DropsTheFractionOfASecond()
    {
        var time = new DateTime(2026, 12, 14, 10, 30, 5, 999).AddTicks(7);
        Assert.Equal(new DateTime(2026, 12, 14, 10, 30, 5), time.WithoutMilliSeconds());
    }
}
