/*
 * Formats byte counts as MB below one GiB and as GB from there, dividing by powers of 1024.
 */
namespace ZensaVik.Core;

public static class Sizes
{
    private const long GiB = 1L << 30;

    public static string MB(long bytes)
        => bytes < GiB ? $"{bytes / (double)(1 << 20):N1} MB" : $"{bytes / (double)GiB:N1} GB";

    public static string Limit(long bytes)
        => bytes < GiB ? $"{bytes / (double)(1 << 20):#,0.#} MB" : $"{bytes / (double)GiB:#,0.#} GB";
}
