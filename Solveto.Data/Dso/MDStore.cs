/*
 * Wraps a COM collection read from a property of another object, MDStores by default, and forwards
 * lookup, count, add and remove to its Item, Count, AddNew and Remove members. Of reads the
 * property through GetProperty for a ComLateBindObject and through reflection for any other
 * object.
 */
using System;
using System.Reflection;


namespace Solveto.Data.Dso {
	public class MDStore : ComLateBindObject {
		public const string MDStorePropertyName = "MDStores";

		public MDStore() {
		}

		public MDStore(object comObject) : base(comObject) {
			// nop
		}

		public static MDStore Of(object obj) {
			return Of(obj, MDStorePropertyName);
		}

		public static MDStore Of(object obj, string name) {
			if (obj is ComLateBindObject)
				return new MDStore(((ComLateBindObject)obj)
					.GetProperty(name));
			System.Type t = obj.GetType();
			return new MDStore(t.InvokeMember(name, 
				BindingFlags.GetProperty | BindingFlags.Public,
				null, obj, new object[]{} ));
		}

		/// <summary>
		/// The index may be a name or a position; callers in this code count positions from 1.
		/// </summary>
		public object this [object index] {
			get {
				return InvokeMethod("Item", index);
			}
		}

		public int Count {
			get { return (int)GetProperty("Count"); }
		}

		public object AddNew(string name) {
			return InvokeMethod("AddNew", name);
		}

		public void Remove(string name) {
			InvokeMethod("Remove", name);
		}

		public void Remove(int index) {
			InvokeMethod("Remove", index);
		}
	}
}
