/*
 * Delivers web pushes on the thread pool one at a time, with a cap on pending jobs. Enqueue adds a
 * PushJob and starts a pump if none is running. The pump drains the queue, builds and posts each
 * request through WebPush, and hands the PushResult to the job's Done callback. Counters shared
 * across threads change only through Interlocked, so WaitIdle can tell when nothing is pending or
 * in flight.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>One push, carries its own subscription and server keys so the worker does not depend on the registration store staying put.</summary>
    public sealed class PushJob
    {
        public string Endpoint;
        public byte[] P256dh;
        public byte[] Auth;
        public byte[] Payload;
        public string Urgency = "normal";
        public string Topic;

        public VapidKeys Vapid;
        public string Subject;

        public int Attempt;
        public int Ttl = 3600;

        public Action<PushResult> Done;
    }

    public sealed class PushResult
    {
        public string Endpoint;
        public int Status;     // 0 = never received (DNS / timeout / TLS)
        public string Error;
        /// <summary>
        /// A 2xx status counts as delivered. Other statuses such as 400 are neither Gone nor
        /// Retryable.
        /// </summary>
        public bool Ok => Status >= 200 && Status < 300;
        public bool Gone => Status == 404 || Status == 410;
        public bool Retryable => Status == 0 || Status == 429 || Status >= 500;
    }

    /// <summary>
    /// One worker, strictly sequential posts.
    /// </summary>
    public sealed class WebPushWorker : IPushWorker
    {
        public const int MaxQueued = 200;

        private readonly ConcurrentQueue<PushJob> queue = new ConcurrentQueue<PushJob>();
        /// <summary>
        /// running is 1 while a pump owns the queue; busy counts jobs inside Process; queued counts
        /// jobs accepted but not yet dequeued, and is used for the cap.
        /// </summary>
        private int running;
        private int busy;
        private int queued;
        private int dropped;
        public int TimeoutMs = 5000;
        public int Dropped => Volatile.Read(ref dropped);

        public void Enqueue(PushJob job)
        {
            // The counter is raised before the enqueue, so concurrent callers cannot exceed 200.
            // The 201st is undone and counted in Dropped, and its Done is never called.
            if (Interlocked.Increment(ref queued) > MaxQueued)
            {
                Interlocked.Decrement(ref queued);
                Interlocked.Increment(ref dropped);
                return;
            }
            queue.Enqueue(job);
            // Only the caller that flips running from 0 to 1 starts a pump.
            if (Interlocked.CompareExchange(ref running, 1, 0) == 0)
                ThreadPool.QueueUserWorkItem(Pump);
        }

        public bool WaitIdle(int timeoutMs)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                // Idle means an empty queue, no job in Process and no pump, polled every 20 ms
                // until the deadline.
                if (queue.IsEmpty && Volatile.Read(ref busy) == 0 && Volatile.Read(ref running) == 0) return true;
                Thread.Sleep(20);
            }
            return false;
        }

        private void Pump(object _)
        {
            do
            {
                PushJob job;
                while (queue.TryDequeue(out job))
                {
                    Interlocked.Increment(ref busy);
                    Interlocked.Decrement(ref queued);
                    try { Process(job); }
                    finally { Interlocked.Decrement(ref busy); }
                }
                // Clears the flag, then checks again. A job enqueued after the inner loop ended,
                // while running was still 1, started no pump, so this pump claims the flag again
                // and drains it.
                Interlocked.Exchange(ref running, 0);
            } while (!queue.IsEmpty && Interlocked.CompareExchange(ref running, 1, 0) == 0);
        }

        private void Process(PushJob job)
        {
            PushResult result;
            try
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var req = WebPush.BuildRequest(job, now, null, null);
                result = WebPush.Post(req, TimeoutMs);
            }
            catch (Exception ex)
            {
                // Build or post failures become Status 0, which PushResult reports as Retryable.
                result = new PushResult { Endpoint = job.Endpoint, Status = 0, Error = ex.GetType().Name + ": " + ex.Message };
            }
            // Callback exceptions are swallowed so one failing callback cannot stop the pump.
            try { if (job.Done != null) job.Done(result); } catch (Exception) { }
        }
    }
}
