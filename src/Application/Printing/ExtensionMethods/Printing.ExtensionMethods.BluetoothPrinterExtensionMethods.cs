/*
 * Lets a caller stop awaiting a task when a token fires: the task races one completed by the
 * token, and if the token wins this throws OperationCanceledException, though the task itself
 * keeps running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MiniReader.Application.Printing.ExtensionMethods
{
    public static class BluetoothPrinterExtensionMethods
    {
        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            using (cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs))
                if (task != await Task.WhenAny(task, tcs.Task))
                    throw new OperationCanceledException(cancellationToken);
            return await task;
        }
    }
}
