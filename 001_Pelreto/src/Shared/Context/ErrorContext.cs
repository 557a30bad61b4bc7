namespace Pelreto.Shared.Context
{
  /// <summary>Error context allows to keep track of the most latest information/journal about actions and resources being used.</summary>
  /// <remarks>This information then can be captured when the exception is being thrown.</remarks>
  internal sealed class ErrorContext
  {
    /// <summary>
    /// A new snapshot is returned on every call, and it holds no state of its own.
    /// </summary>
    internal ErrorContextSnapshot TakeSnapshot() => new ErrorContextSnapshot();
  }

  /// <summary>This class keeps the snapshot of the current error context and any most latest information/journal about actions and resources being used, that was collected by <see cref="ErrorContext"/>.</summary>
  internal sealed class ErrorContextSnapshot
  {
    /// <summary>
    /// The constructor is internal, so only code in this assembly can create a snapshot.
    /// </summary>
    internal ErrorContextSnapshot() { }
  }
}
