/*
 * Keeps a snapshot of each artifact's observed status, keyed by ArtifactId. Artifacts that were
 * never recorded come back as an Unknown "not checked" entry rather than failing. Updates do not
 * change the instance: With copies the map, replaces one entry and returns a new state.
 */
using System;
using System.Linq;

namespace CageSetup.WinUI.Core {
    public sealed record Artifact(ArtifactId Id, ArtifactStatus Status, string Detail);

    public sealed class ActualState {
        private readonly System.Collections.Generic.Dictionary<ArtifactId, Artifact> _items;

        public ActualState(System.Collections.Generic.IEnumerable<Artifact> items) {
            // ToDictionary throws if two artifacts share an Id, so callers must pass at most one
            // entry per id.
            _items = items.ToDictionary(item => item.Id);
        }

        public static ActualState From(params Artifact[] items) => new(items);

        /// <summary>
        /// Marks every value of the ArtifactId enum as Complete.
        /// </summary>
        public static ActualState AllComplete() => new(
            Enum.GetValues<ArtifactId>().Select(id => new Artifact(id, ArtifactStatus.Complete, "ready")));

        public Artifact Get(ArtifactId id) => _items.TryGetValue(id, out Artifact item)
            ? item
            : new Artifact(id, ArtifactStatus.Unknown, "not checked");

        public ArtifactStatus Status(ArtifactId id) => Get(id).Status;
        public bool IsComplete(ArtifactId id) => Status(id) == ArtifactStatus.Complete;

        public ActualState With(Artifact artifact) {
            var next = new System.Collections.Generic.Dictionary<ArtifactId, Artifact>(_items);
            next[artifact.Id] = artifact;
            return new ActualState(next.Values);
        }
    }
}
