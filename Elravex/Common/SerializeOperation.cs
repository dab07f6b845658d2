/*
 * Runs queued commands one at a time, in the order they were added, on a per-instance
 * BackgroundWorker thread. AddCommand enqueues under a lock and starts the worker if it is idle.
 * The worker drains the queue, skipping canceled commands, and its completion handler restarts it
 * when commands arrived as a run was ending. A command's completion or error callback runs on the
 * worker thread, or is posted to the command's Dispatcher when it supplies one. AsyncAction wraps
 * plain delegates, and AsyncFunc adds a TaskCompletionSource so RunFuncAsync can await a result.
 * Every instance registers itself weakly with SerializeOperationMgr so that StopAll can cancel all
 * queues.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Elravex.Common
{
    /// <summary>
    /// 异步命令的接口
    /// </summary>
    public interface IAsyncCommand
    {
        /// <summary>
        /// 获取参数
        /// </summary>
        /// <returns>返回参数</returns>
        object GetParamater();

        /// <summary>
        /// 正在执行的操作
        /// </summary>
        /// <param name="parameter">参数</param>
        void Execute(object parameter);

        /// <summary>
        /// 正在执行完成的通知
        /// </summary>
        void OnComplete();

        /// <summary>
        /// 执行异常的通知
        /// </summary>
        /// <param name="ex">异常的信息</param>
        void OnError(Exception ex);

        /// <summary>
        /// 是否已经取消等待执行的命令
        /// </summary>
        bool Canceled { get; set; }

        // 获取执行时候的线程
        Dispatcher GetCallbackDispatcher();
    }

    /// <summary>
    /// 序列化操作队列管理工具
    /// </summary>
    public class SerializeOperationMgr
    {
        /// <summary>
        /// Weak references, so registration does not keep a queue alive; StopAll skips entries
        /// whose queue was collected.
        /// </summary>
        private static readonly List<WeakReference<SerializeOperation>> _OptList=new List<WeakReference<SerializeOperation>>();

        /// <summary>
        /// 注册当前实例
        /// </summary>
        /// <param name="operation">要注册的实例</param>
        public static void Registered(SerializeOperation operation)
        {
            _OptList.Add(new WeakReference<SerializeOperation>(operation));
        }

        /// <summary>
        /// 关闭所有操作队列
        /// </summary>
        public static void StopAll()
        {
            foreach (var item in _OptList)
            {
                SerializeOperation oper = null;
                if (item.TryGetTarget(out oper))
                {
                    // CancelAll only requests cancellation. A command already running finishes,
                    // and the commands still queued are discarded as canceled.
                    oper.CancelAll();
                }
            }
            // Clearing drops every registration, including File, SQL and Default, so a later
            // StopAll reaches only queues constructed after this call.
            _OptList.Clear();
        }

    }

    /// <summary>
    /// 将指定的命令放入到队列中顺序指定
    /// </summary>
    /// 该设计可以简化将需要同步访问的逻辑串行到多个后台线程中操作
    public class SerializeOperation
    {
        public const int kDefaultKey = 0;
        public const int kFileIOKey = 1;
        public const int kNetIOKey = 2;
        public const int kSQLIOKey = 3;

        /// <summary>
        /// The constructor sets this to GetHashCode(). The static queues then overwrite it through
        /// their object initializers, which run after the constructor: File gets 1 (kFileIOKey),
        /// SQL 3 (kSQLIOKey) and Default 0 (kDefaultKey).
        /// </summary>
        public int Id { get; private set; }

        /// <summary>
        /// 文件访问IO
        /// </summary>
        private static readonly SerializeOperation _fileIO = new SerializeOperation {Id=1};
        /// <summary>
        /// SQL访问IO
        /// </summary>
        private static readonly SerializeOperation _sqlIO = new SerializeOperation {Id=3};
        /// <summary>
        /// 默认IO
        /// </summary>
        private static readonly SerializeOperation _default = new SerializeOperation {Id=0};

        #region AsyncAction related
        /// <summary>
        /// Adapts plain delegates to IAsyncCommand; every delegate is optional and a null one is
        /// skipped.
        /// </summary>
        private class AsyncAction : IAsyncCommand
        {
            private bool _canceled;

            /// <summary>
            /// 后台操作将要执行的方法
            /// </summary>
            public Action RunAction { get; set; }

            /// <summary>
            /// 后台操作完成之后将要调用的方法
            /// </summary>
            public Action CompleteAction { get; set; }

            /// <summary>
            /// 后台操作执行错误之后将要调用的方法
            /// </summary>
            public Action<Exception> ErrorAction { get; set; }

            /// <summary>
            /// 后台操作将要执行的线程
            /// </summary>
            public Dispatcher CallbackDispatcher { get; set; }

            public AsyncAction()
            {
                // This assignment calls the virtual OnCancelStateChanged before a derived
                // constructor body has run. AsyncFunc's override does nothing while Canceled is
                // false.
                Canceled = false;
            }


            /// <summary>
            /// Always null, and Execute ignores its parameter.
            /// </summary>
            public object GetParamater()
            {
                return null;
            }


            public virtual void OnComplete()
            {
                if (CompleteAction != null)
                {
                    CompleteAction();
                }
            }


            public virtual void OnError(Exception ex)
            {
                if (ErrorAction != null)
                {
                    ErrorAction(ex);
                }
            }


            public bool Canceled
            {
                get { return _canceled; }
                // Every assignment, true or false, calls OnCancelStateChanged.
                set
                {
                    _canceled = value;
                    OnCancelStateChanged();
                }
            }

            protected virtual void OnCancelStateChanged()
            {
            }


            public Dispatcher GetCallbackDispatcher()
            {
                return CallbackDispatcher;
            }


            public virtual void Execute(object parameter)
            {
                if (RunAction != null)
                {
                    RunAction();
                }
            }
        }
        #endregion

        #region AsyncFunc related
        /// <summary>
        /// Carries the outcome back to an awaiting caller through CompleteSource: Execute sets the
        /// result, OnError the exception, and cancellation marks it canceled. The Try* calls make
        /// the first outcome final and ignore later ones.
        /// </summary>
        private class AsyncFunc<TResult> : AsyncAction
        {
            public TaskCompletionSource<TResult> CompleteSource { get; set; }

            public Func<TResult> RunFunc { get; set; }

            public AsyncFunc()
            {
                CompleteSource = new TaskCompletionSource<TResult>();
            }

            public override void Execute(object parameter)
            {
                if (RunFunc != null)
                {
                    // If RunFunc throws, no result is set; the worker's catch then calls OnError,
                    // which faults the task.
                    TResult result = RunFunc();
                    if (CompleteSource != null)
                    {
                        CompleteSource.TrySetResult(result);
                    }
                }
            }

            public override void OnComplete()
            {
                base.OnComplete();
            }

            public override void OnError(Exception ex)
            {
                if (CompleteSource != null)
                {
                    // The task is faulted before ErrorAction runs.
                    CompleteSource.TrySetException(ex);
                }
                base.OnError(ex);
            }

            /// <summary>
            /// Example: CancelCommand on a queued AsyncFunc sets Canceled, which cancels its task
            /// at once. The worker later dequeues the command and skips it without running RunFunc.
            /// </summary>
            protected override void OnCancelStateChanged()
            {
                if (Canceled)
                {
                    if (CompleteSource != null)
                    {
                        CompleteSource.TrySetCanceled();
                    }
                }
            }
        }
        #endregion


        // 操作队列
        private readonly Queue<IAsyncCommand> _serializeQueue = new Queue<IAsyncCommand>();
        // 线程安全锁
        private readonly object _lockObj = new object();
        // 后台线程
        private readonly BackgroundWorker _worker = new BackgroundWorker();

        /// <summary>
        /// 构造函数
        /// </summary>
        public SerializeOperation()
        {
            _worker.DoWork += _worker_DoWork;
            _worker.RunWorkerCompleted += _worker_RunWorkerCompleted;
            _worker.WorkerReportsProgress = false;
            // CancelAll relies on this; CancelAsync throws InvalidOperationException on a worker
            // without cancellation support.
            _worker.WorkerSupportsCancellation = true;
            Id = GetHashCode();
            // Every instance registers, including the three static queues.
            SerializeOperationMgr.Registered(this);
        }

        // 执行操作队列中的每一项命令
        private void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // 只要队列不为空，而且不让取消后台操作
            while (_worker.CancellationPending == false && _serializeQueue.Count > 0)
            {
                IAsyncCommand cmd = null;
                lock (_lockObj)
                {
                    // Only the dequeue holds the lock. The command then runs without it, so
                    // AddCommand and CancelCommand are not blocked while it executes.
                    cmd = _serializeQueue.Dequeue();
                }

                if (cmd != null)
                {
                    // A command canceled after it was queued is dropped without running and
                    // without either callback.
                    if (cmd.Canceled)
                    {
                        continue;
                    }

                    // 获取命令的参数
                    var parameter = cmd.GetParamater();
                    // 获取执行后台任务的线程
                    var disp = cmd.GetCallbackDispatcher();
                    try
                    {
                        // 执行后台下载任务
                        cmd.Execute(parameter);
                        // 命令完成后执行，如果之前对方法进行过线程列集，则使用该线程进行列集
                        if (disp != null)
                        {
                            // BeginInvoke queues OnComplete on the dispatcher's thread and
                            // returns, so the next command may start before the callback runs.
                            // Without a dispatcher, the callback runs on the worker thread first.
                            disp.BeginInvoke(cmd.OnComplete);
                        }
                        else
                        {
                            // An exception thrown by OnComplete here is caught below, so OnError
                            // is called after OnComplete.
                            cmd.OnComplete();
                        }
                    }
                    catch (Exception ex)
                    {
                        // 如果在执行命令的过程中出现错误，就调用异常处理方法
                        if (disp != null)
                        {
                            disp.BeginInvoke(() => { cmd.OnError(ex); });
                        }
                        else
                        {
                            // An exception thrown by OnError itself ends this run of the worker.
                            // BackgroundWorker hands it to the completion handler, which restarts
                            // the worker if commands remain.
                            cmd.OnError(ex);
                        }
                    }
                }
            }

            // Commands still queued when cancellation stops the loop are discarded and marked
            // canceled, so awaited tasks end as canceled; no callbacks run.
            IAsyncCommand[] dropped = null;
            lock (_lockObj)
            {
                if (_worker.CancellationPending)
                {
                    dropped = _serializeQueue.ToArray();
                    _serializeQueue.Clear();
                }
            }
            if (dropped != null)
            {
                foreach (var item in dropped)
                {
                    item.Canceled = true;
                }
            }
        }

        // Restarts the worker for commands added while the previous run was ending
        private void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            lock (_lockObj)
            {
                // Example: the loop sees an empty queue and exits, then AddCommand enqueues but
                // sees IsBusy still true and starts nothing. By the time this handler runs IsBusy
                // is false, so the waiting command gets a new run.
                if (_serializeQueue.Count > 0 && !_worker.IsBusy)
                {
                    _worker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// 添加一个待执行的命令
        /// </summary>
        /// <param name="cmd">执行的命令</param>
        public void AddCommand(IAsyncCommand cmd)
        {
            lock (_lockObj)
            {
                _serializeQueue.Enqueue(cmd);
                // Starting a busy worker would throw InvalidOperationException, so a running
                // worker is left to pick the command up in its loop.
                if (!_worker.IsBusy)
                {
                    _worker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// 创建一个后台任务
        /// </summary>
        /// <param name="run">后台操作</param>
        /// <param name="complete">后台操作完成</param>
        /// <param name="error">操作出错</param>
        /// <param name="disp">回调方法所在的线程</param>
        public void DispatchAction(Action run, Action complete = null, Action<Exception> error = null, Dispatcher disp = null)
        {
            var cmd = new AsyncAction
            {
                RunAction = run,
                CompleteAction = complete,
                ErrorAction = error,
                CallbackDispatcher = disp
            };

            AddCommand(cmd);
        }

        /// <summary>
        /// 添加一个待执行的命令异步执行
        /// </summary>
        public async Task<TResult> RunFuncAsync<TResult>(Func<TResult> func)
        {
            var cmd = new AsyncFunc<TResult>()
            {
                RunFunc = func
            };
            
            // The command may finish before the await, in which case the task already holds its
            // outcome.
            AddCommand(cmd);
            // A failed RunFunc rethrows its exception here, and a canceled command surfaces as
            // TaskCanceledException.
            var result = await cmd.CompleteSource.Task;
            return result;
        }

        /// <summary>
        /// 关闭操作队列
        /// </summary>
        public void CancelAll()
        {
            // With an idle worker nothing happens, and commands queued later still run.
            if (_worker.IsBusy)
            {
                _worker.CancelAsync();
            }
        }

        /// <summary>
        /// 取消等待执行的命令
        /// </summary>
        /// <param name="cmd">要取消的命令</param>
        public void CancelCommand(IAsyncCommand cmd)
        {
            lock (_lockObj)
            {
                // Matches by reference. If the same command is queued twice, SingleOrDefault
                // throws InvalidOperationException. A command already dequeued is not affected.
                var c = _serializeQueue.SingleOrDefault(i => i == cmd);
                if (c != null)
                {
                    c.Canceled = true;
                }
            }
        }

        /// <summary>
        /// 获取处理和文件IO相关的队列
        /// </summary>
        public static SerializeOperation File
        {
            get { return _fileIO; }
        }

        /// <summary>
        /// 获取和SQL操作相关的队列
        /// </summary>
        public static SerializeOperation SQL
        {
            get
            {
                return _sqlIO;
            }
        }

        /// <summary>
        /// 获取一般处理的队列
        /// </summary>
        public static SerializeOperation Default
        {
            get { return _default; }
        }

        /// <summary>
        /// 在默认队列中执行操作，并等待其完成或超时
        /// </summary>
        /// <param name="action">要执行的操作</param>
        /// <param name="timeout">等待的毫秒数</param>
        public static Task Run(Action action, int timeout = 1000)
        {
            // The returned task completes when the action finishes, fails or the timeout elapses,
            // whichever comes first, and it does not report which. Example: an action taking 3 s
            // with the default 1000 ms lets the task finish after about 1 s while the action keeps
            // running.
            return Task.Factory.StartNew(() =>
            {
                // With no dispatcher given, both callbacks run on the worker thread and set this
                // event to end the wait.
                var wait = new EventWaitHandle(false, EventResetMode.AutoReset);
                Default.DispatchAction(action,
                    () =>
                    {
                        wait.Set();
                    },
                    (ex) =>
                    {
                        wait.Set();
                    });

                wait.WaitOne(timeout);
            });
        }

        public static TResult Run<TResult>(Func<TResult> func, SerializeOperation operation, int timeout = 1000)
        {
            var wait = new EventWaitHandle(false, EventResetMode.AutoReset);

            wait.WaitOne(timeout);
            return default(TResult);
        }
    }
}
