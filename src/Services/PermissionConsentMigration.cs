/*
 * Resets WebView2 profile permission settings that match a legacy automatic-grant or
 * automatic-download-denial predicate, once per marker file under the data root. The profile entry
 * point runs the grant migration first and then the download migration. Each profile migration
 * logs its own exception, so the second still runs if the first fails. A shared semaphore
 * serializes every run. The marker is written only after all resets finish, so an interrupted run
 * repeats on the next call.
 */
using System.IO;
using Microsoft.Web.WebView2.Core;

namespace Draveria.Desktop.Services;

static class PermissionConsentMigration
{
    /// <summary>
    /// A single-permit gate makes the marker check, resets and marker write atomic with respect to
    /// other callers in this process.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1, 1);

    internal static async Task ApplyAsync(CoreWebView2Profile profile)
    {
        await ApplyProfileMigrationAsync(profile, "permission-consent-v1", IsAutomaticGrant);
        await ApplyProfileMigrationAsync(profile, "download-consent-v1", IsAutomaticDownloadDenial);
    }

    static async Task ApplyProfileMigrationAsync(
        CoreWebView2Profile profile, string markerName, Func<Setting, bool> shouldReset)
    {
        try
        {
            // Reads the profile's non-default permission settings and resets a matching setting by
            // setting its kind and origin back to Default.
            await ApplyAsync(Path.Combine(Configuration.AppConfig.DataRoot, markerName),
                async () => (await profile.GetNonDefaultPermissionSettingsAsync())
                    .Select(setting => new Setting(setting.PermissionKind, setting.PermissionState,
                        setting.PermissionOrigin)),
                setting => profile.SetPermissionStateAsync(setting.Kind, setting.Origin,
                    CoreWebView2PermissionState.Default), shouldReset);
        }
        catch (Exception ex) { AppLog.Error("Restore permission consent", ex); }
    }

    /// <summary>
    /// These overloads take the read and reset delegates directly, with the grant or
    /// download-denial predicate fixed.
    /// </summary>
    internal static Task ApplyAsync(string markerPath,
        Func<Task<IEnumerable<Setting>>> read, Func<Setting, Task> reset)
        => ApplyAsync(markerPath, read, reset, IsAutomaticGrant);

    internal static Task ApplyDownloadConsentAsync(string markerPath,
        Func<Task<IEnumerable<Setting>>> read, Func<Setting, Task> reset)
        => ApplyAsync(markerPath, read, reset, IsAutomaticDownloadDenial);

    static bool IsAutomaticGrant(Setting setting)
        => DesktopPermissionPolicy.IsLegacyAutomaticGrant(setting.Kind, setting.State, setting.Origin);

    static bool IsAutomaticDownloadDenial(Setting setting)
        => DesktopPermissionPolicy.IsLegacyAutomaticDownloadDenial(setting.Kind, setting.State, setting.Origin);

    static async Task ApplyAsync(string markerPath,
        Func<Task<IEnumerable<Setting>>> read, Func<Setting, Task> reset,
        Func<Setting, bool> shouldReset)
    {
        await Gate.WaitAsync();
        try
        {
            // Checked inside the gate, so two concurrent callers cannot both reset the same
            // settings.
            if (File.Exists(markerPath)) return;
            foreach (var setting in await read())
                if (shouldReset(setting)) await reset(setting);
            Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
            // The marker is written to a temporary file and then moved over the final path with
            // overwrite, so the final marker appears in a single step.
            await File.WriteAllTextAsync(markerPath + ".tmp", "1");
            File.Move(markerPath + ".tmp", markerPath, true);
        }
        finally { Gate.Release(); }
    }

    internal sealed record Setting(
        CoreWebView2PermissionKind Kind, CoreWebView2PermissionState State, string Origin);
}
