namespace DesktopGadget.Contracts;

/// <summary>一個のハードウェア計測値。</summary>
public sealed record HardwareReading(
    string Id, string Device, string Name, string Unit, double? Value, string? Text,
    string Quality, string? Reason, string Origin, DateTimeOffset ObservedUtc, int TtlSeconds)
{
    /// <summary>有効期限を過ぎていれば、途絶えた値として表示する計測値を返す。</summary>
    public HardwareReading Expire(DateTimeOffset now) =>
        now - ObservedUtc < TimeSpan.FromSeconds(TtlSeconds) ? this : this with
        {
            Value = null,
            Text = null,
            Quality = "Unavailable",
            Reason = "更新が途絶えています"
        };
}
