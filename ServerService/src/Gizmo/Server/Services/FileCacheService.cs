/*
 * Reads a file's bytes through the memory cache, keyed by the file name. Repeated reads within 30
 * seconds of the first load return the cached array without touching the disk.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

namespace Gizmo.Server.Services;

[Register(RegisterScope.Transient)]
public sealed class FileCacheService
{
	private readonly IMemoryCache _memoryCache;
	private readonly TimeSpan _defaultEvictionTime = TimeSpan.FromSeconds(30);

	public FileCacheService(IMemoryCache memoryCache)
	{
		_memoryCache = memoryCache;
	}

	public Task<byte[]> CachedReadFileAsync(string fileName, CancellationToken cancellationToken = default)
	{
		if (string.IsNullOrWhiteSpace(fileName))
		{
			throw new ArgumentNullException(nameof(fileName));
		}

		return _memoryCache.GetOrCreateAsync<byte[]>
		(
			fileName,
			entry =>
			{
				// The expiry is absolute, so an entry is evicted 30 seconds after it is created
				// even if it is read constantly.
				entry.SetAbsoluteExpiration(_defaultEvictionTime);
				return File.ReadAllBytesAsync(fileName, cancellationToken);
			}
		);
	}
}
