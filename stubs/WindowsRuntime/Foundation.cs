// Stand-in for the Windows SDK contracts' Windows.Foundation async operation and event types, and the await support of System.WindowsRuntimeSystemExtensions.
using System;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Windows.Foundation;

namespace Windows.Foundation
{
	public interface IAsyncOperation<TResult>
	{
	}

	public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

	/// <summary>
	/// The stand-in does its work when the operation is started; the operation is already complete
	/// (or faulted) when it is returned, so an await continues on the caller's thread.
	/// </summary>
	internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
	{
		internal readonly Task<TResult> Operation;

		private AsyncOperation(Task<TResult> task)
		{
			Operation = task;
		}

		internal static IAsyncOperation<TResult> Run(Func<TResult> work)
		{
			try
			{
				return new AsyncOperation<TResult>(Task.FromResult(work()));
			}
			catch (Exception e)
			{
				return new AsyncOperation<TResult>(Task.FromException<TResult>(e));
			}
		}
	}
}

namespace System
{
	public static class WindowsRuntimeSystemExtensions
	{
		public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
		{
			return ((AsyncOperation<TResult>)source).Operation.GetAwaiter();
		}
	}
}
