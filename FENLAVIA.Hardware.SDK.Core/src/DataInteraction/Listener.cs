/*
 * Buffers incoming byte chunks in a thread-safe queue and turns them into response objects of type
 * T on demand. Subclasses start and stop the real listening and call EnqueueData for each chunk.
 * When AfterReceiveDataEvent has handlers, each chunk passes through them on a chain of
 * continuations, and only approved chunks reach the queue. Receive polls the queue on a worker
 * task and races it against a timeout task. The first to finish cancels the shared token, and a
 * timeout comes back as an exception. ResetQueue empties whatever is left.
 */
using FENLAVIA.Hardware.SDK.Core.Extension;
using FENLAVIA.Hardware.SDK.Core.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FENLAVIA.Hardware.SDK.Core.DataInteraction
{
    public abstract class Listener<T> : IListener<T> where T : IResponseMessage
    {
        public abstract void CreateListener();
        public abstract void DisposeListener();

        /// <summary>
        /// Passed to TaskDelay to bound each Receive call; it is set once by the constructor.
        /// </summary>
        protected int ListenerTimeOut { get; set; }

        /// <summary>
        /// EnqueueData writes to this queue, while Receive and ResetQueue take from it; each entry
        /// is one chunk as it was enqueued, not one parsed message.
        /// </summary>
        private ConcurrentQueue<byte[]> receiveQueue = new ConcurrentQueue<byte[]>();

        /// <summary>
        /// 最近一次接收事件的处理，后到的数据排在它之后
        /// </summary>
        private Task receiveDataTask = Task.FromResult(true);

        /// <summary>
        /// 在接收到数据以后的处理事件,如果为空，则默认处理
        /// </summary>
        private Func<IEnumerable<byte>, bool> receiveDataHandle;

        /// <summary>
        /// 接收数据以后的事件
        /// </summary>
        public event Func<IEnumerable<byte>, bool> AfterReceiveDataEvent
        {
            // Handlers are combined into one multicast delegate; when it runs, the result of the
            // last handler added decides whether the chunk is queued.
            add { receiveDataHandle += value; }
            remove { receiveDataHandle -= value; }
        }

        public Listener(int timeOut)
        {
            ListenerTimeOut = timeOut;
        }

        /// <summary>
        /// 将数据压入队列
        /// </summary>
        public virtual void EnqueueData(byte[] receiveData)
        {
            // With no handler attached, the chunk is queued at once on the caller's thread.
            if (receiveDataHandle.IsNull())
            {
                receiveQueue.Enqueue(receiveData);
            }
            else
            {
                // Each chunk is chained after the previous chunk's processing, so handlers run one
                // after another in arrival order and approved chunks enter the queue in that
                // order.
                receiveDataTask = receiveDataTask.ContinueWith(_ =>
                {
                    return receiveDataHandle(receiveData);
                }).ContinueWith(t =>
                {
                    // A false result from the handler drops the chunk; true queues it.
                    if (t.Result)
                        receiveQueue.Enqueue(receiveData);
                });
            }


        }
        /// <summary>
        /// 接收
        /// </summary>
        public virtual IResponseMessage Receive()
        {
            try
            {
                CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
                // Polls every millisecond until a chunk is available or cancellation is requested;
                // exactly one dequeued chunk becomes one response.
                Task<T> waitTask = Task.Factory.StartNew<T>(() =>
                {
                    // Stays default(T) if the loop ends through cancellation.
                    T response = default(T);
                    while (true)
                    {
                        if (cancelTokenSource.IsCancellationRequested)
                        {
                            break;
                        }
                        else if (receiveQueue.Count > 0)
                        {
                            byte[] buffer;
                            receiveQueue.TryDequeue(out buffer);
                            // Activator.CreateInstance<T> needs T to have a public parameterless
                            // constructor; the new instance parses the chunk itself through
                            // BuildRespone.
                            response = Activator.CreateInstance<T>();
                            response.BuildRespone(buffer);
                            break;
                        }
                        Thread.Sleep(1);
                    }
                    return response;
                }, cancelTokenSource.Token);
                //获取线程返回值，如果超时，抛出异常
                Task timeOutTask = ListenerTimeOut.TaskDelay(cancelTokenSource.Token);

                // ContinueWhenAny runs once the first task completes; cancelling the token then
                // stops the polling loop, and .Result blocks the caller until this continuation
                // ends.
                return Task.Factory.ContinueWhenAny(new[] { waitTask, timeOutTask }, (t) =>
                            {
                                cancelTokenSource.Cancel();

                                if (t == timeOutTask)
                                {
                                    // Thrown inside the continuation, it reaches this method
                                    // wrapped in an AggregateException by .Result and lands in the
                                    // catch below.
                                    throw new Exception("响应超时");
                                }
                                else
                                {
                                    // Here t is waitTask, which has already completed, so .Result
                                    // returns without waiting.
                                    return (t as Task<T>).Result;
                                }


                            }).Result;
            }
            catch (Exception e)
            {
                // Replaces the caught exception with a plain Exception holding only its message;
                // the original type, inner exceptions and stack trace are not kept.
                throw new Exception(e.Message);
            }

        }

        /// <summary>
        /// 接收指定长度的報文
        /// </summary>
        public virtual IResponseMessage Receive(int length)
        {
            CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
            // Runs the same race as Receive, but once data appears it dequeues whole chunks until
            // at least length bytes are gathered. Chunks are never split: with length 10 and
            // chunks of 6 and 8 bytes, the buffer holds 14 bytes, and BuildRespone gets those 14
            // bytes together with 10.
            Task<T> waitTask = Task.Factory.StartNew<T>(() =>
            {
                T response = default(T);
                while (true)
                {
                    if (cancelTokenSource.IsCancellationRequested)
                    {
                        break;
                    }
                    else if (receiveQueue.Count > 0)
                    {
                        List<byte> buffer = new List<byte>();
                        while (buffer.Count < length)
                        {
                            //超时后不再取走后来的数据
                            if (cancelTokenSource.IsCancellationRequested)
                            {
                                // After the timeout has fired, it stops taking chunks and returns
                                // default(T); chunks already moved into buffer are not put back in
                                // the queue.
                                return response;
                            }
                            if (receiveQueue.Count > 0)
                            {
                                byte[] tmpBuff;
                                receiveQueue.TryDequeue(out tmpBuff);
                                buffer.AddRange(tmpBuff);
                            }
                            else
                            {
                                Thread.Sleep(1);
                            }
                        }
                        response = Activator.CreateInstance<T>();
                        response.BuildRespone(buffer, length);
                        break;
                    }
                    Thread.Sleep(1);
                    GC.Collect();
                }
                return response;
            }, cancelTokenSource.Token);
            //获取线程返回值，如果超时，抛出异常
            Task timeOutTask = ListenerTimeOut.TaskDelay(cancelTokenSource.Token);

            // Uses the same first-finisher handling as Receive, but there is no catch here, so a
            // timeout reaches the caller as the AggregateException from .Result.
            return Task.Factory.ContinueWhenAny(new[] { waitTask, timeOutTask }, (t) =>
            {
                cancelTokenSource.Cancel();
                if (t == timeOutTask)
                {
                    throw new Exception("响应超时");
                }
                else
                {
                    return (t as Task<T>).Result;
                }
            }).Result;
        }
        /// <summary>
        /// 清理队列中遗留的数据
        /// </summary>
        public virtual bool ResetQueue()
        {
            // Drains the queue with repeated TryDequeue; chunks that EnqueueData or a pending
            // handler continuation adds at the same time can still arrive after this returns.
            while (!receiveQueue.IsEmpty)
            {
                byte[] buff;
                receiveQueue.TryDequeue(out buff);
            }
            return receiveQueue.IsEmpty;
        }

    }
}
