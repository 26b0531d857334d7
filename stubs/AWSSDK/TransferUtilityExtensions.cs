// Stand-in for TransferUtility.BeginUpload and EndUpload, which the AWSSDK.S3 build for net48 lacks: the old begin/callback form over UploadAsync.
using System;
using System.Threading.Tasks;

namespace Amazon.S3.Transfer
{
	public static class TransferUtilityExtensions
	{
		public static IAsyncResult BeginUpload(this TransferUtility utility, TransferUtilityUploadRequest request, AsyncCallback callback, object state)
		{
			var done = new TaskCompletionSource<object>(state);
			utility.UploadAsync(request).ContinueWith(t =>
			{
				if (t.IsFaulted)
					done.SetException(t.Exception.InnerExceptions);
				else if (t.IsCanceled)
					done.SetCanceled();
				else
					done.SetResult(null);
				callback?.Invoke(done.Task);
			});
			return done.Task;
		}

		public static void EndUpload(this TransferUtility utility, IAsyncResult asyncResult)
		{
			((Task)asyncResult).GetAwaiter().GetResult();
		}
	}
}
