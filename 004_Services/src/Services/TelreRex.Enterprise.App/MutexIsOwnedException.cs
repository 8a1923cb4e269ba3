using System;

namespace TelreRex.Enterprise.App
{
	/// <summary>
	/// Мьютекс единственного экземпляра занят другим запущенным экземпляром
	/// </summary>
	public class MutexIsOwnedException : Exception
	{
		public MutexIsOwnedException(TimeoutException inner) : base(inner.Message, inner)
		{
		}
	}
}
