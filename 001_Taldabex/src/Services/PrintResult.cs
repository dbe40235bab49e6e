/*
 * Immutable outcome of a print attempt: whether it was sent and cut.
 */
namespace Taldabex.Services;

public record PrintResult(
    bool Sent,
    bool CutApplied
);
