using Norrebex.Core.Models;

namespace Norrebex.Core.Services;

/// <summary>A snapshot together with its HTML content.</summary>
public sealed record StoredSnapshot(NoteSnapshot Snapshot, string Html);
