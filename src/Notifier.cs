using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

internal class Notifier : IDisposable {
  private volatile bool           _enabled;
  private ManualResetEvent        _exited;
  private Queue<NotificationMessage> _queue;
  private object                  _sync;

  public Notifier ()
  {
    _enabled = true;
    _exited = new ManualResetEvent (false);
    _queue = new Queue<NotificationMessage> ();
    _sync = ((ICollection) _queue).SyncRoot;

    // The worker shows each message it takes, and keeps taking from the queue after Close until
    // it is empty, sleeping 500 ms whenever it finds nothing, then signals _exited.
    ThreadPool.QueueUserWorkItem (
      state => {
        while (_enabled || Count > 0) {
          NotificationMessage message = dequeue ();
          if (message != null)
            Console.WriteLine (message);
          else
            Thread.Sleep (500);
        }

        _exited.Set ();
      }
    );
  }

  public int Count {
    get {
      lock (_sync)
        return _queue.Count;
    }
  }

  private NotificationMessage dequeue ()
  {
    lock (_sync)
      return _queue.Count > 0 ? _queue.Dequeue () : null;
  }

  public void Close ()
  {
    _enabled = false;
    // Blocks until the worker has emptied the queue.
    _exited.WaitOne ();
    _exited.Close ();
  }

  public void Notify (NotificationMessage message)
  {
    lock (_sync) {
      // Messages sent after Close has begun are ignored.
      if (_enabled)
        _queue.Enqueue (message);
    }
  }

  void IDisposable.Dispose ()
  {
    Close ();
  }
}
