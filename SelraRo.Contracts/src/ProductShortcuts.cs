/*
 * Scans the desktop and Start-menu program folders (each with SelraRo and branded subfolders),
 * plus the taskbar pin folder, for .lnk files whose target is the given executable. Advertised
 * Installer shortcuts are resolved through Windows Installer, and others through WScript.Shell. A
 * matching shortcut gets the executable's first icon and a branded description by saving a
 * temporary file and moving it over the original. It is then renamed to the branded file name
 * unless that name is taken, and the shell is notified of each change. Failures are collected as
 * messages, and any access-denied failure sets RequiresElevation.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SelraRo.Contracts;

public static class ProductShortcuts
{
    /// <summary>
    /// Returns zero on success, having filled the product and component code buffers that
    /// ResolveAdvertisedTarget passes on.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiGetShortcutTarget(
        string path, StringBuilder product, StringBuilder feature, StringBuilder component);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiGetComponentPath(
        string product, string component, StringBuilder path, ref uint length);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(uint change, uint flags, string? path, string? extra);

    /// <summary>
    /// Refreshes every Desktop, folder or taskbar shortcut still targeting the known executable
    /// path using the current product metadata.
    /// </summary>
    public static ProductShortcutResult Synchronize(
        string legacyName, string executable, IEnumerable<string>? directories = null)
    {
        var errors = new List<string>();
        var updated = 0;
        var moved = 0;
        var accessDenied = false;

        // Returns an empty result without touching any file when not on Windows, when ProductBrand
        // reports no custom brand, or when the executable is missing.
        if (!OperatingSystem.IsWindows() || !ProductBrand.IsCustom || !File.Exists(executable))
            return new ProductShortcutResult(updated, moved, errors);

        // Normalized once so SamePath compares every target against the same absolute form.
        executable = Path.GetFullPath(executable);
        // Directories differing only in case are visited once; callers may pass their own list
        // instead of the shell folders.
        foreach (var directory in (directories ?? ShellDirectories()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A failure to enumerate one directory is recorded and the loop continues with the
            // next directory.
            try
            {
                if (!Directory.Exists(directory)) continue;
                foreach (var path in Directory.GetFiles(directory, "*.lnk"))
                {
                    dynamic? shell = null, shortcut = null;
                    string? replacement = null;
                    try
                    {
                        // A fresh WScript.Shell per file; finally releases it and the shortcut on
                        // every exit, including each continue.
                        shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!);
                        shortcut = shell!.CreateShortcut(path);
                        // An advertised shortcut has no plain target path, so Windows Installer is
                        // asked first; null means an ordinary shortcut.
                        var advertisedTarget = ResolveAdvertisedTarget(path);
                        var target = advertisedTarget ?? (string)shortcut.TargetPath;
                        // Targets that are not fully qualified, including the empty string from an
                        // uninstalled component, never match, so those shortcuts are left alone.
                        if (!SamePath(target, executable)) continue;

                        // Files in the taskbar pin folder keep their name; elsewhere the name is
                        // passed through ProductBrand.Text and kept in the same directory.
                        var newPath = directory.Contains(
                                          @"\User Pinned\", StringComparison.OrdinalIgnoreCase)
                            ? path
                            : Path.Combine(directory,
                                ProductBrand.Text(Path.GetFileNameWithoutExtension(path)) + ".lnk");
                        // No rename happens when the name is unchanged or another file already
                        // holds it, so no existing shortcut is overwritten.
                        var move = !SamePath(path, newPath) && !File.Exists(newPath);
                        var icon = executable + ",0";
                        var label = ProductBrand.Text((string)shortcut.Description);
                        // An empty or whitespace description falls back to the branded legacy
                        // name.
                        if (string.IsNullOrWhiteSpace(label)) label = ProductBrand.Text(legacyName);
                        // Advertised shortcuts are always rewritten into ordinary ones; others
                        // only when the icon differs or the description differs case-sensitively.
                        var rewrite = advertisedTarget is not null ||
                                      !string.Equals((string)shortcut.IconLocation, icon, StringComparison.OrdinalIgnoreCase) ||
                                      !string.Equals((string)shortcut.Description, label, StringComparison.Ordinal);
                        if (!rewrite && !move) continue;

                        if (rewrite)
                        {
                            // The unique temporary name leaves the original untouched until the
                            // new file is saved; if any later step throws, finally deletes it.
                            replacement = Path.Combine(directory,
                                ".product-" + Guid.NewGuid().ToString("N") + ".lnk");
                            // Read before release so they can be reapplied; for an advertised
                            // shortcut the temporary file starts empty and has nothing else to
                            // keep them.
                            var arguments = (string)shortcut.Arguments;
                            var workingDirectory = (string)shortcut.WorkingDirectory;
                            var hotkey = (string)shortcut.Hotkey;
                            var windowStyle = (int)shortcut.WindowStyle;
                            Release(shortcut); shortcut = null;
                            // The advertised component descriptor is not a user-editable file;
                            // reconstruct a normal shortcut and retain its original name.
                            if (advertisedTarget is null)
                                File.Copy(path, replacement);
                            shortcut = shell.CreateShortcut(replacement);
                            shortcut.TargetPath = executable;
                            shortcut.Arguments = arguments;
                            shortcut.WorkingDirectory = workingDirectory;
                            shortcut.Hotkey = hotkey;
                            shortcut.WindowStyle = windowStyle;
                            shortcut.IconLocation = icon;
                            shortcut.Description = label;
                            shortcut.Save();
                            Release(shortcut); shortcut = null;
                            // Overwrites the original in place; clearing replacement stops finally
                            // from deleting the saved file.
                            File.Move(replacement, path, true); replacement = null;
                            updated++;
                            Notify(path);
                        }

                        if (move)
                        {
                            // Runs after the rewrite, so the renamed file already carries the new
                            // icon and description.
                            File.Move(path, newPath);
                            moved++;
                            SHChangeNotify(0x00000001 /*SHCNE_RENAMEITEM*/,
                                0x0005 /*SHCNF_PATHW*/, path, newPath);
                        }
                    }
                    catch (Exception exception) when (exception is not OutOfMemoryException)
                    {
                        // The message is prefixed with the shortcut path, and processing continues
                        // with the next file.
                        errors.Add(path + ": " + exception.Message);
                        accessDenied |= IsAccessDenied(exception);
                    }
                    finally
                    {
                        Release(shortcut);
                        Release(shell);
                        if (replacement is not null)
                        {
                            try { File.Delete(replacement); } catch { }
                        }
                    }
                }
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                errors.Add(directory + ": " + exception.Message);
                accessDenied |= IsAccessDenied(exception);
            }
        }
        // RequiresElevation is true if any file or directory failed with access denied.
        return new ProductShortcutResult(updated, moved, errors) { RequiresElevation = accessDenied };
    }

    private static IEnumerable<string> ShellDirectories()
    {
        // Missing roots are skipped here, and missing subfolders are skipped later by
        // Directory.Exists.
        var folders = new[]
        {
            Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory,
            Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms
        };
        foreach (var folder in folders)
        {
            var root = Environment.GetFolderPath(folder);
            if (string.IsNullOrWhiteSpace(root)) continue;
            yield return root;
            yield return Path.Combine(root, "SelraRo");
            yield return Path.Combine(root, ProductBrand.Name);
        }

        // This path contains the User Pinned segment that Synchronize checks to keep file names.
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (!string.IsNullOrWhiteSpace(roaming))
            yield return Path.Combine(roaming,
                @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar");
    }

    private static bool SamePath(string left, string right)
    {
        if (!Path.IsPathFullyQualified(left)) return false;   // refuse URL, PIDL and descriptor targets
        // Both sides are normalized, so relative segments and case differences still match; a
        // malformed path counts as no match.
        try { return Path.GetFullPath(left).Equals(Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase); }
        catch (ArgumentException) { return false; }
    }

    private static bool IsAccessDenied(Exception exception)
    {
        // Also catches non-managed failures, such as COM errors, that carry the Win32
        // access-denied HRESULT.
        return exception is UnauthorizedAccessException || exception.HResult == unchecked((int)0x80070005);
    }

    private static string? ResolveAdvertisedTarget(string path)
    {
        // Each buffer holds a braced GUID string plus its terminator.
        var product = new StringBuilder(39);
        var feature = new StringBuilder(39);
        var component = new StringBuilder(39);
        // Any nonzero result, as for an ordinary shortcut, returns null.
        if (MsiGetShortcutTarget(path, product, feature, component) != 0) return null;

        var target = new StringBuilder(32768);
        uint length = (uint)target.Capacity;
        // Only a result of 3 yields the path; any other state yields an empty string, so the
        // shortcut is skipped rather than read as an ordinary one.
        return MsiGetComponentPath(product.ToString(), component.ToString(), target, ref length) == 3
            ? target.ToString()
            : string.Empty;
    }

    private static void Release(object? instance)
    {
        // Null and non-COM values are ignored, so finally can call this whatever state the objects
        // are in.
        if (OperatingSystem.IsWindows() && instance is not null && Marshal.IsComObject(instance))
            Marshal.FinalReleaseComObject(instance);
    }

    private static void Notify(string path)
    {
        // Tells the shell the shortcut file changed so views showing it can refresh its icon and
        // label.
        SHChangeNotify(0x00002000 /*SHCNE_UPDATEITEM*/,
            0x0005 /*SHCNF_PATHW*/, path, null);
    }
}
