/*
 * Wraps a COM object and calls its members by name through late binding, so callers need no
 * compile-time interop type. An instance is attached from an existing object or by creating one
 * from a ProgID. Re-attaching, releasing or disposing calls Marshal.ReleaseComObject on the held
 * object and clears the reference. Every invoke and property helper checks IsAttached first, then
 * goes through Type.InvokeMember with the binding flag for that kind of access.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;

namespace Solveto.Data
{
	public class ComLateBindObject : IDisposable
	{
		/// <summary>
		/// Null here means detached; IsAttached and every invoke helper test this field.
		/// </summary>
		protected object _object;
		/// <summary>
		/// Runtime type of the wrapped object, used as the target of InvokeMember.
		/// </summary>
		protected Type _type;
	
		public ComLateBindObject()
		{
		}
		
		public ComLateBindObject(object comObject)
		{
			Attach(comObject);
		}
		
		public ComLateBindObject(string progId)
		{
			AttachFromProgId(progId);
		}
		
		public virtual void Dispose()
		{
			ReleaseIfAttached();
		}
		
		public virtual void Attach(object comObject)
		{
			// Releasing first keeps a re-attach from holding the previous object's reference, so
			// passing null simply detaches.
			ReleaseIfAttached();
			if(comObject == null) return;
			_object = comObject;
			_type = comObject.GetType();
		}
		
		// throws on fail
		public void AttachFromProgId(string progId)
		{
			ReleaseIfAttached();
			// With true, an unknown ProgID throws instead of returning null; CreateInstance then
			// starts the COM server.
			Type t = Type.GetTypeFromProgID(progId, true);
			Attach(Activator.CreateInstance(t));
		}
		
		public virtual void Release()
		{
			ReleaseComObject(ref _object);
		}
		
		public void ReleaseIfAttached()
		{
			if(IsAttached) Release();
		}
		
		public object WrappedObject {
			get { return _object; }
		}
		
		public bool IsAttached {
			get { return (_object != null); }
		}
		
		public static void ReleaseComObject(ref object obj)
		{
			if(obj != null) {
				// Because obj is passed by ref, nulling it clears the caller's field, which makes
				// IsAttached false.
				Marshal.ReleaseComObject(obj);
				obj = null;
			}
		}
		
		public object InvokeMethod(string name, params object[] args)
		{
			if(!IsAttached) throw new NullReferenceException("ComLateBindObject is already released");
			return _type.InvokeMember(name, BindingFlags.InvokeMethod, null, _object, args);
		}
		public object InvokeMethod(string name, ref object arg)
		{
			if(!IsAttached) throw new NullReferenceException("ComLateBindObject is already released");
			object[] args = new Object[]{arg};
			// Marking the single argument as by-reference lets the value the COM method writes
			// back land in args[0], which is then copied to arg.
			ParameterModifier byRef = new ParameterModifier(1);
			byRef[0] = true;
			object ret = _type.InvokeMember(name, BindingFlags.InvokeMethod, null, _object, args, new ParameterModifier[]{byRef}, null, null);
			arg = args[0];
			return ret;
		}
		
		public object GetProperty(string name, params object[] args)
		{
			if(!IsAttached) throw new NullReferenceException("ComLateBindObject is already released");
			return _type.InvokeMember(name, BindingFlags.GetProperty, null, _object, args);
		}
		
		public void SetProperty(string name, params object[] args)
		{
			if(!IsAttached) throw new NullReferenceException("ComLateBindObject is already released");
			_type.InvokeMember(name, BindingFlags.SetProperty, null, _object, args);
		}
		
		public void SetPropertyEnum(string name, Type enumType, string valueName)
		{
			// Enum.Parse throws if valueName is not a member of enumType; the typed value is what
			// reaches the COM property.
			object o = Enum.Parse(enumType, valueName);
			SetProperty(name, o);
		}
		
		public void PutProperty(string name, params object[] args)
		{
			if(!IsAttached) throw new NullReferenceException("ComLateBindObject is already released");
			// PutDispProperty assigns by value, while PutRefProperty below uses PutRefDispProperty
			// for by-reference (object) assignment.
			_type.InvokeMember(name, BindingFlags.PutDispProperty, null, _object, args);
		}
		
		public void PutRefProperty(string name, params object[] args)
		{
			if(!IsAttached) throw new NullReferenceException("ComLateBindObject is already released");
			_type.InvokeMember(name, BindingFlags.PutRefDispProperty, null, _object, args);
		}
	}
}
