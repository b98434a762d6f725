namespace L2Updater.Core;

/// <summary>Thrown when <c>manifest.json</c> is malformed or fails validation.</summary>
public sealed class ManifestException : Exception {
    /// <summary>Initializes a new instance of <see cref="ManifestException"/>.</summary>
    /// <param name="message">Human-readable diagnosis.</param>
    public ManifestException(string message) : base(message) { }
}
