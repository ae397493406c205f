using System.Collections.Generic;
using System.Collections;
using System.Threading;

namespace BrisaTec.Util
{
	/// <summary>
	/// A threadsafe queue
	/// </summary>
	public class XConcurrentQueue<T> : IEnumerable<T>
	{
		private readonly Queue<T> queue = new Queue<T> ();
		/// <summary>
		/// Signaled while the queue holds items, reset when a dequeue empties it.
		/// </summary>
		private readonly ManualResetEvent waitHandle = new ManualResetEvent ( false );

		/// <summary>
		/// The number of objects in this queue
		/// </summary>
		public int Count
		{
			get
			{
				lock ( queue )
				{
					return queue.Count;
				}
			}
		}
		/// <summary>
		/// Says if there are no objects in the queue
		/// </summary>
		public bool IsEmpty
		{
			get
			{
				lock ( queue )
				{
					return queue.Count == 0;
				}
			}
		}
		/// <summary>
		/// Use this if you need to wait for items to arrive
		/// </summary>
		public WaitHandle WaitHandle
		{
			get
			{
				return waitHandle;
			}
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return GetEnumerator ();
		}

		/// <summary>
		/// Used for getting all the objects in the queue
		/// </summary>
		/// <returns>An enumerator containing all objects in the queue</returns>
		public IEnumerator<T> GetEnumerator ()
		{
			lock ( queue )
			{
				// Enumerates a snapshot copy, so later queue changes do not affect the
				// enumeration.
				return new List<T> ( queue ).GetEnumerator ();
			}
		}

		/// <summary>
		/// Copies queue to the target array
		/// </summary>
		/// <param name="array">The array to copy items into</param>
		/// <param name="index">The index in the array at which copying begins</param>
		public void CopyTo ( T[] array, int index )
		{
			lock ( queue )
			{
				queue.CopyTo ( array, index );
			}
		}

		/// <summary>
		/// Puts an object in the queue
		/// </summary>
		/// <param name="item">The object to queue</param>
		public void Enqueue ( T item )
		{
			lock ( queue )
			{
				queue.Enqueue ( item );
				// Set inside the lock so it cannot interleave with the Reset in TryDequeue.
				waitHandle.Set ();
			}
		}

		/// <summary>
		/// Blocks until the queue has another object available
		/// </summary>
		/// <returns>The next object in the queue</returns>
		public T BlockingDequeue ()
		{
			bool success = false;
			T item = default ( T );
			// Loops because another consumer may take the item between the wake-up and the
			// dequeue.
			while (!success)
			{
				waitHandle.WaitOne ();
				success = TryDequeue ( out item );
			}
			return item;
		}

		/// <summary>
		/// Dequeues an object
		/// </summary>
		/// <param name="item">The object removed from the queue</param>
		/// <returns>True if there was an object in the queue, false otherwise</returns>
		public bool TryDequeue ( out T item )
		{
			bool result = false;
			lock ( queue )
			{
				if (queue.Count > 0)
				{
					item = queue.Dequeue ();
					result = true;
					// Reset only when the queue empties, so waiters keep passing while items
					// remain.
					if (queue.Count == 0)
						waitHandle.Reset ();
				}
				else
				{
					item = default ( T );
				}
			}
			return result;
		}

		/// <summary>
		/// Gets the next object in the queue without removing it
		/// </summary>
		/// <param name="item">The object at the head of the queue</param>
		/// <returns>True if there was an object in the queue, false otherwise</returns>
		public bool TryPeek ( out T item )
		{
			bool result = false;
			lock ( queue )
			{
				if (queue.Count > 0)
				{
					item = queue.Peek ();
					result = true;
				}
				else
				{
					item = default ( T );
				}
			}
			return result;
		}

		/// <summary>
		/// Removes any queued objects from the queue
		/// </summary>
		public void Clear ()
		{
			lock ( queue )
			{
				queue.Clear ();
				waitHandle.Reset ();
			}
		}
	}
}
