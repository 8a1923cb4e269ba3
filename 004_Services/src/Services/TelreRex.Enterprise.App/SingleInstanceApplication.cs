/*
 * Enforces a single running instance per GUID through a named system-wide mutex (Global\{guid}).
 * The constructor waits up to 5 seconds to own it and throws MutexIsOwnedException if another
 * holder keeps it. Dispose runs its body at most once.
 */
using System;
using System.Threading;

namespace TelreRex.Enterprise.App
{
	public class SingleInstanceApplication : IDisposable
	{
		readonly Guid _appGuid;
		readonly bool _hasHandle;
		readonly Mutex? _mutex;

		int disposed;

		string MutexID
		{
			get
			{
				string idString = _appGuid.ToString("D");
				return @"Global\{" + idString + "}";
			}
		}

		protected SingleInstanceApplication(Guid appGuid)
		{
			_appGuid = appGuid;

			_mutex = new Mutex(false, MutexID);

			_hasHandle = false;
			try
			{
				try
				{
					var waitOn = TimeSpan.FromSeconds(5);
					_hasHandle = _mutex.WaitOne(waitOn, false);
					if (!_hasHandle)
					{
						throw new TimeoutException("Timeout waiting for exclusive access");
					}
				}
				catch (AbandonedMutexException)
				{
					// WaitOne throws this when the previous owner exited without releasing the
					// mutex. Ownership still passes to this thread, so it counts as acquired.
					_hasHandle = true;
				}
			}
			catch (TimeoutException timeout)
			{
				throw new MutexIsOwnedException(timeout);
			}
		}

		public virtual void Dispose()
		{
			// Interlocked.Exchange makes a repeated or concurrent Dispose call return without
			// disposing the mutex again.
			var disposed = Interlocked.Exchange(ref this.disposed, 1) == 1;
			if (disposed)
				return;

			_mutex.Dispose();
		}
	}
}
