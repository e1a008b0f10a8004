/*
 * Merges file paths from several near-simultaneous launches into one list. Each call appends its
 * paths to a shared queue file under the queue mutex. The process that takes the leader mutex
 * without waiting pauses about 600 ms, then drains the whole queue; the others return IsLeader
 * false and no paths.
 */
using System.IO;

#pragma warning disable CA1416 // Windows WPF app; named Mutex is Windows-only

namespace WinTON;

/// <summary>One Explorer launch per file: the first starts a burst window; later launches in the same window only enqueue paths.</summary>
internal static class ShellAddLaunchCoordinator
{
    private const string LeaderMutexName = @"Local\WinTON_AddToArchive_Leader";
    private const string QueueMutexName = @"Local\WinTON_AddToArchive_Queue";

    private static string QueuePath => Path.Combine(AppSettingsStore.SettingsDirectory, "shell_add_queue.txt");

    internal sealed record Result(bool IsLeader, IReadOnlyList<string> Paths);

    /// <summary>
    /// Leader: holds the leader mutex briefly so other processes can append, then drains the queue.
    /// </summary>
    internal static async Task<Result> CollectAsync(IReadOnlyList<string> incoming)
    {
        using var leader = new Mutex(false, LeaderMutexName);
        bool gotLeader;
        try
        {
            // With a zero timeout, a process that can't take the mutex at once becomes a follower
            // instead of blocking.
            gotLeader = leader.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex still grants ownership, so this process leads.
            gotLeader = true;
        }

        // The leader enqueues too, so its own paths come back through the same drain as everyone
        // else's.
        Enqueue(incoming);

        if (!gotLeader)
        {
            return new Result(false, Array.Empty<string>());
        }

        // Six 100 ms delays give other launches about 600 ms to append while this process is still
        // leader.
        for (var i = 0; i < 6; i++)
        {
            await Task.Delay(100);
        }

        var paths = DequeueAll();
        return new Result(true, paths);
    }

    private static void Enqueue(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0)
        {
            return;
        }

        using var q = new Mutex(false, QueueMutexName);
        try
        {
            q.WaitOne();
        }
        catch (AbandonedMutexException)
        {
        }

        try
        {
            Directory.CreateDirectory(AppSettingsStore.SettingsDirectory);
            // Append mode adds lines after any earlier launch's entries instead of overwriting
            // them.
            using var fs = new FileStream(QueuePath, FileMode.Append, FileAccess.Write, FileShare.Read);
            using var sw = new StreamWriter(fs, System.Text.Encoding.UTF8);
            foreach (var p in paths)
            {
                sw.WriteLine(p);
            }
        }
        finally
        {
            try
            {
                q.ReleaseMutex();
            }
            catch
            {
            }
        }
    }

    private static IReadOnlyList<string> DequeueAll()
    {
        using var q = new Mutex(false, QueueMutexName);
        try
        {
            q.WaitOne();
        }
        catch (AbandonedMutexException)
        {
        }

        try
        {
            if (!File.Exists(QueuePath))
            {
                return Array.Empty<string>();
            }

            var lines = File.ReadAllLines(QueuePath);
            // Reading and deleting under the same mutex means no append can land between the two
            // steps and be lost.
            File.Delete(QueuePath);
            return ShellPathValidation.NormalizeShellSelectedPaths(lines);
        }
        finally
        {
            try
            {
                q.ReleaseMutex();
            }
            catch
            {
            }
        }
    }
}
