using LanriVio.Core.Analytics;
using LanriVio.Core.Cleaner;
using LanriVio.Models;

namespace LanriVio.Tests;

public sealed class DiskAndDiagnosticTests
{
    public static TheoryData<ushort, ushort, string, bool> Media => new()
    {
        { 3, 17, t.fyh.NvmeSsd, true },   // the NVMe bus decides before the media type
        { 4, 11, t.fyh.ConfirmNewPassword, true },
        { 3, 11, t.fyh.Hostname, false },
        { 5, 11, t.fyh.ScmSsd, true },
        { 0, 11, t.fyh.UnknownMediaType, false },
    };

    [Theory, MemberData(nameof(Media))]
    public void MediaTypeComesFromBusThenMediaType(ushort mediaType, ushort busType, string media, bool ssd)
    {
        Assert.Equal((media, ssd), SsdOptimizer.ReadMedia(mediaType, busType));
    }

    [Fact]
    public async Task ReTrimRefusesADriveThatIsNoSsd()
    {
        var (ok, output) = await SsdOptimizer.ReTrimAsync(new DriveModel { Letter = "D", IsSsd = false });
        Assert.False(ok);
        Assert.Equal(t.fyh.SkippedNonSsd, output);
    }

    [Theory]
    [InlineData(IssueSeverity.Critical, FixKind.Navigate, true)]
    [InlineData(IssueSeverity.Warning, FixKind.None, false)]
    [InlineData(IssueSeverity.Pass, FixKind.Tweak, false)]
    public void OnlyAnOpenIssueWithAFixOffersIt(IssueSeverity severity, FixKind fix, bool hasFix)
    {
        var issue = new DiagnosticIssue { Title = "t", Detail = "d", Category = "c", Severity = severity, Fix = fix };
        Assert.Equal(hasFix, issue.HasFix);
    }
}
