/*
 * Produces the install profile at startup. If the profile file exists it is loaded; otherwise one
 * is built from the legacy ini files and the step3 marker, then saved. Ensure wraps this in a
 * status message and turns every failure into a null profile, while LoadOrMigrate and Migrate let
 * exceptions propagate. ReadLegacy takes the data root from settings.ini first, then from the
 * step3 marker, and finally falls back to the program root.
 */
using System;
using System.Globalization;
using System.IO;

namespace CageSetup.WinUI.Core {
    public static class ProfileMigration {
        /// <summary>
        /// Never throws: each exception becomes a result with a null profile and a message, so the
        /// caller keeps working on the legacy files.
        /// </summary>
        public static ProfileLoadResult Ensure() {
            string programRoot = GameFiles.BaseDir;
            string profilePath = InstallProfile.DefaultPath(programRoot);
            try {
                if (File.Exists(profilePath)) {
                    InstallProfile loaded = InstallProfile.Load(profilePath);
                    return new ProfileLoadResult(
                        loaded,
                        $"Profile: loaded {profilePath} (schema {loaded.Schema}, data root {loaded.DataRoot})");
                }
                // Migrate also saves the new profile, so the next start takes the load branch
                // above.
                InstallProfile migrated = Migrate(programRoot, Emulator.FindMuMuDir());
                return new ProfileLoadResult(
                    migrated,
                    $"Profile: migrated from 2.9.x (data root {migrated.DataRoot})");
            } catch (ProfileTooNewException tooNew) {
                return new ProfileLoadResult(
                    null,
                    $"Profile: {tooNew.Message} The legacy files are used as they are.");
            } catch (ProfileException problem) {
                return new ProfileLoadResult(null, $"Profile: not loaded - {problem.Message}");
            } catch (Exception ex) {
                return new ProfileLoadResult(null, $"Profile: migration skipped - {ex.Message}");
            }
        }

        /// <summary>
        /// Makes the same load-or-migrate choice as Ensure, but with caller-supplied paths and
        /// without catching exceptions.
        /// </summary>
        public static InstallProfile LoadOrMigrate(string programRoot, string emulatorDir) {
            string profilePath = InstallProfile.DefaultPath(programRoot);
            return File.Exists(profilePath)
                ? InstallProfile.Load(profilePath)
                : Migrate(programRoot, emulatorDir);
        }

        public static InstallProfile Migrate(string programRoot, string emulatorDir) {
            LegacySetup setup = ReadLegacy(programRoot);
            var profile = InstallProfile.CreateMigrated(
                programRoot,
                setup.DataRoot,
                emulatorDir,
                setup.Fps,
                setup.RenderSize);
            profile.Save(InstallProfile.DefaultPath(programRoot));
            return profile;
        }

        public static LegacySetup ReadLegacy(string programRoot) {
            string root = InstallProfile.ResolvePath(programRoot, programRoot);
            string settingsPath = Path.Combine(root, "settings.ini");
            string optionsPath = Path.Combine(root, "state", "options.ini");
            string selectedDataRoot = ReadIniValue(settingsPath, "root");
            string step3Root = ReadStep3Root(root);
            // Example: settings.ini has "root = D:\Cage", so D:\Cage wins. If that value is blank
            // and the second line of step3.done is "E:\Data", E:\Data is used. Otherwise the
            // program root is used.
            string dataRoot = !string.IsNullOrWhiteSpace(selectedDataRoot)
                ? selectedDataRoot
                : (!string.IsNullOrWhiteSpace(step3Root) ? step3Root : root);
            // A missing or non-numeric value falls back to 60 fps and render size 0 before
            // normalisation.
            int fps = Options.NormalizeFps(ReadIniInt(optionsPath, "fps", 60));
            int render = Options.NormalizeRender(ReadIniInt(optionsPath, "render_size", 0));
            return new LegacySetup(
                InstallProfile.ResolvePath(root, dataRoot),
                fps,
                render,
                string.IsNullOrWhiteSpace(step3Root) ? null : InstallProfile.ResolvePath(root, step3Root));
        }

        /// <summary>
        /// Returns the trimmed text after the first '=' on the first line whose key matches
        /// case-insensitively, so "path = a=b" yields "a=b". Sections are ignored, so a key in any
        /// section matches. Lines with no '=' or starting with '=' are skipped. A missing file or
        /// read error gives null.
        /// </summary>
        internal static string ReadIniValue(string path, string key) {
            try {
                if (!File.Exists(path)) {
                    return null;
                }
                foreach (string raw in File.ReadAllLines(path)) {
                    int separator = raw.IndexOf('=');
                    if (separator > 0 && raw[0..separator].Trim()
                        .Equals(key, StringComparison.OrdinalIgnoreCase)) {
                        return raw[(separator + 1)..].Trim();
                    }
                }
            } catch {
                // Legacy settings are optional metadata during migration.
            }
            return null;
        }

        /// <summary>
        /// A null value from ReadIniValue makes TryParse fail, which also yields the fallback.
        /// </summary>
        private static int ReadIniInt(string path, string key, int fallback) =>
            int.TryParse(
                ReadIniValue(path, key),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int value)
                ? value
                : fallback;

        /// <summary>
        /// Only the second line of the marker holds the root. The first line is ignored, and a
        /// short, blank or unreadable file gives null.
        /// </summary>
        private static string ReadStep3Root(string programRoot) {
            try {
                string marker = Path.Combine(programRoot, "state", "step3.done");
                if (!File.Exists(marker)) {
                    return null;
                }
                string[] lines = File.ReadAllLines(marker);
                if (lines.Length < 2) {
                    return null;
                }
                string root = lines[1].Trim();
                return root.Length == 0 ? null : root;
            } catch {
                return null;
            }
        }

        public sealed record LegacySetup(
            string DataRoot,
            int Fps,
            int RenderSize,
            string Step3Root);
    }
}
