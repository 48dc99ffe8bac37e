/*
 * Wraps a List<T> with a Version token that stays the same object while the contents are
 * unchanged. Any change made through the wrappers drops it, and a new one is made lazily, so
 * callers can compare tokens by reference to detect changes.
 */
using System.Collections.Generic;
using System.Collections;

namespace VRSketch4 {
	public class VersionedList<T> : IEnumerable<T> {
		List<T> contents = new List<T>();
		object version = null;

		public object Version {
			get{
				if (version == null)
					version = new object();
				return version;
			}
		}

		// IEnumerable

		public IEnumerator<T> GetEnumerator() {
			return contents.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return contents.GetEnumerator();
		}

		// List interface wrappers

		public int Count {
			get { return contents.Count; }
		}

		public T this[int i] {
			get {
				return contents[i];
			}
			set {
				contents[i] = value;
				ChangeVersion();
			}
		}

		public void RemoveAt(int i) {
			contents.RemoveAt(i);
			ChangeVersion();
		}

		public void RemoveRange(int i, int count) {
			contents.RemoveRange(i, count);
			ChangeVersion();
		}

		public void Clear() {
			if (contents.Count > 0) {
				contents.Clear();
				ChangeVersion();
			}
		}

		public void Add(T item) {
			contents.Add(item);
			ChangeVersion();
		}

		public void AddRange(IEnumerable<T> items) {
			contents.AddRange(items);
			ChangeVersion();
		}

		public T[] ToArray() {
			return contents.ToArray();
		}

		/// <summary>
		/// Changes inside stored items do not call this, so they leave the token unchanged. Clear
		/// calls it only when the list was not already empty.
		/// </summary>
		public void ChangeVersion() {
			version = null;
		}
	}
}
