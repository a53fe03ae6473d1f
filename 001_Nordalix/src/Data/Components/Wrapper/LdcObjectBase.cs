/*
 * Base for the COM wrappers. It owns one back-end object, created on first use, and forwards
 * Server, Database and SessionIdentifier to it. Dispose tears that object down. Derived classes
 * reach the back end only through TngObject, so any call made after Dispose builds a fresh
 * instance.
 */
using System;
using Nordalix.LDC.Interop;

namespace Nordalix.Data.Components.Wrapper
{
	[System.Runtime.InteropServices.ComVisible(false)]	
	public class LdcObjectBase<T> where T : TngObject, new()
	{
        protected LdcObjectBase() { }
        
        private T _tngObject;
        protected T TngObject
        {
            get
            {
                // The instance is created on first access, and the new() constraint supplies the
                // parameterless constructor this needs.
                return _tngObject ?? (_tngObject = new T());
            }
        }

        protected Relay Relay
        {
            get
            {
                return TngObject.Relay;
            }
        }

        public string Server
		{
			get
			{
                return this.TngObject.RemoteServer;
			}
			set
			{
                this.TngObject.RemoteServer = value;
			}
		}

		public string Database
		{
			get
			{
                return this.TngObject.Database;
			}
			set
			{
                this.TngObject.Database = value;
			}
		}
        
        public string SessionIdentifier
		{
			// The getter is private, so outside callers get a write-only property, which matches
			// the set-only SessionIdentifier in the COM interfaces.
			private get
			{
                return this.TngObject.SessionIdentifier;
			}
			set
			{
                this.TngObject.SessionIdentifier = value;
			}
        }
        
        public virtual void Dispose()
        {
	        if (_tngObject is IDisposable)
	        {
	        	((IDisposable)_tngObject).Dispose();
	        }
	        
            // This check is independent of the one above, so an object that has both interfaces
            // gets Dispose first and then Destroy.
            if (_tngObject is IDestroy)
            {
                ((IDestroy)_tngObject).Destroy();
            }
            // Clearing the field lets the next TngObject access create a new instance, and a
            // second Dispose call finds nothing to tear down.
            _tngObject = null;
        }
        
        public virtual void Destroy()
        {
            this.Dispose();
        }
    }
}
