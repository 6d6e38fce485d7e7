/*
 * Runs the service's HTTP receiver on a Kayak scheduler. The constructor posts a job that starts a
 * server on every local address at the configured port, and that job runs only once DoWork starts
 * the scheduler loop. Requests go to a PhotoSyncRequestDelegate built with the save path, which
 * also reports the transfer state. RequestStop sets the stop flag and stops the scheduler, which
 * lets DoWork return from Start, dispose the listener and skip its polling loop. Progress and
 * errors go to the event log under the source PhotoSync.
 */
using System;
using Kayak;
using Kayak.Http;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Threading;
using System.Net;
using Mono.Zeroconf;
using System.Diagnostics;

namespace PhotoSyncService
{
	public class Worker
	{
		private IScheduler scheduler;
        private IDisposable listenHandle;
        private PhotoSyncRequestDelegate requestDelegate;
		/// <summary>
		/// Volatile so that a write from another thread is seen by the loop in DoWork.
		/// </summary>
		private volatile bool _shouldStop;
        private EventLog photoSyncLog;
        
		public Worker(string savePath)
		{
            this.photoSyncLog = new EventLog();
            this.photoSyncLog.Source = "PhotoSync";

            try
            {
                // SchedulerDelegate only logs scheduler exceptions and the stop; it does not end
                // the loop itself.
                this.scheduler = KayakScheduler.Factory.Create(new Worker.SchedulerDelegate());
                this.requestDelegate = new PhotoSyncRequestDelegate(savePath);

                this.photoSyncLog.WriteEntry("Add HTTP scheduler "+String.Format("http://+:{0}/", PhotoSyncProperties.Instance.port()));
                // The server is created on the scheduler, so nothing listens and listenHandle
                // stays null until Start runs.
                scheduler.Post(() =>
                {
                    var svr = KayakServer.Factory.CreateHttp(requestDelegate, scheduler);
                    this.listenHandle = svr.Listen(new IPEndPoint(IPAddress.Any, PhotoSyncProperties.Instance.port()));
                });
            }
            catch (Exception ex)
            {
                this.photoSyncLog.WriteEntry("Could not add HTTP scheduler "+String.Format("http://+:{0}/", PhotoSyncProperties.Instance.port())+"! "+ex.Message);
                this.scheduler = null;
                this._shouldStop = true;
                // The new exception carries only the message, not the original type or stack
                // trace.
                throw new Exception(ex.Message);
            }
		}

        public int getTransferState()
        {
            return this.requestDelegate.getTransferState();
        }

        public void setOpenAfterTransfer(bool aOpenAfterTransfer)
        {
            
        }

		/// <summary>
		/// Start blocks while the scheduler loop runs, so closing the server's listen handle and
		/// the polling loop below only run after the scheduler stops.
		/// </summary>
		public void DoWork()
		{                          
            this.photoSyncLog.WriteEntry("DoWork()");

            //start scheduler loop
            this.scheduler.Start();
            if (this.listenHandle != null)
            {
                this.listenHandle.Dispose();
            }
            
            // When RequestStop stopped the scheduler, the flag is already set and this loop does
            // not run. If the scheduler stops some other way, it writes a log entry every half
            // second until RequestStop is called.
            while (!this._shouldStop)
            {
                this.photoSyncLog.WriteEntry("Listen to http");
                Thread.Sleep(500);
            }
        }
		
		public void RequestStop()
		{
			// The flag is set before the scheduler is stopped, so DoWork sees it as soon as Start
			// returns.
			this._shouldStop = true;
            try
            {
                this.scheduler.Stop();
                this.scheduler = null;
            }
            catch (Exception ex)
            {
                this.photoSyncLog.WriteEntry("Cannot stop scheduler: "+ex.Message);
            }
		}

		private void ReadWriteStream(Stream readStream, Stream writeStream)
		{		
            try
            {
                // Copies in 256-byte chunks until Read returns 0, then closes both streams whether
                // the copy finished or failed.
                int Length = 256;
                Byte[] buffer = new Byte[Length];
                int bytesRead = readStream.Read(buffer, 0, Length);
                while (bytesRead > 0)
                {
                    writeStream.Write(buffer, 0, bytesRead);
                    bytesRead = readStream.Read(buffer, 0, Length);
                }
                readStream.Close();
                writeStream.Close();
            }
            catch (Exception ex)
            {
                this.photoSyncLog.WriteEntry("Error writing output stream: "+ex.Message);
                readStream.Close();
                writeStream.Close();
            }
		}

        private class SchedulerDelegate : ISchedulerDelegate
        {
            // implement ISchedulerDelegate
            private EventLog photoSyncLog;
            public void OnException(IScheduler scheduler, Exception e)
            {
                // Each delegate creates its own event log on the first callback and reuses it
                // afterwards.
                if(this.photoSyncLog == null)
                {
                    this.photoSyncLog = new EventLog();
                    this.photoSyncLog.Source = "PhotoSync";
                }
                this.photoSyncLog.WriteEntry("Error on scheduler: "+e.Message);
            }
            public void OnStop(IScheduler scheduler)
            {
                if(this.photoSyncLog == null)
                {
                    this.photoSyncLog = new EventLog();
                    this.photoSyncLog.Source = "PhotoSync";
                }
                this.photoSyncLog.WriteEntry("stop scheduler.");
            }
        }

	}
}
