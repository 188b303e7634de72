/*
 * Turns entering and leaving a ReaderWriterLockSlim into disposable scopes, so a using block
 * releases the lock it took even when its body throws. Each Begin method creates a struct whose
 * constructor enters the lock and whose Dispose exits the same mode.
 */
namespace System.Threading
{
    public static class ReaderWriterLockSlimExtensions
    {
        public static ReadScope BeginRead(this ReaderWriterLockSlim readerWriterLock) => new ReadScope(readerWriterLock);
        public static UpgradeableReadScope BeginUpgradeableRead(this ReaderWriterLockSlim readerWriterLock) => new UpgradeableReadScope(readerWriterLock);
        public static WriteScope BeginWrite(this ReaderWriterLockSlim readerWriterLock) => new WriteScope(readerWriterLock);
    }

    /// <summary>
    /// Dispose must run exactly once, on the thread that entered. Copies of the struct share one
    /// lock, so disposing two copies exits twice. A default instance holds no lock reference.
    /// </summary>
    public struct ReadScope : IDisposable
    {
        readonly ReaderWriterLockSlim _readerWriterLock;

        public ReadScope(ReaderWriterLockSlim readerWriterLock)
        {
            _readerWriterLock = readerWriterLock;
            readerWriterLock.EnterReadLock();
        }

        public void Dispose() => _readerWriterLock.ExitReadLock();
    }

    public struct UpgradeableReadScope : IDisposable
    {
        readonly ReaderWriterLockSlim _readerWriterLock;

        public UpgradeableReadScope(ReaderWriterLockSlim readerWriterLock)
        {
            _readerWriterLock = readerWriterLock;
            readerWriterLock.EnterUpgradeableReadLock();
        }

        public void Dispose() => _readerWriterLock.ExitUpgradeableReadLock();
    }

    public struct WriteScope : IDisposable
    {
        readonly ReaderWriterLockSlim _readerWriterLock;

        public WriteScope(ReaderWriterLockSlim readerWriterLock)
        {
            _readerWriterLock = readerWriterLock;
            readerWriterLock.EnterWriteLock();
        }

        public void Dispose() => _readerWriterLock.ExitWriteLock();
    }
}
