namespace Solrenor.Core.Models;

public sealed class MyLocationSettings
{
    /// <summary>
    /// A new instance defaults to the device's location; the other fields start out null.
    /// </summary>
    public bool UseDevice { get; set; } = true;
    public string? Text { get; set; }
    public double? Lat { get; set; }
    public double? Lon { get; set; }
    public string? Label { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
}
