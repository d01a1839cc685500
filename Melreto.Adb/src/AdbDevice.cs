namespace Melreto.Adb;

/// <summary>
/// One line of `adb devices -l`: the serial, its state ("device", "offline", "unauthorized"...)
/// and the model when adb reports one.
/// </summary>
public sealed record AdbDevice(string Serial, string State, string? Model)
{
    public bool IsOnline => string.Equals(State, "device", StringComparison.Ordinal);

    /// <summary>
    /// "emulator-5554 device product:sdk model:Pixel_7 transport_id:1" gives serial "emulator-5554",
    /// state "device" and model "Pixel_7"; a line with fewer than two fields gives null.
    /// </summary>
    public static AdbDevice? Parse(string line)
    {
        string[] fields = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length < 2)
        {
            return null;
        }

        string? model = fields.Skip(2)
            .FirstOrDefault(field => field.StartsWith("model:", StringComparison.Ordinal))?["model:".Length..];
        return new AdbDevice(fields[0], fields[1], model);
    }
}
