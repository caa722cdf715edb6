/*
 * A download of an update that didn't arrive whole and right. The message is a short reason the
 * updater records and shows.
 */
namespace ZensaVik.Core.Updates;

public sealed class UpdateDownloadException(string message, Exception? inner = null) : Exception(message, inner);
