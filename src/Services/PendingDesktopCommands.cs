/*
 * Holds a bounded FIFO queue of desktop commands, each with a fresh Guid and a JSON payload
 * holding its type and, for navigate, its href. Enqueue accepts only four command types. Navigate
 * targets must pass IsWorkspacePath. The single billing-return and search entries are
 * deduplicated. Acknowledge removes an entry only when its id matches the head, so commands leave
 * in order.
 */
namespace Draveria.Desktop.Services;

sealed class PendingDesktopCommands
{
    internal const int Capacity = 32;
    private readonly Queue<Command> _commands = new();
    internal Command? First => _commands.TryPeek(out var c) ? c : null;
    internal int Count => _commands.Count;

    internal bool Enqueue(string type, string? href = null)
    {
        if (!(type is "navigate" or "billing-return" or "search" or "toggle-sidebar")) return false;
        if (type == "navigate" && !IsWorkspacePath(href)) return false;
        if (type is "billing-return" or "search" && _commands.Any(c => c.Type == type)) return true;
        // One slot is kept for billing-return: with 31 other commands queued, a search sees limit
        // 31 and is refused, while billing-return sees 32 and fits.
        var limit = type == "billing-return" || _commands.Any(c => c.Type == "billing-return") ? Capacity : Capacity - 1;
        if (_commands.Count >= limit) return false;
        var payload = new Dictionary<string, string> { ["type"] = type };
        if (type == "navigate") payload["href"] = href!;
        _commands.Enqueue(new(Guid.NewGuid(), type, System.Text.Json.JsonSerializer.Serialize(payload)));
        return true;
    }

    internal void Acknowledge(Guid id)
    {
        // A stale or out-of-order id is ignored.
        if (First?.Id == id) _commands.Dequeue();
    }

    internal void Clear() => _commands.Clear();

    internal static bool IsWorkspacePath(string? value)
    {
        // Backslashes and control characters are rejected before decoding too.
        if (string.IsNullOrEmpty(value) || value.Length > 4096 || value.Any(char.IsControl) || value.Contains('\\')) return false;
        if (value != "/app" && !value.StartsWith("/app/", StringComparison.Ordinal) &&
            !value.StartsWith("/app?", StringComparison.Ordinal) && !value.StartsWith("/app#", StringComparison.Ordinal))
            return false;
        // The part before any ? or # is decoded before the dot-segment check, so "/app/%2e%2e/x"
        // becomes "/app/../x" and is rejected.
        var path = Uri.UnescapeDataString(value.Split(['?', '#'], 2)[0]);
        return !path.Contains('\\') && !path.Any(char.IsControl) && !path.Split('/').Any(part => part is "." or "..");
    }

    internal sealed record Command(Guid Id, string Type, string Json);
}
