/*
 * Tests how saved settings are loaded, repaired and turned into pairing data: older path keys
 * moving into the root folder, fallbacks for unusable or unreadable values, folder-name cleaning
 * and the pairing URI. Each case writes a settings file and reads it back through AppConfig.Load,
 * so every step uses the one ConfigPath and the steps run in order.
 */
using System.Text;
using System.Text.Json;
using MelvoBex.Models;
using MelvoBex.Services;
using static MelvoBex.Tests.TestEnv;

namespace MelvoBex.Tests;

public sealed class AppConfigTests
{
    /// <summary>
    /// The root the loader should report when no usable path is given. The migration case compares
    /// against it to decide whether old keys may still move the root.
    /// </summary>
    private static readonly string DefaultRoot = Path.Combine(Root, "home", "Documents", "TalteTro-Ablage");

    [Fact]
    public void Load_MigratesOldPaths_OnlyWhileTheRootIsTheDefault()
    {
        var oldDay = NewFolder();
        // An old day-folder key on its own becomes the root and wins over the archive key written
        // next to it.
        WriteConfig(new { dayTargetDir = oldDay, archiveTargetDir = "/x/Archiv" });
        Assert.Equal(oldDay, AppConfig.Load().RootDir);

        // With the root still at its default, the parent of the old archive path is taken: one
        // level up from /alt/Ablage/Archiv gives /alt/Ablage.
        WriteConfig(new { rootDir = DefaultRoot, archiveTargetDir = "/alt/Ablage/Archiv" });
        var config = AppConfig.Load();
        Assert.Equal("/alt/Ablage", config.RootDir);
        // Saving after a migration must drop the old key, so a later load cannot migrate again.
        config.Save();
        Assert.DoesNotContain("archiveTargetDir", File.ReadAllText(AppConfig.ConfigPath));

        // A root the user chose is kept, and old keys are ignored then.
        WriteConfig(new { rootDir = "/eigene/Ablage", dayTargetDir = oldDay });
        Assert.Equal("/eigene/Ablage", AppConfig.Load().RootDir);

        // An archive path that does not end in Archiv leaves the default root in place.
        WriteConfig(new { archiveTargetDir = "/alt/Fotos" });
        Assert.Equal(DefaultRoot, AppConfig.Load().RootDir);
    }

    [Fact]
    public void Load_FallsBackOnBadValues_AndOnAnUnreadableFile()
    {
        // A blank alias, a port above 65535 and an empty PIN are each replaced: by the machine
        // name, by 18765 and by a new six-digit PIN.
        WriteConfig(new { alias = " ", port = 70000, pin = "" });
        var config = AppConfig.Load();
        Assert.Equal((Environment.MachineName, 18765), (config.Alias, config.Port));
        Assert.Matches("^[0-9]{6}$", config.Pin);

        // Broken JSON must not throw. Load falls back to the defaults, the port included.
        File.WriteAllText(AppConfig.ConfigPath, "{ kaputt");
        Assert.Equal(18765, AppConfig.Load().Port);
    }

    /// <summary>
    /// Only the last path segment is kept, with either slash as separator. Characters such as ':'
    /// and '?' become '-', and surrounding blanks are trimmed: " Bau: Nord? " gives "Bau- Nord-".
    /// </summary>
    [Theory]
    [InlineData("../../Projekt", "Projekt")]
    [InlineData(@"C:\Ablage\260314_Bau", "260314_Bau")]
    [InlineData(" Bau: Nord? ", "Bau- Nord-")]
    public void SafeFolderName_KeepsOnlyASafeBaseName(string raw, string expected) =>
        Assert.Equal(expected, AppConfig.SafeFolderName(raw));

    /// <summary>
    /// When nothing usable is left after dots and blanks are removed, a generated name starting
    /// with upload_ is used.
    /// </summary>
    [Fact]
    public void SafeFolderName_FallsBackToATimestampedName() =>
        Assert.StartsWith("upload_", AppConfig.SafeFolderName(" .. "));

    [Fact]
    public void QrPayload_CarriesHostPortPinAndAlias_AsBase64Url()
    {
        // The host is trimmed and a blank alias is replaced by a fixed name. The PIN keeps its
        // leading zeros because it is sent as a string.
        var uri = PcSyncQrPayload.BuildUri(" 192.0.2.7 ", 18999, "004242", "  ");
        Assert.StartsWith("taltetro://pcsync?d=", uri);
        var data = uri["taltetro://pcsync?d=".Length..];
        // The data is base64url without padding. The test swaps '-' and '_' back and pads to a
        // multiple of four before decoding: a length of 10 is padded to 12.
        Assert.DoesNotContain('=', data);
        data = data.Replace('-', '+').Replace('_', '/');
        var json = JsonDocument.Parse(Convert.FromBase64String(data.PadRight((data.Length + 3) / 4 * 4, '='))).RootElement;
        Assert.Equal("192.0.2.7", json.GetProperty("host").GetString());
        Assert.Equal(18999, json.GetProperty("port").GetInt32());
        Assert.Equal("004242", json.GetProperty("pin").GetString());
        Assert.Equal("TalteTro-PC", json.GetProperty("alias").GetString());
    }
}
