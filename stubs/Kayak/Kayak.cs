// Small replacement for the Kayak HTTP server library, which no registry serves. It hands HTTP on
// to System.Net.HttpListener and has only the members that the service calls.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using Kayak.Http;

namespace Kayak
{
    public interface ISchedulerDelegate
    {
        void OnException(IScheduler scheduler, Exception e);
        void OnStop(IScheduler scheduler);
    }

    public interface IScheduler
    {
        void Post(Action action);
        void Start();
        void Stop();
    }

    /// <summary>
    /// Runs posted work on the thread that calls Start, until Stop.
    /// </summary>
    public class KayakScheduler : IScheduler
    {
        public static class Factory
        {
            public static IScheduler Create(ISchedulerDelegate schedulerDelegate)
            {
                return new KayakScheduler(schedulerDelegate);
            }
        }

        private readonly ISchedulerDelegate schedulerDelegate;
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        private KayakScheduler(ISchedulerDelegate schedulerDelegate)
        {
            this.schedulerDelegate = schedulerDelegate;
        }

        public void Post(Action action)
        {
            queue.Add(action);
        }

        /// <summary>
        /// Blocks until Stop.
        /// </summary>
        public void Start()
        {
            Action action;
            while ((action = queue.Take()) != null)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    schedulerDelegate.OnException(this, e);
                }
            }
            schedulerDelegate.OnStop(this);
        }

        public void Stop()
        {
            queue.Add(null);
        }
    }

    public class KayakServer
    {
        public static class Factory
        {
            public static KayakServer CreateHttp(IHttpRequestDelegate requestDelegate, IScheduler scheduler)
            {
                return new KayakServer(requestDelegate, (KayakScheduler)scheduler);
            }
        }

        private readonly IHttpRequestDelegate requestDelegate;
        private readonly KayakScheduler scheduler;

        private KayakServer(IHttpRequestDelegate requestDelegate, KayakScheduler scheduler)
        {
            this.requestDelegate = requestDelegate;
            this.scheduler = scheduler;
        }

        /// <summary>
        /// Listens on the end point and hands each request to the request delegate on the
        /// scheduler's thread. IPAddress.Any listens on every interface. Disposing the result stops
        /// listening.
        /// </summary>
        public IDisposable Listen(IPEndPoint endPoint)
        {
            HttpListener listener = new HttpListener();
            string host = endPoint.Address.Equals(IPAddress.Any) ? "*" : endPoint.Address.ToString();
            listener.Prefixes.Add(String.Format("http://{0}:{1}/", host, endPoint.Port));
            listener.Start();

            Thread acceptThread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        scheduler.Post(() =>
                        {
                            try
                            {
                                requestDelegate.OnRequest(context.Request, context.Response);
                            }
                            finally
                            {
                                context.Response.Close();
                            }
                        });
                    }
                }
                catch (Exception)
                {
                    // the listener was closed
                }
            });
            acceptThread.IsBackground = true;
            acceptThread.Start();
            return listener;
        }
    }
}

namespace Kayak.Http
{
    public interface IHttpRequestDelegate
    {
        void OnRequest(HttpListenerRequest request, HttpListenerResponse response);
    }
}
