using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using Syvonor.Core;

namespace Syvonor.GATT.Domain
{
  /// <summary>
  /// Manages a list of wait events (as a critical section real 
  /// event would lock up the implementation classes callback 
  /// </summary>
  /// <typeparam name="T">The type of the arguments used in the callback signalling events</typeparam>
  [UsedImplicitly]
  internal sealed class EventWaitList<T> : IDisposable where T : class
  {
    #region Fields

    /// <summary>
    /// Holds one entry for each call currently blocked in WaitForServerEvent.
    /// </summary>
    private readonly List<SafeCommandWaitEvent<T>> _eventList;
    private readonly object _listLock;

    #endregion

    #region Ctor

    /// <summary>
    /// Initializes a new instance of the <see cref="EventWaitList{T}"/> class.
    /// </summary>
    public EventWaitList()
    {
      _eventList = new List<SafeCommandWaitEvent<T>>();
      _listLock = new object();
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Signals all event waits.
    /// </summary>
    /// <param name="args">The arguments (to return to the waiters).</param>
    public void SignalWaitingServerCommandEvents(T args)
    {
      List<SafeCommandWaitEvent<T>> localList;
      lock (_listLock)
      {
        // With no waiters the signal is dropped, not stored. A waiter that registers later does
        // not see it.
        if (_eventList.Count == 0)
        {
          return;
        }
        // Signalling a snapshot outside the lock lets waiters remove themselves in their finally
        // block while the loop runs.
        localList = _eventList.ToList();
      }


      foreach (SafeCommandWaitEvent<T> finishCompareWaitEvent in localList)
      {
        finishCompareWaitEvent.Signal(args);
      }
    }

    /// <summary>
    /// Waits for server event.
    /// </summary>
    /// <param name="timeout">The timeout.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>System.Nullable{``0}.</returns>
    public T WaitForServerEvent(TimeSpan timeout, CancellationToken cancellationToken)
    {
      // The event is registered before waiting, so only signals raised after the Add reach this
      // caller.
      using (var waitEvent = new SafeCommandWaitEvent<T>())
      {
        lock (_listLock)
        {
          _eventList.Add(waitEvent);
        }

        try
        {
          // Returns null on timeout, cancellation or disposal, as well as when the signal carried
          // null.
          return waitEvent.WaitGet(timeout, cancellationToken);
        }
        finally
        {
          // Removal in finally keeps timed-out and cancelled waits from leaving stale entries.
          lock (_listLock)
          {
            _eventList.Remove(waitEvent);
          }
        }
      }
    }

    #endregion

    #region Destructors
    
    /// <summary>
    /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
    /// </summary>
    public void Dispose()
    {
      lock (_listLock)
      {
        foreach (SafeCommandWaitEvent<T> commandWaitEvent in _eventList)
        {
          commandWaitEvent.Dispose();
        }
        _eventList.Clear();
      }
    }


    #endregion

    /// <summary>
    /// A thread safe manual reset event wrapper that allows a wait event to be 
    /// disposed once it is left, without causing spurious callbacks 
    /// (Disposing of a manual reset event initiates a callback back on the underlying data)
    /// </summary>
    /// <typeparam name="U"></typeparam>
    private class SafeCommandWaitEvent<U> : IDisposable where U : class
    {
      #region Fields

      private U _eventArgs;
      private readonly ManualResetEventSlim _waitEvent;

      #endregion

      #region Ctor

      /// <summary>
      /// Initializes a new instance of the <see cref="SafeCommandWaitEvent{U}"/> class.
      /// </summary>
      public SafeCommandWaitEvent()
      {
        _waitEvent = new ManualResetEventSlim();
      }

      #endregion

      #region Public Methods



      /// <summary>
      /// Waits for the response event.
      /// </summary>
      /// <param name="timeout">The timeout.</param>
      /// <param name="cancellationToken"></param>
      /// <returns>R.</returns>
      public U WaitGet(TimeSpan timeout, CancellationToken cancellationToken)
      {
        try
        {
          // The bool result of Wait is ignored. On timeout _eventArgs is still null, and that null
          // is returned.
          _waitEvent.Wait(timeout, cancellationToken);
          return _eventArgs;
        }
        catch (OperationCanceledException)
        {
          return default(U);
        }
        catch (ObjectDisposedException)
        {
          return default(U);
        }
      }

      #endregion

      /// <summary>
      /// Signals the wait event. This method is reentrant but ignores multiple signals.
      /// </summary>
      /// <param name="args">The arguments that will be returned to the waiting call by WaitGet().</param>
      public void Signal(U args)
      {
        // we take the FIRST response only - anything after is discarded
        if (_eventArgs == null)
        {
          // The args are stored before the event is set, so the woken thread reads them. A null
          // signal wakes the waiter but leaves the slot open for a later signal.
          _eventArgs = args;
          _waitEvent.SafeSet();
        }
      }


      /// <summary>
      /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
      /// </summary>
      public void Dispose()
      {
        _waitEvent.Dispose();
      }
    }
  }
}
