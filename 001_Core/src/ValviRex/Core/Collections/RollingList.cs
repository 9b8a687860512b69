using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ValviRex.Core.Collections
{
	/// <summary>
	///     Provides a rolling capacity list.
	/// </summary>
	public class RollingList<T> : IEnumerable<T>
	{
		private readonly int _capacity;
		private readonly RollingOrder _rollOrder;
		private readonly object _syncObject = new object();
		private readonly LinkedList<T> _values = new LinkedList<T>();

		/// <summary>
		///     Constructs the rolling list.
		/// </summary>
		/// <param name="capacity">The number of elements in the rolling list.</param>
		/// <param name="rollOrder">The order in which roll the elements.</param>
		public RollingList(int capacity, RollingOrder rollOrder)
		{
			// A capacity of zero or less is rejected, so a full list always has an element to drop
			// before the new one is added.
			if (capacity <= 0)
			{
				throw new ArgumentException();
			}

			_capacity = capacity;
			_rollOrder = rollOrder;
		}

		/// <summary>
		///     Provides the number of elements in the rolling list.
		/// </summary>
		public int Count
		{
			get
			{
				lock (_syncObject)
				{
					return _values.Count;
				}
			}
		}

		/// <summary>
		///     Adds an element to the rolling list.
		/// </summary>
		public void Add(T value)
		{
			switch (_rollOrder)
			{
				case RollingOrder.NewestFirst:
					lock (_syncObject)
					{
						// The count never exceeds the capacity. When full, the oldest element at
						// the tail is dropped before the new one goes to the head. With capacity 3
						// holding C, B, A, adding D gives D, C, B.
						if (_values.Count == _capacity)
						{
							_values.RemoveLast();
						}

						_values.AddFirst(value);
					}

					break;
				case RollingOrder.NewestLast:
					lock (_syncObject)
					{
						// Here the oldest element sits at the head and the newest at the tail.
						if (_values.Count == _capacity)
						{
							_values.RemoveFirst();
						}

						_values.AddLast(value);
					}

					break;
			}
		}

		/// <summary>
		///     Clears all the elements in the rolling list.
		/// </summary>
		public void Clear()
		{
			lock (_syncObject)
			{
				_values.Clear();
			}
		}

		/// <summary>
		///     Provides an enumerator of a copy of the current rolling list, so adding or clearing
		///     while it is walked changes nothing it reads.
		/// </summary>
		public IEnumerator<T> GetEnumerator()
		{
			IEnumerator<T> enumerator;

			lock (_syncObject)
			{
				enumerator = _values.ToList().GetEnumerator();
			}

			return enumerator;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
