namespace Draveria.Desktop.Services;

/// <summary>What <see cref="AuthHandoffState.Consume"/> found for a callback's state.</summary>
internal enum HandoffStateResult
{
    Unknown,
    Accepted,
    Duplicate,
}
