using System;

namespace LanriVio.Core.Licensing
{
    /// <summary>What a feature needs, lowest first; LicenseService.Has compares against it.</summary>
    public enum LicenseTier { None, Standard, Basic, Premium }

    /// <summary>The plan of a licence: Basic, or Pro (the full plan, which grants Premium).</summary>
    public enum LicensePlan { None, Basic, Pro }

    /// <summary>What the licence server confirmed for a key on this machine.</summary>
    public sealed class LicenseClaims
    {
        public string Key { get; set; } = "";
        public LicensePlan Plan { get; set; }
        public string Customer { get; set; } = "";
        public DateTime IssuedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
    }
}
