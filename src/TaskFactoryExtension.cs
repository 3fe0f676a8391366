using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    /// <summary>
    /// Helpers for the TaskCompletionSource style of the services: every continuation passes the
    /// antecedent's fault (unwrapped) and cancellation on to the TaskCompletionSource, and an
    /// exception thrown by an action faults it (OperationCanceledException cancels it).
    /// </summary>
    public static class TaskFactoryExtension
    {
        public static Task StartNewTCS(this TaskFactory factory, Action<TaskCompletionSource<VoidTaskResult>> action)
        {
            var tcs = new TaskCompletionSource<VoidTaskResult>();
            tcs.Execute(() => action(tcs));
            return tcs.Task;
        }

        public static Task<T> StartNewTCS<T>(this TaskFactory<T> factory, Action<TaskCompletionSource<T>> action)
        {
            var tcs = new TaskCompletionSource<T>();
            tcs.Execute(() => action(tcs));
            return tcs.Task;
        }

        public static Task CompletedTask(this TaskFactory factory)
        {
            return Task.CompletedTask;
        }

        public static Task<T> CompletedTask<T>(this TaskFactory<T> factory, T result)
        {
            return Task.FromResult(result);
        }

        public static Task<T> FaultedTask<T>(this TaskFactory<T> factory, Exception exception)
        {
            return Task.FromException<T>(exception);
        }

        public static void ContinueWhenAnyTCSTask<T, TR>(this TaskFactory factory, Task<T>[] tasks, TaskCompletionSource<TR> tcs, Action<Task<T>> action)
        {
            factory.ContinueWhenAny(tasks, task => tcs.Execute(() => action(task)),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        public static void Execute<T>(this TaskCompletionSource<T> tcs, Action action)
        {
            try
            {
                action();
            }
            catch (OperationCanceledException)
            {
                tcs.TrySetCanceled();
            }
            catch (Exception e)
            {
                tcs.TrySetException(e);
            }
        }

        public static void SetResult(this TaskCompletionSource<VoidTaskResult> tcs)
        {
            tcs.SetResult(default(VoidTaskResult));
        }

        public static bool TrySetResult(this TaskCompletionSource<VoidTaskResult> tcs)
        {
            return tcs.TrySetResult(default(VoidTaskResult));
        }

        /// <summary>
        /// Passes a fault or cancellation of the task on to tcs; returns true when it did.
        /// </summary>
        private static bool TransferFailure<TR>(Task task, TaskCompletionSource<TR> tcs)
        {
            if (task.IsFaulted)
                tcs.TrySetException(task.Exception.InnerExceptions);
            else if (task.IsCanceled)
                tcs.TrySetCanceled();
            else
                return false;
            return true;
        }

        private static void ContinueSynchronously(Task task, Action<Task> action)
        {
            task.ContinueWith(action, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        public static void ContinueWithTCS<TR>(this Task task, TaskCompletionSource<TR> tcs, Action action)
        {
            ContinueSynchronously(task, t =>
            {
                if (!TransferFailure(t, tcs))
                    tcs.Execute(action);
            });
        }

        public static void ContinueWithTCS<T, TR>(this Task<T> task, TaskCompletionSource<TR> tcs, Action<T> action)
        {
            ContinueSynchronously(task, t =>
            {
                if (!TransferFailure(t, tcs))
                    tcs.Execute(() => action(task.Result));
            });
        }

        public static void ContinueWithTCSTask<TR>(this Task task, TaskCompletionSource<TR> tcs, Action<Task> action)
        {
            ContinueSynchronously(task, t => tcs.Execute(() => action(t)));
        }

        public static void ContinueWithTCSTask<T, TR>(this Task<T> task, TaskCompletionSource<TR> tcs, Action<Task<T>> action)
        {
            ContinueSynchronously(task, t => tcs.Execute(() => action(task)));
        }

        public static void CompleteWithTCS(this Task task, TaskCompletionSource<VoidTaskResult> tcs)
        {
            task.ContinueWithTCS(tcs, () => tcs.TrySetResult());
        }

        public static void CompleteWithTCS<T>(this Task<T> task, TaskCompletionSource<T> tcs)
        {
            task.ContinueWithTCS(tcs, result => tcs.TrySetResult(result));
        }

        public static void TransferToTCS(this Task task, TaskCompletionSource<VoidTaskResult> tcs)
        {
            task.CompleteWithTCS(tcs);
        }

        /// <summary>
        /// A fault of the task, of the action or of the task the action returns goes to handler.
        /// </summary>
        public static void ContinueWithExceptionHandlerTCS<T>(this Task task, TaskCompletionSource<T> tcs, Func<Task> action, Action<TaskCompletionSource<T>, AggregateException> handler)
        {
            Action<Task> passFailure = t =>
            {
                if (t.IsFaulted)
                    handler(tcs, t.Exception);
                else if (t.IsCanceled)
                    tcs.TrySetCanceled();
            };
            ContinueSynchronously(task, t =>
            {
                if (t.Status != TaskStatus.RanToCompletion)
                {
                    passFailure(t);
                    return;
                }
                Task next;
                try
                {
                    next = action();
                }
                catch (Exception e)
                {
                    next = Task.FromException(e);
                }
                ContinueSynchronously(next, passFailure);
            });
        }

        /// <summary>
        /// Marks a fault as observed, so an ignored failure is not reported as unobserved.
        /// </summary>
        public static Task<T> IgnoreExceptions<T>(this Task<T> task)
        {
            task.ContinueWith(t => t.Exception, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return task;
        }
    }
}
