namespace DoRelease.Core;

/// <summary>One file action to stage.</summary>
internal sealed record ApplyOp(string Source, string Target, bool Move, bool HadOriginal);
