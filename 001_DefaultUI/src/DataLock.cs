using System;
using System.Collections.Generic;
using System.Threading;

namespace DefaultUI {
	/// <summary>
	/// Creates a thread-lock around a specific internal data structure.
	/// </summary>
	/// <remarks>
	/// In some loops we can kick off new processes in other threads as part of an iteration.
	/// If those new processes then hit the iterated collection, C# will lock up the original
	/// thread as well as the new processes thread. To resolve this we need to be able to
	/// copy whichever data structure is to be iterated over at time of iteration, then
	/// run through the loop using the copy. This also means we need to lock the original data
	/// structure against modification from other threads while we make a copy of it.
	/// 
	/// The DataLock object encompasses both originalobj and the copydata collections simultaneously
	/// to enforce that nothing can modify the original data structures while they are being copied.
	/// </remarks>
	/// <typeparam name="T">Type of the input objects.</typeparam>
	/// <typeparam name="U">Type of the key object.</typeparam>
	public class DataLock<T, U> {
		/// <summary>
		/// Maps an item to the key that indexes it.
		/// </summary>
		public delegate U ObjectNamer(T obj);

		private T originalobj;

		private IEnumerable<T> copydata;

		private object datalock;
		private ObjectNamer originalnamer;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="obj">Original non-thread-safe data structure, to be iterated over separately from this lock.</param>
		/// <param name="data">Thread-safe copy of a data structure, upon which this lock will perform thread-safe methods.</param>
		/// <param name="objolock">The common lock-object shared by all threads to lock down the shared data structures.</param>
		/// <param name="namer">Delegate from an instance of type T to an instance of type U which indexes T.</param>
		public DataLock(T obj, IEnumerable<T> data, object objolock, ObjectNamer namer) {
			originalobj = obj;
			copydata = data;
			// objolock must be the same object that every thread uses for this data. Separate lock
			// objects would exclude nothing.
			datalock = objolock;
			originalnamer = namer;
		}

		public T thread_Original() {
			// The lock covers only the read of the field. Whoever uses the returned object must
			// hold the shared lock object for as long as it needs exclusion.
			lock(datalock) {
				return originalobj;
			}
		}

		public IEnumerable<T> thread_CopyData() {
			lock(datalock) {
				return copydata;
			}
		}

		public ObjectNamer thread_Namer() {
			lock(datalock) {
				return originalnamer;
			}
		}
	}
}
