namespace L2Updater.Core;

/// <summary>
/// Thrown when a manifest-supplied path is not a safe relative path, or when a resolved path escapes its root.
/// </summary>
public sealed class UnsafePathException : Exception {
    /// <summary>Initializes a new instance of <see cref="UnsafePathException"/>.</summary>
    /// <param name="message">Human-readable diagnosis.</param>
    public UnsafePathException(string message) : base(message) { }
}
