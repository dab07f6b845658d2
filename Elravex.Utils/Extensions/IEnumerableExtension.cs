/*
 * Extensions that fill a thread-safe observable collection from a sequence using several
 * background tasks, copy a sequence into an ObservableCollection, and run an action on a
 * Dispatcher while the caller blocks. The loading methods count the source on a background task
 * and split it into nTask Skip/Take chunks of equal size. They then start one worker per chunk,
 * and each worker adds the items that are not already in the target. The target's IsLoading flag
 * is set true on the calling thread and reset through the dispatcher after every worker has
 * finished.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Elravex.Utils.Extensions
{
    public static class IEnumerableExtension
    {
        /// <summary>
        /// Returns at once, since counting, the workers and the IsLoading reset all run
        /// asynchronously; the source is enumerated once to count it and again by each worker.
        /// </summary>
        public static void ToListWithMulitTask<TSource>(this IEnumerable<TSource> source, Dispatcher workDispatcher, ObservableCollectionThreadSafe<TSource> target, int nTask)
        {
            if (target == null)
            {
                throw new ArgumentNullException("target null");
            }

            if (workDispatcher == null)
            {
                throw new ArgumentNullException("workDispatcher null");
            }

            var count = 0;
            var nReaded = 0;
            var itemTrasferPerTask = 0;
            var waitTasks = new List<Task>();

            target.IsLoading = true;

            // Each worker reads the chunk size when it runs, after the counting task has set it,
            // because workers are only created in that task's continuation.
            Action<object> queryAction =
                skip =>
                {
                    var d = source.Skip((int)skip).Take(itemTrasferPerTask).ToList();
                    foreach (var it in d)
                    {
                        // An item equal to one already in the target is skipped, so duplicates in
                        // the source, or items present beforehand, appear only once.
                        if (!target.Contains(it))
                        {
                            target.Add(it);
                        }
                    }
                };

            Task.Factory.StartNew(
                () =>
                {
                    count = source.Count();
                    // The chunk size rounds up so that nTask chunks cover every item: count 10 and
                    // nTask 3 give 4, offsets 0, 4 and 8, and the last chunk holds only 2 items.
                    itemTrasferPerTask = (int)Math.Ceiling((count / (double)nTask));
                })
                .ContinueWith(
                    t =>
                    {
                        for (int i = 0; i < nTask; i++)
                        {
                            // nReaded is boxed as the task state when each task is created, so
                            // each worker keeps its own offset while the loop goes on advancing
                            // it.
                            var worker = new Task(queryAction, nReaded);
                            waitTasks.Add(worker);
                            worker.Start();
                            nReaded += itemTrasferPerTask;
                        }

                        Task.WhenAll(waitTasks)
                            .ContinueWith(
                            tt =>
                            {
                                // IsLoading is reset through the dispatcher because this
                                // continuation runs on a pool thread.
                                workDispatcher.BeginInvoke(() =>
                                {
                                    target.IsLoading = false;
                                });
                            });
                    });
        }

        public static void ToListWithMulitTask<TSource>(this IEnumerable<TSource> source, Dispatcher workDispatcher, ObservableCollectionThreadSafe<TSource> target, int nTask, Action beginAction, Action completeAction)
        {
            if (target == null)
            {
                throw new ArgumentNullException("target null");
            }

            if (workDispatcher == null)
            {
                throw new ArgumentNullException("workDispatcher null");
            }

            var count = 0;
            var nReaded = 0;
            var itemTrasferPerTask = 0;
            var waitTasks = new List<Task>();

            Action<object> queryAction =
                skip =>
                {
                    var d = source.Skip((int)skip).Take(itemTrasferPerTask).ToList();
                    foreach (var it in d)
                    {
                        if (!target.Contains(it))
                        {
                            target.Add(it);
                        }
                    }
                };

            target.IsLoading = true;

            Task.Factory.StartNew(
                () =>
                {
                    // beginAction is only queued on the dispatcher, so counting can start before
                    // it has run.
                    workDispatcher.BeginInvoke(beginAction);

                    count = source.Count();
                    itemTrasferPerTask = (int)Math.Ceiling((count / (double)nTask));
                })
                .ContinueWith(
                    t =>
                    {
                        for (int i = 0; i < nTask; i++)
                        {
                            var worker = new Task(queryAction, nReaded);
                            waitTasks.Add(worker);
                            worker.Start();
                            nReaded += itemTrasferPerTask;
                        }

                        Task.WhenAll(waitTasks)
                            .ContinueWith(
                            tt =>
                            {
                                workDispatcher.BeginInvoke(() => 
                                {
                                    target.IsLoading = false;
                                });

                                // This is queued after the IsLoading reset, so at equal priority
                                // completeAction runs with IsLoading already false.
                                workDispatcher.BeginInvoke(completeAction);
                            });
                    });
        }

        public static ObservableCollection<TSource> ToCollection<TSource>(this IEnumerable<TSource> source)
        {
            // Copies the items into a new collection in enumeration order; an empty source gives
            // an empty collection.
            var result = new ObservableCollection<TSource>();

            foreach (var s in source)
            {
                result.Add(s);
            }

            return result;
        }

        /// <summary>
        /// Blocks the caller until the action has run on the dispatcher thread, so calling it on
        /// that same thread would wait forever because the queued action could never start.
        /// </summary>
        public static void Invoke(this Dispatcher dispatcher, Action action)
        {
            // The default EventResetMode value is AutoReset.
            EventWaitHandle wait = new EventWaitHandle(false, new EventResetMode());

            dispatcher.BeginInvoke(() =>
            {
                try
                {
                    action.Invoke();
                }
                finally
                {
                    // Set in finally so the caller is released even when the action throws; that
                    // exception stays on the dispatcher thread and is not rethrown here.
                    wait.Set();
                }
            });

            wait.WaitOne();
        }
    }
}
