namespace ZensaVik.Core;

// A file that was sent: its path, and its size and last write time (UTC)
// when it was read.
public sealed record SentOriginal(string Path, long Size, DateTime WriteUtc);
