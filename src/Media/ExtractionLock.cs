/*
 * Pairs a per-file lock key with the semaphore acquired for it.
 */
namespace Dalnonix.Graph.Cms.Media;

internal record ExtractionLock(string ContentKey, SemaphoreSlim Semaphore);
