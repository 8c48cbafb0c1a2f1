/*
 * Caches the install profile for the whole process. It is loaded lazily from the default path
 * under a single lock shared by all setters. Each setter loads on demand, changes the cached
 * profile in place and saves it. When no profile file exists, the setters do nothing. A failed
 * save or Invalidate clears the cache so the next access rereads the disk, and every load passes
 * the result, possibly null, to ServerRun.ApplyProfile.
 */
using System;
using System.IO;

namespace CageSetup.WinUI.Core {
    public static class ProfileRuntime {
        private static readonly object Gate = new();
        private static bool _loaded;
        private static string _path = string.Empty;
        private static InstallProfile _current;

        public static InstallProfile Current {
            get {
                lock (Gate) {
                    EnsureLoaded();
                    return _current;
                }
            }
        }

        /// <summary>
        /// Reading Current here triggers the lazy load.
        /// </summary>
        public static bool HasProfile => Current is not null;

        /// <summary>
        /// The fallback is built from the current GameFiles and Options values on each call. It is
        /// neither cached nor saved.
        /// </summary>
        public static InstallProfile CurrentOrDefault() =>
            Current ?? InstallProfile.CreateMigrated(
                GameFiles.Root,
                GameFiles.DataRoot,
                null,
                Options.Fps,
                Options.RenderSize);

        public static void Invalidate() {
            lock (Gate) {
                _loaded = false;
                _current = null;
                _path = string.Empty;
            }
        }

        public static InstallProfile Reload() {
            Invalidate();
            return Current;
        }

        /// <summary>
        /// Returns true when there is no profile, so having nothing to persist counts as success.
        /// It returns false only when the save failed.
        /// </summary>
        public static bool SetDataRoot(string dataRoot) {
            lock (Gate) {
                EnsureLoaded();
                if (_current is null) {
                    return true;
                }
                _current.DataRoot = InstallProfile.ResolvePath(
                    _current.ProgramRoot,
                    dataRoot);
                return SaveQuietly(_current, _path);
            }
        }

        /// <summary>
        /// A null argument leaves that option unchanged. The save result is discarded.
        /// </summary>
        public static void SetClientOptions(int? fps = null, int? renderSize = null) {
            lock (Gate) {
                EnsureLoaded();
                if (_current is null) {
                    return;
                }
                if (fps is not null) {
                    _current.Client.Fps = Options.NormalizeFps(fps.Value);
                }
                if (renderSize is not null) {
                    _current.Client.RenderSize = Options.NormalizeRender(renderSize.Value);
                }
                SaveQuietly(_current, _path);
            }
        }

        public static void SetCloseToTray(bool closeToTray) {
            lock (Gate) {
                EnsureLoaded();
                if (_current is null) {
                    return;
                }
                _current.Preferences.CloseToTray = closeToTray;
                SaveQuietly(_current, _path);
            }
        }

        public static bool SetServerPorts(int grpc, int http, int auth) {
            lock (Gate) {
                EnsureLoaded();
                if (_current is null) {
                    return true;
                }
                _current.Server.GrpcPort = grpc;
                _current.Server.CdnPort = http;
                _current.Server.AuthPort = auth;
                return SaveQuietly(_current, _path);
            }
        }

        /// <summary>
        /// Callers must hold Gate. ApplyProfile runs even after a failed load, receiving null.
        /// </summary>
        private static void EnsureLoaded() {
            if (_loaded) {
                return;
            }
            _path = InstallProfile.DefaultPath(GameFiles.BaseDir);
            try {
                _current = File.Exists(_path)
                    ? InstallProfile.Load(_path)
                    : null;
                // Set only after a successful read, so a load that throws is retried on the next
                // access.
                _loaded = true;
            } catch (Exception) {
                _current = null;
                // A broken user choice must not block the installation flow.
            }
            ServerRun.ApplyProfile(_current);
        }

        private static bool SaveQuietly(InstallProfile profile, string path) {
            try {
                profile.Save(path);
                return true;
            } catch {
                // Invalidating discards the unsaved in-memory edits; the next access reloads
                // whatever the file holds.
                Invalidate();
                return false;
            }
        }
    }
}
