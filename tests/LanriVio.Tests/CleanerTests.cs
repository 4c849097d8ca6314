using LanriVio.Core.Cleaner;
using LanriVio.Models;
using LanriVio.UI.ViewModels;

namespace LanriVio.Tests;

public sealed class CleanerTests
{
    [Fact]
    public async Task CleaningDeletesFilesOlderThanTheCategoryAgeAndSkipsTheRest()
    {
        var root = Path.Combine(Path.GetTempPath(), "lanrivio-clean-" + Guid.NewGuid().ToString("N"));
        var outside = root + "-outside";
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        Directory.CreateDirectory(outside);
        void Write(string path, int bytes, double ageHours)
        {
            File.WriteAllBytes(path, new byte[bytes]);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-ageHours));
        }
        try
        {
            Write(Path.Combine(root, "old.tmp"), 100, 5);
            Write(Path.Combine(root, "sub", "old.log"), 50, 3);
            File.SetAttributes(Path.Combine(root, "sub", "old.log"), FileAttributes.ReadOnly);
            Write(Path.Combine(root, "new.tmp"), 70, 1);
            Write(Path.Combine(outside, "keep.txt"), 10, 5);
            // A link is never followed nor deleted.
            Directory.CreateSymbolicLink(Path.Combine(root, "link"), outside);

            var cat = new CleanCategory { Id = "test", Name = "test", Paths = { root }, MinAgeHours = 2 };
            var result = await DeepCleaner.CleanAsync([cat]);

            Assert.Equal(new CleanResult(150, 2, 2), result);
            Assert.Equal(["link", "new.tmp"], Directory.GetFileSystemEntries(root).Select(Path.GetFileName).Order());
            Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));
        }
        finally
        {
            Directory.Delete(root, true);
            Directory.Delete(outside, true);
        }
    }

    [Fact]
    public void SelectAllTicksTheSafeCategoriesThenUnticksThemAndLeavesAdvancedAlone()
    {
        var vm = new CleanerViewModel();
        CleanCategory a = new() { IsSelected = true }, b = new(), advanced = new() { Level = TweakLevel.Advanced };
        foreach (var c in new[] { a, b, advanced }) vm.Categories.Add(c);

        vm.SelectAllCommand.Execute(null);
        Assert.Equal((true, true, false), (a.IsSelected, b.IsSelected, advanced.IsSelected));
        vm.SelectAllCommand.Execute(null);
        Assert.Equal((false, false, false), (a.IsSelected, b.IsSelected, advanced.IsSelected));
    }
}
