namespace L2Updater.Core;

/// <summary>Thrown when the update cannot complete (all mirrors failed, or a file could not be replaced).</summary>
public sealed class UpdateException : Exception {
    /// <summary>Initializes a new instance of <see cref="UpdateException"/>.</summary>
    /// <param name="message">Human-readable diagnosis.</param>
    public UpdateException(string message) : base(message) { }
}
