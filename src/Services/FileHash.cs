using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace DorroRen.Services;

public static class FileHash
{
    /// <summary>
    /// One mebibyte serves both as the stream buffer and as the read size.
    /// </summary>
    private const int ChunkSize = 1024 * 1024;

    /// <summary>SHA-256 over the full file, read in fixed-size chunks (only the bytes
    /// actually read are hashed). Returns null when the file cannot be opened/read; throws when cancellation fires.</summary>
    public static async Task<string?> ComputeAsync(string path, CancellationToken ct = default)
    {
        try
        {
            using var fs = new FileStream(
                LongPath.ForIO(path), FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: ChunkSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[ChunkSize];
            int n;
            // A short read is normal; only n bytes are hashed, and zero means end of file.
            while ((n = await fs.ReadAsync(buffer.AsMemory(0, ChunkSize), ct).ConfigureAwait(false)) > 0)
                sha.AppendData(buffer, 0, n);
            // Lowercase hex, 64 characters for SHA-256.
            return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every failure but cancellation becomes null; cancellation is thrown to the caller.
            return null;
        }
    }
}
